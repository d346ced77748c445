/*
 * Builds the 3D scene node for one war objective and keeps it in step with later views. Create
 * sets the id and type, then Build assembles a body shaped by type, a click cylinder on its own
 * collision layer and a floating label, and ends by calling Apply. Apply can be called again with
 * newer views to update visibility, the carried-flag scale and the label. For every type except
 * Flag, the label adds a ten-cell health bar from Bar. Build must run before Apply, since Apply
 * writes to _label.
 */
using Godot;

/// <summary>Tek bir savaş hedefinin sahnedeki görünümü.</summary>
public partial class WarObjectiveNode : Node3D
{
	/// <summary>Tıklama gövdesinin çarpışma katmanı: 128.</summary>
	public const uint Layer = 128;

	/// <summary>Tarafın rengi.</summary>
	public static readonly Color SideA = new(0.3f, 0.6f, 1f);
	public static readonly Color SideB = new(1f, 0.35f, 0.3f);

	public int ObjectiveId { get; private set; }
	public WarObjectiveType Type { get; private set; }
	public Vector3 TargetPosition { get; set; }

	private Node3D _body;
	private Label3D _label;
	private int _hp, _maxHp;

	public static WarObjectiveNode Create(WarObjectiveView view)
	{
		// Type is set here before Build runs because Build chooses the body shape by switching on
		// Type.
		var node = new WarObjectiveNode { Name = $"Objective{view.Id}", ObjectiveId = view.Id, Type = view.Type };
		node.Build(view);
		return node;
	}

	/// <summary>
	/// Side 1 gives SideB and side 0 gives SideA. Any other value, such as -1, gives the same gold
	/// used for the Shield ring.
	/// </summary>
	private static Color ColorOf(int side) => side == 1 ? SideB : side == 0 ? SideA : new Color(1f, 0.82f, 0.35f);

	private static MeshInstance3D Part(Mesh mesh, Color color, Vector3 position, bool glow = false)
	{
		var material = new StandardMaterial3D { AlbedoColor = color, Roughness = 0.8f };
		if (glow)
		{
			material.EmissionEnabled = true;
			material.Emission = color;
			material.EmissionEnergyMultiplier = 1.4f;
		}
		return new MeshInstance3D { Mesh = mesh, MaterialOverride = material, Position = position, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
	}

	private void Build(WarObjectiveView view)
	{
		var colored = ColorOf(view.Side);
		var stone = new Color(0.22f, 0.2f, 0.19f);
		_body = new Node3D { Name = "Body" };
		AddChild(_body);

		// Each case sets this height, which later sizes the click cylinder and places the label
		// above the model.
		float height;
		switch (Type)
		{
			case WarObjectiveType.Flag:
				height = 5f;
				_body.AddChild(Part(new CylinderMesh { TopRadius = 0.07f, BottomRadius = 0.09f, Height = 5f, RadialSegments = 6, Rings = 1 }, stone, new Vector3(0, 2.5f, 0)));
				var banner = Part(new QuadMesh { Size = new Vector2(1.9f, 1.2f) }, colored, new Vector3(0, 4.2f, 0.95f), true);
				// The 90° turn about Y makes the quad face along X. Culling is then switched off
				// so the banner shows from both sides.
				banner.RotationDegrees = new Vector3(0, 90, 0);
				((StandardMaterial3D)banner.MaterialOverride).CullMode = BaseMaterial3D.CullModeEnum.Disabled;
				_body.AddChild(banner);
				break;
			case WarObjectiveType.Shield:
				height = 4.6f;
				_body.AddChild(Part(new CylinderMesh { TopRadius = 1.5f, BottomRadius = 1.7f, Height = 0.5f, RadialSegments = 6, Rings = 1 }, stone, new Vector3(0, 0.25f, 0)));
				_body.AddChild(Part(new CylinderMesh { TopRadius = 1.3f, BottomRadius = 1.3f, Height = 3.2f, RadialSegments = 6, Rings = 1 }, colored, new Vector3(0, 2.1f, 0), true));
				_body.AddChild(Part(new TorusMesh { InnerRadius = 1.75f, OuterRadius = 2f, Rings = 24, RingSegments = 4 }, new Color(1f, 0.82f, 0.35f), new Vector3(0, 0.6f, 0), true));
				break;
			case WarObjectiveType.Tower:
				height = 8f;
				_body.AddChild(Part(new CylinderMesh { TopRadius = 1.6f, BottomRadius = 2.1f, Height = 6.5f, RadialSegments = 10, Rings = 1 }, stone, new Vector3(0, 3.25f, 0)));
				_body.AddChild(Part(new CylinderMesh { TopRadius = 0f, BottomRadius = 2.3f, Height = 2.2f, RadialSegments = 10, Rings = 1 }, colored, new Vector3(0, 7.6f, 0)));
				break;
			case WarObjectiveType.HailCannon:
				height = 3.6f;
				_body.AddChild(Part(new BoxMesh { Size = new Vector3(3f, 1f, 2.2f) }, stone, new Vector3(0, 0.5f, 0)));
				// Three pipes are placed at x = -0.8, 0 and 0.8, all tilted the same way.
				for (int i = -1; i <= 1; i++)
				{
					var pipe = Part(new CylinderMesh { TopRadius = 0.22f, BottomRadius = 0.3f, Height = 2.6f, RadialSegments = 8, Rings = 1 }, colored, new Vector3(i * 0.8f, 1.7f, 0), true);
					pipe.RotationDegrees = new Vector3(-55, 0, 0);
					_body.AddChild(pipe);
				}
				break;
			default: // Cannon
				height = 3f;
				_body.AddChild(Part(new BoxMesh { Size = new Vector3(2.2f, 0.9f, 1.8f) }, stone, new Vector3(0, 0.45f, 0)));
				var barrel = Part(new CylinderMesh { TopRadius = 0.28f, BottomRadius = 0.4f, Height = 2.4f, RadialSegments = 10, Rings = 1 }, colored, new Vector3(0, 1.4f, 0), true);
				barrel.RotationDegrees = new Vector3(-60, 0, 0);
				_body.AddChild(barrel);
				break;
		}

		// With a mask of 0 the body detects nothing itself. It exists only to be hit by queries
		// that look at layer 128.
		var click = new StaticBody3D { Name = "Click", CollisionLayer = Layer, CollisionMask = 0 };
		// The shape is centred at half height so it spans from the ground to the top. For a Tower,
		// height 8 puts the centre at 4.
		click.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = 1.8f, Height = height }, Position = new Vector3(0, height * 0.5f, 0) });
		AddChild(click);

		_label = new Label3D
		{
			Name = "Label",
			Position = new Vector3(0, height + 0.8f, 0),
			Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
			FixedSize = true,
			PixelSize = 0.0007f,
			FontSize = 28,
			OutlineSize = 8,
			NoDepthTest = true,
			Modulate = Colors.White,
		};
		AddChild(_label);
		Apply(view);
	}

	public void Apply(WarObjectiveView view)
	{
		_hp = view.Hp;
		_maxHp = view.MaxHp;
		Visible = view.Active;
		// The null check and the Flag test mean only a built flag is ever rescaled. Apply is
		// reached from Build only after _body has been created.
		if (_body != null && Type == WarObjectiveType.Flag)
		{
			// Taşınan bayrak küçülür.
			_body.Scale = view.Carried ? new Vector3(0.7f, 0.7f, 0.7f) : Vector3.One;
		}
		string key = Type switch
		{
			WarObjectiveType.Flag => "WAR_OBJ_FLAG",
			WarObjectiveType.Shield => "WAR_OBJ_SHIELD",
			WarObjectiveType.Tower => "WAR_OBJ_TOWER",
			WarObjectiveType.HailCannon => "WAR_OBJ_HAIL",
			_ => "WAR_OBJ_CANNON",
		};
		string name = TKeys.Tr(key);
		// Points are shown only when positive, so a value of 0 adds no suffix.
		string detail = view.Points > 0 ? $" +{view.Points}" : "";
		_label.Text = Type == WarObjectiveType.Flag ? name : $"{name}{detail}\n{Bar()}";
	}

	private string Bar()
	{
		// Rounding up means any positive hp fills at least one cell. For example, hp 37 of 100
		// gives 3.7, which rounds to 4 filled and 6 empty. A maxHp of 0 or less gives an empty
		// bar, and hp above maxHp is clamped to 10.
		int filled = _maxHp <= 0 ? 0 : Mathf.Clamp(Mathf.CeilToInt(10f * ((float)_hp / _maxHp)), 0, 10);
		return new string('█', filled) + new string('░', 10 - filled);
	}
}
