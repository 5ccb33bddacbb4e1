using LP.Models.Assignment;
using Google.OrTools.Graph;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace LP.Services.Specialized;

public class AssignmentSolverService : IAssignmentSolverService
{
    private readonly ILogger<AssignmentSolverService> _logger;

    public AssignmentSolverService(ILogger<AssignmentSolverService> logger)
    {
        _logger = logger;
    }
    public Task<AssignmentSolution> SolveAsync(AssignmentProblem problem)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            _logger?.LogInformation("Starting assignment problem solve with Hungarian algorithm...");
            // This mutates the caller's problem. Non-positive dimensions and missing names are
            // filled in before balancing reads them.
            AutoDetectDimensions(problem);

            // Balance the problem if necessary (must be square for Hungarian algorithm)
            var (balancedProblem, wasBalanced) = BalanceAssignmentProblem(problem);
            
            // Create OR-Tools Linear Sum Assignment solver
            var assignment = new LinearSumAssignment();

            // Add arcs with costs for every combination that is not forbidden
            for (int worker = 0; worker < balancedProblem.NumWorkers; worker++)
            {
                for (int task = 0; task < balancedProblem.NumTasks; task++)
                {
                    // Check if this assignment is forbidden
                    bool isForbidden = balancedProblem.Constraints.WorkerTaskRestrictions.ContainsKey(worker) && 
                                     balancedProblem.Constraints.WorkerTaskRestrictions[worker].Contains(task);
                    
                    if (!isForbidden)
                    {
                        long cost = balancedProblem.CostMatrix[worker][task];
                        // A pair left out here cannot be chosen. If the restrictions leave no
                        // complete one-to-one assignment, the solver reports INFEASIBLE rather
                        // than returning a partial result.
                        assignment.AddArcWithCost(worker, task, cost);
                    }
                    // Note: Forbidden assignments are simply not added as arcs, making them unreachable
                }
            }

            _logger?.LogInformation($"Assignment problem: {balancedProblem.NumWorkers} workers, {balancedProblem.NumTasks} tasks" + 
                                   (wasBalanced ? " (balanced with dummy entries)" : ""));

            // Solve using Hungarian algorithm
            var status = assignment.Solve();

            stopwatch.Stop();

            _logger?.LogInformation($"Assignment solve completed with status: {status} in {stopwatch.ElapsedMilliseconds}ms");

            // The dictionaries stay empty and TotalCost stays at its default unless the status is
            // OPTIMAL.
            var solution = new AssignmentSolution
            {
                Status = MapAssignmentStatus(status),
                SolveTimeMs = stopwatch.ElapsedMilliseconds,
                WorkerAssignments = new Dictionary<int, int>(),
                TaskAssignments = new Dictionary<int, int>()
            };

            if (status == LinearSumAssignment.Status.OPTIMAL)
            {
                long totalCost = 0;

                // Extract assignments
                for (int worker = 0; worker < balancedProblem.NumWorkers; worker++)
                {
                    int task = assignment.RightMate(worker);
                    // A negative mate means the worker has no matched task, so the worker is
                    // skipped.
                    if (task >= 0)
                    {
                        // Only include assignments that are within the original problem bounds
                        bool validAssignment = true;
                        if (wasBalanced)
                        {
                            // Bounds come from the original problem, so a worker paired with a
                            // padding column, or a padding worker paired with a real task, is
                            // dropped. Real workers left with a padding task therefore get no
                            // entry in either dictionary.
                            if (worker >= problem.NumWorkers || task >= problem.NumTasks)
                            {
                                validAssignment = false; // This is a dummy assignment
                            }
                        }
                        
                        if (validAssignment)
                        {
                            solution.WorkerAssignments[worker] = task;
                            solution.TaskAssignments[task] = worker;
                            // The cost is read from the original matrix, so padding costs never
                            // enter TotalCost.
                            totalCost += problem.CostMatrix[worker][task];
                        }
                    }
                }

                solution.TotalCost = totalCost;
                _logger?.LogInformation($"Optimal assignment found with cost: {solution.TotalCost}");
            }
            else
            {
                _logger?.LogWarning($"Assignment problem could not be solved optimally: {status}");
            }

            return Task.FromResult(solution);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error solving assignment problem");
            stopwatch.Stop();
            // Any exception, including a short or ragged cost row, yields an Abnormal result with
            // empty assignments instead of propagating.
            return Task.FromResult(new AssignmentSolution
            {
                Status = AssignmentStatus.Abnormal,
                SolveTimeMs = stopwatch.ElapsedMilliseconds,
                WorkerAssignments = new Dictionary<int, int>(),
                TaskAssignments = new Dictionary<int, int>()
            });
        }
    }

    /// <summary>
    /// Analyzes an assignment problem to provide information about problem characteristics.
    /// </summary>
    public async Task<string> AnalyzeAsync(AssignmentProblem problem)
    {
        // No asynchronous work is done; this only satisfies the async signature.
        await Task.CompletedTask;

        // Auto-detect dimensions for proper analysis
        AutoDetectDimensions(problem);

        var analysis = new System.Text.StringBuilder();
        analysis.AppendLine("=== Assignment Problem Analysis ===");
        analysis.AppendLine($"Workers: {problem.NumWorkers}");
        analysis.AppendLine($"Tasks: {problem.NumTasks}");
        analysis.AppendLine($"Assignment Type: {problem.Type}");
        
        if (problem.CostMatrix.Length > 0)
        {
            var minCost = int.MaxValue;
            var maxCost = int.MinValue;

            for (int i = 0; i < problem.NumWorkers; i++)
            {
                for (int j = 0; j < problem.NumTasks; j++)
                {
                    minCost = Math.Min(minCost, problem.CostMatrix[i][j]);
                    maxCost = Math.Max(maxCost, problem.CostMatrix[i][j]);
                }
            }

            analysis.AppendLine($"Cost Range: {minCost} to {maxCost}");
        }

        // Constraint analysis
        int restrictedAssignments = problem.Constraints.WorkerTaskRestrictions
            .Sum(kvp => kvp.Value.Length);
        
        analysis.AppendLine($"Restricted Assignments: {restrictedAssignments}");

        // Problem complexity estimation
        var complexity = (problem.NumWorkers * problem.NumTasks) switch
        {
            <= 100 => "Low - milliseconds",
            <= 10000 => "Medium - seconds", 
            _ => "High - may take time"
        };

        analysis.AppendLine($"\n📊 Complexity: {complexity}");
        analysis.AppendLine($"\n🔧 Hungarian Algorithm Features:");
        analysis.AppendLine("  • Guaranteed optimal solution");
        analysis.AppendLine("  • O(n³) time complexity");
        analysis.AppendLine("  • Handles unbalanced problems");

        return analysis.ToString();
    }

    /// <summary>
    /// Map OR-Tools assignment status to our AssignmentStatus enum.
    /// </summary>
    private static AssignmentStatus MapAssignmentStatus(LinearSumAssignment.Status status)
    {
        return status switch
        {
            LinearSumAssignment.Status.OPTIMAL => AssignmentStatus.Optimal,
            LinearSumAssignment.Status.INFEASIBLE => AssignmentStatus.Infeasible,
            LinearSumAssignment.Status.POSSIBLE_OVERFLOW => AssignmentStatus.Abnormal,
            _ => AssignmentStatus.Abnormal
        };
    }

    /// <summary>
    /// Balances unbalanced assignment problems by inserting high-cost dummy workers/tasks.
    /// </summary>
    /// <param name="problem">Original assignment problem</param>
    /// <returns>Balanced problem and a flag indicating if balancing was applied</returns>
    private static (AssignmentProblem balancedProblem, bool wasBalanced) BalanceAssignmentProblem(AssignmentProblem problem)
    {
        // If already balanced, return original
        if (problem.NumWorkers == problem.NumTasks)
        {
            // The same instance is returned. With wasBalanced false, the bounds filter during
            // extraction is skipped.
            return (problem, false);
        }

        // Determine target size (larger dimension)
        int targetSize = Math.Max(problem.NumWorkers, problem.NumTasks);
        
        // Find a high cost value for dummy assignments
        int maxCost = GetHighCostValue(problem.CostMatrix, problem.NumWorkers, problem.NumTasks);

        // Create balanced cost matrix
        var balancedCostMatrix = new int[targetSize][];
        for (int i = 0; i < targetSize; i++)
        {
            // New rows start at zero. Every cell is then overwritten by the copy loop or the
            // padding loop.
            balancedCostMatrix[i] = new int[targetSize];
        }

        // Copy original costs
        for (int i = 0; i < problem.NumWorkers; i++)
        {
            for (int j = 0; j < problem.NumTasks; j++)
            {
                balancedCostMatrix[i][j] = problem.CostMatrix[i][j];
            }
        }

        // Fill dummy rows and dummy columns with high costs
        for (int i = 0; i < targetSize; i++)
        {
            for (int j = 0; j < targetSize; j++)
            {
                if (i >= problem.NumWorkers || j >= problem.NumTasks)
                {
                    // Every complete assignment of the square matrix uses the same number of
                    // padding cells, all at one value. This adds a constant to every candidate, so
                    // the real pairing chosen does not depend on the exact padding value.
                    balancedCostMatrix[i][j] = maxCost;
                }
            }
        }

        // Create balanced problem
        var balancedProblem = new AssignmentProblem
        {
            NumWorkers = targetSize,
            NumTasks = targetSize,
            CostMatrix = balancedCostMatrix,
            Type = problem.Type,
            Constraints = problem.Constraints
        };

        return (balancedProblem, true);
    }

    /// <summary>
    /// Calculates a high-cost value for dummy assignments that's significantly higher than any real cost.
    /// </summary>
    private static int GetHighCostValue(int[][] costMatrix, int numWorkers, int numTasks)
    {
        int maxCost = 0;
        long totalCost = 0;
        
        // Find maximum and sum of all real costs
        for (int i = 0; i < numWorkers; i++) {
            for (int j = 0; j < numTasks; j++) {
                int cost = costMatrix[i][j];
                maxCost = Math.Max(maxCost, cost);
                totalCost += cost;
            }
        }

        // Use 10x the maximum cost or sum + max, whichever is larger
        // This ensures dummy assignments are clearly undesirable
        int dummyCost = Math.Max(maxCost * 10, (int)Math.Min(totalCost + maxCost, int.MaxValue / 2));
        
        return dummyCost;
    }
    
    /// <summary>
    /// Auto-detects problem dimensions from cost matrix if not explicitly set
    /// </summary>
    private static void AutoDetectDimensions(AssignmentProblem problem)
    {
        if (problem.CostMatrix == null || problem.CostMatrix.Length == 0)
            return;
            
        // Auto-detect from cost matrix if dimensions are 0
        if (problem.NumWorkers <= 0)
            problem.NumWorkers = problem.CostMatrix.Length;
            
        // NumTasks is taken from the first row only, so all rows are assumed to be at least that
        // long.
        if (problem.NumTasks <= 0 && problem.CostMatrix[0] != null)
            problem.NumTasks = problem.CostMatrix[0].Length;
            
        // Initialize default names if not provided
        if (problem.WorkerNames == null || problem.WorkerNames.Length == 0)
        {
            problem.WorkerNames = new string[problem.NumWorkers];
            for (int i = 0; i < problem.NumWorkers; i++)
                problem.WorkerNames[i] = $"Worker_{i + 1}";
        }
        
        if (problem.TaskNames == null || problem.TaskNames.Length == 0)
        {
            problem.TaskNames = new string[problem.NumTasks];
            for (int j = 0; j < problem.NumTasks; j++)
                problem.TaskNames[j] = $"Task_{j + 1}";
        }
    }
}
