using System.ComponentModel;

// Unified CSP solver models
using LP.Models.Constraint;
using LP.Models.GameTheory;

// Specialized solver models
using LP.Models.Assignment;
using LP.Models.Packing;
using LP.Models.Routing;
using LP.Models.Scheduling;

namespace LP.Tools;

/// <summary>
/// Explicit optimization problem type to eliminate heuristic detection errors
/// </summary>
[Description("Specialized constraint-based optimization problem type")]
public enum OptimizationProblemType
{
    /// <summary>
    /// General Constraint Programming (CP-SAT)
    /// Use for: Sudoku, N-Queens, Magic Square, scheduling with AllDifferent, complex constraints
    /// Capabilities: AllDifferent, Circuit, Inverse, Automaton, NoOverlap, GlobalCardinality
    /// Examples: Sudoku puzzles, seating arrangements with restrictions, round-robin tournaments
    /// </summary>
    [Description("General Constraint Programming (CP-SAT) - For Sudoku, N-Queens, Magic Square, and scheduling with complex constraints like AllDifferent, Circuit, Inverse. Use this for classic puzzles and general constraint satisfaction problems.")]
    ConstraintProgramming,

    /// <summary>
    /// Assignment problems
    /// Use for: worker assignment, task allocation, Hungarian algorithm
    /// </summary>
    [Description("Solve assignment problems where workers/agents are assigned to tasks. Use for: assigning workers to tasks, task allocation, Hungarian algorithm cost optimization")]
    Assignment,

    /// <summary>
    /// Job Shop Scheduling
    /// Use for: manufacturing job scheduling with NoOverlap and LinearExpr makespan minimization
    /// </summary>
    [Description("Solve job shop scheduling problems where jobs must be scheduled on machines with precedence constraints and NoOverlap. Use for: manufacturing job scheduling, production planning, minimizing makespan or total tardiness")]
    JobShopScheduling,

    /// <summary>
    /// 2D Bin Packing
    /// Use for: 2D rectangle placement, strip packing, NoOverlap2D
    /// </summary>
    [Description("Solve 2D bin packing / rectangle placement problems. Use for: packing rectangles into fixed-size containers without overlap, strip packing, NoOverlap2D constraint")]
    BinPacking,

    /// <summary>
    /// Knapsack problems
    /// Use for: resource allocation, item selection
    /// </summary>
    [Description("Solve knapsack (1D/2D/3D) problems with capacity constraints. Use for: item selection under weight/volume limits, resource allocation, value maximization")]
    Knapsack,

    /// <summary>
    /// Vehicle routing and scheduling (Google OR-Tools RoutingModel)
    /// Use for: Traveling Salesman Problem (TSP), Vehicle Routing Problem (VRP)
    /// NOT for: Sudoku, N-Queens (use ConstraintProgramming instead)
    /// </summary>
    [Description("Solve vehicle routing problems (VRP, TSP). Use ONLY for actual routing/path optimization. NOT for Sudoku or puzzles - use ConstraintProgramming for those.")]
    VehicleRouting,

    /// <summary>
    /// Explicit TSP (Traveling Salesman Problem) routing.
    /// Single-vehicle routing that minimizes total distance while visiting all nodes.
    /// </summary>
    [Description("TSP ROUTING problem. USE THIS for any traveling salesman problem: minimize distance while visiting all nodes. Examples: TSP, traveling salesman, shortest route through cities, delivery route, visiting all points. NOT for Sudoku.")]
    TSP,

    /// <summary>
    /// Maximum flow in networks.
    /// Use for: communication networks, pipeline bandwidth, max throughput problems.
    /// </summary>
    [Description("MAXIMUM FLOW problem. USE THIS for max bandwidth, max throughput, or flow capacity questions. Examples: max network flow, bandwidth optimization, maximum pipeline capacity, throughput maximization. NOT for Sudoku or puzzles.")]
    MaxFlow,

    /// <summary>
    /// Minimum cost flow in networks.
    /// Use for: supply chain distribution, logistics cost optimization.
    /// </summary>
    [Description("MINIMUM COST FLOW problem. USE THIS for transshipment, inventory, or supply chain cost optimization. Examples: minimum cost distribution, logistics optimization, inventory management, supply chain network. NOT for shortest path or Sudoku.")]
    MinCostFlow,

    /// <summary>
    /// Polygon 2D Bin Packing
    /// Use for: Polygon packing into rectangular bins with demands
    /// </summary>
    [Description("Solve polygon packing problems. Use for: packing convex polygons into rectangular bins with demand quantities, minimizing area, multi-bin polygon placement")]
    PolygonPacking,

    /// <summary>
    /// Shapley Value
    /// Use for: Computing each player's expected marginal contribution
    /// </summary>
    [Description("Shapley Value calculation. USE THIS for cooperative game theory: computing each player's expected marginal contribution when players form coalitions.")]
    ShapleyValue,

    /// <summary>
    /// Banzhaf Power Index
    /// Use for: Measuring voting power in weighted voting games
    /// </summary>
    [Description("Banzhaf Power Index calculation. USE THIS for EU Council voting power, shareholder power analysis, or weighted voting game analysis.")]
    BanzhafIndex
}
