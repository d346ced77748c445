using System;

namespace Obverio;

// Is the straight walk from one point to another all on standable ground? Checked before a
// move so a body is not sent off a cliff or into water.
//
// The walk is sampled at a quarter of a grid cell, and a diagonal step between cells may not
// cut a blocked corner. A walk that starts on blocked ground may leave it.
public static class MovePath
{
    // Points this close to standable ground still count as clear, so a body pressed against
    // the edge of walkable ground is not stuck there. Water, cliffs and props further in
    // still fail on the next sample.
    public const float EdgeSlack = 0.4f;
    /// <summary>
    /// Samples the straight segment and fails at the first point that is neither standable nor
    /// within EdgeSlack of standable ground, or at a diagonal cell change with both side cells
    /// blocked. A zero-length move takes one sample at the start point.
    /// </summary>
    public static bool IsClear(WalkGrid grid, float fromX, float fromZ, float toX, float toZ)
    {
        if (grid == null) return true; // no collider data: nothing to check against
        float dx = toX - fromX, dz = toZ - fromZ;
        float distance = MathF.Sqrt(dx * dx + dz * dz);
        // A quarter cell per sample, so with Cell 1 and a 3-unit move there are 12 samples; a
        // blocked strip narrower than a quarter cell can fall between two samples.
        float step = grid.Cell / 4f;
        // At least one sample, so a zero-length or very short move still checks its end point.
        int count = Math.Max(1, (int)MathF.Ceiling(distance / step));
        // While still true, blocked samples and corner cuts are ignored so a body already on
        // blocked ground can walk out; the first standable sample ends this for the rest of the
        // walk.
        bool departingBlocked = !grid.CanStand(fromX, fromZ);
        // Start cell, so the first sample's cell change is compared against where the walk began.
        int previousColumn = Column(grid, fromX), previousRow = Row(grid, fromZ);
        for (int i = 1; i <= count; i++)
        {
            // i runs 1..count, so t reaches exactly 1 and the destination itself is always
            // sampled.
            float t = (float)i / count;
            float x = fromX + dx * t, z = fromZ + dz * t;
            int column = Column(grid, x), row = Row(grid, z);
            if (grid.CanStand(x, z)) departingBlocked = false;
            else if (!departingBlocked && !NearStandable(grid, x, z)) return false;
            // Diagonal steps must not be corner-cut around a prop.
            if (!departingBlocked && column != previousColumn && row != previousRow &&
                !grid.CanStand(Center(grid.MinX, grid.Cell, previousColumn), Center(grid.MinZ, grid.Cell, row)) &&
                !grid.CanStand(Center(grid.MinX, grid.Cell, column), Center(grid.MinZ, grid.Cell, previousRow)))
                return false;
            // Updated after the corner test, which needs the cell of the previous sample.
            previousColumn = column;
            previousRow = row;
        }
        return true;
    }

    /// <summary>
    /// Only the four axis directions are probed, so a point off the corner of standable ground may
    /// fail though it is within EdgeSlack of it diagonally.
    /// </summary>
    private static bool NearStandable(WalkGrid grid, float x, float z)
        => grid.CanStand(x + EdgeSlack, z) || grid.CanStand(x - EdgeSlack, z) ||
           grid.CanStand(x, z + EdgeSlack) || grid.CanStand(x, z - EdgeSlack);
    /// <summary>
    /// Floor rather than truncation, so positions left of MinX land in negative columns instead of
    /// sharing column 0.
    /// </summary>
    private static int Column(WalkGrid grid, float x)
        => (int)MathF.Floor((x - grid.MinX) / grid.Cell);
    private static int Row(WalkGrid grid, float z)
        => (int)MathF.Floor((z - grid.MinZ) / grid.Cell);
    /// <summary>
    /// Center of a cell, used to test whether the cell beside a diagonal step is standable.
    /// </summary>
    private static float Center(float min, float cell, int index)
        => min + (index + 0.5f) * cell;
}
