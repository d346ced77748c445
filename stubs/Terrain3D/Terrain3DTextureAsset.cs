// Stands in for the Terrain3D GDExtension's C# wrapper of Terrain3DTextureAsset, which is not available here;
// it holds only the members the client calls.
using Godot;
using System;
using System.Linq;
using System.Reflection;

namespace GalbeTec;

[Godot.ToolAttribute]
public partial class Terrain3DTextureAsset : Terrain3DAssetResource
{
	private static Godot.CSharpScript _wrapperScriptAsset;

	[Obsolete("Wrapper types cannot be constructed with constructors (it only instantiate the underlying Terrain3DTextureAsset object), please use the Instantiate() method instead.")]
	protected Terrain3DTextureAsset() : base()
	{
		// nothing to see here, move on.
	}

	public new static Terrain3DTextureAsset Bind(Godot.GodotObject godotObject)
	{
		if (!Godot.GodotObject.IsInstanceValid(godotObject))
			return null;

		var wrapper = godotObject as Terrain3DTextureAsset;

		if (wrapper != null)
			return wrapper;

		if (_wrapperScriptAsset == null)
		{
			var wrapperScriptPathAttribute = typeof(Terrain3DTextureAsset).GetCustomAttributes<Godot.ScriptPathAttribute>().FirstOrDefault();

			if (wrapperScriptPathAttribute == null)
				throw new System.Diagnostics.UnreachableException();

			_wrapperScriptAsset = Godot.ResourceLoader.Load<Godot.CSharpScript>(wrapperScriptPathAttribute.Path, null, Godot.ResourceLoader.CacheMode.Reuse);
		}

		ulong id = godotObject.GetInstanceId();
		godotObject.SetScript(_wrapperScriptAsset);
		return (Terrain3DTextureAsset)Godot.GodotObject.InstanceFromId(id);
	}

	public new static Terrain3DTextureAsset Instantiate()
	{
		return Bind(Godot.ClassDB.Instantiate(NativeName).AsGodotObject());
	}

	private static readonly Godot.StringName NativeName = new Godot.StringName("Terrain3DTextureAsset");

	public string Name
	{
		get => Get(GDExtensionPropertyName.Name).AsString();
		set => Set(GDExtensionPropertyName.Name, value);
	}

	public Godot.Texture2D AlbedoTexture
	{
		get => Get(GDExtensionPropertyName.AlbedoTexture).As<Godot.Texture2D>();
		set => Set(GDExtensionPropertyName.AlbedoTexture, value);
	}

	public Godot.Texture2D NormalTexture
	{
		get => Get(GDExtensionPropertyName.NormalTexture).As<Godot.Texture2D>();
		set => Set(GDExtensionPropertyName.NormalTexture, value);
	}

	public Godot.Color AlbedoColor
	{
		get => Get(GDExtensionPropertyName.AlbedoColor).AsColor();
		set => Set(GDExtensionPropertyName.AlbedoColor, value);
	}

	public double NormalDepth
	{
		get => Get(GDExtensionPropertyName.NormalDepth).AsDouble();
		set => Set(GDExtensionPropertyName.NormalDepth, value);
	}

	public double UvScale
	{
		get => Get(GDExtensionPropertyName.UvScale).AsDouble();
		set => Set(GDExtensionPropertyName.UvScale, value);
	}

	public double DetilingRotation
	{
		get => Get(GDExtensionPropertyName.DetilingRotation).AsDouble();
		set => Set(GDExtensionPropertyName.DetilingRotation, value);
	}

	public new partial class GDExtensionPropertyName : Terrain3DAssetResource.GDExtensionPropertyName
	{
		public static readonly Godot.StringName Name = "name";
		public static readonly Godot.StringName AlbedoTexture = "albedo_texture";
		public static readonly Godot.StringName NormalTexture = "normal_texture";
		public static readonly Godot.StringName AlbedoColor = "albedo_color";
		public static readonly Godot.StringName NormalDepth = "normal_depth";
		public static readonly Godot.StringName UvScale = "uv_scale";
		public static readonly Godot.StringName DetilingRotation = "detiling_rotation";
	}
}
