/*
 * Outcome of one solve: the status, the objective value, string-keyed maps of variable values,
 * duals and reduced costs that may be null, statistics that start as an empty instance, and an
 * optional error message.
 */
namespace LP.Models;

public class LpSolution
{
    public SolutionStatus Status { get; set; }
    public double ObjectiveValue { get; set; }
    public Dictionary<string, double>? VariableValues { get; set; }
    public Dictionary<string, double>? DualValues { get; set; }
    public Dictionary<string, double>? ReducedCosts { get; set; }
    public SolverStatistics Statistics { get; set; } = new();
    public string? ErrorMessage { get; set; }
}

public class SolverStatistics
{
    public string SolverUsed { get; set; } = string.Empty;
    public long SolveTimeMs { get; set; }
    public int Iterations { get; set; }
    public int Nodes { get; set; }
}
