// Stands in for the Terrain3D GDExtension's C# wrapper of Terrain3DMeshAsset, which is not available here;
// it holds only the members the client calls.
using Godot;
using System;

namespace GalbeTec;

[Godot.ToolAttribute]
public partial class Terrain3DMeshAsset : Terrain3DAssetResource
{
	[Obsolete("Wrapper types cannot be constructed with constructors (it only instantiate the underlying Terrain3DMeshAsset object), please use the Instantiate() method instead.")]
	protected Terrain3DMeshAsset() : base()
	{
		// nothing to see here, move on.
	}

	public enum GenType
	{
	}
}
