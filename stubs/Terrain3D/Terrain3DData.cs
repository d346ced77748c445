// Stands in for the Terrain3D GDExtension's C# wrapper of Terrain3DData, which is not available here;
// it holds only the members the client calls.
using Godot;
using System;
using System.Linq;
using System.Reflection;

namespace GalbeTec;

[Godot.ToolAttribute]
public partial class Terrain3DData : Godot.GodotObject
{
	private static Godot.CSharpScript _wrapperScriptAsset;

	[Obsolete("Wrapper types cannot be constructed with constructors (it only instantiate the underlying Terrain3DData object), please use the Instantiate() method instead.")]
	protected Terrain3DData() : base()
	{
		// nothing to see here, move on.
	}

	public new static Terrain3DData Bind(Godot.GodotObject godotObject)
	{
		if (!Godot.GodotObject.IsInstanceValid(godotObject))
			return null;

		var wrapper = godotObject as Terrain3DData;

		if (wrapper != null)
			return wrapper;

		if (_wrapperScriptAsset == null)
		{
			var wrapperScriptPathAttribute = typeof(Terrain3DData).GetCustomAttributes<Godot.ScriptPathAttribute>().FirstOrDefault();

			if (wrapperScriptPathAttribute == null)
				throw new System.Diagnostics.UnreachableException();

			_wrapperScriptAsset = Godot.ResourceLoader.Load<Godot.CSharpScript>(wrapperScriptPathAttribute.Path, null, Godot.ResourceLoader.CacheMode.Reuse);
		}

		ulong id = godotObject.GetInstanceId();
		godotObject.SetScript(_wrapperScriptAsset);
		return (Terrain3DData)Godot.GodotObject.InstanceFromId(id);
	}

	public double GetHeight(Godot.Vector3 globalPosition)
	{
		return Call(GDExtensionMethodName.GetHeight, globalPosition).AsDouble();
	}

	public Godot.Vector3 GetNormal(Godot.Vector3 globalPosition)
	{
		return Call(GDExtensionMethodName.GetNormal, globalPosition).AsVector3();
	}

	public void SetControlAuto(Godot.Vector3 globalPosition, bool enable)
	{
		Call(GDExtensionMethodName.SetControlAuto, globalPosition, enable);
	}

	public void SetControlBaseId(Godot.Vector3 globalPosition, long textureId)
	{
		Call(GDExtensionMethodName.SetControlBaseId, globalPosition, textureId);
	}

	public void SetControlOverlayId(Godot.Vector3 globalPosition, long textureId)
	{
		Call(GDExtensionMethodName.SetControlOverlayId, globalPosition, textureId);
	}

	public void SetControlBlend(Godot.Vector3 globalPosition, double blendValue)
	{
		Call(GDExtensionMethodName.SetControlBlend, globalPosition, blendValue);
	}

	public void ImportImages(Godot.Collections.Array images, Godot.Vector3 globalPosition, double offset, double scale)
	{
		Call(GDExtensionMethodName.ImportImages, images, globalPosition, offset, scale);
	}

	/// <summary>
	/// Unlike the extension's update_maps, whose arguments all have defaults, this stub makes
	/// callers pass the map type and both flags.
	/// </summary>
	public void UpdateMaps(Terrain3DRegion.MapType mapType, bool allRegions, bool generateMipmaps)
	{
		Call(GDExtensionMethodName.UpdateMaps, Godot.Variant.From(mapType), allRegions, generateMipmaps);
	}

	public partial class GDExtensionMethodName : Godot.GodotObject.MethodName
	{
		public static readonly Godot.StringName GetHeight = "get_height";
		public static readonly Godot.StringName GetNormal = "get_normal";
		public static readonly Godot.StringName SetControlAuto = "set_control_auto";
		public static readonly Godot.StringName SetControlBaseId = "set_control_base_id";
		public static readonly Godot.StringName SetControlOverlayId = "set_control_overlay_id";
		public static readonly Godot.StringName SetControlBlend = "set_control_blend";
		public static readonly Godot.StringName ImportImages = "import_images";
		public static readonly Godot.StringName UpdateMaps = "update_maps";
	}
}
