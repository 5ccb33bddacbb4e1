/*
 * Holds the outcome of a network flow solve: a status, flows per arc and potentials per node keyed
 * by string, totals, solve time and an optional error message.
 */
namespace LP.Models.NetworkFlow;

/// <summary>
/// Solution to a network flow problem
/// </summary>
public class NetworkFlowSolution
{
    public FlowStatus Status { get; set; }
    public Dictionary<string, long> ArcFlows { get; set; } = new();
    public long MaxFlow { get; set; }
    public double TotalCost { get; set; }
    public Dictionary<string, long> NodePotentials { get; set; } = new();
    public double SolveTimeMs { get; set; }
    public string? ErrorMessage { get; set; }
}
