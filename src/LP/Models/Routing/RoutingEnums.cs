namespace LP.Models.Routing;

/// <summary>
/// Local search metaheuristic
/// </summary>
public enum LocalSearchStrategy
{
    GuidedLocalSearch,
    SimulatedAnnealing,
    TabuSearch,
    GenericTabuSearch
}

/// <summary>
/// Routing goal
/// </summary>
public enum RoutingGoal
{
    MinimizeDistance,
    MinimizeTime,
    MinimizeVehicles,
    MinimizeCost,
    MaximizePriorityCoverage
}

/// <summary>
/// First solution strategy
/// </summary>
public enum RoutingSearchStrategy
{
    PathCheapestArc,
    PathMostConstrainedArc,
    EvaluatorStrategy,
    SavingsStrategy
}

/// <summary>
/// Routing solution status
/// </summary>
public enum RoutingStatus
{
    /// <summary>
    /// NotSolved sets apart a result with no solve from an Infeasible one.
    /// </summary>
    Optimal,
    Feasible,
    Infeasible,
    NotSolved
}

/// <summary>
/// Vehicle routing problem variant
/// </summary>
public enum VrpProblemType
{
    SingleDepot,
    MultiDepot,
    OpenRoutes,
    PickupDelivery
}
