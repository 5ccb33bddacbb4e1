/*
 * Builds and solves packing models with Google OR-Tools: a mixed-integer bin-packing model solved
 * by SCIP, a knapsack solved by the multidimensional branch-and-bound KnapsackSolver, and a
 * plain-text summary of problem totals. Both solve methods run synchronously and return
 * already-completed tasks. Each times itself with a Stopwatch, and any exception becomes an
 * Infeasible solution that carries only timing. Bin packing reads assignments from binary
 * variables, while knapsack reads them through BestSolutionContains against the first bin only.
 * The injected logger is the only state the methods share.
 */
using Google.OrTools.LinearSolver;
using Google.OrTools.Algorithms;
using LP.Models.Packing;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace LP.Services.Specialized
{
    /// <summary>
    /// Packing/Knapsack problem solver service implementation
    /// </summary>
    public class PackingSolverService : IPackingSolverService
    {
        private readonly ILogger<PackingSolverService> _logger;

        public PackingSolverService(ILogger<PackingSolverService> logger)
        {
            _logger = logger;
        }


        /// <summary>
        /// Model: binary x[i,j] places item i in bin j, and binary y[j] marks bin j as used. Each
        /// item goes in exactly one bin, per-bin weight stays within capacity, per-bin volume is
        /// optional, and y[j] is at least every x[i,j]. The objective minimises the sum of y.
        /// </summary>
        public Task<PackingSolution> SolveBinPackingAsync(BinPackingProblem problem)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                _logger.LogInformation("Starting bin packing solve...");

                using Solver solver = Solver.CreateSolver("SCIP");
                // CreateSolver returns null when the SCIP backend is unavailable, so that case is
                // reported as Infeasible instead of throwing.
                if (solver == null)
                {
                    return Task.FromResult(new PackingSolution
                    {
                        Status = PackingStatus.Infeasible,
                        SolveTimeMs = stopwatch.ElapsedMilliseconds
                    });
                }

                // Create variables: x[i][j] = 1 if item i is in bin j
                Variable[,] x = new Variable[problem.Items.Length, problem.Bins.Length];
                for (int i = 0; i < problem.Items.Length; i++)
                {
                    for (int j = 0; j < problem.Bins.Length; j++)
                    {
                        // Integer bounds 0..1 make each placement variable binary.
                        x[i, j] = solver.MakeIntVar(0.0, 1.0, $"x_{i}_{j}");
                    }
                }

                // Each item must be in exactly one bin
                for (int i = 0; i < problem.Items.Length; i++)
                {
                    // Equal lower and upper bounds of 1 force the item into exactly one bin, so it
                    // can be neither dropped nor split. With an empty Bins array the row reads 0 =
                    // 1 and the model is infeasible.
                    Constraint constraint = solver.MakeConstraint(1.0, 1.0, $"assign_item_{i}");
                    for (int j = 0; j < problem.Bins.Length; j++)
                    {
                        constraint.SetCoefficient(x[i, j], 1.0);
                    }
                }

                // Weight constraints: sum of weights in each bin <= capacity
                for (int j = 0; j < problem.Bins.Length; j++)
                {
                    // Each item's weight is its coefficient. For example, with capacity 10, items
                    // weighing 4 and 7 cannot share the bin because 11 > 10.
                    Constraint constraint = solver.MakeConstraint(0.0, problem.Bins[j].Capacity, $"weight_capacity_bin_{j}");
                    for (int i = 0; i < problem.Items.Length; i++)
                    {
                        constraint.SetCoefficient(x[i, j], problem.Items[i].Weight);
                    }
                }

                // Volume constraints: sum of volumes in each bin <= volume capacity (if specified)
                if (problem.Constraints.EnforceVolumeLimits)
                {
                    for (int j = 0; j < problem.Bins.Length; j++)
                    {
                        // Bins with a VolumeCapacity of zero or less get no volume row, so their
                        // volume is unlimited rather than zero.
                        if (problem.Bins[j].VolumeCapacity > 0)
                        {
                            Constraint volumeConstraint = solver.MakeConstraint(0.0, problem.Bins[j].VolumeCapacity, $"volume_capacity_bin_{j}");
                            for (int i = 0; i < problem.Items.Length; i++)
                            {
                                volumeConstraint.SetCoefficient(x[i, j], problem.Items[i].Volume);
                            }
                        }
                    }
                    _logger.LogInformation("Added volume capacity constraints for bin packing");
                }

                // Variables for bins used (bin j is used if any item is assigned to it)
                Variable[] y = new Variable[problem.Bins.Length];
                for (int j = 0; j < problem.Bins.Length; j++)
                {
                    y[j] = solver.MakeIntVar(0.0, 1.0, $"y_{j}");
                }

                // Link constraints: if item i is in bin j, then y[j] = 1
                for (int j = 0; j < problem.Bins.Length; j++)
                {
                    for (int i = 0; i < problem.Items.Length; i++)
                    {
                        // Encodes y[j] - x[i,j] >= 0, that is y[j] >= x[i,j], as one row per
                        // item-bin pair (3 items and 2 bins give 6 rows). Nothing forces y[j] to 0
                        // for an empty bin, but minimisation pushes it there.
                        Constraint constraint = solver.MakeConstraint(0.0, double.PositiveInfinity, $"link_item_{i}_bin_{j}");
                        constraint.SetCoefficient(y[j], 1.0);
                        constraint.SetCoefficient(x[i, j], -1.0);
                    }
                }

                // Minimize number of bins used
                Objective objective = solver.Objective();
                for (int j = 0; j < problem.Bins.Length; j++)
                {
                    // Every bin costs 1 whatever its capacity, so the objective counts bins rather
                    // than capacity used.
                    objective.SetCoefficient(y[j], 1.0);
                }
                objective.SetMinimization();

                // Blocks until SCIP finishes; no time limit is set on the solver here.
                Solver.ResultStatus resultStatus = solver.Solve();
                stopwatch.Stop();

                _logger.LogInformation("Bin packing solve completed in {SolveTime}ms", stopwatch.ElapsedMilliseconds);

                // Only OPTIMAL and FEASIBLE count as solved; every other result status maps to
                // Infeasible.
                var solution = new PackingSolution
                {
                    Status = resultStatus == Solver.ResultStatus.OPTIMAL ? PackingStatus.Optimal
                        : resultStatus == Solver.ResultStatus.FEASIBLE ? PackingStatus.Feasible : PackingStatus.Infeasible,
                    SolveTimeMs = stopwatch.ElapsedMilliseconds,
                    BinAssignments = new Dictionary<string, List<string>>(),
                    ItemAssignments = new Dictionary<string, string>()
                };

                if (resultStatus == Solver.ResultStatus.OPTIMAL || resultStatus == Solver.ResultStatus.FEASIBLE)
                {
                    // Extract solution
                    for (int j = 0; j < problem.Bins.Length; j++)
                    {
                        var binId = problem.Bins[j].Id;
                        // Every bin gets an entry, even an empty one. If two bins share an Id, the
                        // later bin's new list replaces the earlier entry.
                        solution.BinAssignments[binId] = new List<string>();

                        for (int i = 0; i < problem.Items.Length; i++)
                        {
                            // Integer variables come back as doubles that may sit slightly off 0
                            // or 1, so 0.5 is the cut-off for "assigned".
                            if (x[i, j].SolutionValue() > 0.5)
                            {
                                var itemId = problem.Items[i].Id;
                                solution.BinAssignments[binId].Add(itemId);
                                solution.ItemAssignments[itemId] = binId;
                            }
                        }
                    }

                    // Counted from the extracted lists rather than from y, so it matches the
                    // reported assignments. If three bins hold items, UsedBins and TotalCost are
                    // both 3.
                    solution.UsedBins = solution.BinAssignments.Count(kvp => kvp.Value.Count > 0);
                    solution.TotalCost = solution.UsedBins;

                    _logger.LogInformation("Bin packing solution uses {UsedBins} bins", solution.UsedBins);
                }
                else
                {
                    solution.Status = PackingStatus.Infeasible;
                    _logger.LogWarning("Bin packing problem is infeasible");
                }

                return Task.FromResult(solution);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error solving bin packing problem");
                stopwatch.Stop();

                // Only Status and SolveTimeMs are set here, so the assignment maps keep whatever
                // defaults PackingSolution gives them.
                return Task.FromResult(new PackingSolution
                {
                    Status = PackingStatus.Infeasible,
                    SolveTimeMs = stopwatch.ElapsedMilliseconds
                });
            }
        }

        /// <summary>
        /// Treats the first bin as the single knapsack and chooses a subset of items that maximises
        /// total Value within its weight capacity, plus its volume capacity when enabled. Other
        /// bins are ignored.
        /// </summary>
        public Task<PackingSolution> SolveKnapsackAsync(BinPackingProblem problem)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                _logger.LogInformation("Starting knapsack solve...");

                // For knapsack, we typically have one bin with capacity
                // Use Google OR-Tools KnapsackSolver

                using var solver = new KnapsackSolver(KnapsackSolver.SolverType.KNAPSACK_MULTIDIMENSION_BRANCH_AND_BOUND_SOLVER, "KnapsackSolver");

                // Profits: value of each item when selected into the knapsack
                long[] values = problem.Items.Select(item => (long)item.Value).ToArray();
                // Number of constraint dimensions. It becomes 2 only when volume limits are
                // enforced and the first bin has a positive VolumeCapacity. With no bins, the
                // null-conditional comparison is false.
                int knapsackCount = 1;

                // If volume constraints are enabled, add volume as a second dimension
                if (problem.Constraints.EnforceVolumeLimits && problem.Bins.FirstOrDefault()?.VolumeCapacity > 0)
                {
                    knapsackCount = 2; // Weight and volume constraints
                    _logger.LogInformation("Knapsack solving with both weight and volume constraints");
                }
                else
                {
                    _logger.LogInformation("Knapsack solving with weight constraint only");
                }

                // Rows are dimensions and columns are items in Items order. That order is what
                // later lets BestSolutionContains indices map back to items.
                var constraints = new long[knapsackCount, problem.Items.Length]; // multi-dimensional knapsack constraints
                for (int i = 0; i < problem.Items.Length; i++)
                {
                    constraints[0, i] = problem.Items[i].Weight; // first constraint: weight
                    if (knapsackCount == 2)
                    {
                        constraints[1, i] = problem.Items[i].Volume; // second constraint: volume
                    }
                }
                long[] capacities = new long[knapsackCount];
                // With no bins, the weight capacity is long.MaxValue, so every item fits and the
                // solver selects them all.
                capacities[0] = problem.Bins.FirstOrDefault()?.Capacity ?? long.MaxValue; // weight capacity
                if (knapsackCount == 2)
                {
                    // The fallback is never taken in practice, because the second dimension exists
                    // only when a first bin is present.
                    capacities[1] = problem.Bins.FirstOrDefault()?.VolumeCapacity ?? long.MaxValue; // volume capacity
                }

                // Init the solver
                solver.Init(values, constraints, capacities);

                // Solve using branch and bound solver for multidimensional knapsack 
                long computedValue = solver.Solve();
                // Solve returns the summed Value of the chosen items. For example, values 6, 10
                // and 12 with weights 1, 2 and 3 and capacity 5 give 22, from picking the second
                // and third items.
                stopwatch.Stop();

                _logger.LogInformation("Knapsack solve completed with value {Value} in {SolveTime}ms",
                    computedValue, stopwatch.ElapsedMilliseconds);

                // Status is set to Optimal without consulting the solver, and TotalValue comes
                // straight from Solve.
                var solution = new PackingSolution
                {
                    Status = PackingStatus.Optimal,
                    TotalValue = computedValue,
                    SolveTimeMs = stopwatch.ElapsedMilliseconds,
                    BinAssignments = new Dictionary<string, List<string>>(),
                    ItemAssignments = new Dictionary<string, string>(),
                    ItemWeights = new List<int>(),
                    ItemValues = new List<int>()
                };

                // Populate item weights and values from the problem
                for (int itemIdx = 0; itemIdx < problem.Items.Length; itemIdx++)
                {
                    // Both lists cover every input item in Items order, not only the selected
                    // ones.
                    solution.ItemWeights.Add(problem.Items[itemIdx].Weight);
                    solution.ItemValues.Add(problem.Items[itemIdx].Value);
                }

                // For knapsack, assign all items to a single "knapsack" bin
                if (problem.Bins.Length > 0)
                {
                    // With zero bins nothing is recorded, and UsedBins keeps its default even
                    // though the solver still ran with unlimited capacity.
                    var binId = problem.Bins[0].Id;
                    solution.BinAssignments[binId] = new List<string>();

                    // Get selected items using BestSolutionContains()
                    for (int itemIdx = 0; itemIdx < problem.Items.Length; itemIdx++)
                    {
                        // The index refers to the position in the values and constraints arrays
                        // passed to Init, which matches Items order.
                        if (solver.BestSolutionContains(itemIdx))
                        {
                            var itemId = problem.Items[itemIdx].Id;
                            solution.BinAssignments[binId].Add(itemId);
                            solution.ItemAssignments[itemId] = binId;
                        }
                    }

                    // UsedBins is 1 if any item was selected and 0 otherwise.
                    solution.UsedBins = solution.BinAssignments[binId].Count > 0 ? 1 : 0;
                }

                return Task.FromResult(solution);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error solving knapsack problem");
                stopwatch.Stop();

                return Task.FromResult(new PackingSolution
                {
                    Status = PackingStatus.Infeasible,
                    SolveTimeMs = stopwatch.ElapsedMilliseconds
                });
            }
        }

        /// <summary>
        /// Runs no solver. It sums item and bin totals, computes fill ratios and labels the problem
        /// type from the number of bins.
        /// </summary>
        public async Task<string> AnalyzeAsync(BinPackingProblem problem)
        {
            // Awaiting an already-completed task lets the async method finish synchronously.
            await Task.CompletedTask;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== Bin Packing Problem Analysis ===");
            sb.AppendLine($"Items: {problem.Items.Length}");
            sb.AppendLine($"Bins: {problem.Bins.Length}");
            sb.AppendLine($"Objective: {problem.Objective.Goal}");
            // These are int sums, and LINQ's int Sum throws OverflowException when a total exceeds
            // int.MaxValue.
            int totalItemWeight = problem.Items.Sum(i => i.Weight);
            int totalItemVolume = problem.Items.Sum(i => i.Volume);
            int totalItemValue = problem.Items.Sum(i => i.Value);
            int totalBinCapacity = problem.Bins.Sum(b => b.Capacity);
            int totalBinVolume = problem.Bins.Sum(b => b.VolumeCapacity);
            sb.AppendLine($"Total Item Weight: {totalItemWeight}");
            sb.AppendLine($"Total Item Volume: {totalItemVolume}");
            sb.AppendLine($"Total Item Value: {totalItemValue}");
            sb.AppendLine($"Total Bin Capacity: {totalBinCapacity}");
            sb.AppendLine($"Total Bin Volume: {totalBinVolume}");

            // A zero total capacity yields 0 instead of dividing by zero. For example, a total
            // weight of 150 against capacity 200 gives 0.75, printed by P1 as 75.0%. The ratio can
            // exceed 1 when items outweigh the bins, as 300/200 prints 150.0%.
            double weightUtilization = totalBinCapacity > 0 ? (double)totalItemWeight / totalBinCapacity : 0;
            double volumeUtilization = totalBinVolume > 0 ? (double)totalItemVolume / totalBinVolume : 0;

            sb.AppendLine($"\n📊 Potential Utilization:");
            sb.AppendLine($"  Weight: {weightUtilization:P1}");
            sb.AppendLine($"  Volume: {volumeUtilization:P1}");

            // Suggest problem type
            if (problem.Bins.Length == 1)
            {
                // Only exactly one bin is labelled knapsack, so zero bins fall into the
                // bin-packing label below.
                sb.AppendLine("\n🎒 Problem Type: Knapsack (single bin, maximize value)");
            }
            else
            {
                sb.AppendLine("\n📦 Problem Type: Bin Packing (multiple bins, minimize bins used)");
            }

            return sb.ToString();
        }
    }
}
