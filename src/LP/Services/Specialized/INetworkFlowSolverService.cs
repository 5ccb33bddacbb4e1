/*
 * Declares asynchronous max-flow and min-cost-flow solves that take one NetworkFlowProblem and
 * return NetworkFlowSolution, plus a string analysis.
 */
using LP.Models.NetworkFlow;

namespace LP.Services.Specialized;

/// <summary>
/// Network flow solver
/// </summary>
public interface INetworkFlowSolverService
{
    Task<NetworkFlowSolution> SolveMaxFlowAsync(NetworkFlowProblem problem);
    Task<NetworkFlowSolution> SolveMinCostFlowAsync(NetworkFlowProblem problem);
    Task<string> AnalyzeAsync(NetworkFlowProblem problem);
}
