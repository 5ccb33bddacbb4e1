using LP.Models;

namespace LP.Services;

/// <summary>
/// Linear and quadratic programming solver
/// </summary>
public interface ILpSolverService
{
    /// <summary>
    /// Handles linear problems; quadratic ones go through SolveQuadraticAsync.
    /// </summary>
    Task<LpSolution> SolveAsync(LpProblem problem);
    Task<LpSolution> SolveQuadraticAsync(QpProblem problem);
    /// <summary>
    /// Returns a text analysis instead of a solution.
    /// </summary>
    Task<string> AnalyzeAsync(LpProblem problem);
    Task<string> AnalyzeQuadraticAsync(QpProblem problem);
}
