using System;
using System.Collections.Generic;
using System.Linq;

namespace LP.Models.Packing;

/// <summary>
/// Pre-tuned placement patterns for common cases
/// </summary>
public static class PatternLibrary
{
    /// <summary>
    /// 2 trees: 2-tree pattern
    /// </summary>
    public static (double x, double y, double rotation)[] GetTwoTreePattern()
    {
        return new (double, double, double)[]
        {
            (0.35, 0.5, 0),
            (0.65, 0.5, 180)
        };
    }

    /// <summary>
    /// 4 trees: 4-tree pattern
    /// </summary>
    public static (double x, double y, double rotation)[] GetFourTreePattern()
    {
        return new (double, double, double)[]
        {
            (0.25, 0.25, 0),
            (0.75, 0.25, 180),
            (0.25, 0.75, 180),
            (0.75, 0.75, 0)
        };
    }

    /// <summary>
    /// 6 trees: 6-tree pattern
    /// </summary>
    public static (double x, double y, double rotation)[] GetSixTreePattern()
    {
        return new (double, double, double)[]
        {
            (0.2, 0.33, 0),
            (0.8, 0.33, 180),
            (0.2, 0.67, 180),
            (0.8, 0.67, 0),
            (0.5, 0.17, 90),
            (0.5, 0.83, 270)
        };
    }

    /// <summary>
    /// 8 trees: 8-tree pattern
    /// </summary>
    public static (double x, double y, double rotation)[] GetEightTreePattern()
    {
        return new (double, double, double)[]
        {
            (0.15, 0.25, 0),
            (0.4, 0.25, 180),
            (0.6, 0.25, 0),
            (0.85, 0.25, 180),
            (0.15, 0.75, 180),
            (0.4, 0.75, 0),
            (0.6, 0.75, 180),
            (0.85, 0.75, 0)
        };
    }

    /// <summary>
    /// Get best pattern for tree count (falls back to 4-tree for unknown counts)
    /// </summary>
    public static (double x, double y, double rotation)[] GetBestPatternForN(int n)
    {
        // Counts above 8 fall back to the 4-item pattern, which TilePattern repeats.
        return n switch
        {
            <= 2 => GetTwoTreePattern(),
            <= 4 => GetFourTreePattern(),
            <= 6 => GetSixTreePattern(),
            <= 8 => GetEightTreePattern(),
            _ => GetFourTreePattern() // Fallback
        };
    }

    /// <summary>
    /// Tile a pattern across a grid
    /// </summary>
    public static PolygonPlacement[] TilePattern(
        (double x, double y, double rotation)[] basePattern,
        int n,
        double[][] polygon,
        double[] allowedRotations)
    {
        var placements = new List<PolygonPlacement>();
        int patternSize = basePattern.Length;
        // For n 10 with a 4-item pattern this gives 3 repeats on a 2 by 2 grid, and placement
        // stops after 10 items.
        int repeats = (int)Math.Ceiling((double)n / patternSize);
        int gridSize = (int)Math.Ceiling(Math.Sqrt(repeats));

        // Pattern repeats on a unit cell
        double maxX = 1, maxY = 1;
        
        int placedCount = 0;
        for (int gy = 0; gy < gridSize && placedCount < n; gy++)
        {
            for (int gx = 0; gx < gridSize && placedCount < n; gx++)
            {
                foreach (var (baseX, baseY, baseRotation) in basePattern)
                {
                    if (placedCount >= n) break;

                    // Find closest allowed rotation
                    double rot = FindClosestRotation(baseRotation, allowedRotations);

                    placements.Add(new PolygonPlacement
                    {
                        Index = placedCount,
                        X = gx * maxX + baseX,
                        Y = gy * maxY + baseY,
                        Rotation = rot,
                        RotationIndex = Array.IndexOf(allowedRotations, rot)
                    });
                    placedCount++;
                }
            }
        }

        return placements.ToArray();
    }

    private static double FindClosestRotation(double target, double[] allowed)
    {
        double best = allowed[0];
        double bestDist = double.MaxValue;

        foreach (var rot in allowed)
        {
            double dist = Math.Abs(rot - target);
            // Wraparound only holds for angles within one turn; 350 and 10 measure 20 apart.
            dist = Math.Min(dist, 360 - dist); // Handle wraparound
            if (dist < bestDist)
            {
                bestDist = dist;
                best = rot;
            }
        }
        return best;
    }

    /// <summary>
    /// Generate progressive hints from partial solution
    /// Takes a partial solution and suggests where to place the NEXT polygon
    /// </summary>
    public static PolygonPlacement[] GenerateHintsFromPrevious(
        PolygonPlacement[] previousSolution,
        double[][] polygon,
        double[] rotations)
    {
        if (previousSolution == null || previousSolution.Length == 0)
            return Array.Empty<PolygonPlacement>();

        // Copy previous solution as hints
        var hints = previousSolution.Select(p => new PolygonPlacement
        {
            Index = p.Index,
            X = p.X,
            Y = p.Y,
            Rotation = p.Rotation,
            RotationIndex = p.RotationIndex
        }).ToList();

        // Add suggested placement for next polygon (beside the last)
        var last = previousSolution.Last();
        var bbox = PolygonGeometry.GetBoundingBox(polygon);
        double polySize = Math.Max(bbox[2] - bbox[0], bbox[3] - bbox[1]);

        // Suggest next polygon at offset from last
        int nextIndex = previousSolution.Length;
        // Picks the rotation half the list away from the last one's; with a RotationIndex of -1
        // the index can go negative and throw.
        double suggestedRotation = rotations[(last.RotationIndex + rotations.Length / 2) % rotations.Length];

        hints.Add(new PolygonPlacement
        {
            Index = nextIndex,
            X = last.X + polySize * 0.6,
            Y = last.Y,
            Rotation = suggestedRotation,
            RotationIndex = Array.IndexOf(rotations, suggestedRotation)
        });

        return hints.ToArray();
    }
}
