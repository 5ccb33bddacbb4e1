using LP.Models.Routing;

namespace LP.Services.Specialized;

/// <summary>
/// Vehicle routing and TSP solver
/// </summary>
public interface IRoutingSolverService
{
    /// <summary>
    /// TSP and VRP share one RoutingProblem type.
    /// </summary>
    Task<RoutingSolution> SolveVrpAsync(RoutingProblem problem);
    Task<RoutingSolution> SolveTspAsync(RoutingProblem problem);
    Task<string> AnalyzeAsync(RoutingProblem problem);
}
