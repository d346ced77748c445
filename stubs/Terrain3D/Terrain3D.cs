// Stands in for the Terrain3D GDExtension's C# wrapper of Terrain3D, which is not available here;
// it holds only the members the client calls.
using Godot;
using System;
using System.Linq;
using System.Reflection;

namespace GalbeTec;

[Godot.ToolAttribute]
public partial class Terrain3D : Godot.Node3D
{
	private static Godot.CSharpScript _wrapperScriptAsset;

	[Obsolete("Wrapper types cannot be constructed with constructors (it only instantiate the underlying Terrain3D object), please use the Instantiate() method instead.")]
	protected Terrain3D() : base()
	{
		// nothing to see here, move on.
	}

	public new static Terrain3D Bind(Godot.GodotObject godotObject)
	{
		if (!Godot.GodotObject.IsInstanceValid(godotObject))
			return null;

		var wrapper = godotObject as Terrain3D;

		if (wrapper != null)
			return wrapper;

		if (_wrapperScriptAsset == null)
		{
			var wrapperScriptPathAttribute = typeof(Terrain3D).GetCustomAttributes<Godot.ScriptPathAttribute>().FirstOrDefault();

			if (wrapperScriptPathAttribute == null)
				throw new System.Diagnostics.UnreachableException();

			_wrapperScriptAsset = Godot.ResourceLoader.Load<Godot.CSharpScript>(wrapperScriptPathAttribute.Path, null, Godot.ResourceLoader.CacheMode.Reuse);
		}

		ulong id = godotObject.GetInstanceId();
		godotObject.SetScript(_wrapperScriptAsset);
		return (Terrain3D)Godot.GodotObject.InstanceFromId(id);
	}

	public new static Terrain3D Instantiate()
	{
		return Bind(Godot.ClassDB.Instantiate(NativeName).AsGodotObject());
	}

	private static readonly Godot.StringName NativeName = new Godot.StringName("Terrain3D");

	/// <summary>
	/// Declared with no members in this stub, whereas Terrain3D names its debug levels.
	/// </summary>
	public enum DebugLevelEnum
	{
	}

	/// <summary>
	/// Only the 256 size is named in this stub; Terrain3D's region sizes also include 64, 128, 512,
	/// 1024 and 2048, which would come back here as unnamed values.
	/// </summary>
	public enum RegionSizeEnum
	{
		Size256 = 256,
	}

	public enum CompressMode
	{
	}

	public Terrain3DData Data
	{
		get => Terrain3DData.Bind(Get(GDExtensionPropertyName.Data).AsGodotObject());
	}

	public Terrain3DMaterial Material
	{
		get => Terrain3DMaterial.Bind(Get(GDExtensionPropertyName.Material).AsGodotObject());
	}

	public Terrain3DAssets Assets
	{
		get => Terrain3DAssets.Bind(Get(GDExtensionPropertyName.Assets).AsGodotObject());
	}

	public RegionSizeEnum RegionSize
	{
		get => Get(GDExtensionPropertyName.RegionSize).As<RegionSizeEnum>();
		set => Set(GDExtensionPropertyName.RegionSize, Godot.Variant.From(value));
	}

	public long MeshLods
	{
		get => Get(GDExtensionPropertyName.MeshLods).AsInt64();
		set => Set(GDExtensionPropertyName.MeshLods, value);
	}

	public long MeshSize
	{
		get => Get(GDExtensionPropertyName.MeshSize).AsInt64();
		set => Set(GDExtensionPropertyName.MeshSize, value);
	}

	public bool FreeEditorTextures
	{
		get => Get(GDExtensionPropertyName.FreeEditorTextures).AsBool();
		set => Set(GDExtensionPropertyName.FreeEditorTextures, value);
	}

	public partial class GDExtensionPropertyName : Godot.Node3D.PropertyName
	{
		public static readonly Godot.StringName Data = "data";
		public static readonly Godot.StringName Material = "material";
		public static readonly Godot.StringName Assets = "assets";
		public static readonly Godot.StringName RegionSize = "region_size";
		public static readonly Godot.StringName MeshLods = "mesh_lods";
		public static readonly Godot.StringName MeshSize = "mesh_size";
		public static readonly Godot.StringName FreeEditorTextures = "free_editor_textures";
	}
}
