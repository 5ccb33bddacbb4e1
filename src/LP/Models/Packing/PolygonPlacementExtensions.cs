/*
 * Makes a placement copy whose vertex list is rebuilt point by point, so edits to the copy's
 * vertices leave the source untouched.
 */
using System.Linq;

namespace LP.Models.Packing;

/// <summary>
/// Extension methods for PolygonPlacement
/// </summary>
public static class PolygonPlacementExtensions
{
    public static PolygonPlacement Clone(this PolygonPlacement p)
    {
        // Only the first two values of each vertex are copied, and null vertices stay null.
        return new PolygonPlacement
        {
            Index = p.Index,
            X = p.X,
            Y = p.Y,
            Rotation = p.Rotation,
            RotationIndex = p.RotationIndex,
            TransformedVertices = p.TransformedVertices?.Select(v => new[] { v[0], v[1] }).ToArray()
        };
    }
}
