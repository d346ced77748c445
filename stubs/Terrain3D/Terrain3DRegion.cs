// Stands in for the Terrain3D GDExtension's C# wrapper of Terrain3DRegion, which is not available here;
// it holds only the members the client calls.
using Godot;
using System;

namespace GalbeTec;

[Godot.ToolAttribute]
public partial class Terrain3DRegion : Godot.Resource
{
	[Obsolete("Wrapper types cannot be constructed with constructors (it only instantiate the underlying Terrain3DRegion object), please use the Instantiate() method instead.")]
	protected Terrain3DRegion() : base()
	{
		// nothing to see here, move on.
	}

	public enum MapType
	{
		Max = 3,
	}
}
