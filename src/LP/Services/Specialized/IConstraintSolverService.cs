/*
 * Declares three asynchronous operations on one ConstraintProblem: a single solve, a string
 * analysis, and an array of solutions.
 */
using LP.Models.Constraint;

namespace LP.Services.Specialized;

/// <summary>
/// Constraint programming (CP-SAT) solver
/// </summary>
public interface IConstraintSolverService
{
    Task<CpSolution> SolveAsync(ConstraintProblem problem);
    Task<string> AnalyzeAsync(ConstraintProblem problem);
    Task<CpSolution[]> FindAllSolutionsAsync(ConstraintProblem problem);
}
