// Stands in for the Terrain3D GDExtension's C# wrapper of Terrain3DInstancer, which is not available here;
// it holds only the members the client calls.
using Godot;
using System;

namespace GalbeTec;

[Godot.ToolAttribute]
public partial class Terrain3DInstancer : Godot.GodotObject
{
	[Obsolete("Wrapper types cannot be constructed with constructors (it only instantiate the underlying Terrain3DInstancer object), please use the Instantiate() method instead.")]
	protected Terrain3DInstancer() : base()
	{
		// nothing to see here, move on.
	}

	public enum InstancerMode
	{
	}
}
