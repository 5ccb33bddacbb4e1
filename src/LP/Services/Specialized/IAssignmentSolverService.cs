/*
 * Declares asynchronous solving and string-returning analysis of one AssignmentProblem.
 */
using LP.Models.Assignment;

namespace LP.Services.Specialized;

/// <summary>
/// Assignment problem solver
/// </summary>
public interface IAssignmentSolverService
{
    Task<AssignmentSolution> SolveAsync(AssignmentProblem problem);
    Task<string> AnalyzeAsync(AssignmentProblem problem);
}
