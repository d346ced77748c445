using Godot;

/// <summary>Deniz ve havuz su düzlemlerini yordamsal olarak üretir.</summary>
public static class WaterBuilder
{
	private const string ShaderPath = "res://assets/shaders/water.gdshader";
	/// <summary>Deniz düzleminin yüksekliği.</summary>
	private const float SeaLevel = 0.8f;
	private const int NoiseSize = 256;
	private const float PlaneSize = 1800f;

	/// <summary>Sahneye düz denizi ekler ve düzlemi döndürür.</summary>
	public static MeshInstance3D Create(Node parent) => Add(parent, "Water", new Vector3(0, SeaLevel, 0), PlaneSize);

	/// <summary>Verilen merkez ve yarıçapa göre bir havuz düzlemi ekler.</summary>
	public static MeshInstance3D CreatePond(Node parent, Vector3 center, float radius) => Add(parent, "Pond", center, radius * 2f + 6f);

	/// <summary>Su shader'ını ve dikişsiz gürültü dokusunu taşıyan materyali üretir.</summary>
	public static ShaderMaterial CreateMaterial()
	{
		var noise = new FastNoiseLite { Frequency = 0.03f };
		// A seamless image lets the noise tile across the large plane without visible edges.
		var image = noise.GetSeamlessImage(NoiseSize, NoiseSize);
		var material = new ShaderMaterial { Shader = GD.Load<Shader>(ShaderPath) };
		material.SetShaderParameter("noise_tex", ImageTexture.CreateFromImage(image));
		return material;
	}
	private static MeshInstance3D Add(Node parent, string name, Vector3 position, float size)
	{
		var mesh = new MeshInstance3D
		{
			Name = name,
			Mesh = new PlaneMesh { Size = new Vector2(size, size) },
			MaterialOverride = CreateMaterial(),
			Position = position,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
		};
		parent.AddChild(mesh);
		return mesh;
	}
}
