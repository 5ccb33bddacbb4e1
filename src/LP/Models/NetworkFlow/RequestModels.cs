namespace LP.Models.NetworkFlow;

/// <summary>
/// Network flow problem definition
/// </summary>
public class NetworkFlowProblem
{
    public FlowProblemType Type { get; set; }
    public FlowNode[] Nodes { get; set; } = Array.Empty<FlowNode>();
    public FlowArc[] Arcs { get; set; } = Array.Empty<FlowArc>();
    public FlowObjective Objective { get; set; } = new();
    public FlowOptions Options { get; set; } = new();
}

/// <summary>
/// Node in network flow graph
/// </summary>
public class FlowNode
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Supply is a signed count.
    /// </summary>
    public long Supply { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
}

/// <summary>
/// Arc in network flow graph
/// </summary>
public class FlowArc
{
    public string Id { get; set; } = string.Empty;
    public string FromNodeId { get; set; } = string.Empty;
    public string ToNodeId { get; set; } = string.Empty;
    /// <summary>
    /// long.MaxValue is the default capacity, meaning the arc is unbounded unless a capacity is
    /// set.
    /// </summary>
    public long Capacity { get; set; } = long.MaxValue;
    public long MinFlow { get; set; } = 0;
    public double UnitCost { get; set; }
    /// <summary>
    /// Defaults to 1 when no length is given.
    /// </summary>
    public double Length { get; set; } = 1.0;
}

/// <summary>
/// Objective function for network flow
/// </summary>
public class FlowObjective
{
    public FlowGoal Goal { get; set; }
    /// <summary>
    /// Weights default to 1.
    /// </summary>
    public double CostWeight { get; set; } = 1.0;
    public double FlowWeight { get; set; } = 1.0;
}

/// <summary>
/// Solver options for network flow
/// </summary>
public class FlowOptions
{
    public FlowAlgorithm Algorithm { get; set; }
    /// <summary>
    /// Time limit for the solver, defaulting to 60.
    /// </summary>
    public double TimeLimit { get; set; } = 60;
}
