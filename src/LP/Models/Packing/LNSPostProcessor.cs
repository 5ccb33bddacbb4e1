/*
 * Improves a packing by choosing a small subset of placements, randomly jittering only those while
 * the rest stay fixed, and keeping the change when the largest bounding-box coordinate shrinks.
 * Improve drives the rounds and picks one of three selection strategies based on the round number.
 * OptimizeNeighborhood runs the perturb-and-check search, using IsPlacementValid for collisions
 * and CalculateBoxSize as the score. Past the early exit, all work is done on clones, so the
 * caller's placements are left untouched. The search stops after maxIterations rounds or after
 * five rounds in a row with no gain.
 */
using System.Diagnostics;

namespace LP.Models.Packing;

/// <summary>
/// Large Neighborhood Search (LNS) for packing optimization
/// Similar to SA but destroys random subsets of items and repacks them
/// </summary>
public static class LNSPostProcessor
{
    /// <summary>
    /// Returns the best placements found, their box size and the number of rounds that improved it;
    /// timePerIteration is in seconds, because it is compared against elapsed seconds in
    /// OptimizeNeighborhood.
    /// </summary>
    public static (PolygonPlacement[] placements, double boxSize, int improvements) Improve(
        PolygonPlacement[] placements,
        double[][] polygon,
        double[] rotations,
        double currentBoxSize,
        int neighborhoodSize = 5,  // Default to 5 for better quality
        int maxIterations = 20,
        double timePerIteration = 5.0)
    {
        // With no more items than the neighborhood size there is nothing to hold fixed. For
        // example, 5 placements with neighborhoodSize 5 return at once, as given, with zero
        // improvements.
        if (placements == null || placements.Length <= neighborhoodSize)
            return (placements ?? Array.Empty<PolygonPlacement>(), currentBoxSize, 0);
        
        var current = placements.Select(p => p.Clone()).ToArray();
        double currentBox = currentBoxSize;
        int improvements = 0;
        int stagnation = 0;
        // The fixed seed makes the choice of neighborhoods repeatable, but OptimizeNeighborhood
        // draws from an unseeded Random, so whole runs can still differ.
        var rng = new Random(42);
        
        for (int iter = 0; iter < maxIterations && stagnation < 5; iter++)
        {
            // Select neighborhood using controlled random selection to prevent stagnation
            var neighborhood = SelectNeighborhood(current, neighborhoodSize, rng, iter);
            
            // Optimize the selected neighborhood
            var (optimized, box) = OptimizeNeighborhood(current, neighborhood, polygon, rotations, currentBox, timePerIteration);
            
            // Check if improved
            if (box < currentBox - 0.000001)
            {
                // Gains of 1e-6 or less count as no gain, so floating-point noise cannot reset the
                // stagnation counter.
                current = optimized;
                currentBox = box;
                improvements++;
                stagnation = 0;
                Console.Error.WriteLine($"[LNS] Iter {iter}: Improved to box={currentBox:F4} (neighborhood: {string.Join(",", neighborhood)})");
            }
            else
            {
                // Five failed rounds in a row end the loop early, even if maxIterations has not
                // been reached.
                stagnation++;
            }
        }
        
        // Final transformation update
        for (int i = 0; i < current.Length; i++)
        {
            // Vertices are rebuilt from X, Y and Rotation for every item, so the returned shapes
            // match the final positions even where vertices were null.
            current[i].TransformedVertices = PolygonGeometry.TransformPolygon(
                polygon, current[i].X, current[i].Y, current[i].Rotation);
        }
        
        return (current, currentBox, improvements);
    }
    
    /// <summary>
    /// Select neighborhood using multiple strategies to avoid getting stuck
    /// </summary>
    private static int[] SelectNeighborhood(PolygonPlacement[] placements, int k, Random random, int iteration)
    {
        int n = placements.Length;
        // Improve already ensures n > k, so this cap only matters for other callers.
        k = Math.Min(k, n);
        
        // Rotate between different selection strategies to escape local optima
        switch (iteration % 3)
        {
            // Rounds 0, 3, 6 and so on use boundary items, rounds 1, 4, 7 use a spatial cluster,
            // and all other rounds use a random pick.
            case 0: // Strategy 1: Boundary items (most constrained)
                return SelectBoundaryNeighborhood(placements, k);
                
            case 1: // Strategy 2: Clustered selection (spatially related items)
                return SelectClusteredNeighborhood(placements, k, random);
                
            default: // Strategy 3: Pure random (for diversification)
                // Sorting the indexes by random keys and taking the first k gives k distinct
                // random items.
                return Enumerable.Range(0, n).OrderBy(_ => random.Next()).Take(k).ToArray();
        }
    }
    
    /// <summary>
    /// Picks the k items that lie closest to any side of the square from the origin to the current
    /// largest coordinate.
    /// </summary>
    private static int[] SelectBoundaryNeighborhood(PolygonPlacement[] placements, int k)
    {
        double boxSize = 0;
        foreach (var p in placements)
        {
            if (p.TransformedVertices == null) continue;
            double[] bb = PolygonGeometry.GetBoundingBox(p.TransformedVertices);
            // The side of the square is the larger of the maximum x and maximum y over all items
            // that have vertices.
            boxSize = Math.Max(boxSize, bb[2]);
            boxSize = Math.Max(boxSize, bb[3]);
        }
        
        return placements
            .Select((p, i) => {
                // Items without vertices get the largest possible distance, so they sort last and
                // are picked only when k needs them.
                double dist = double.MaxValue;
                if (p.TransformedVertices != null)
                {
                    double[] bb = PolygonGeometry.GetBoundingBox(p.TransformedVertices);
                    // Takes the smallest gap to any of the four sides. For example, with boxSize
                    // 10 and bb [0.5, 2, 7, 9], the gaps are 3, 1, 0.5 and 2, so the distance is
                    // 0.5.
                    dist = Math.Min(Math.Min(boxSize - bb[2], boxSize - bb[3]), Math.Min(bb[0], bb[1]));
                }
                return new { Index = i, Distance = dist };
            })
            .OrderBy(x => x.Distance)
            .Take(k)
            .Select(x => x.Index)
            .ToArray();
    }
    
    /// <summary>
    /// Picks a random seed item plus the items whose positions lie nearest to it.
    /// </summary>
    private static int[] SelectClusteredNeighborhood(PolygonPlacement[] placements, int k, Random random)
    {
        // Pick random seed item and select k nearest neighbors
        int seedIdx = random.Next(placements.Length);
        var seed = placements[seedIdx];
        double seedX = seed.X, seedY = seed.Y;
        
        return placements
            .Select((p, i) => {
                // Squared distance gives the same order as true distance without a square root.
                // The seed itself scores 0, so it ranks first or tied for first.
                double dist = (p.X - seedX) * (p.X - seedX) + (p.Y - seedY) * (p.Y - seedY);
                return new { Index = i, Distance = dist };
            })
            .OrderBy(x => x.Distance)
            .Take(k)
            .Select(x => x.Index)
            .ToArray();
    }
    
    /// <summary>
    /// Optimize a selected neighborhood of items
    /// </summary>
    private static (PolygonPlacement[], double) OptimizeNeighborhood(
        PolygonPlacement[] placements,
        int[] neighborhoodIndices,
        double[][] polygon,
        double[] rotations,
        double targetBoxSize,
        double timeLimit)
    {
        // Works on a clone so that a failed search leaves the caller's array as it was.
        var result = placements.Select(p => p.Clone()).ToArray();
        // The search starts at the target size, so only strictly smaller boxes are accepted.
        double bestBox = targetBoxSize;
        
        var sw = Stopwatch.StartNew();
        var random = new Random();
        
        // Pre-compute bounds
        double[] polyBound = PolygonGeometry.GetBoundingBox(polygon);
        // The margin is the largest absolute bounding coordinate of the unplaced polygon. It keeps
        // item centres far enough from the box edges. For example, bounds [-1, -0.5, 1, 0.5] give
        // a margin of 1.
        double margin = Math.Max(
            Math.Max(Math.Abs(polyBound[0]), Math.Abs(polyBound[2])),
            Math.Max(Math.Abs(polyBound[1]), Math.Abs(polyBound[3]))
        );
        
        // Perturbation step size
        double posStep = Math.Max(0.01, targetBoxSize * 0.02);
        
        // Fixed items (not in neighborhood) - pre-transform their vertices
        var fixedIndices = Enumerable.Range(0, placements.Length)
            .Except(neighborhoodIndices)
            .ToHashSet();
        
        // Fixed items never move during this call, so their vertices are computed once, up front.
        var fixedPolygons = fixedIndices
            .Select(i => placements[i].TransformedVertices ?? 
                         PolygonGeometry.TransformPolygon(polygon, placements[i].X, placements[i].Y, placements[i].Rotation))
            .ToArray();
        
        int iterations = 0;
        
        // The search stops at the time limit (in seconds) or after 1000 rounds, whichever comes
        // first.
        while (sw.Elapsed.TotalSeconds < timeLimit && iterations < 1000)
        {
            iterations++;
            
            // Create candidate: perturb only neighborhood items
            var candidate = result.Select(p => p.Clone()).ToArray();
            
            // Items are updated in place in the candidate one by one, so later items are checked
            // against moves already accepted in this round.
            foreach (int idx in neighborhoodIndices)
            {
                var placement = candidate[idx];
                
                // Random perturbation
                double dx = (random.NextDouble() - 0.5) * posStep;
                // Each offset falls in [-posStep/2, posStep/2). For example, a target of 10 gives
                // posStep 0.2, so each move is at most about ±0.1 per axis.
                double dy = (random.NextDouble() - 0.5) * posStep;
                // There is a 30% chance of jumping to any allowed rotation; otherwise the current
                // rotation is kept.
                int rotIdx = random.NextDouble() < 0.3 ? 
                    random.Next(rotations.Length) : placement.RotationIndex;
                
                // The centre is clamped to [margin, target - margin]. The inner Max keeps this
                // range from inverting when target < 2 × margin, collapsing it to margin instead.
                // For example, target 10 and margin 1 give [1, 9].
                double newX = Math.Max(margin, Math.Min(
                    Math.Max(margin, targetBoxSize - margin), placement.X + dx));
                double newY = Math.Max(margin, Math.Min(
                    Math.Max(margin, targetBoxSize - margin), placement.Y + dy));
                
                var newPlacement = new PolygonPlacement
                {
                    Index = placement.Index,
                    X = newX,
                    Y = newY,
                    Rotation = rotations[rotIdx],
                    RotationIndex = rotIdx
                };
                newPlacement.TransformedVertices = PolygonGeometry.TransformPolygon(
                    polygon, newX, newY, newPlacement.Rotation);
                
                // Check bounds
                double[] bb = PolygonGeometry.GetBoundingBox(newPlacement.TransformedVertices);
                // Moves that leave the box by more than 0.001 are skipped, so that item keeps its
                // previous placement this round.
                if (bb[0] < -0.001 || bb[1] < -0.001 || 
                    bb[2] > targetBoxSize + 0.001 || 
                    bb[3] > targetBoxSize + 0.001)
                    continue;
                
                // Check collisions against fixed items and other neighborhood items
                if (IsPlacementValid(newPlacement, candidate, fixedPolygons, idx, neighborhoodIndices, polygon))
                {
                    // Only collision-free moves replace the item; rejected moves leave the earlier
                    // placement in the candidate.
                    candidate[idx] = newPlacement;
                }
            }
            
            // Evaluate candidate box size
            double currentBox = CalculateBoxSize(candidate);
            
            // Each round starts from a clone of the latest accepted result, so accepted gains
            // build on one another.
            if (currentBox < bestBox - 0.000001 && currentBox <= targetBoxSize + 0.000001)
            {
                result = candidate;
                bestBox = currentBox;
            }
        }
        
        // If nothing improved, bestBox equals targetBoxSize, so Improve's strict comparison
        // rejects this result.
        return (result, bestBox);
    }
    
    /// <summary>
    /// Reports whether a moved item clashes with any fixed shape or with any other neighborhood
    /// item.
    /// </summary>
    private static bool IsPlacementValid(
        PolygonPlacement candidate,
        PolygonPlacement[] allPlacements,
        double[][][] fixedPolygons,
        int candidateIdx,
        int[] neighborhoodIndices,
        double[][] polygon)
    {
        // An item without vertices cannot be checked, so it is treated as invalid.
        if (candidate.TransformedVertices == null)
            return false;
        
        // Check against fixed polygons
        foreach (var fixedPoly in fixedPolygons)
        {
            // The fixed shapes come from the placements as they were when this search began.
            if (PolygonGeometry.PolygonsOverlapConcave(candidate.TransformedVertices, fixedPoly))
                return false;
        }
        
        // Check against other items in neighborhood
        foreach (int otherIdx in neighborhoodIndices)
        {
            // The other items are read from the candidate array, which may already hold moves made
            // earlier in this round.
            if (otherIdx == candidateIdx) continue;
            
            var other = allPlacements[otherIdx];
            double[][] otherVertices = other.TransformedVertices ?? 
                PolygonGeometry.TransformPolygon(polygon, other.X, other.Y, other.Rotation);
            
            if (PolygonGeometry.PolygonsOverlapConcave(candidate.TransformedVertices, otherVertices))
                return false;
        }
        
        return true;
    }
    
    /// <summary>
    /// Returns the largest maximum x or y over all items with vertices; an empty array, or one with
    /// no vertices, gives 0. This value is used as the side of a square anchored at the origin.
    /// </summary>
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
