using System;
using System.Collections.Generic;
using System.Linq;

namespace LP.Models.Packing;

/// <summary>
/// Polygon geometry utilities for packing algorithms
/// </summary>
public static class PolygonGeometry
{
    /// <summary>
    /// Rotate polygon vertices by angle (degrees) around origin
    /// </summary>
    public static double[][] RotatePolygon(double[][] vertices, double angleDegrees)
    {
        // Rotation is counter-clockwise for positive angles in a y-up frame; 90 degrees maps (1,
        // 0) to (0, 1), up to floating-point error in cos.
        double angleRad = angleDegrees * Math.PI / 180;
        double cos = Math.Cos(angleRad);
        double sin = Math.Sin(angleRad);

        var rotated = new double[vertices.Length][];
        for (int i = 0; i < vertices.Length; i++)
        {
            double x = vertices[i][0];
            double y = vertices[i][1];
            // Each vertex gets a new array, so the input polygon is never modified and the result
            // can be stored or offset freely.
            rotated[i] = new double[] {
                x * cos - y * sin,
                x * sin + y * cos
            };
        }
        return rotated;
    }

    /// <summary>
    /// Get bounding box of polygon: [minX, minY, maxX, maxY]
    /// </summary>
    public static double[] GetBoundingBox(double[][] vertices)
    {
        // Starting at MaxValue/MinValue means an empty polygon yields an inverted box (min greater
        // than max) rather than throwing; callers relying on width get a negative value.
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;

        foreach (var v in vertices)
        {
            minX = Math.Min(minX, v[0]);
            minY = Math.Min(minY, v[1]);
            maxX = Math.Max(maxX, v[0]);
            maxY = Math.Max(maxY, v[1]);
        }

        // Order is fixed as minX, minY, maxX, maxY; every caller indexes [0]..[3] by this layout.
        return new double[] { minX, minY, maxX, maxY };
    }

    /// <summary>
    /// Calculate polygon area using shoelace formula
    /// </summary>
    public static double GetPolygonArea(double[][] vertices)
    {
        double area = 0;
        int n = vertices.Length;
        for (int i = 0; i < n; i++)
        {
            // The modulo wraps the last vertex back to the first, so the polygon must not repeat
            // its first vertex at the end or that edge is counted twice as zero length (harmless
            // here, but not in edge-based code).
            int j = (i + 1) % n;
            area += vertices[i][0] * vertices[j][1];
            area -= vertices[j][0] * vertices[i][1];
        }
        // Abs makes the result independent of winding; for the unit square (0,0),(1,0),(1,1),(0,1)
        // the sum is 2, giving area 1.
        return Math.Abs(area) / 2;
    }

    /// <summary>
    /// Transform polygon: rotate then translate
    /// </summary>
    public static double[][] TransformPolygon(double[][] localVertices, double x, double y, double angleDegrees)
    {
        // First rotate
        var rotated = RotatePolygon(localVertices, angleDegrees);
        
        // Then translate
        var transformed = new double[rotated.Length][];
        for (int i = 0; i < rotated.Length; i++)
        {
            transformed[i] = new double[] {
                rotated[i][0] + x,
                rotated[i][1] + y
            };
        }
        return transformed;
    }

    /// <summary>
    /// Check if two convex polygons overlap using SAT (Separating Axis Theorem)
    /// </summary>
    public static bool PolygonsOverlap(double[][] poly1, double[][] poly2)
    {
        // Check axes from polygon 1
        if (HasSeparatingAxis(poly1, poly2))
            return false;
        
        // Check axes from polygon 2
        if (HasSeparatingAxis(poly2, poly1))
            return false;

        // This test is exact only for convex shapes; for a concave shape it can report overlap
        // inside a notch where none exists.
        return true; // No separating axis found = overlap
    }

    private static bool HasSeparatingAxis(double[][] poly1, double[][] poly2)
    {
        int n = poly1.Length;
        for (int i = 0; i < n; i++)
        {
            // Get edge normal
            int j = (i + 1) % n;
            double edgeX = poly1[j][0] - poly1[i][0];
            double edgeY = poly1[j][1] - poly1[i][1];
            
            // Edges shorter than 1e-6 give a near-zero normal whose projections would always
            // overlap, so they are skipped rather than used as axes.
            if (edgeX * edgeX + edgeY * edgeY < 1e-12) continue; // Degenerate edge
            
            // Normal is perpendicular to edge
            double axisX = -edgeY;
            // The normal is not normalized; the comparison only needs relative order of
            // projections, so scaling does not change the result.
            double axisY = edgeX;
            
            // Project both polygons onto axis
            var (min1, max1) = ProjectPolygon(poly1, axisX, axisY);
            var (min2, max2) = ProjectPolygon(poly2, axisX, axisY);
            
            // If projections don't overlap, we found a separating axis
            if (max1 < min2 || max2 < min1)
                return true;
        }
        return false;
    }

    private static (double, double) ProjectPolygon(double[][] poly, double axisX, double axisY)
    {
        double min = double.MaxValue;
        double max = double.MinValue;
        
        foreach (var v in poly)
        {
            double proj = v[0] * axisX + v[1] * axisY;
            min = Math.Min(min, proj);
            max = Math.Max(max, proj);
        }
        
        return (min, max);
    }

    /// <summary>
    /// Check if point is inside polygon using ray casting
    /// </summary>
    public static bool PointInPolygon(double px, double py, double[][] polygon)
    {
        // Each crossing of a horizontal ray toward +x flips parity; an odd count means inside.
        bool inside = false;
        int n = polygon.Length;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            double xi = polygon[i][0], yi = polygon[i][1];
            double xj = polygon[j][0], yj = polygon[j][1];
            
            // The first condition guarantees yi != yj, so the division below never divides by
            // zero; points exactly on an edge may land either way.
            if (((yi > py) != (yj > py)) &&
                (px < (xj - xi) * (py - yi) / (yj - yi) + xi))
            {
                inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>
    /// Check if two line segments intersect
    /// </summary>
    public static bool SegmentsIntersect(
        double ax1, double ay1, double ax2, double ay2,
        double bx1, double by1, double bx2, double by2)
    {
        double d1 = Direction(bx1, by1, bx2, by2, ax1, ay1);
        double d2 = Direction(bx1, by1, bx2, by2, ax2, ay2);
        double d3 = Direction(ax1, ay1, ax2, ay2, bx1, by1);
        double d4 = Direction(ax1, ay1, ax2, ay2, bx2, by2);

        // Strict signs require a proper crossing; touching at an endpoint or collinear cases fall
        // through to the checks below.
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
            ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
        {
            return true;
        }

        // Check for collinear overlap
        if (Math.Abs(d1) < 1e-10 && OnSegment(bx1, by1, bx2, by2, ax1, ay1)) return true;
        if (Math.Abs(d2) < 1e-10 && OnSegment(bx1, by1, bx2, by2, ax2, ay2)) return true;
        if (Math.Abs(d3) < 1e-10 && OnSegment(ax1, ay1, ax2, ay2, bx1, by1)) return true;
        if (Math.Abs(d4) < 1e-10 && OnSegment(ax1, ay1, ax2, ay2, bx2, by2)) return true;

        return false;
    }

    private static double Direction(double px, double py, double qx, double qy, double rx, double ry)
    {
        // Cross product of (q - p) and (r - p): positive when r is left of p->q, negative when
        // right, zero when collinear.
        return (qx - px) * (ry - py) - (rx - px) * (qy - py);
    }

    private static bool OnSegment(double px, double py, double qx, double qy, double rx, double ry)
    {
        return rx >= Math.Min(px, qx) && rx <= Math.Max(px, qx) &&
               ry >= Math.Min(py, qy) && ry <= Math.Max(py, qy);
    }

    /// <summary>
    /// Check if two polygons overlap using edge-edge intersection (handles concave)
    /// This is the CORE algorithm for concave polygon collision detection
    /// </summary>
    public static bool PolygonsOverlapConcave(double[][] poly1, double[][] poly2)
    {
        // Cost is O(n1 * n2) segment tests plus point tests; callers run this once per grid
        // sample, so it dominates their run time.
        int n1 = poly1.Length;
        int n2 = poly2.Length;
        
        // Check for edge intersections between ALL pairs of edges
        for (int i = 0; i < n1; i++)
        {
            int iNext = (i + 1) % n1;
            for (int j = 0; j < n2; j++)
            {
                int jNext = (j + 1) % n2;
                
                if (SegmentsIntersect(
                    poly1[i][0], poly1[i][1], poly1[iNext][0], poly1[iNext][1],
                    poly2[j][0], poly2[j][1], poly2[jNext][0], poly2[jNext][1]))
                {
                    return true;
                }
            }
        }
        
        // Check if any vertex of poly1 is inside poly2
        foreach (var v in poly1)
        {
            if (PointInPolygon(v[0], v[1], poly2)) return true;
        }
        
        // Check if any vertex of poly2 is inside poly1
        foreach (var v in poly2)
        {
            if (PointInPolygon(v[0], v[1], poly1)) return true;
        }
        
        return false;
    }

    /// <summary>
    /// Grid sampling: compute valid placement offsets of B relative to A
    /// </summary>
    public static List<(int deltaX, int deltaY)> ComputeValidPlacements(
        double[][] polyA, double rotationA,
        double[][] polyB, double rotationB,
        int gridSize, int scaleFactor)
    {
        var rotatedA = RotatePolygon(polyA, rotationA);
        var rotatedB = RotatePolygon(polyB, rotationB);
        
        var boundsA = GetBoundingBox(rotatedA);
        var boundsB = GetBoundingBox(rotatedB);
        
        // The half sum of both widths plus 0.1 bounds the offsets sampled; B at offsets beyond
        // this is not tested at all.
        double rangeX = (boundsA[2] - boundsA[0] + boundsB[2] - boundsB[0]) / 2 + 0.1;
        double rangeY = (boundsA[3] - boundsA[1] + boundsB[3] - boundsB[1]) / 2 + 0.1;
        
        var validOffsets = new List<(int, int)>();
        // gridSize is samples per unit length; gridSize 10 gives a 0.1 step, so a 2 by 2 range
        // costs roughly 41 by 41 overlap tests.
        double step = 1.0 / gridSize;
        
        for (double dx = -rangeX; dx <= rangeX; dx += step)
        {
            for (double dy = -rangeY; dy <= rangeY; dy += step)
            {
                var offsetB = new double[rotatedB.Length][];
                for (int i = 0; i < rotatedB.Length; i++)
                {
                    offsetB[i] = new double[] { rotatedB[i][0] + dx, rotatedB[i][1] + dy };
                }
                
                // Use concave-aware overlap detection
                if (!PolygonsOverlapConcave(rotatedA, offsetB))
                {
                    // Offsets are truncated toward zero after scaling, so distinct samples can map
                    // to the same integer pair and duplicates are possible.
                    validOffsets.Add(((int)(dx * scaleFactor), (int)(dy * scaleFactor)));
                }
            }
        }
        
        return validOffsets;
    }

    /// <summary>
    /// Compute forbidden placement grid for bulk sharing
    /// </summary>
    public static bool[,] ComputeForbiddenGrid(
        double[][] polyA, double rotationA,
        double[][] polyB, double rotationB,
        int gridWidth, int gridHeight)
    {
        var forbidden = new bool[gridWidth, gridHeight];
        var rotatedA = RotatePolygon(polyA, rotationA);
        var rotatedB = RotatePolygon(polyB, rotationB);
        
        var boundsA = GetBoundingBox(rotatedA);
        var boundsB = GetBoundingBox(rotatedB);
        
        // Range of possible offsets
        double rangeX = boundsA[0] - boundsB[2] - 0.01;
        // The range spans every offset at which the two boxes could touch, padded by 0.01 on each
        // side so edge contact is sampled.
        double maxRangeX = boundsA[2] - boundsB[0] + 0.01;
        double rangeY = boundsA[1] - boundsB[3] - 0.01;
        double maxRangeY = boundsA[3] - boundsB[1] + 0.01;
        
        // Cell gx covers offset rangeX + gx * stepX; the far end maxRangeX itself is never sampled
        // because gx stops at gridWidth - 1.
        double stepX = (maxRangeX - rangeX) / gridWidth;
        double stepY = (maxRangeY - rangeY) / gridHeight;
        
        for (int gx = 0; gx < gridWidth; gx++)
        {
            for (int gy = 0; gy < gridHeight; gy++)
            {
                double dx = rangeX + gx * stepX;
                double dy = rangeY + gy * stepY;
                
                var offsetB = new double[rotatedB.Length][];
                for (int i = 0; i < rotatedB.Length; i++)
                {
                    offsetB[i] = new double[] { rotatedB[i][0] + dx, rotatedB[i][1] + dy };
                }
                
                forbidden[gx, gy] = PolygonsOverlapConcave(rotatedA, offsetB);
            }
        }
        
        return forbidden;
    }
    
    /// <summary>
    /// Reflect polygon through origin: (x, y) -> (-x, -y)
    /// Used for NFP computation where we need -B
    /// </summary>
    public static double[][] ReflectPolygon(double[][] polygon)
    {
        var reflected = new double[polygon.Length][];
        for (int i = 0; i < polygon.Length; i++)
        {
            reflected[i] = new double[] { -polygon[i][0], -polygon[i][1] };
        }
        // A point reflection keeps the counter-clockwise winding, so the order stays.
        return reflected;
    }
    
    /// <summary>
    /// Compute Minkowski sum of two convex polygons
    /// by merging their edge vectors
    /// </summary>
    public static double[][] MinkowskiSumConvex(double[][] polyA, double[][] polyB)
    {
        var edgesA = GetEdgeVectors(polyA);
        var edgesB = GetEdgeVectors(polyB);
        
        // Start with the combined lowest vertex (lowest y, then lowest x) of each
        int i = LowestVertex(polyA), j = LowestVertex(polyB);
        double startX = polyA[i][0] + polyB[j][0];
        double startY = polyA[i][1] + polyB[j][1];
        var result = new List<double[]> { new double[] { startX, startY } };
        
        double x = startX, y = startY;
        
        // Merge edge vectors in sorted angle order
        for (int usedA = 0, usedB = 0; usedA < edgesA.Count || usedB < edgesB.Count; )
        {
            var edgeA = edgesA[i];
            var edgeB = edgesB[j];
            
            // Sign of the cross product picks which edge comes first by angle; zero means parallel
            // edges, and both indices advance. Once one polygon's edges are used, the other's follow.
            double crossZ = usedB == edgesB.Count ? 1 : usedA == edgesA.Count ? -1 :
                edgeA.dx * edgeB.dy - edgeA.dy * edgeB.dx;
            
            if (crossZ >= 0) { x += edgeA.dx; y += edgeA.dy; i = (i + 1) % edgesA.Count; usedA++; }
            if (crossZ <= 0) { x += edgeB.dx; y += edgeB.dy; j = (j + 1) % edgesB.Count; usedB++; }
            result.Add(new double[] { x, y });
        }
        
        // Close the polygon
        if (result.Count > 1)
        {
            var first = result[0];
            var last = result[result.Count - 1];
            if (Math.Abs(first[0] - last[0]) > 1e-9 || Math.Abs(first[1] - last[1]) > 1e-9)
            {
                result.Add(new double[] { first[0], first[1] });
            }
        }
        
        return result.ToArray();
    }
    
    private static int LowestVertex(double[][] polygon)
    {
        int lowest = 0;
        for (int k = 1; k < polygon.Length; k++)
        {
            if (polygon[k][1] < polygon[lowest][1] || (polygon[k][1] == polygon[lowest][1] && polygon[k][0] < polygon[lowest][0]))
                lowest = k;
        }
        return lowest;
    }
    
    private static List<(double dx, double dy)> GetEdgeVectors(double[][] polygon)
    {
        var edges = new List<(double, double)>();
        int n = polygon.Length;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            edges.Add((polygon[j][0] - polygon[i][0], polygon[j][1] - polygon[i][1]));
        }
        return edges;
    }
    
    /// <summary>
    /// Compute No-Fit Polygon (NFP) for two polygons
    /// NFP(A, B) represents all positions where B placed relative to A would overlap A
    /// </summary>
    public static double[][]? ComputeNFP(double[][] polyA, double[][] polyB, int resolution = 100)
    {
        var reflectedB = ReflectPolygon(polyB);
        
        // Only the convex path uses the reflected B; the sampling path below takes B as given and
        // works on offsets directly.
        if (IsConvex(polyA) && IsConvex(reflectedB))
        {
            return MinkowskiSumConvex(polyA, reflectedB);
        }
        
        return ComputeNFPBySampling(polyA, polyB, resolution);
    }
    
    /// <summary>
    /// Check if polygon is convex
    /// </summary>
    public static bool IsConvex(double[][] polygon)
    {
        int n = polygon.Length;
        // Fewer than three vertices are treated as not convex, which routes such input to
        // sampling.
        if (n < 3) return false;
        
        int sign = 0;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            int k = (i + 2) % n;
            
            double dx1 = polygon[j][0] - polygon[i][0];
            double dy1 = polygon[j][1] - polygon[i][1];
            double dx2 = polygon[k][0] - polygon[j][0];
            double dy2 = polygon[k][1] - polygon[j][1];
            
            double cross = dx1 * dy2 - dy1 * dx2;
            
            // Near-collinear turns are ignored so straight runs of vertices do not break the sign
            // test.
            if (Math.Abs(cross) > 1e-10)
            {
                int currentSign = cross > 0 ? 1 : -1;
                if (sign == 0) sign = currentSign;
                else if (sign != currentSign) return false;
            }
        }
        
        return true;
    }
    
    /// <summary>
    /// Compute NFP by sampling placements (for concave polygons)
    /// </summary>
    private static double[][] ComputeNFPBySampling(double[][] polyA, double[][] polyB, int resolution = 100)
    {
        var boundsA = GetBoundingBox(polyA);
        var boundsB = GetBoundingBox(polyB);
        
        double minOffsetX = boundsA[0] - boundsB[2];
        double maxOffsetX = boundsA[2] - boundsB[0];
        double minOffsetY = boundsA[1] - boundsB[3];
        double maxOffsetY = boundsA[3] - boundsB[1];
        
        // resolution 100 samples a 101 by 101 grid, i.e. 10201 overlap tests per call.
        double stepX = (maxOffsetX - minOffsetX) / resolution;
        double stepY = (maxOffsetY - minOffsetY) / resolution;
        
        var boundaryPoints = new List<double[]>();
        var overlapMap = new bool[resolution + 1, resolution + 1];
        
        for (int ix = 0; ix <= resolution; ix++)
        {
            for (int iy = 0; iy <= resolution; iy++)
            {
                double dx = minOffsetX + ix * stepX;
                double dy = minOffsetY + iy * stepY;
                
                var offsetB = new double[polyB.Length][];
                for (int i = 0; i < polyB.Length; i++)
                {
                    offsetB[i] = new double[] { polyB[i][0] + dx, polyB[i][1] + dy };
                }
                
                overlapMap[ix, iy] = PolygonsOverlapConcave(polyA, offsetB);
            }
        }
        
        for (int ix = 0; ix < resolution; ix++)
        {
            for (int iy = 0; iy < resolution; iy++)
            {
                bool c00 = overlapMap[ix, iy];
                bool c10 = overlapMap[ix + 1, iy];
                bool c01 = overlapMap[ix, iy + 1];
                bool c11 = overlapMap[ix + 1, iy + 1];
                
                // A cell whose four corners disagree straddles the overlap boundary; its centre is
                // taken as a boundary point.
                if (c00 != c10 || c00 != c01 || c00 != c11)
                {
                    double dx = minOffsetX + (ix + 0.5) * stepX;
                    double dy = minOffsetY + (iy + 0.5) * stepY;
                    boundaryPoints.Add(new double[] { dx, dy });
                }
            }
        }
        
        // With too few boundary points the full offset box is returned, which marks every sampled
        // offset as overlapping.
        if (boundaryPoints.Count < 3)
        {
            return new double[][] {
                new double[] { minOffsetX, minOffsetY },
                new double[] { maxOffsetX, minOffsetY },
                new double[] { maxOffsetX, maxOffsetY },
                new double[] { minOffsetX, maxOffsetY }
            };
        }
        
        double centerX = boundaryPoints.Average(p => p[0]);
        double centerY = boundaryPoints.Average(p => p[1]);
        
        // Sorting by angle around the centroid gives a single loop only when the region is
        // star-shaped about that centroid; other shapes produce a self-crossing outline.
        return boundaryPoints.OrderBy(p => Math.Atan2(p[1] - centerY, p[0] - centerX)).ToArray();
    }
    
    /// <summary>
    /// Compute NFP for polygon with two different rotations
    /// </summary>
    public static double[][]? ComputeNFPForRotations(double[][] polygon, 
        double rotationA, double rotationB, int resolution = 100)
    {
        var rotatedA = RotatePolygon(polygon, rotationA);
        var rotatedB = RotatePolygon(polygon, rotationB);
        
        return ComputeNFP(rotatedA, rotatedB, resolution);
    }
    
    /// <summary>
    /// Check if point is inside NFP polygon or on its boundary
    /// </summary>
    public static bool IsInsideNFP(double px, double py, double[][] nfp)
    {
        return PointInPolygon(px, py, nfp) || IsOnNFPBoundary(px, py, nfp);
    }
    
    /// <summary>
    /// Check if a point is exactly on the NFP boundary
    /// </summary>
    /// <param name="px">Point X</param>
    /// <param name="py">Point Y</param>
    /// <param name="nfp">NFP polygon</param>
    /// <param name="tolerance">Distance tolerance for being "on" the edge (default: relative tolerance based on NFP size)</param>
    public static bool IsOnNFPBoundary(double px, double py, double[][] nfp, double tolerance = 0)
    {
        // Use relative tolerance if not specified - more reliable than fixed epsilon
        if (tolerance <= 0)
        {
            var bounds = GetBoundingBox(nfp);
            double sizeX = bounds[2] - bounds[0];
            double sizeY = bounds[3] - bounds[1];
            double normSize = Math.Sqrt(sizeX * sizeX + sizeY * sizeY);
            // Tolerance is 0.01% of the diagonal with a floor of 0.0001; a 10 by 10 region gives
            // about 0.0014.
            tolerance = Math.Max(0.0001, normSize * 0.0001); // 0.01% of NFP diagonal, min 0.0001
        }
        
        int n = nfp.Length;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            double dist = PointToSegmentDistance(px, py, nfp[i][0], nfp[i][1], nfp[j][0], nfp[j][1]);
            if (dist < tolerance)
            {
                return true;
            }
        }
        return false;
    }
    
    /// <summary>
    /// Distance from point to line segment
    /// </summary>
    public static double PointToSegmentDistance(double px, double py, 
        double x1, double y1, double x2, double y2)
    {
        double dx = x2 - x1;
        double dy = y2 - y1;
        double lenSq = dx * dx + dy * dy;
        
        if (lenSq < 1e-12)
        {
            // Segment is a point
            return Math.Sqrt((px - x1) * (px - x1) + (py - y1) * (py - y1));
        }
        
        // t is clamped to [0, 1] so the nearest point stays on the segment rather than on its
        // infinite line.
        double t = Math.Max(0, Math.Min(1, ((px - x1) * dx + (py - y1) * dy) / lenSq));
        double projX = x1 + t * dx;
        double projY = y1 + t * dy;
        
        return Math.Sqrt((px - projX) * (px - projX) + (py - projY) * (py - projY));
    }
    
    /// <summary>
    /// Get minimum distance from NFP boundary to origin
    /// This is useful for computing safe placement distance
    /// </summary>
    public static double GetMinDistanceFromNFPBoundary(double[][] nfp)
    {
        // An empty input returns double.MaxValue.
        double minDist = double.MaxValue;
        int n = nfp.Length;
        
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            double dist = PointToSegmentDistance(0, 0, nfp[i][0], nfp[i][1], nfp[j][0], nfp[j][1]);
            minDist = Math.Min(minDist, dist);
        }
        
        return minDist;
    }
    
    /// <summary>
    /// Get halfplanes (edge normals) from NFP edges for fast placement checking
    /// Each halfplane is represented as (normal_x, normal_y, distance)
    /// </summary>
    public static List<(double nx, double ny, double dist)> GetNFPHalfplanes(double[][] nfp)
    {
        var halfplanes = new List<(double, double, double)>();
        int n = nfp.Length;
        
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            double dx = nfp[j][0] - nfp[i][0];
            double dy = nfp[j][1] - nfp[i][1];
            
            // Outward normal of a counter-clockwise edge
            double nx = dy;
            double ny = -dx;
            
            // Normalize
            double len = Math.Sqrt(nx * nx + ny * ny);
            // For a zero-length edge the normal stays (0, 0) and dist becomes 0, so that entry is
            // satisfied by every point.
            if (len > 1e-10)
            {
                nx /= len;
                ny /= len;
            }
            
            // Distance from origin to this edge plane
            double dist = nx * nfp[i][0] + ny * nfp[i][1];
            
            halfplanes.Add((nx, ny, dist));
        }
        
        return halfplanes;
    }
}
