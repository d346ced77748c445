/*
 * Attaches this C# script class to native Godot objects so they can be used as
 * Terrain3DAssetResource. Bind returns null for an invalid object and returns an object that is
 * already this type as it is. Any other object gets the script found through the class's
 * ScriptPathAttribute, then is looked up again by instance id. Load loads a resource by path and
 * passes it to Bind.
 */
using Godot;
using System;
using System.Linq;
using System.Reflection;

namespace GalbeTec;

[Godot.ToolAttribute]
public abstract partial class Terrain3DAssetResource : Godot.Resource
{
	/// <summary>
	/// Filled on the first Bind that needs it and reused by every later call.
	/// </summary>
	private static Godot.CSharpScript _wrapperScriptAsset;

	[Obsolete("Wrapper types cannot be constructed with constructors (it only instantiate the underlying Terrain3DAssetResource object), please use the Instantiate() method instead.")]
	protected Terrain3DAssetResource() : base()
	{
		// nothing to see here, move on.
	}

	public new static Terrain3DAssetResource Bind(Godot.GodotObject godotObject)
	{
		if (!Godot.GodotObject.IsInstanceValid(godotObject))
			return null;

		var wrapper = godotObject as Terrain3DAssetResource;

		if (wrapper != null)
			return wrapper;

		if (_wrapperScriptAsset == null)
		{
			var wrapperScriptPathAttribute = typeof(Terrain3DAssetResource).GetCustomAttributes<Godot.ScriptPathAttribute>().FirstOrDefault();

			if (wrapperScriptPathAttribute == null)
				throw new System.Diagnostics.UnreachableException();

			_wrapperScriptAsset = Godot.ResourceLoader.Load<Godot.CSharpScript>(wrapperScriptPathAttribute.Path, null, Godot.ResourceLoader.CacheMode.Reuse);
		}

		// The id is read before SetScript so that InstanceFromId can return the object after the
		// script is attached, which the cast then expects to be this type.
		ulong id = godotObject.GetInstanceId();
		godotObject.SetScript(_wrapperScriptAsset);
		return (Terrain3DAssetResource)Godot.GodotObject.InstanceFromId(id);
	}

	public new static Terrain3DAssetResource Load(string path)
	{
		return Bind(Godot.ResourceLoader.Load(path));
	}

	private static readonly Godot.StringName NativeName = new Godot.StringName("Terrain3DAssetResource");

	public partial class GDExtensionSignalName : Godot.Resource.SignalName
	{
	}

	public partial class GDExtensionPropertyName : Godot.Resource.PropertyName
	{
	}

	public partial class GDExtensionMethodName : Godot.Resource.MethodName
	{
	}
}
