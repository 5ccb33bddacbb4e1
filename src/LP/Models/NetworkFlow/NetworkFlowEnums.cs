namespace LP.Models.NetworkFlow;

/// <summary>
/// Network flow algorithm
/// </summary>
public enum FlowAlgorithm
{
    SimpleMaxFlow,
    SimpleMinCostFlow,
    CapacityScalingMinCostFlow,
    CostScalingMinCostFlow,
    CycleCancelingMinCostFlow
}

/// <summary>
/// Network flow goal
/// </summary>
public enum FlowGoal
{
    MaximizeFlow,
    MinimizeCost,
    MinimizeMaxFlow
}

/// <summary>
/// Network flow problem type
/// </summary>
public enum FlowProblemType
{
    MaxFlow,
    MinCostFlow,
    Assignment,
    Transportation,
    Transshipment
}

/// <summary>
/// Network flow solution status
/// </summary>
public enum FlowStatus
{
    /// <summary>
    /// There is no NotSolved member, so every result carries one of these four.
    /// </summary>
    Optimal,
    Feasible,
    Infeasible,
    Unbounded
}
