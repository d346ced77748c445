// Stands in for the Terrain3D GDExtension's C# wrapper of Terrain3DAssets, which is not available here;
// it holds only the members the client calls.
using Godot;
using System;
using System.Linq;
using System.Reflection;

namespace GalbeTec;

[Godot.ToolAttribute]
public partial class Terrain3DAssets : Godot.Resource
{
	private static Godot.CSharpScript _wrapperScriptAsset;

	[Obsolete("Wrapper types cannot be constructed with constructors (it only instantiate the underlying Terrain3DAssets object), please use the Instantiate() method instead.")]
	protected Terrain3DAssets() : base()
	{
		// nothing to see here, move on.
	}

	public new static Terrain3DAssets Bind(Godot.GodotObject godotObject)
	{
		if (!Godot.GodotObject.IsInstanceValid(godotObject))
			return null;

		var wrapper = godotObject as Terrain3DAssets;

		if (wrapper != null)
			return wrapper;

		if (_wrapperScriptAsset == null)
		{
			var wrapperScriptPathAttribute = typeof(Terrain3DAssets).GetCustomAttributes<Godot.ScriptPathAttribute>().FirstOrDefault();

			if (wrapperScriptPathAttribute == null)
				throw new System.Diagnostics.UnreachableException();

			_wrapperScriptAsset = Godot.ResourceLoader.Load<Godot.CSharpScript>(wrapperScriptPathAttribute.Path, null, Godot.ResourceLoader.CacheMode.Reuse);
		}

		ulong id = godotObject.GetInstanceId();
		godotObject.SetScript(_wrapperScriptAsset);
		return (Terrain3DAssets)Godot.GodotObject.InstanceFromId(id);
	}

	// The extension's method is set_texture; the client names it SetTextureAsset.
	public void SetTextureAsset(long id, Terrain3DTextureAsset texture)
	{
		Call(GDExtensionMethodName.SetTextureAsset, id, texture);
	}

	public partial class GDExtensionMethodName : Godot.Resource.MethodName
	{
		public static readonly Godot.StringName SetTextureAsset = "set_texture";
	}
}
