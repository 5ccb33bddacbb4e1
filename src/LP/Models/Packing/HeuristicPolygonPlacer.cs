using System;
using System.Collections.Generic;

namespace LP.Models.Packing;

/// <summary>
/// Greedy heuristic polygon placement with overlap detection
/// </summary>
public static class HeuristicPolygonPlacer
{
    /// <summary>
    /// Greedy placement: place polygons one by one, trying rotations
    /// </summary>
    public static (PolygonPlacement[] placements, double boundingSize) PlaceGreedy(
        double[][] polygon, int n, double[] rotations)
    {
        var placements = new List<PolygonPlacement>();
        var placedPolygons = new List<double[][]>();

        // Get polygon bounding box for grid cell size
        var bbox = PolygonGeometry.GetBoundingBox(polygon);
        double polyW = bbox[2] - bbox[0];
        double polyH = bbox[3] - bbox[1];
        double polyArea = PolygonGeometry.GetPolygonArea(polygon);

        // Start with estimated grid size
        double gridCellSize = Math.Sqrt(polyArea * n) * 1.5; // Conservative estimate
        double maxDim = Math.Max(polyW, polyH) * Math.Ceiling(Math.Sqrt(n));
        // The larger of the area estimate and a square grid of bounding boxes is used as the
        // starting square side.
        double effectiveGridCellSize = Math.Max(gridCellSize, maxDim);

        // Greedy placement
        for (int i = 0; i < n; i++)
        {
            bool placed = false;
            // Try rotations in a different pattern
            var rotationOrder = GetRotationOrder(rotations, i);
            
            foreach (var rotation in rotationOrder)
            {
                var rotatedPoly = PolygonGeometry.RotatePolygon(polygon, rotation);
                var rotBbox = PolygonGeometry.GetBoundingBox(rotatedPoly);
                
                // Grid-based search for valid placement
                double step = Math.Min(polyW, polyH) * 0.2;
                
                // Scan starts where the rotated box touches the origin and goes row by row, so the
                // first free spot found is the lowest, then leftmost one.
                for (double testY = -rotBbox[1]; testY <= effectiveGridCellSize - rotBbox[3] + step && !placed; testY += step)
                {
                    for (double testX = -rotBbox[0]; testX <= effectiveGridCellSize - rotBbox[2] + step && !placed; testX += step)
                    {
                        var testPoly = PolygonGeometry.TransformPolygon(polygon, testX, testY, rotation);
                        var testBbox = PolygonGeometry.GetBoundingBox(testPoly);
                        
                        // Bound checks
                        if (testBbox[0] < 0 || testBbox[1] < 0 || 
                            testBbox[2] > effectiveGridCellSize || testBbox[3] > effectiveGridCellSize)
                            continue;
                        
                        // Check for overlaps using proper concave detection
                        bool hasOverlap = false;
                        foreach (var existing in placedPolygons)
                        {
                            if (PolygonGeometry.PolygonsOverlapConcave(testPoly, existing))
                            {
                                hasOverlap = true;
                                break;
                            }
                        }
                        
                        if (!hasOverlap)
                        {
                            placements.Add(new PolygonPlacement
                            {
                                Index = i,
                                X = testX,
                                Y = testY,
                                Rotation = rotation,
                                RotationIndex = Array.IndexOf(rotations, rotation),
                                TransformedVertices = testPoly
                            });
                            placedPolygons.Add(testPoly);
                            placed = true;
                        }
                    }
                }
            }
            
            // Fallback: grid growth if no placement found
            if (!placed)
            {
                effectiveGridCellSize *= 1.2;
                i--; // Retry this polygon
                
                // Once the square exceeds polyW * n, growth stops and this shape gets its grid
                // column, just above everything placed so far, so that it overlaps none of them.
                if (effectiveGridCellSize > polyW * n)
                {
                    // Emergency fallback - place this polygon and move on
                    i++;
                    var fallback = CreateFallbackPlacement(i, n, polygon, rotations);
                    var slot = PolygonGeometry.GetBoundingBox(PolygonGeometry.TransformPolygon(polygon, fallback.X, fallback.Y, fallback.Rotation));
                    fallback.Y += placedPolygons.Select(p => PolygonGeometry.GetBoundingBox(p)[3]).DefaultIfEmpty(0).Max() - slot[1];
                    fallback.TransformedVertices = PolygonGeometry.TransformPolygon(polygon, fallback.X, fallback.Y, fallback.Rotation);
                    placements.Add(fallback);
                    placedPolygons.Add(fallback.TransformedVertices);
                }
            }
        }

        // Calculate final bounding size
        double finalSize = 0;
        foreach (var p in placements)
        {
            // Every placement, the fallbacks too, carries its vertices.
            if (p.TransformedVertices != null)
            {
                var bb = PolygonGeometry.GetBoundingBox(p.TransformedVertices);
                finalSize = Math.Max(finalSize, Math.Max(bb[2], bb[3]));
            }
        }
        
        return (placements.ToArray(), finalSize);
    }
    
    private static double[] GetRotationOrder(double[] rotations, int index)
    {
        // Try rotations in order that varies with index for diversity
        if (rotations.Length <= 1)
            return rotations;
        
        var order = new double[rotations.Length];
        // Odd indices start halfway through the list; with rotations 0, 90, 180, 270 index 1 tries
        // 180 first.
        int offset = (index % 2) * (rotations.Length / 2);
        for (int i = 0; i < rotations.Length; i++)
        {
            order[i] = rotations[(i + offset) % rotations.Length];
        }
        return order;
    }
    
    private static PolygonPlacement CreateFallbackPlacement(int index, int total, 
        double[][] polygon, double[] rotations)
    {
        // Slots form a ceil(sqrt(total)) square grid with cells 10% larger than the largest
        // bounding side, centred in each cell.
        int gridSize = (int)Math.Ceiling(Math.Sqrt(total));
        int row = index / gridSize;
        int col = index % gridSize;
        
        var bbox = PolygonGeometry.GetBoundingBox(polygon);
        double cellSize = Math.Max(bbox[2] - bbox[0], bbox[3] - bbox[1]) * 1.1;
        
        return new PolygonPlacement
        {
            Index = index,
            X = col * cellSize + cellSize / 2,
            Y = row * cellSize + cellSize / 2,
            Rotation = rotations[index % rotations.Length],
            RotationIndex = index % rotations.Length
        };
    }
}
