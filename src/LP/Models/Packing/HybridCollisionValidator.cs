namespace LP.Models.Packing;

/// <summary>
/// Hybrid collision detection for packing optimization
/// Combines exact polygon overlap check with optional Jostle tolerance
/// </summary>
public static class HybridCollisionValidator
{
    /// <summary>
    /// Validate that all placements have no overlaps (exact check)
    /// </summary>
    public static List<(int, int)> ValidateSolution(
        PolygonPlacement[] placements, 
        double[][] polygon)
    {
        // Each overlapping pair appears once as (i, j) with i < j.
        var overlaps = new List<(int, int)>();
        
        // Check each pair
        for (int i = 0; i < placements.Length; i++)
        {
            // Cached vertices are used when present; otherwise they are computed from the pose
            // without being stored.
            double[][] verticesI = placements[i].TransformedVertices ?? 
                PolygonGeometry.TransformPolygon(
                    polygon, placements[i].X, placements[i].Y, placements[i].Rotation);
            
            for (int j = i + 1; j < placements.Length; j++)
            {
                double[][] verticesJ = placements[j].TransformedVertices ?? 
                    PolygonGeometry.TransformPolygon(
                        polygon, placements[j].X, placements[j].Y, placements[j].Rotation);
                
                if (PolygonGeometry.PolygonsOverlapConcave(verticesI, verticesJ))
                {
                    overlaps.Add((i, j));
                }
            }
        }
        
        return overlaps;
    }
    
    /// <summary>
    /// Repair overlapping placements by slightly moving them apart
    /// </summary>
    public static (PolygonPlacement[], double, bool) RepairOverlaps(
        PolygonPlacement[] placements,
        double[][] polygon,
        double[] rotations,
        List<(int, int)> overlaps,
        double boxSize = double.MaxValue,
        int maxAttempts = 100)
    {
        // Nothing to repair: returns the input array itself rather than a copy.
        if (overlaps.Count == 0)
            return (placements, CalculateBoxSize(placements), true);
        
        // Clone to avoid modifying original
        var repaired = placements.Select(p => p.Clone()).ToArray();
        var rng = new Random(42);
        
        // Calculate box size if not provided
        if (boxSize == double.MaxValue || boxSize <= 0)
        {
            // With no usable box given, allows 10% headroom over the current extent.
            boxSize = CalculateBoxSize(placements) * 1.1;
        }
        
        // Try to repair by pushing items apart
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            bool improved = false;
            
            // Iterates a snapshot because pairs are removed from overlaps in the loop; the
            // caller's list is changed too.
            foreach (var (i, j) in overlaps.ToArray())
            {
                var p1 = repaired[i];
                var p2 = repaired[j];
                
                // Direction to separate: from p1 to p2 (or random if too close)
                double dx = p2.X - p1.X;
                double dy = p2.Y - p1.Y;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                
                // Centres closer than 0.01 give no reliable direction, so a random one is used
                // instead.
                if (dist < 0.01)
                {
                    // Random direction if too close
                    dx = rng.NextDouble() - 0.5;
                    dy = rng.NextDouble() - 0.5;
                    dist = Math.Sqrt(dx * dx + dy * dy);
                }
                
                // Push p2 away by increasing amount each attempt (more aggressive)
                double pushDistance = 0.05 * (attempt / 10.0 + 1); // Fine-grained steps
                dx = (dx / dist) * pushDistance;
                dy = (dy / dist) * pushDistance;
                
                // Save original
                double origX = p2.X;
                double origY = p2.Y;
                
                // Try pushing +
                p2.X += dx;
                p2.Y += dy;
                p2.TransformedVertices = PolygonGeometry.TransformPolygon(
                    polygon, p2.X, p2.Y, p2.Rotation);
                
                var bb = PolygonGeometry.GetBoundingBox(p2.TransformedVertices);
                // Only p2 is moved; if +d leaves the box, -d is tried, and if both fail the pair
                // waits for the next attempt.
                if (bb[0] < 0 || bb[1] < 0 || bb[2] > boxSize || bb[3] > boxSize)
                {
                    // Try the other direction
                    p2.X = origX - dx;
                    p2.Y = origY - dy;
                    p2.TransformedVertices = PolygonGeometry.TransformPolygon(
                        polygon, p2.X, p2.Y, p2.Rotation);
                    
                    bb = PolygonGeometry.GetBoundingBox(p2.TransformedVertices);
                    if (bb[0] < 0 || bb[1] < 0 || bb[2] > boxSize || bb[3] > boxSize)
                    {
                        // Revert
                        p2.X = origX;
                        p2.Y = origY;
                        p2.TransformedVertices = PolygonGeometry.TransformPolygon(
                            polygon, p2.X, p2.Y, p2.Rotation);
                        continue;
                    }
                }
                
                // Check if still overlapping (must pass exact check)
                var poly1 = p1.TransformedVertices ?? PolygonGeometry.TransformPolygon(
                    polygon, p1.X, p1.Y, p1.Rotation);
                if (!PolygonGeometry.PolygonsOverlapConcave(poly1, p2.TransformedVertices))
                {
                    // A pair is dropped only once the exact concave check shows no overlap.
                    overlaps.Remove((i, j));
                    improved = true;
                }
            }
            
            // A push may have moved an item into another one, so all pairs are checked again
            if (overlaps.Count == 0)
            {
                overlaps.AddRange(ValidateSolution(repaired, polygon));
            }
            if (overlaps.Count == 0)
            {
                double fixedBoxSize = CalculateBoxSize(repaired);
                return (repaired, fixedBoxSize, true);
            }
            
            // If no progress in this round, try different rotation
            if (!improved && attempt > 10)
            {
                // After 10 attempts without progress, cycles the rotation of the second item in
                // the first remaining pair.
                var problematic = repaired[overlaps[0].Item2];
                int newRotIdx = (problematic.RotationIndex + 1) % rotations.Length;
                problematic.Rotation = rotations[newRotIdx];
                problematic.RotationIndex = newRotIdx;
                problematic.TransformedVertices = PolygonGeometry.TransformPolygon(
                    polygon, problematic.X, problematic.Y, problematic.Rotation);
                
                // Check rotation didn't push us out of bounds
                var bb = PolygonGeometry.GetBoundingBox(problematic.TransformedVertices);
                if (bb[0] < 0 || bb[1] < 0 || bb[2] > boxSize || bb[3] > boxSize)
                {
                    // Revert rotation
                    newRotIdx = (newRotIdx - 1 + rotations.Length) % rotations.Length;
                    problematic.Rotation = rotations[newRotIdx];
                    problematic.RotationIndex = newRotIdx;
                    problematic.TransformedVertices = PolygonGeometry.TransformPolygon(
                        polygon, problematic.X, problematic.Y, problematic.Rotation);
                }
            }
        }
        
        // Return best effort and mark as not fully fixed
        double finalBox = CalculateBoxSize(repaired);
        // The bool is false when pairs still overlap after maxAttempts.
        return (repaired, finalBox, false);
    }
    
    private static double CalculateBoxSize(PolygonPlacement[] placements)
    {
        double maxBox = 0;
        foreach (var p in placements)
        {
            if (p.TransformedVertices == null) continue;
            double[] bb = PolygonGeometry.GetBoundingBox(p.TransformedVertices);
            maxBox = Math.Max(maxBox, Math.Max(bb[2], bb[3]));
        }
        return maxBox;
    }
}
