/*
 * Declares asynchronous solving and string analysis of an LpProblem, plus a separate binary
 * program solve that returns the same LpSolution type.
 */
using LP.Models;

namespace LP.Services.Specialized;

/// <summary>
/// Mixed integer programming solver
/// </summary>
public interface IMixedIntegerSolverService
{
    Task<LpSolution> SolveAsync(LpProblem problem);
    Task<string> AnalyzeAsync(LpProblem problem);
    Task<LpSolution> SolveBinaryProgramAsync(LpProblem problem);
}
