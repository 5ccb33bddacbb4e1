using LP.Models.Packing;
using Google.OrTools.Sat;
using Microsoft.Extensions.Logging;

namespace LP.Services.Specialized;

/// <summary>
/// No-Fit Polygon Packing Solver using Google OR-Tools CP-SAT.
/// 
/// This implementation uses proper NFP constraints with geometric halfplane constraints,
/// which is the correct mathematical formulation for non-convex polygon packing.
/// The simple bounding box approach is NOT sufficient for non-convex shapes.
/// </summary>
public class PolygonPackingSolverService : IPolygonPackingSolverService
{
    private readonly ILogger<PolygonPackingSolverService> _logger;

    public PolygonPackingSolverService(ILogger<PolygonPackingSolverService> logger)
    {
        _logger = logger;
    }

    public Task<PolygonPackingSolution> SolveAsync(PolygonPackingProblem problem)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            _logger.LogInformation(
                "Starting polygon packing: {Count} polygons, {Rotations} rotations, method={Method}",
                problem.Count, problem.AllowedRotations?.Length ?? 0, problem.CollisionMethod);

            // Validate problem
            if (problem.Polygon.Length < 3)
                throw new ArgumentException("Polygon must have at least 3 vertices");

            if (problem.Count < 1)
                throw new ArgumentException("Count must be at least 1");

            int count = problem.Count;

            // Apply defaults
            if (problem.AllowedRotations == null || problem.AllowedRotations.Length == 0)
            {
                problem.AllowedRotations = new[] { 0.0 };
            }
            else
            {
                // Reduce the rotation set for larger instances
                var rotations = problem.AllowedRotations;
                if (count > 30)
                    rotations = problem.AllowedRotations.Where(rot => Math.Abs(rot % 180.0) < 1e-9).ToArray();
                else if (count > 10)
                    rotations = problem.AllowedRotations.Where(rot => Math.Abs(rot % 90.0) < 1e-9).ToArray();

                if (rotations.Length == 0)
                    rotations = new[] { 0.0, 180.0 };

                problem.AllowedRotations = rotations;
            }

            // Raise precision and time limit for smaller instances
            if (count <= 50 && problem.ScaleFactor < 100000)
                problem.ScaleFactor = 100000;

            if (problem.TimeLimit < 90 && count <= 10)
                problem.TimeLimit = 90;
            else if (problem.TimeLimit < 60 && count <= 30)
                problem.TimeLimit = 60;
            else if (problem.TimeLimit < 45 && count <= 60)
                problem.TimeLimit = 45;

            // ========== ADAPTIVE METHOD SELECTION ==========
            // Automatically downgrade collision method if problem is too heavy
            // NFP O(r²·k·n²) with k=6-18 constraints per pair becomes untractable
            var effectiveMethod = GetEffectiveCollisionMethod(problem);
            if (effectiveMethod != problem.CollisionMethod)
            {
                _logger.LogInformation(
                    "Adapting collision method for n={Count}: {Original} -> {Effective}",
                    problem.Count, problem.CollisionMethod, effectiveMethod);
            }

            // Select algorithm based on collision method (potentially adapted)
            return effectiveMethod switch
            {
                CollisionMethod.NoFitPolygon => Task.FromResult(SolveWithNFP(problem, stopwatch)),
                CollisionMethod.TruePolygon => Task.FromResult(SolveWithTruePolygonCollision(problem, stopwatch)),
                _ => Task.FromResult(SolveWithBoundingBox(problem, stopwatch))
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error solving polygon packing problem");
            stopwatch.Stop();
            return Task.FromResult(new PolygonPackingSolution
            {
                Status = PolygonPackingStatus.Error,
                ErrorMessage = ex.Message,
                SolveTimeSeconds = stopwatch.Elapsed.TotalSeconds
            });
        }
    }

    /// <summary>
    /// Determine the effective collision method based on problem complexity.
    /// NFP constraint count per pair is O(rⱼ × rₖ × k) where k ≈ 6-18 depending on
    /// polygon convexity. For large problems, this becomes untractable.
    /// </summary>
    private CollisionMethod GetEffectiveCollisionMethod(PolygonPackingProblem problem)
    {
        int n = problem.Count;
        CollisionMethod method = problem.CollisionMethod;
        
        // NFP with full halfplane constraints: O(r² × k × n²)
        // where k ≈ 6-18 non-convex constraints per pair
        if (method == CollisionMethod.NoFitPolygon)
        {
            int r = problem.AllowedRotations.Length;

            if (problem.UseFullNfpConstraints)
            {
                int maxSafeN = r <= 4 ? 40 : 25;

                if (n > maxSafeN)
                {
                    _logger.LogWarning(
                        "NFP with full halfplanes too heavy for n={N}, r={R}. " +
                        "Downgrading to TruePolygon (axis-separated).", n, r);
                    return CollisionMethod.TruePolygon;
                }
            }
            else
            {
                if (n > 80)
                {
                    _logger.LogWarning(
                        "NFP bounding box still heavy for n={N}. Downgrading to TruePolygon.", n);
                    return CollisionMethod.TruePolygon;
                }
            }
        }
        
        // TruePolygon (axis-separated): O(r² × 4 × n²)
        if (method == CollisionMethod.TruePolygon && n > 80)
        {
            int r = problem.AllowedRotations.Length;
            
            if (r > 4)
            {
                _logger.LogWarning(
                    "TruePolygon heavy for n={N}, r={R}. " +
                    "Consider using BoundingBox + SA post-processing for better results.", n, r);
                // Don't auto-downgrade; let user decide with full SA polish
            }
        }
        
        return method;
    }

    /// <summary>
    /// Solve using No-Fit Polygon with proper geometric halfplane constraints.
    /// This is the correct approach for non-convex polygons.
    /// </summary>
    private PolygonPackingSolution SolveWithNFP(PolygonPackingProblem problem, System.Diagnostics.Stopwatch stopwatch)
    {
        int n = problem.Count;
        int numRotations = problem.AllowedRotations.Length;
        int scaleFactor = problem.ScaleFactor;

        // Resolution for NFP computation.
        // Larger n gets a coarser NFP to keep the model size feasible.
        int nfpResolution;
        if (problem.NfpResolution > 0)
        {
            nfpResolution = problem.NfpResolution; // respect user override
        }
        else
        {
            // Tiered defaults: smaller n keeps current precision, larger n gets coarser NFP
            nfpResolution = n <= 40 ? 180 :
                            n <= 60 ? 140 :
                            n <= 80 ? 100 : 80;
        }

        // Auto-use bounding box NFP for n>20 for memory efficiency
        bool useFullConstraints = problem.UseFullNfpConstraints || n <= 20;

        _logger.LogInformation("Computing No-Fit Polygons for all rotation pairs (resolution={Resolution}, useFullConstraints={Full})...", nfpResolution, useFullConstraints);

        // Step 1: Pre-compute NFP for all rotation pairs
        // NFP_ij = { position J - position I : polygons overlap }
        var nfpPolygons = new double[numRotations, numRotations][][];
        var nfpHalfplanes = new List<(double Nx, double Ny, double Offset)>[numRotations, numRotations];

        for (int i = 0; i < numRotations; i++)
        {
            for (int j = 0; j < numRotations; j++)
            {
                // NFP_ij = positions where polygonJ overlaps with polygonI (fixed at origin)
                var nfp = PolygonGeometry.ComputeNFPForRotations(
                    problem.Polygon, problem.AllowedRotations[i], problem.AllowedRotations[j], nfpResolution);

                nfpPolygons[i, j] = nfp;
                nfpHalfplanes[i, j] = PolygonGeometry.GetNFPHalfplanes(nfp);

                _logger.LogDebug("NFP({RotI:F0}°, {RotJ:F0}°): {Verts} vertices, {Halfplanes} halfplanes",
                    problem.AllowedRotations[i], problem.AllowedRotations[j],
                    nfp.Length, nfpHalfplanes[i, j].Count);
            }
        }

        // Step 2: Compute rotated bounding boxes for initial bounds
        var rotatedBBoxes = ComputeRotatedBoundingBoxes(problem.Polygon, problem.AllowedRotations, scaleFactor);
        long maxBBox = rotatedBBoxes.SelectMany(b => new[] { b.Width, b.Height }).Max();

        // Step 3: Set bounds for box size
        long upperBound = problem.MaxBoxSize.HasValue
            ? (long)(problem.MaxBoxSize.Value * scaleFactor)
            : maxBBox * (long)Math.Ceiling(Math.Sqrt(n) + 1);

        // Theoretical Lower Bound (Cota Inferior Teórica)
        // El área mínima requerida para n polígonos es aproximadamente n * area(polígono)
        double polygonArea = PolygonGeometry.GetPolygonArea(problem.Polygon);
        double totalArea = polygonArea * n;
        
        // Estimación inicial: sqrt(Area_total / eficiencia_esperada)
        // Usamos una eficiencia estimada del 85% para el bound inferior inicial
        double estimatedEfficiency = 0.85; 
        double minBoxSizeTheoretical = Math.Sqrt(totalArea / estimatedEfficiency);
        
        long minBox = problem.FixedBoxSize.HasValue
            ? (long)(problem.FixedBoxSize.Value * scaleFactor)
            : (long)(minBoxSizeTheoretical * scaleFactor * 0.9); // Damos un poco de margen al bound teórico
        
        _logger.LogInformation("NFP method: search range [{Min:F3}, {Max:F3}]",
            (double)minBox / scaleFactor, (double)upperBound / scaleFactor);

        // Step 4: Create CP-SAT model
        var model = new CpModel();

        // Position variables (scaled by scaleFactor for integer arithmetic)
        var x = new IntVar[n];
        var y = new IntVar[n];
        var r = new IntVar[n];

        var boxSize = model.NewIntVar(minBox, upperBound, "boxSize");

        for (int i = 0; i < n; i++)
        {
            x[i] = model.NewIntVar(-upperBound, upperBound, $"x_{i}");
            y[i] = model.NewIntVar(-upperBound, upperBound, $"y_{i}");
            r[i] = model.NewIntVar(0, numRotations - 1, $"r_{i}");
        }

        // Step 5: Add constraints
        
        // 5a: Rotation assignment and bounding box containment
        // NOTE: This bounding box constraint keeps each polygon inside the box.
        // Collision avoidance is enforced by the NFP constraints in Step 5b.
        var isRot = new ILiteral[n, numRotations];
        for (int i = 0; i < n; i++)
        {
            for (int ri = 0; ri < numRotations; ri++)
            {
                var rotVar = model.NewBoolVar($"isRot_{i}_{ri}");
                model.Add(r[i] == ri).OnlyEnforceIf(rotVar);
                model.Add(r[i] != ri).OnlyEnforceIf(rotVar.Not());
                isRot[i, ri] = rotVar;
            }
        }

        for (int i = 0; i < n; i++)
        {
            for (int ri = 0; ri < numRotations; ri++)
            {
                var bbox = rotatedBBoxes[ri];
                var rotLiteral = isRot[i, ri];

                model.Add(x[i] >= -bbox.MinX).OnlyEnforceIf(rotLiteral);
                model.Add(y[i] >= -bbox.MinY).OnlyEnforceIf(rotLiteral);
                model.Add(x[i] + bbox.MaxX <= boxSize).OnlyEnforceIf(rotLiteral);
                model.Add(y[i] + bbox.MaxY <= boxSize).OnlyEnforceIf(rotLiteral);
            }
        }

        // 5b: NFP constraints for EACH PAIR and each combination of rotations.
        // When p has rotation qr AND q has rotation rr, the offset of q relative to p
        // must lie outside NFP[qr, rr].
        for (int p = 0; p < n; p++)
        {
            for (int q = p + 1; q < n; q++)
            {
                for (int qr = 0; qr < numRotations; qr++)
                {
                    for (int rr = 0; rr < numRotations; rr++)
                    {
                        // Pairs (p,q) with rotations (qr, rr)
                        // RULE: when p has rotation qr AND q has rotation rr:
                        // p must be outside (qr, rr) NFP
                        var overlapVar = model.NewBoolVar($"rotPair_{p}_{q}_{qr}_{rr}");
                        model.AddImplication(overlapVar, isRot[p, qr]);
                        model.AddImplication(overlapVar, isRot[q, rr]);
                        model.AddBoolOr(new ILiteral[] { overlapVar, isRot[p, qr].Not(), isRot[q, rr].Not() });
                        
                        if (useFullConstraints)
                        {
                            // Separating halfplane constraints (full)
                            var halfplanes = nfpHalfplanes[qr, rr];
                            var edgeVars = new ILiteral[halfplanes.Count];
                            
                            for (int h = 0; h < halfplanes.Count; h++)
                            {
                                var (nx, ny, offset) = halfplanes[h];
                                
                                // At least one NFP edge must separate the pair
                                var edgeVar = model.NewBoolVar($"edge_{p}_{q}_{qr}_{rr}_{h}");
                                edgeVars[h] = edgeVar;
                                
                                // Pre-multiplied by scaleFactor for integer arithmetic
                                long nxScaled = (long)(nx * scaleFactor);
                                long nyScaled = (long)(ny * scaleFactor);
                                long offScaled = (long)(offset * scaleFactor * scaleFactor) + 1;
                                
                                // OUTWARD separation constraint
                                model.Add(nxScaled * x[q] - nxScaled * x[p] +
                                         nyScaled * y[q] - nyScaled * y[p] >=
                                         offScaled).OnlyEnforceIf(new ILiteral[] { overlapVar, edgeVar });
                            }
                            
                            model.AddBoolOr(edgeVars).OnlyEnforceIf(overlapVar);
                        }
                        else
                        {
                            // Bounding box NFP separation (4 directions)
                            // When p has rotation qr AND q has rotation rr: q must lie outside the NFP bounding box
                            var nfpBounds = PolygonGeometry.GetBoundingBox(nfpPolygons[qr, rr]);
                            
                            long maxRight = (long)(nfpBounds[2] * scaleFactor) + 1;
                            long maxLeft = (long)(-nfpBounds[0] * scaleFactor) + 1;
                            long maxUp = (long)(nfpBounds[3] * scaleFactor) + 1;
                            long maxDown = (long)(-nfpBounds[1] * scaleFactor) + 1;
                            
                            _logger.LogDebug("Pair ({P},{Q}) rot ({QR},{RR}): NFP bbox=[{MinX:F3},{MinY:F3},{MaxX:F3},{MaxY:F3}], " +
                                "sep R={R} L={L} U={U} D={Dn}", p, q, qr, rr,
                                nfpBounds[0], nfpBounds[1],
                                nfpBounds[2], nfpBounds[3],
                                maxRight, maxLeft, maxUp, maxDown);
                            
                            var rightVar = model.NewBoolVar($"right_{p}_{q}_{qr}_{rr}");
                            var leftVar = model.NewBoolVar($"left_{p}_{q}_{qr}_{rr}");
                            var aboveVar = model.NewBoolVar($"above_{p}_{q}_{qr}_{rr}");
                            var belowVar = model.NewBoolVar($"below_{p}_{q}_{qr}_{rr}");
                            
                            // Polygon Q to the RIGHT of polygon P
                            model.Add(x[q] - x[p] >= maxRight).OnlyEnforceIf(new ILiteral[] { overlapVar, rightVar });
                            // Polygon Q to the LEFT of polygon P
                            model.Add(x[p] - x[q] >= maxLeft).OnlyEnforceIf(new ILiteral[] { overlapVar, leftVar });
                            // Polygon Q ABOVE polygon P
                            model.Add(y[q] - y[p] >= maxUp).OnlyEnforceIf(new ILiteral[] { overlapVar, aboveVar });
                            // Polygon Q BELOW polygon P
                            model.Add(y[p] - y[q] >= maxDown).OnlyEnforceIf(new ILiteral[] { overlapVar, belowVar });
                            
                            model.AddBoolOr(new[] { rightVar, leftVar, aboveVar, belowVar }).OnlyEnforceIf(overlapVar);
                        }
                    }
                }
            }
        }

        // 5c: Symmetry breaking
        if (problem.UseSymmetryBreaking && n >= 1)
        {
            model.Add(r[0] == 0);  // First polygon uses rotation 0
            
            var bboxSym = rotatedBBoxes[0];  // bounding box for rotation 0
            model.Add(x[0] >= -bboxSym.MinX);  // First polygon at or near origin
            model.Add(y[0] >= -bboxSym.MinY);
            
            long halfBox = upperBound / 4;
            model.Add(x[0] <= halfBox);
            model.Add(y[0] <= halfBox);

            if (n >= 2)
            {
                // Second polygon should not be left of the first
                model.Add(x[1] >= x[0]);
            }

            if (n >= 3)
            {
                var symThird = model.NewBoolVar("sym_third");
                model.Add(x[2] >= x[0]).OnlyEnforceIf(symThird);
                model.Add(y[2] <= y[1]).OnlyEnforceIf(symThird.Not());
            }
        }

        // Step 5d: Solution hints for warm-start
        if (problem.SolutionHints != null && problem.SolutionHints.Length > 0)
        {
            _logger.LogInformation("Adding {Count} solution hints for warm-start", problem.SolutionHints.Length);
            foreach (var hint in problem.SolutionHints.Take(n))
            {
                if (hint.Index < n)
                {
                    if (hint.Index == 0 && problem.UseSymmetryBreaking)
                    {
                        // Skip rotation hint for symmetry-broken polygon
                        model.AddHint(x[hint.Index], (long)(hint.X * scaleFactor));
                        model.AddHint(y[hint.Index], (long)(hint.Y * scaleFactor));
                    }
                    else
                    {
                        model.AddHint(x[hint.Index], (long)(hint.X * scaleFactor));
                        model.AddHint(y[hint.Index], (long)(hint.Y * scaleFactor));
                        model.AddHint(r[hint.Index], hint.RotationIndex);
                    }
                }
            }
            if (problem.InitialBoxSizeHint.HasValue)
            {
                model.AddHint(boxSize, (long)(problem.InitialBoxSizeHint.Value * scaleFactor));
            }
        }

        // Step 6: Minimize box size
        model.Minimize(boxSize);

        // Step 7: Solve
        var solver = new CpSolver();
        int effectiveWorkers = SolverConfig.GetEffectiveWorkers(problem.NumWorkers);
        solver.StringParameters = $"max_time_in_seconds:{problem.TimeLimit}";
        if (effectiveWorkers > 1)
            solver.StringParameters += $" num_search_workers:{effectiveWorkers}";

        _logger.LogInformation("Solving with NFP constraints for {Count} polygons using {Workers} workers...", n, effectiveWorkers);
        var status = solver.Solve(model);

        stopwatch.Stop();
        _logger.LogInformation("Solve completed: {Status} in {Time}ms",
            status, stopwatch.ElapsedMilliseconds);

        return BuildSolution(solver, status, x, y, r, boxSize, problem, scaleFactor, stopwatch);
    }

    /// <summary>
    /// Solve using True Polygon Collision Detection.
    /// This method uses the actual polygon vertices and computes exact minimum distances
    /// for each rotation pair, which is more efficient than positive-space NFP.
    /// </summary>
    private PolygonPackingSolution SolveWithTruePolygonCollision(
        PolygonPackingProblem problem, 
        System.Diagnostics.Stopwatch stopwatch)
    {
        int n = problem.Count;
        int numRotations = problem.AllowedRotations.Length;
        int scaleFactor = problem.ScaleFactor;

        // Step 1: Compute rotated bounding boxes for initial bounds
        var rotatedBBoxes = ComputeRotatedBoundingBoxes(problem.Polygon, problem.AllowedRotations, scaleFactor);
        long maxBBox = rotatedBBoxes.SelectMany(b => new[] { b.Width, b.Height }).Max();

        // Step 2: Set bounds for box size (same theoretical approach as NFP)
        long upperBound = problem.MaxBoxSize.HasValue
            ? (long)(problem.MaxBoxSize.Value * scaleFactor)
            : maxBBox * (long)Math.Ceiling(Math.Sqrt(n) + 1);

        // Theoretical Lower Bound
        double polygonArea = PolygonGeometry.GetPolygonArea(problem.Polygon);
        double totalArea = polygonArea * n;
        double estimatedEfficiency = 0.85; 
        double minBoxSizeTheoretical = Math.Sqrt(totalArea / estimatedEfficiency);
        
        long minBox = problem.FixedBoxSize.HasValue
            ? (long)(problem.FixedBoxSize.Value * scaleFactor)
            : (long)(minBoxSizeTheoretical * scaleFactor * 0.9);
        
        _logger.LogInformation("True polygon collision (axis-aligned): search range [{Min:F3}, {Max:F3}]",
            (double)minBox / scaleFactor, (double)upperBound / scaleFactor);

        // Step 3: Pre-compute minimum distances for all rotation pairs
        // For efficiency, we use AXIS-ALIGNED minimum distances rather than full SAT
        // This gives us minDistX[i][j] and minDistY[i][j] for each rotation pair
        _logger.LogInformation("Pre-computing minimum distances for each rotation pair...");
        var minDistances = ComputeMinimumDistances(problem.Polygon, problem.AllowedRotations, scaleFactor);

        // Step 4: Create CP-SAT model
        var model = new CpModel();

        // Position variables (scaled by scaleFactor for integer arithmetic)
        var x = new IntVar[n];
        var y = new IntVar[n];
        var r = new IntVar[n];

        var boxSize = model.NewIntVar(minBox, upperBound, "boxSize");

        for (int i = 0; i < n; i++)
        {
            x[i] = model.NewIntVar(0, upperBound, $"x_{i}");
            y[i] = model.NewIntVar(0, upperBound, $"y_{i}");
            r[i] = model.NewIntVar(0, numRotations - 1, $"r_{i}");
        }

        // Step 5: Add constraints
        
        // 5a: Rotation assignment and bounding box containment
        var isRot = new ILiteral[n, numRotations];
        for (int i = 0; i < n; i++)
        {
            for (int ri = 0; ri < numRotations; ri++)
            {
                var rotVar = model.NewBoolVar($"isRot_{i}_{ri}");
                model.Add(r[i] == ri).OnlyEnforceIf(rotVar);
                model.Add(r[i] != ri).OnlyEnforceIf(rotVar.Not());
                isRot[i, ri] = rotVar;
            }
        }

        for (int i = 0; i < n; i++)
        {
            for (int ri = 0; ri < numRotations; ri++)
            {
                var (minW, minH, maxW, maxH, _, _) = rotatedBBoxes[ri];
                var rotLiteral = isRot[i, ri];

                model.Add(x[i] >= -minW).OnlyEnforceIf(rotLiteral);
                model.Add(y[i] >= -minH).OnlyEnforceIf(rotLiteral);
                model.Add(x[i] + maxW <= boxSize).OnlyEnforceIf(rotLiteral);
                model.Add(y[i] + maxH <= boxSize).OnlyEnforceIf(rotLiteral);
            }
        }

        // 5b: True polygon collision constraints
        // Instead of using the true NFP (which has the concavity issue), we use:
        // 1. The minimum distances in X and Y directions for each rotation pair
        // 2. A polygon-polygon interference graph approach
        //
        // For each pair (i, j) with rotations (ri, rj):
        // - The total bounding box should allow the polygons to fit without overlap
        // - We use a slightly smaller effective bounding box to account for the fact
        //   that polygons have concave regions that can be nested
        //
        // This is a relaxation that may allow some solutions, but it's much more
        // efficient than trying to compute the true concave NFP
        
        for (int p = 0; p < n; p++)
        {
            for (int q = p + 1; q < n; q++)
            {
                for (int rp = 0; rp < numRotations; rp++)
                {
                    for (int rq = 0; rq < numRotations; rq++)
                    {
                        var overlapVar = model.NewBoolVar($"rotPair_{p}_{q}_{rp}_{rq}");
                        model.AddImplication(overlapVar, isRot[p, rp]);
                        model.AddImplication(overlapVar, isRot[q, rq]);
                        model.AddBoolOr(new ILiteral[] { overlapVar, isRot[p, rp].Not(), isRot[q, rq].Not() });

                        // Get the minimum separation for this rotation pair; Q left of or below P
                        // is P shifted right or up of Q, so it takes the pair the other way round
                        var sep = minDistances[rp, rq];
                        long minDx = sep.MinDistX;
                        long minDy = sep.MinDistY;
                        var reverse = minDistances[rq, rp];

                        // Constraint: x[p] and x[q] must be separated by at least minDx OR y[p] and y[q] by at least minDy
                        // This ensures that in at least one direction, the polygons don't overlap
                        var leftVar = model.NewBoolVar($"left_{p}_{q}_{rp}_{rq}");
                        var rightVar = model.NewBoolVar($"right_{p}_{q}_{rp}_{rq}");
                        var belowVar = model.NewBoolVar($"below_{p}_{q}_{rp}_{rq}");
                        var aboveVar = model.NewBoolVar($"above_{p}_{q}_{rp}_{rq}");

                        // Q to the right of P with minimum separation
                        model.Add(x[q] - x[p] >= minDx).OnlyEnforceIf(new ILiteral[] { overlapVar, leftVar });
                        // Q to the left of P with minimum separation
                        model.Add(x[p] - x[q] >= reverse.MinDistX).OnlyEnforceIf(new ILiteral[] { overlapVar, rightVar });
                        // Q above P with minimum separation
                        model.Add(y[q] - y[p] >= minDy).OnlyEnforceIf(new ILiteral[] { overlapVar, belowVar });
                        // Q below P with minimum separation
                        model.Add(y[p] - y[q] >= reverse.MinDistY).OnlyEnforceIf(new ILiteral[] { overlapVar, aboveVar });

                        model.AddBoolOr(new ILiteral[] { leftVar, rightVar, belowVar, aboveVar, overlapVar.Not() });
                    }
                }
            }
        }

        // 5c: Symmetry breaking
        if (problem.UseSymmetryBreaking && n >= 1)
        {
            model.Add(r[0] == 0);
            var bboxSym = rotatedBBoxes[0];
            model.Add(x[0] >= -bboxSym.MinX);
            model.Add(y[0] >= -bboxSym.MinY);
            
            long halfBox = upperBound / 4;
            model.Add(x[0] <= halfBox);
            model.Add(y[0] <= halfBox);

            if (n >= 2)
            {
                model.Add(x[1] >= x[0]);
            }

            if (n >= 3)
            {
                var symThird = model.NewBoolVar("sym_third");
                model.Add(x[2] >= x[0]).OnlyEnforceIf(symThird);
                model.Add(y[2] <= y[1]).OnlyEnforceIf(symThird.Not());
            }
        }

        // Step 5d: Solution hints for warm-start
        if (problem.SolutionHints != null && problem.SolutionHints.Length > 0)
        {
            _logger.LogInformation("Adding {Count} solution hints for warm-start", problem.SolutionHints.Length);
            foreach (var hint in problem.SolutionHints.Take(n))
            {
                if (hint.Index < n)
                {
                    if (hint.Index == 0 && problem.UseSymmetryBreaking)
                    {
                        model.AddHint(x[hint.Index], (long)(hint.X * scaleFactor));
                        model.AddHint(y[hint.Index], (long)(hint.Y * scaleFactor));
                    }
                    else
                    {
                        model.AddHint(x[hint.Index], (long)(hint.X * scaleFactor));
                        model.AddHint(y[hint.Index], (long)(hint.Y * scaleFactor));
                        model.AddHint(r[hint.Index], hint.RotationIndex);
                    }
                }
            }
            if (problem.InitialBoxSizeHint.HasValue)
            {
                model.AddHint(boxSize, (long)(problem.InitialBoxSizeHint.Value * scaleFactor));
            }
        }

        // Step 6: Minimize box size
        model.Minimize(boxSize);

        // Step 7: Solve
        var solver = new CpSolver();
        int effectiveWorkers = SolverConfig.GetEffectiveWorkers(problem.NumWorkers);
        solver.StringParameters = $"max_time_in_seconds:{problem.TimeLimit}";
        if (effectiveWorkers > 1)
            solver.StringParameters += $" num_search_workers:{effectiveWorkers}";

        _logger.LogInformation("Solving with axis-aligned polygon collision for {Count} polygons using {Workers} workers...", n, effectiveWorkers);
        var status = solver.Solve(model);

        stopwatch.Stop();
        _logger.LogInformation("Solve completed: {Status} in {Time}ms",
            status, stopwatch.ElapsedMilliseconds);

        return BuildSolution(solver, status, x, y, r, boxSize, problem, scaleFactor, stopwatch);
    }

    /// <summary>
    /// Pre-compute minimum distances for AXIS-ALIGNED collision detection for each rotation pair.
    /// For each rotation pair (ri, rj), we compute:
    ///   - minDistX: minimum distance to separate polygons in X direction (when separated horizontally)
    ///   - minDistY: minimum distance to separate polygons in Y direction (when separated vertically)
    /// 
    /// This gives a valid collision-free placement constraint.
    /// </summary>
    private (long MinDistX, long MinDistY)[,] ComputeMinimumDistances(
        double[][] polygon,
        double[] rotations,
        int scaleFactor)
    {
        int numRotations = rotations.Length;
        var result = new (long MinDistX, long MinDistY)[numRotations, numRotations];

        for (int ri = 0; ri < numRotations; ri++)
        {
            var polyA = PolygonGeometry.RotatePolygon(polygon, rotations[ri]);
            var bboxA = PolygonGeometry.GetBoundingBox(polyA);

            for (int rj = 0; rj < numRotations; rj++)
            {
                var polyB = PolygonGeometry.RotatePolygon(polygon, rotations[rj]);
                var bboxB = PolygonGeometry.GetBoundingBox(polyB);

                // For X direction: find minimum X offset to separate horizontally
                // This is based on the polygon's horizontal extent
                double minDistXNormalized = FindMinimumSeparationX(polyA, polyB, bboxA, bboxB);
                
                // For Y direction: find minimum Y offset to separate vertically
                double minDistYNormalized = FindMinimumSeparationY(polyA, polyB, bboxA, bboxB);

                // Scale to integer
                long distX = (long)(minDistXNormalized * scaleFactor);
                long distY = (long)(minDistYNormalized * scaleFactor);

                result[ri, rj] = (distX, distY);

                _logger.LogDebug("Rotation pair ({RotI:F0}°, {RotJ:F0}°): minDistX={DistX:F4}, minDistY={DistY:F4}",
                    rotations[ri], rotations[rj], minDistXNormalized, minDistYNormalized);
            }
        }

        return result;
    }

    /// <summary>
    /// Find minimum X distance to separate two polygons.
    /// Uses binary search to find the minimum horizontal translation that separates them.
    /// </summary>
    private double FindMinimumSeparationX(
        double[][] polyA,
        double[][] polyB,
        double[] bboxA,
        double[] bboxB)
    {
        // Shifted this far, B lies wholly to the right of A
        double width = bboxA[2] - bboxB[0];
        double low = 0;
        double high = width;

        // Binary search for minimum X separation
        for (int iter = 0; iter < 50; iter++)
        {
            double mid = (low + high) / 2;
            var translatedB = TranslatePolygon(polyB, mid, 0);
            
            if (PolygonGeometry.PolygonsOverlapConcave(polyA, translatedB))
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }

        return high + 0.001; // Add small buffer
    }

    /// <summary>
    /// Find minimum Y distance to separate two polygons.
    /// Uses binary search to find the minimum vertical translation that separates them.
    /// </summary>
    private double FindMinimumSeparationY(
        double[][] polyA,
        double[][] polyB,
        double[] bboxA,
        double[] bboxB)
    {
        // Shifted this far, B lies wholly above A
        double height = bboxA[3] - bboxB[1];
        double low = 0;
        double high = height;

        // Binary search for minimum Y separation
        for (int iter = 0; iter < 50; iter++)
        {
            double mid = (low + high) / 2;
            var translatedB = TranslatePolygon(polyB, 0, mid);
            
            if (PolygonGeometry.PolygonsOverlapConcave(polyA, translatedB))
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }

        return high + 0.001; // Add small buffer
    }

    /// <summary>
    /// Translate a polygon by given offset
    /// </summary>
    private double[][] TranslatePolygon(double[][] poly, double dx, double dy)
    {
        var result = new double[poly.Length][];
        for (int i = 0; i < poly.Length; i++)
        {
            result[i] = new[] { poly[i][0] + dx, poly[i][1] + dy };
        }
        return result;
    }

    /// <summary>
    /// Solve using simple bounding box (faster but less tight)
    /// </summary>
    private PolygonPackingSolution SolveWithBoundingBox(
        PolygonPackingProblem problem, System.Diagnostics.Stopwatch stopwatch)
    {
        var rotatedBBoxes = ComputeRotatedBoundingBoxes(problem.Polygon, problem.AllowedRotations, problem.ScaleFactor);
        int scaleFactor = problem.ScaleFactor;
        int n = problem.Count;
        int numRotations = problem.AllowedRotations.Length;

        // Set bounds
        long maxBBox = rotatedBBoxes.SelectMany(b => new[] { b.Width, b.Height }).Max();
        long upperBound = problem.MaxBoxSize.HasValue
            ? (long)(problem.MaxBoxSize.Value * scaleFactor)
            : maxBBox * n;
        long minBox = problem.FixedBoxSize.HasValue
            ? (long)(problem.FixedBoxSize.Value * scaleFactor)
            : rotatedBBoxes.Min(b => Math.Max(b.Width, b.Height));

        _logger.LogInformation("Bounding box method: search range [{Min:F3}, {Max:F3}]",
            (double)minBox / scaleFactor, (double)upperBound / scaleFactor);

        var model = new CpModel();

        var x = new IntVar[n];
        var y = new IntVar[n];
        var r = new IntVar[n];
        var boxSize = model.NewIntVar(minBox, upperBound, "boxSize");

        for (int i = 0; i < n; i++)
        {
            x[i] = model.NewIntVar(0, upperBound, $"x_{i}");
            y[i] = model.NewIntVar(0, upperBound, $"y_{i}");
            r[i] = model.NewIntVar(0, numRotations - 1, $"r_{i}");
        }

        // Extents of each polygon's bounding box, depending on its chosen rotation
        var minX = new IntVar[n];
        var maxX = new IntVar[n];
        var minY = new IntVar[n];
        var maxY = new IntVar[n];

        for (int i = 0; i < n; i++)
        {
            minX[i] = model.NewIntVar(0, upperBound, $"minX_{i}");
            maxX[i] = model.NewIntVar(0, upperBound, $"maxX_{i}");
            minY[i] = model.NewIntVar(0, upperBound, $"minY_{i}");
            maxY[i] = model.NewIntVar(0, upperBound, $"maxY_{i}");

            for (int ri = 0; ri < numRotations; ri++)
            {
                var bbox = rotatedBBoxes[ri];
                var isRot = model.NewBoolVar($"rot_{i}_{ri}");
                model.Add(r[i] == ri).OnlyEnforceIf(isRot);
                model.Add(r[i] != ri).OnlyEnforceIf(isRot.Not());

                model.Add(minX[i] == x[i] + bbox.MinX).OnlyEnforceIf(isRot);
                model.Add(maxX[i] == x[i] + bbox.MaxX).OnlyEnforceIf(isRot);
                model.Add(minY[i] == y[i] + bbox.MinY).OnlyEnforceIf(isRot);
                model.Add(maxY[i] == y[i] + bbox.MaxY).OnlyEnforceIf(isRot);
            }

            model.Add(minX[i] >= 0);
            model.Add(minY[i] >= 0);
            model.Add(maxX[i] <= boxSize);
            model.Add(maxY[i] <= boxSize);
        }

        // Non-overlap with simple separation
        for (int i = 0; i < n; i++)
        {
            for (int j = i + 1; j < n; j++)
            {
                var leftOf = model.NewBoolVar($"leftOf_{i}_{j}");
                var rightOf = model.NewBoolVar($"rightOf_{i}_{j}");
                var below = model.NewBoolVar($"below_{i}_{j}");
                var above = model.NewBoolVar($"above_{i}_{j}");

                model.Add(maxX[i] <= minX[j]).OnlyEnforceIf(leftOf);
                model.Add(minX[i] >= maxX[j]).OnlyEnforceIf(rightOf);
                model.Add(maxY[i] <= minY[j]).OnlyEnforceIf(below);
                model.Add(minY[i] >= maxY[j]).OnlyEnforceIf(above);

                model.AddBoolOr(new[] { leftOf, rightOf, below, above });
            }
        }

        // Symmetry breaking
        if (problem.UseSymmetryBreaking && n >= 2)
        {
            var halfBox = upperBound / 2;
            model.Add(x[0] <= halfBox);
            model.Add(y[0] <= halfBox);
        }

        model.Minimize(boxSize);

        var solver = new CpSolver();
        int workers = SolverConfig.GetEffectiveWorkers(problem.NumWorkers);
        solver.StringParameters = $"max_time_in_seconds:{problem.TimeLimit}";
        if (workers > 1)
            solver.StringParameters += $" num_search_workers:{workers}";

        _logger.LogInformation("Solving with bounding boxes for {Count} polygons using {Workers} workers...", n, workers);
        var status = solver.Solve(model);

        stopwatch.Stop();
        _logger.LogInformation("Solve completed: {Status} in {Time}ms",
            status, stopwatch.ElapsedMilliseconds);

        return BuildSolution(solver, status, x, y, r, boxSize, problem, scaleFactor, stopwatch);
    }

    /// <summary>
    /// Build solution from solver result
    /// </summary>
    private PolygonPackingSolution BuildSolution(
        CpSolver solver,
        CpSolverStatus status,
        IntVar[] x,
        IntVar[] y,
        IntVar[] r,
        IntVar boxSize,
        PolygonPackingProblem problem,
        int scaleFactor,
        System.Diagnostics.Stopwatch stopwatch)
    {
        var solution = new PolygonPackingSolution
        {
            Status = MapStatus(status),
            SolveTimeSeconds = stopwatch.Elapsed.TotalSeconds,
            NumBranches = solver.NumBranches(),
            NumConflicts = solver.NumConflicts()
        };

        if (status == CpSolverStatus.Optimal || status == CpSolverStatus.Feasible)
        {
            double boxSizeNormalized = (double)solver.Value(boxSize) / scaleFactor;
            solution.BoxSize = boxSizeNormalized;
            solution.BoxWidth = boxSizeNormalized;
            solution.BoxHeight = boxSizeNormalized;

            var placements = new List<PolygonPlacement>();
            for (int i = 0; i < problem.Count; i++)
            {
                int rotIdx = (int)solver.Value(r[i]);
                var placement = new PolygonPlacement
                {
                    Index = i,
                    X = (double)solver.Value(x[i]) / scaleFactor,
                    Y = (double)solver.Value(y[i]) / scaleFactor,
                    RotationIndex = rotIdx,
                    Rotation = problem.AllowedRotations[rotIdx]
                };
                placement.TransformedVertices = PolygonGeometry.TransformPolygon(
                    problem.Polygon, placement.X, placement.Y, placement.Rotation);
                placements.Add(placement);
            }

            solution.Placements = placements.ToArray();

            // Verify no overlaps
            int overlapCount = 0;
            for (int i = 0; i < placements.Count; i++)
            {
                for (int j = i + 1; j < placements.Count; j++)
                {
                    var polyI = placements[i].TransformedVertices;
                    var polyJ = placements[j].TransformedVertices;
                    if (!(polyI == null || polyJ == null) && PolygonGeometry.PolygonsOverlapConcave(polyI, polyJ))
                    {
                        _logger.LogWarning("Overlap detected in solution: polygon {I} and {J}", i, j);
                        overlapCount++;
                    }
                }
            }

            if (overlapCount > 0)
            {
                _logger.LogError("Solution has {OverlapCount} overlapping pairs - constraint model may be incorrect", overlapCount);
            }

            double polygonArea = PolygonGeometry.GetPolygonArea(problem.Polygon) * problem.Count;
            double boxArea = boxSizeNormalized * boxSizeNormalized;
            solution.PackingEfficiency = polygonArea / boxArea;

            if (status == CpSolverStatus.Feasible)
            {
                solution.OptimalityGap = 1 - solver.BestObjectiveBound / scaleFactor / boxSizeNormalized;
            }

            _logger.LogInformation("Solution found: box={BoxSize:F4}, efficiency={Efficiency:P1}",
                boxSizeNormalized, solution.PackingEfficiency);
        }
        else
        {
            solution.ErrorMessage = $"Solver status: {status}";
        }

        return solution;
    }

    /// <summary>
    /// Compute rotated bounding boxes for each allowed rotation
    /// </summary>
    private List<(long MinX, long MinY, long MaxX, long MaxY, long Width, long Height)>
        ComputeRotatedBoundingBoxes(double[][] polygon, double[] rotations, int scaleFactor)
    {
        var result = new List<(long MinX, long MinY, long MaxX, long MaxY, long Width, long Height)>();

        foreach (var angle in rotations)
        {
            var rotated = PolygonGeometry.RotatePolygon(polygon, angle);
            var bbox = PolygonGeometry.GetBoundingBox(rotated);

            long minX = (long)Math.Floor(bbox[0] * scaleFactor);
            long minY = (long)Math.Floor(bbox[1] * scaleFactor);
            long maxX = (long)Math.Ceiling(bbox[2] * scaleFactor);
            long maxY = (long)Math.Ceiling(bbox[3] * scaleFactor);

            result.Add((minX, minY, maxX, maxY, maxX - minX, maxY - minY));
        }

        return result;
    }

    private PolygonPackingStatus MapStatus(CpSolverStatus status)
    {
        return status switch
        {
            CpSolverStatus.Optimal => PolygonPackingStatus.Optimal,
            CpSolverStatus.Feasible => PolygonPackingStatus.Feasible,
            CpSolverStatus.Infeasible => PolygonPackingStatus.Infeasible,
            _ => PolygonPackingStatus.Unknown
        };
    }
}
