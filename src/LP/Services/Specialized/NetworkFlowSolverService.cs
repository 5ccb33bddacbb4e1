/*
 * Solves max-flow and min-cost-flow problems with the OR-Tools graph solvers, and builds a
 * plain-text summary of a problem. Both solve methods map each node Id to its position in the
 * Nodes array and add only arcs whose two endpoints resolve. They keep a map from arc Id to the
 * solver's arc index, solve, and on an optimal status read each arc's flow back by Id. An
 * exception, such as a duplicate node Id hitting ToDictionary or a wrong source/sink count, is
 * caught and returned as an Infeasible solution carrying its message. All work runs synchronously,
 * and the returned tasks are already completed.
 */
using System.Diagnostics;
using System.Text;
using Google.OrTools.Graph;
using LP.Models.NetworkFlow;
using Microsoft.Extensions.Logging;

namespace LP.Services.Specialized;

public class NetworkFlowSolverService(ILogger<NetworkFlowSolverService> logger) : INetworkFlowSolverService
{
    /// <summary>
    /// Every use goes through ?., so a null logger only silences logging and does not fail a solve.
    /// </summary>
    private readonly ILogger<NetworkFlowSolverService> _logger = logger;

    /// <summary>
    /// The source is the single node with positive Supply and the sink the single node with
    /// negative Supply. Only the sign of Supply matters here: for supplies 7, 0 and -3 the solver
    /// still pushes as much flow as the arc capacities allow from the first node to the last.
    /// </summary>
    public Task<NetworkFlowSolution> SolveMaxFlowAsync(NetworkFlowProblem problem)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            _logger?.LogInformation("Starting max flow solve...");

            // Create max flow solver
            var maxFlow = new MaxFlow();

            // Create node index mapping
            var nodeIndexMap = problem.Nodes.Select((node, index) => new { node.Id, index }).ToDictionary(x => x.Id, x => x.index);

            // Map arc IDs to indices
            var arcIndexMap = new Dictionary<string, int>();

            // Add arcs with capacities
            foreach (var arc in problem.Arcs)
            {
                // An arc naming an unknown node is skipped without error, so it gets no ArcFlows
                // entry. A repeated arc Id overwrites the mapping, so only the last such arc's
                // flow is reported.
                if (nodeIndexMap.TryGetValue(arc.FromNodeId, out var fromIndex) && nodeIndexMap.TryGetValue(arc.ToNodeId, out var toIndex))
                {
                    var arcIndex = maxFlow.AddArcWithCapacity(fromIndex, toIndex, arc.Capacity);
                    arcIndexMap[arc.Id] = arcIndex;
                }
            }

            // Find source and sink nodes
            var sources = problem.Nodes.Where(n => n.Supply > 0).ToList();
            var sinks = problem.Nodes.Where(n => n.Supply < 0).ToList();

            // This runs after the arcs are added and is caught below. For example, two
            // positive-supply nodes give the message "Found 2 sources and 1 sinks".
            if (sources.Count != 1 || sinks.Count != 1)
                throw new InvalidOperationException($"Max flow requires exactly one source and one sink. Found {sources.Count} sources and {sinks.Count} sinks");

            var sourceNode = sources[0];
            var sinkNode = sinks[0];

            var sourceIndex = nodeIndexMap[sourceNode.Id];
            var sinkIndex = nodeIndexMap[sinkNode.Id];

            _logger?.LogInformation("Max flow problem: {NodeCount} nodes, {ArcCount} arcs", problem.Nodes.Length, problem.Arcs.Length);

            // Solve max flow
            var status = maxFlow.Solve(sourceIndex, sinkIndex);

            // The elapsed time covers building the graph as well as solving it.
            stopwatch.Stop();
            _logger?.LogInformation("Max flow solve completed with status: {Status} in {ElapsedMs}ms", status, stopwatch.ElapsedMilliseconds);

            // Create solution
            var solution = new NetworkFlowSolution { Status = MapFlowStatus(status), SolveTimeMs = stopwatch.ElapsedMilliseconds };

            // MaxFlow and ArcFlows are filled only on OPTIMAL. Every other status leaves them at
            // the model's defaults and sets ErrorMessage instead.
            if (status == MaxFlow.Status.OPTIMAL)
            {
                solution.MaxFlow = maxFlow.OptimalFlow();

                // Extract arc flows
                foreach (var arc in problem.Arcs)
                    if (arcIndexMap.TryGetValue(arc.Id, out var arcIndex))
                    {
                        var flow = maxFlow.Flow(arcIndex);
                        solution.ArcFlows[arc.Id] = flow;
                    }

                _logger?.LogInformation("Max flow solution: {MaxFlow}", solution.MaxFlow);
            }
            else
            {
                solution.ErrorMessage = $"Max flow problem not solved: {status}";
                _logger?.LogWarning(solution.ErrorMessage);
            }

            return Task.FromResult(solution);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error solving max flow problem");
            stopwatch.Stop();

            // Any exception is reported as Infeasible, whatever its cause, so callers must read
            // ErrorMessage to tell bad input from an empty result.
            return Task.FromResult(new NetworkFlowSolution { Status = FlowStatus.Infeasible, ErrorMessage = ex.Message, SolveTimeMs = stopwatch.ElapsedMilliseconds });
        }
    }

    /// <summary>
    /// Unlike max flow, every node's Supply is passed to the solver, so supplies must sum to zero
    /// for a solution. An imbalance comes back as the UNBALANCED status, which maps to Infeasible.
    /// </summary>
    public Task<NetworkFlowSolution> SolveMinCostFlowAsync(NetworkFlowProblem problem)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            _logger?.LogInformation("Starting min cost flow solve...");

            // Create min cost flow solver
            var minCostFlow = new MinCostFlow();

            // Create node index mapping
            var nodeIndexMap = problem.Nodes.Select((node, index) => new { node.Id, index }).ToDictionary(x => x.Id, x => x.index);

            // Map arc IDs to indices
            var arcIndexMap = new Dictionary<string, int>();

            // Add arcs with capacities and unit costs
            foreach (var arc in problem.Arcs)
            {
                if (nodeIndexMap.TryGetValue(arc.FromNodeId, out var fromIndex) && nodeIndexMap.TryGetValue(arc.ToNodeId, out var toIndex))
                {
                    // Convert cost to int64 scale (multiply by 1000 for precision)
                    var scaledCost = (long)Math.Round(arc.UnitCost * 1000);

                    // The solver takes integer costs, so UnitCost is kept to thousandths before
                    // the call. For example, 2.3456 becomes 2345.6, which rounds to 2346.
                    var arcIndex = minCostFlow.AddArcWithCapacityAndUnitCost(fromIndex, toIndex, arc.Capacity, scaledCost);
                    arcIndexMap[arc.Id] = arcIndex;
                }
            }

            // Set node supplies
            foreach (var node in problem.Nodes)
                if (nodeIndexMap.TryGetValue(node.Id, out var nodeIndex))
                    minCostFlow.SetNodeSupply(nodeIndex, node.Supply);

            _logger?.LogInformation("Min cost flow problem: {NodeCount} nodes, {ArcCount} arcs", problem.Nodes.Length, problem.Arcs.Length);

            // Solve min cost flow
            var status = minCostFlow.Solve();

            stopwatch.Stop();
            _logger?.LogInformation("Min cost flow solve completed with status: {Status} in {ElapsedMs}ms", status, stopwatch.ElapsedMilliseconds);

            // Create solution
            var solution = new NetworkFlowSolution { Status = MapMinCostFlowStatus(status), SolveTimeMs = stopwatch.ElapsedMilliseconds };

            if (status == MinCostFlowBase.Status.OPTIMAL)
            {
                // Dividing by 1000.0 restores the original cost units, up to that rounding. For
                // example, 10 units of flow on an arc with scaled cost 2346 give an optimal cost
                // of 23460, reported as 23.46.
                solution.TotalCost = minCostFlow.OptimalCost() / 1000.0; // Convert back from scaled cost

                // Extract arc flows
                foreach (var arc in problem.Arcs)
                    if (arcIndexMap.TryGetValue(arc.Id, out var arcIndex))
                    {
                        var flow = minCostFlow.Flow(arcIndex);
                        solution.ArcFlows[arc.Id] = flow;
                    }

                _logger?.LogInformation("Min cost flow solution: cost = {Cost:F2}", solution.TotalCost);
            }
            else
            {
                solution.ErrorMessage = $"Min cost flow problem not solved: {status}";
                _logger?.LogWarning(solution.ErrorMessage);
            }

            return Task.FromResult(solution);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error solving min cost flow problem");
            stopwatch.Stop();

            return Task.FromResult(new NetworkFlowSolution { Status = FlowStatus.Infeasible, ErrorMessage = ex.Message, SolveTimeMs = stopwatch.ElapsedMilliseconds });
        }
    }

    /// <summary>
    /// Builds the report synchronously, and the await only satisfies the async signature. It does
    /// not validate the problem and can report on inputs the solvers would reject.
    /// </summary>
    public async Task<string> AnalyzeAsync(NetworkFlowProblem problem)
    {
        await Task.CompletedTask;

        var analysis = new StringBuilder();
        analysis.AppendLine("=== Network Flow Problem Analysis ===");
        analysis.AppendLine($"Nodes: {problem.Nodes.Length}");
        analysis.AppendLine($"Arcs: {problem.Arcs.Length}");
        analysis.AppendLine($"Problem Type: {problem.Type}");

        // Analyze node types
        var sources = problem.Nodes.Where(n => n.Supply > 0).ToArray();
        var sinks = problem.Nodes.Where(n => n.Supply < 0).ToArray();
        // Nodes are split by the sign of Supply, so every node falls into exactly one of these
        // three groups.
        var transshipment = problem.Nodes.Where(n => n.Supply == 0).ToArray();

        analysis.AppendLine($"Sources: {sources.Length} (total supply: {sources.Sum(n => n.Supply)})");
        // Demand is shown as a positive number: sinks with -3 and -2 give "total demand: 5".
        analysis.AppendLine($"Sinks: {sinks.Length} (total demand: {Math.Abs(sinks.Sum(n => n.Supply))})");
        analysis.AppendLine($"Transshipment: {transshipment.Length}");

        // Analyze network properties
        var totalCapacity = problem.Arcs.Sum(a => a.Capacity);
        // The guard is needed because Average throws on an empty sequence, while Sum simply
        // returns 0.
        var avgCapacity = problem.Arcs.Any() ? problem.Arcs.Average(a => a.Capacity) : 0;

        analysis.AppendLine($"Total Arc Capacity: {totalCapacity}");
        analysis.AppendLine($"Average Arc Capacity: {avgCapacity:F1}");

        // The cost range is printed only when some arc has a nonzero cost. Min and Max then cover
        // every arc, including zero-cost ones.
        if (problem.Arcs.Any(a => a.UnitCost != 0))
        {
            var minCost = problem.Arcs.Min(a => a.UnitCost);
            var maxCost = problem.Arcs.Max(a => a.UnitCost);
            analysis.AppendLine($"Cost Range: {minCost:F2} to {maxCost:F2}");
        }

        // Check flow balance
        var netSupply = problem.Nodes.Sum(n => n.Supply);
        // A net supply within 1e-10 of zero counts as balanced. For example, supplies 5, -3 and -2
        // sum to 0, which is balanced.
        if (Math.Abs(netSupply) < 1e-10)
        {
            analysis.AppendLine("\n✅ Network is balanced (total supply = total demand)");
        }
        else
        {
            analysis.AppendLine($"\n⚠️  Network is unbalanced (net supply: {netSupply})");
        }

        // Algorithm recommendations
        analysis.AppendLine("\n💡 Algorithm Recommendations:");
        // Only problem.Type decides the advice, so any type other than MaxFlow gets the min-cost
        // suggestions.
        if (problem.Type == FlowProblemType.MaxFlow)
        {
            analysis.AppendLine("  • Push-relabel or Ford-Fulkerson algorithms");
        }
        else
        {
            analysis.AppendLine("  • Successive shortest path or cycle-canceling");
        }

        return analysis.ToString();
    }

    /// <summary>
    /// POSSIBLE_OVERFLOW is the only non-optimal status mapped to Unbounded. Every other status,
    /// known or not, maps to Infeasible.
    /// </summary>
    private FlowStatus MapFlowStatus(MaxFlow.Status status) => status switch
    {
        MaxFlow.Status.OPTIMAL => FlowStatus.Optimal,
        MaxFlow.Status.POSSIBLE_OVERFLOW => FlowStatus.Unbounded,
        MaxFlow.Status.BAD_INPUT => FlowStatus.Infeasible,
        MaxFlow.Status.BAD_RESULT => FlowStatus.Infeasible,
        _ => FlowStatus.Infeasible
    };

    /// <summary>
    /// Every non-optimal status becomes Infeasible, so the distinct solver reason appears only in
    /// the ErrorMessage text built from the status.
    /// </summary>
    private FlowStatus MapMinCostFlowStatus(MinCostFlowBase.Status status) => status switch
    {
        MinCostFlowBase.Status.OPTIMAL => FlowStatus.Optimal,
        MinCostFlowBase.Status.INFEASIBLE => FlowStatus.Infeasible,
        MinCostFlowBase.Status.UNBALANCED => FlowStatus.Infeasible,
        MinCostFlowBase.Status.BAD_RESULT => FlowStatus.Infeasible,
        MinCostFlowBase.Status.BAD_COST_RANGE => FlowStatus.Infeasible,
        _ => FlowStatus.Infeasible
    };
}
