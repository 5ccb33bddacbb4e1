/*
 * Runs simulated annealing over placements of a single shared polygon. Each state is scored as its
 * box size plus penalties for items outside the square [0, box] and for overlapping pairs. In
 * Optimize, GenerateNeighbor builds a perturbed deep copy by moving, rotating, swapping or
 * rescaling; ComputeEnergy scores it; and a Metropolis test accepts or rejects it, with the
 * lowest-energy state kept apart. Temperature is multiplied by CoolingRate after each batch of
 * IterationsPerTemp moves. The run ends at MinTemperature, MaxIterations or the time limit.
 * Finally, CompactToBox shifts each item into the best box, and the reported size is measured from
 * the vertices.
 */
using System.Diagnostics;

namespace LP.Models.Packing;

/// <summary>
/// Simulated Annealing optimizer for 2D polygon packing
/// Designed to compress placements after initial greedy placement
/// </summary>
public class SimulatedAnnealingOptimizer
{
    private readonly Random _random;
    private readonly double[][] _polygon;
    /// <summary>
    /// Every index draw and the overlap loop are bounded by _n, so arrays passed in need at least
    /// _n items, and only the first _n are moved or scored.
    /// </summary>
    private readonly int _n;
    
    // SA Parameters
    public double InitialTemperature { get; set; } = 0.5;
    /// <summary>
    /// Temperature after k batches is 0.5 × 0.997^k. Falling to 0.0001 takes about 2835 batches, or
    /// about 141,750 moves at 50 per batch, which is under the MaxIterations default.
    /// </summary>
    public double CoolingRate { get; set; } = 0.997;
    public double MinTemperature { get; set; } = 0.0001;
    public int MaxIterations { get; set; } = 200_000;
    /// <summary>
    /// Cooling happens only after each batch, so larger values hold each temperature for longer.
    /// </summary>
    public int IterationsPerTemp { get; set; } = 50;
    
    // Move parameters
    public double PositionStepScale { get; set; } = 0.02;  // Scale with box size
    /// <summary>
    /// Measured in degrees. A rotation move spans ±RotationStepMax × (1 + T) / 2.
    /// </summary>
    public double RotationStepMax { get; set; } = 15.0;    // Max rotation step in degrees
    
    public SimulatedAnnealingOptimizer(double[][] polygon, int n, int? seed = null)
    {
        _polygon = polygon;
        _n = n;
        // Passing a seed makes runs repeatable.
        _random = seed.HasValue ? new Random(seed.Value) : new Random();
    }
    
    /// <summary>
    /// Optimize placements to fit in minimum bounding box
    /// </summary>
    public (PolygonPlacement[] placements, double boxSize, SAStats stats) Optimize(
        PolygonPlacement[] initialPlacements,
        double initialBoxSize,
        double timeLimitSeconds = 60)
    {
        var sw = Stopwatch.StartNew();
        var stats = new SAStats();
        
        // Initialize
        var current = DeepCopy(initialPlacements);
        double currentBox = initialBoxSize;
        // The starting energy uses the given box size, so items already beyond it start with an
        // out-of-bounds penalty.
        double currentEnergy = ComputeEnergy(current, currentBox);
        
        var best = DeepCopy(current);
        double bestBox = currentBox;
        double bestEnergy = currentEnergy;
        
        double temperature = InitialTemperature;
        int iter = 0;
        int accepted = 0;
        int improved = 0;
        
        // Dynamic box target - adaptive to current placement density
        double targetBox = currentBox * 0.95;
        
        while (temperature > MinTemperature && iter < MaxIterations && sw.Elapsed.TotalSeconds < timeLimitSeconds)
        {
            // The inner loop also advances iter, so MaxIterations can cut a batch short.
            for (int i = 0; i < IterationsPerTemp && iter < MaxIterations; i++, iter++)
            {
                // Generate neighbor
                var (neighbor, newBox) = GenerateNeighbor(current, currentBox, targetBox, temperature);
                // A worse neighbor is accepted with probability exp(-delta / T). For example,
                // delta 0.1 gives about 0.82 at T = 0.5 but about 0.000045 at T = 0.01.
                double neighborEnergy = ComputeEnergy(neighbor, newBox);
                
                // Compute delta
                double delta = neighborEnergy - currentEnergy;
                
                // Accept/reject
                if (delta < 0 || _random.NextDouble() < Math.Exp(-delta / temperature))
                {
                    // Neighbors are fresh copies, so current can be replaced rather than mutated.
                    current = neighbor;
                    currentBox = newBox;
                    currentEnergy = neighborEnergy;
                    accepted++;
                    
                    // Update best
                    if (currentEnergy < bestEnergy)
                    {
                        // Copied so that best owns its own arrays, separate from later states.
                        best = DeepCopy(current);
                        bestBox = currentBox;
                        bestEnergy = currentEnergy;
                        improved++;
                        
                        // Aggressive target tightening when improvement found
                        targetBox = bestBox * 0.98;
                    }
                }
            }
            
            // Cool down
            temperature *= CoolingRate;
            
            // Adaptive target box based on acceptance rate
            if (iter % 10000 == 0)
            {
                // The rate is cumulative over the whole run and is checked only when iter is a
                // multiple of 10000 at the end of a batch.
                double acceptRate = (double)accepted / iter;
                
                // If acceptance rate is too low, relax slightly
                if (acceptRate < 0.1)
                {
                    targetBox = bestBox * 0.99;
                }
                // If acceptance rate is high, be more aggressive
                else if (acceptRate > 0.5)
                {
                    targetBox = bestBox * 0.95;
                }
            }
        }
        
        // Compact final solution
        var compacted = CompactToBox(best, bestBox);
        // The final size comes from the compacted vertices, so it can differ from bestBox.
        double finalBox = ComputeActualBoxSize(compacted);
        
        // Build stats
        stats.Iterations = iter;
        stats.Accepted = accepted;
        stats.Improved = improved;
        stats.FinalTemperature = temperature;
        stats.InitialBoxSize = initialBoxSize;
        stats.FinalBoxSize = finalBox;
        // A fraction of the starting size: 10 shrinking to 9 gives 0.1, and growth gives a
        // negative value.
        stats.Improvement = (initialBoxSize - finalBox) / initialBoxSize;
        stats.TimeSeconds = sw.Elapsed.TotalSeconds;
        
        return (compacted, finalBox, stats);
    }
    
    /// <summary>
    /// Generate a neighbor solution by perturbing the current one
    /// </summary>
    private (PolygonPlacement[], double) GenerateNeighbor(
        PolygonPlacement[] current,
        double currentBox,
        double targetBox,
        double temperature)
    {
        // Perturbs a copy, so a rejected neighbor leaves current unchanged.
        var neighbor = DeepCopy(current);
        double newBox = currentBox;
        
        // Choose perturbation type
        double choice = _random.NextDouble();
        
        // The moves are chosen with these odds: 40% translate one item, 30% rotate one, 15% swap
        // two positions, and 15% rescale the box.
        if (choice < 0.4)
        {
            // Move 1: Random position perturbation
            int idx = _random.Next(_n);
            // The step grows with box size and temperature. For example, box 10, scale 0.02 and T
            // = 0.5 give 0.3, so each axis shifts by up to ±0.15.
            double scale = currentBox * PositionStepScale * (1 + temperature);
            neighbor[idx].X += (_random.NextDouble() - 0.5) * scale;
            neighbor[idx].Y += (_random.NextDouble() - 0.5) * scale;
        }
        else if (choice < 0.7)
        {
            // Move 2: Random rotation perturbation
            int idx = _random.Next(_n);
            double maxStep = RotationStepMax * (1 + temperature);
            // Rotation changes continuously here, while RotationIndex stays as it was.
            neighbor[idx].Rotation += (_random.NextDouble() - 0.5) * maxStep;
            // Keeps the angle in [0, 360); for example, -10 becomes 350.
            neighbor[idx].Rotation = NormalizeAngle(neighbor[idx].Rotation);
        }
        else if (choice < 0.85)
        {
            // Move 3: Swap two items
            int i = _random.Next(_n);
            int j = _random.Next(_n);
            // Drawing the same index twice leaves the layout unchanged. Only positions are
            // swapped, and each item keeps its rotation.
            if (i != j)
            {
                // Swap positions
                (neighbor[i].X, neighbor[j].X) = (neighbor[j].X, neighbor[i].X);
                (neighbor[i].Y, neighbor[j].Y) = (neighbor[j].Y, neighbor[i].Y);
            }
        }
        else
        {
            // Move 4: Adjust box size
            newBox = currentBox * (0.99 + _random.NextDouble() * 0.02); // 0.99 - 1.01 scale
            
            // Scale all positions proportionally
            double scale = newBox / currentBox;
            // Positions scale about the origin while the shape size stays fixed, so shrinking the
            // box can create overlaps, which the energy then penalizes.
            foreach (var p in neighbor)
            {
                p.X *= scale;
                p.Y *= scale;
            }
        }
        
        // Update transformed vertices
        foreach (var p in neighbor)
        {
            // Every item is re-transformed, not just the one moved, because a rescale moves all of
            // them.
            p.TransformedVertices = PolygonGeometry.TransformPolygon(
                _polygon, p.X, p.Y, p.Rotation);
        }
        
        return (neighbor, newBox);
    }
    
    /// <summary>
    /// Compute energy: box size plus penalties for overlaps
    /// </summary>
    private double ComputeEnergy(PolygonPlacement[] placements, double boxSize)
    {
        // Box size is the base cost, so smaller feasible layouts score lower.
        double energy = boxSize; // Base energy is box size
        
        // Check for overlaps (penalty)
        int overlaps = 0;
        double overlapPenalty = 0;
        
        for (int i = 0; i < _n; i++)
        {
            var vi = placements[i].TransformedVertices;
            if (vi == null) continue;
            
            // Check OOB
            double[] bb = PolygonGeometry.GetBoundingBox(vi);
            // Overshoots up to 0.001 are tolerated without penalty.
            if (bb[0] < -0.001 || bb[1] < -0.001 || 
                bb[2] > boxSize + 0.001 || bb[3] > boxSize + 0.001)
            {
                // Sums how far the shape sticks out on each side. For example, bb [-0.2, 0.1,
                // 10.3, 5] with box 10 gives 0.5, adding 5 to the energy.
                double oobPenalty = Math.Max(0, -bb[0]) + Math.Max(0, -bb[1]) + 
                                    Math.Max(0, bb[2] - boxSize) + Math.Max(0, bb[3] - boxSize);
                energy += oobPenalty * 10.0; // Strong penalty
            }
            
            // Check pairwise overlaps
            for (int j = i + 1; j < _n; j++)
            {
                var vj = placements[j].TransformedVertices;
                if (vj == null) continue;
                
                if (PolygonGeometry.PolygonsOverlapConcave(vi, vj))
                {
                    overlaps++;
                    overlapPenalty += EstimateOverlapDepth(vi, vj);
                }
            }
        }
        
        energy += overlaps * 5.0;       // Penalty for each overlap
        // Each overlapping pair adds 5 plus twice its estimated depth.
        energy += overlapPenalty * 2.0; // Penalty for overlap depth
        
        return energy;
    }
    
    /// <summary>
    /// Estimate overlap depth as max distance to separate polygons
    /// </summary>
    private double EstimateOverlapDepth(double[][] poly1, double[][] poly2)
    {
        // Use centroid distance as proxy for overlap depth (faster)
        var (cx1, cy1) = GetCentroid(poly1);
        var (cx2, cy2) = GetCentroid(poly2);
        double centroidDist = Math.Sqrt((cx1 - cx2) * (cx1 - cx2) + (cy1 - cy2) * (cy1 - cy2));
        
        // Rough estimate of overlap depth
        double r1 = GetRadius(poly1, (cx1, cy1));
        double r2 = GetRadius(poly2, (cx2, cy2));
        
        // Treats each shape as a circle around its centroid. For example, radii 1 and 1 with
        // centroids 1.5 apart give a depth of 0.5; separated circles give 0.
        return Math.Max(0, r1 + r2 - centroidDist);
    }
    
    private (double, double) GetCentroid(double[][] poly)
    {
        // This is the average of the vertices, not the area centroid.
        double cx = poly.Average(p => p[0]);
        double cy = poly.Average(p => p[1]);
        return (cx, cy);
    }
    
    private double GetRadius(double[][] poly, (double, double) center)
    {
        // The radius is the farthest vertex from the centre.
        return poly.Max(p => 
            Math.Sqrt((p[0] - center.Item1) * (p[0] - center.Item1) + 
                      (p[1] - center.Item2) * (p[1] - center.Item2)));
    }
    
    /// <summary>
    /// Compact placements to fit strictly within box boundaries
    /// </summary>
    private PolygonPlacement[] CompactToBox(PolygonPlacement[] placements, double boxSize)
    {
        // Compacting a copy keeps best unchanged.
        var result = DeepCopy(placements);
        
        foreach (var p in result)
        {
            p.TransformedVertices = PolygonGeometry.TransformPolygon(
                _polygon, p.X, p.Y, p.Rotation);
            
            // Shift each item back inside the box
            double[] bb = PolygonGeometry.GetBoundingBox(p.TransformedVertices);
            if (bb[0] < 0) p.X -= bb[0];
            if (bb[1] < 0) p.Y -= bb[1];
            // Each item is shifted on its own, using its starting bounds; overlaps between items
            // are not rechecked here.
            if (bb[2] > boxSize) p.X -= bb[2] - boxSize;
            if (bb[3] > boxSize) p.Y -= bb[3] - boxSize;
            
            // Update transformed vertices
            p.TransformedVertices = PolygonGeometry.TransformPolygon(
                _polygon, p.X, p.Y, p.Rotation);
        }
        
        return result;
    }
    
    /// <summary>
    /// Compute actual box size after compacting
    /// </summary>
    private double ComputeActualBoxSize(PolygonPlacement[] placements)
    {
        // Items without vertices are skipped, and an empty array gives 0.
        double maxBox = 0;
        foreach (var p in placements)
        {
            if (p.TransformedVertices == null) continue;
            double[] bb = PolygonGeometry.GetBoundingBox(p.TransformedVertices);
            maxBox = Math.Max(maxBox, Math.Max(bb[2], bb[3]));
        }
        return maxBox;
    }
    
    private double NormalizeAngle(double angle)
    {
        while (angle < 0) angle += 360;
        while (angle >= 360) angle -= 360;
        return angle;
    }
    
    private PolygonPlacement[] DeepCopy(PolygonPlacement[] placements)
    {
        // Vertex arrays are rebuilt point by point so copies never share coordinates.
        return placements.Select(p => new PolygonPlacement
        {
            Index = p.Index,
            X = p.X,
            Y = p.Y,
            Rotation = p.Rotation,
            RotationIndex = p.RotationIndex,
            TransformedVertices = p.TransformedVertices?.Select(v => 
                new[] { v[0], v[1] }).ToArray()
        }).ToArray();
    }
}

/// <summary>
/// Statistics from SA run
/// </summary>
public class SAStats
{
    public int Iterations { get; set; }
    public int Accepted { get; set; }
    public int Improved { get; set; }
    public double FinalTemperature { get; set; }
    public double InitialBoxSize { get; set; }
    public double FinalBoxSize { get; set; }
    public double Improvement { get; set; }
    public double TimeSeconds { get; set; }
    
    public override string ToString()
    {
        // P1 shows the fraction as a percentage with one decimal, so 0.1 is shown as about 10.0%.
        return $"SA: {Improvement:P1} improvement ({InitialBoxSize:F3} → {FinalBoxSize:F3}), " +
               $"{Iterations} iters, {Accepted} accepted, {Improved} improved, {TimeSeconds:F1}s";
    }
}
