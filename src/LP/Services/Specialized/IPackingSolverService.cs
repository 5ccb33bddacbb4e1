using LP.Models.Packing;

namespace LP.Services.Specialized;

/// <summary>
/// Bin packing and knapsack solver
/// </summary>
public interface IPackingSolverService
{
    /// <summary>
    /// Bin packing and knapsack share one problem type.
    /// </summary>
    Task<PackingSolution> SolveBinPackingAsync(BinPackingProblem problem);
    Task<PackingSolution> SolveKnapsackAsync(BinPackingProblem problem);
    Task<string> AnalyzeAsync(BinPackingProblem problem);
}
