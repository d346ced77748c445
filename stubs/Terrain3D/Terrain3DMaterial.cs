// Stands in for the Terrain3D GDExtension's C# wrapper of Terrain3DMaterial, which is not available here;
// it holds only the members the client calls.
using Godot;
using System;
using System.Linq;
using System.Reflection;

namespace GalbeTec;

[Godot.ToolAttribute]
public partial class Terrain3DMaterial : Godot.Resource
{
	private static Godot.CSharpScript _wrapperScriptAsset;

	[Obsolete("Wrapper types cannot be constructed with constructors (it only instantiate the underlying Terrain3DMaterial object), please use the Instantiate() method instead.")]
	protected Terrain3DMaterial() : base()
	{
		// nothing to see here, move on.
	}

	public new static Terrain3DMaterial Bind(Godot.GodotObject godotObject)
	{
		if (!Godot.GodotObject.IsInstanceValid(godotObject))
			return null;

		var wrapper = godotObject as Terrain3DMaterial;

		if (wrapper != null)
			return wrapper;

		if (_wrapperScriptAsset == null)
		{
			var wrapperScriptPathAttribute = typeof(Terrain3DMaterial).GetCustomAttributes<Godot.ScriptPathAttribute>().FirstOrDefault();

			if (wrapperScriptPathAttribute == null)
				throw new System.Diagnostics.UnreachableException();

			_wrapperScriptAsset = Godot.ResourceLoader.Load<Godot.CSharpScript>(wrapperScriptPathAttribute.Path, null, Godot.ResourceLoader.CacheMode.Reuse);
		}

		ulong id = godotObject.GetInstanceId();
		godotObject.SetScript(_wrapperScriptAsset);
		return (Terrain3DMaterial)Godot.GodotObject.InstanceFromId(id);
	}

	/// <summary>
	/// Only None is named in this stub; Terrain3DMaterial also offers flat and noise backgrounds,
	/// which would come back as unnamed values.
	/// </summary>
	public enum WorldBackgroundEnum
	{
		None = 0,
	}

	/// <summary>
	/// Empty in this stub, while Terrain3DMaterial defines linear and nearest filtering.
	/// </summary>
	public enum TextureFilteringEnum
	{
	}

	public enum RegionMaximum
	{
	}

	public enum UpdateFlags
	{
	}

	public WorldBackgroundEnum WorldBackground
	{
		get => Get(GDExtensionPropertyName.WorldBackground).As<WorldBackgroundEnum>();
		set => Set(GDExtensionPropertyName.WorldBackground, Godot.Variant.From(value));
	}

	public bool AutoShaderEnabled
	{
		get => Get(GDExtensionPropertyName.AutoShaderEnabled).AsBool();
		set => Set(GDExtensionPropertyName.AutoShaderEnabled, value);
	}

	public bool DualScalingEnabled
	{
		get => Get(GDExtensionPropertyName.DualScalingEnabled).AsBool();
		set => Set(GDExtensionPropertyName.DualScalingEnabled, value);
	}

	public bool MacroVariationEnabled
	{
		get => Get(GDExtensionPropertyName.MacroVariationEnabled).AsBool();
		set => Set(GDExtensionPropertyName.MacroVariationEnabled, value);
	}

	public void SetShaderParam(Godot.StringName name, Godot.Variant value)
	{
		Call(GDExtensionMethodName.SetShaderParam, name, value);
	}

	public partial class GDExtensionPropertyName : Godot.Resource.PropertyName
	{
		public static readonly Godot.StringName WorldBackground = "world_background";
		public static readonly Godot.StringName AutoShaderEnabled = "auto_shader_enabled";
		public static readonly Godot.StringName DualScalingEnabled = "dual_scaling_enabled";
		public static readonly Godot.StringName MacroVariationEnabled = "macro_variation_enabled";
	}

	public partial class GDExtensionMethodName : Godot.Resource.MethodName
	{
		public static readonly Godot.StringName SetShaderParam = "set_shader_param";
	}
}
