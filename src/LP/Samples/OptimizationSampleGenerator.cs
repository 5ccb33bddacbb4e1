/*
 * Builds fixed, hand-written example instances of each problem model: constraint, assignment, job
 * shop, bin packing and knapsack, vehicle routing and TSP, max-flow and min-cost flow, polygon
 * packing, and cooperative and voting games. The class has no fields, and every method builds a
 * new object graph on each call, so calls can come in any order. Entities point at each other by
 * string: tasks by machine Id, vehicles by location Id, arcs by node Id, and dictionaries by
 * player name. Renaming one Id therefore means changing every string that refers to it.
 */
using LP.Models.Constraint;
using LP.Models.Assignment;
using LP.Models.Packing;
using LP.Models.Routing;
using LP.Models.Scheduling;
using LP.Models.NetworkFlow;
using LP.Models.GameTheory;

namespace LP.Samples;

/// <summary>
/// Provides sample data generators for all optimization problem types.
/// </summary>
public static class OptimizationSampleGenerator
{
    /// <summary>
    /// Creates a sample N-Queens problem for constraint programming.
    /// </summary>
    public static ConstraintProblem CreateSampleConstraintProblem()
    {
        // n sets both the number of variables and each variable's upper bound of n - 1, so
        // changing it to 4 gives four variables bounded by 0 and 3.
        int n = 8;

        // Create N variables, one for each queen's row position
        var variables = new CpVariable[n];
        // The loop index is used only to form each name, so variables[i] is always named queen_i.
        for (int i = 0; i < n; i++)
        {
            // The bounds are 0 and n - 1, which is 0 and 7 here, so all eight variables share one
            // domain of eight values.
            variables[i] = new CpVariable
            {
                Name = $"queen_{i}",
                LowerBound = 0,
                UpperBound = n - 1,
                Type = CpVariableType.Integer
            };
        }

        // The list holds a single constraint, which refers to the variables only through their
        // Name strings.
        var constraints = new List<CpConstraint>();

        // Add all different constraint (no two queens in same row)
        constraints.Add(new CpConstraint
        {
            Name = "AllDifferent",
            Type = CpConstraintType.AllDifferent,
            VariableNames = Array.ConvertAll(variables, v => v.Name)
        });

        // The options set a TimeLimit of 30; nothing else in the options is set here.
        return new ConstraintProblem
        {
            Variables = variables,
            Constraints = constraints.ToArray(),
            Options = new CpSolverOptions
            {
                TimeLimit = 30
            }
        };
    }

    /// <summary>
    /// Creates a sample assignment problem - assign 4 workers to 4 tasks.
    /// </summary>
    public static AssignmentProblem CreateSampleAssignmentProblem()
    {
        // The 4 by 4 matrix matches NumWorkers and NumTasks, and each side may take only one
        // partner with none left unassigned, so any answer is a one-to-one pairing. The lowest
        // possible total is 245, for example rows 0, 1, 2, 3 paired with columns 3, 0, 2, 1, which
        // gives 70 + 35 + 90 + 50. The row minimums sum to 240, but they cannot all be used at
        // once.
        return new AssignmentProblem
        {
            NumWorkers = 4,
            NumTasks = 4,
            WorkerNames = new[] { "Alice", "Bob", "Carol", "Dave" },
            TaskNames = new[] { "Coding", "Testing", "Documentation", "Review" },
            CostMatrix = new int[][]
            {
                new[] { 90, 80, 75, 70 },
                new[] { 35, 85, 55, 65 },
                new[] { 125, 95, 90, 95 },
                new[] { 45, 50, 45, 50 }
            },
            Type = AssignmentType.MinimumCost,
            Constraints = new AssignmentConstraints
            {
                AllowUnassignedWorkers = false,
                AllowUnassignedTasks = false,
                MaxTasksPerWorker = 1,
                MaxWorkersPerTask = 1
            }
        };
    }

    /// <summary>
    /// Creates a sample job shop scheduling problem.
    /// </summary>
    public static JobShopProblem CreateSampleJobShopProblem()
    {
        // Each job uses every machine exactly once, in a different order. Per machine the work is
        // 7 for machine1 (3 + 1 + 3), 5 for machine2 and 8 for machine3. If Capacity 1 means one
        // task at a time, no schedule can finish before time 8.
        return new JobShopProblem
        {
            Jobs = new[]
            {
                new Job
                {
                    // Each task's MachineId must equal an Id in the Machines array below, and task
                    // Ids carry a job prefix so they stay distinct across jobs.
                    Id = "job1",
                    Name = "Product A",
                    Tasks = new[]
                    {
                        new Models.Scheduling.Task { Id = "j1_t1", Name = "Cutting", MachineId = "machine1", Duration = 3 },
                        new Models.Scheduling.Task { Id = "j1_t2", Name = "Assembly", MachineId = "machine2", Duration = 2 },
                        new Models.Scheduling.Task { Id = "j1_t3", Name = "Painting", MachineId = "machine3", Duration = 2 },
                    }
                },
                new Job
                {
                    Id = "job2",
                    Name = "Product B",
                    Tasks = new[]
                    {
                        new Models.Scheduling.Task { Id = "j2_t1", Name = "Assembly", MachineId = "machine2", Duration = 2 },
                        new Models.Scheduling.Task { Id = "j2_t2", Name = "Cutting", MachineId = "machine1", Duration = 1 },
                        new Models.Scheduling.Task { Id = "j2_t3", Name = "Painting", MachineId = "machine3", Duration = 4 },
                    }
                },
                new Job
                {
                    Id = "job3",
                    Name = "Product C",
                    Tasks = new[]
                    {
                        new Models.Scheduling.Task { Id = "j3_t1", Name = "Painting", MachineId = "machine3", Duration = 2 },
                        new Models.Scheduling.Task { Id = "j3_t2", Name = "Cutting", MachineId = "machine1", Duration = 3 },
                        new Models.Scheduling.Task { Id = "j3_t3", Name = "Assembly", MachineId = "machine2", Duration = 1 },
                    }
                }
            },
            Machines = new[]
            {
                new Models.Scheduling.Machine { Id = "machine1", Name = "CNC Machine", Capacity = 1 },
                new Models.Scheduling.Machine { Id = "machine2", Name = "Assembly Line", Capacity = 1 },
                new Models.Scheduling.Machine { Id = "machine3", Name = "Paint Booth", Capacity = 1 }
            },
            Objective = new SchedulingObjective
            {
                Goal = SchedulingGoal.MinimizeMakespan
            },
            Options = new SchedulingOptions
            {
                TimeLimit = 60
            }
        };
    }

    /// <summary>
    /// Creates a sample bin packing problem.
    /// </summary>
    public static BinPackingProblem CreateSampleBinPackingProblem()
    {
        // The items weigh 28 in total and take 47 volume, while the largest box allows only 25
        // weight and 40 volume. No single box can hold everything, so any solution uses at least
        // two boxes.
        return new BinPackingProblem
        {
            Items = new[]
            {
                new PackingItem { Id = "item1", Name = "Laptop", Weight = 3, Volume = 5, Value = 1000 },
                new PackingItem { Id = "item2", Name = "Monitor", Weight = 8, Volume = 15, Value = 500 },
                new PackingItem { Id = "item3", Name = "Keyboard", Weight = 1, Volume = 2, Value = 100 },
                new PackingItem { Id = "item4", Name = "Mouse", Weight = 1, Volume = 1, Value = 50 },
                new PackingItem { Id = "item5", Name = "Printer", Weight = 12, Volume = 20, Value = 300 },
                new PackingItem { Id = "item6", Name = "Tablet", Weight = 2, Volume = 3, Value = 600 },
                new PackingItem { Id = "item7", Name = "Phone", Weight = 1, Volume = 1, Value = 800 }
            },
            Bins = new[]
            {
                new PackingBin { Id = "box1", Name = "Small Box", Capacity = 10, VolumeCapacity = 15, Cost = 5 },
                new PackingBin { Id = "box2", Name = "Medium Box", Capacity = 15, VolumeCapacity = 25, Cost = 8 },
                new PackingBin { Id = "box3", Name = "Large Box", Capacity = 25, VolumeCapacity = 40, Cost = 12 }
            },
            Objective = new PackingObjective
            {
                Goal = PackingGoal.MinimizeBins
            },
            Options = new PackingOptions
            {
                TimeLimit = 60
            }
        };
    }

    /// <summary>
    /// Creates a sample knapsack problem.
    /// </summary>
    public static BinPackingProblem CreateSampleKnapsackProblem()
    {
        // Both problems use the same BinPackingProblem shape, and here the MaximizeValue goal plus
        // a single bin turn it into a knapsack. For example, Diamond, Watch, Gold and Jewelry
        // weigh 1 + 1 + 10 + 3 = 15 and take 1 + 1 + 2 + 4 = 8 volume. That fits both limits and
        // is worth 2600.
        return new BinPackingProblem
        {
            Items = new[]
            {
                new PackingItem { Id = "diamond", Name = "Diamond Ring", Weight = 1, Volume = 1, Value = 1000 },
                new PackingItem { Id = "gold", Name = "Gold Bar", Weight = 10, Volume = 2, Value = 800 },
                new PackingItem { Id = "silver", Name = "Silver Coins", Weight = 5, Volume = 3, Value = 400 },
                new PackingItem { Id = "jewelry", Name = "Jewelry Box", Weight = 3, Volume = 4, Value = 300 },
                new PackingItem { Id = "watch", Name = "Luxury Watch", Weight = 1, Volume = 1, Value = 500 },
                new PackingItem { Id = "artifact", Name = "Ancient Artifact", Weight = 8, Volume = 6, Value = 600 }
            },
            Bins = new[]
            {
                new PackingBin
                {
                    // The only bin is given no Cost, unlike the boxes in the bin packing sample.
                    Id = "knapsack",
                    Name = "Thief's Knapsack",
                    Capacity = 15,
                    VolumeCapacity = 10
                }
            },
            Objective = new PackingObjective
            {
                Goal = PackingGoal.MaximizeValue
            },
            Options = new PackingOptions
            {
                TimeLimit = 30
            }
        };
    }

    /// <summary>
    /// Creates a sample vehicle routing problem - delivery from a warehouse.
    /// </summary>
    public static RoutingProblem CreateSampleVrpProblem()
    {
        // The six rows and columns of DistanceMatrix follow the order of Locations, so index 0 is
        // the depot. The matrix is symmetric and has a zero diagonal. Total demand is 5 + 3 + 7 +
        // 4 + 6 = 25, more than either truck's capacity of 15 or 12 but within their combined 27,
        // so both trucks must be used. For example, truck1 could take customers 1 and 3, with
        // demand 12, via depot→1→3→depot for 22 + 14 + 36 = 72.
        return new RoutingProblem
        {
            Locations = new[]
            {
                new Location { Id = "depot", Name = "Distribution Center", Latitude = 0, Longitude = 0, IsDepot = true },
                new Location { Id = "customer1", Name = "Store A", Latitude = 1, Longitude = 2, Demand = 5 },
                new Location { Id = "customer2", Name = "Store B", Latitude = 3, Longitude = 1, Demand = 3 },
                new Location { Id = "customer3", Name = "Store C", Latitude = 2, Longitude = 3, Demand = 7 },
                new Location { Id = "customer4", Name = "Store D", Latitude = 4, Longitude = 4, Demand = 4 },
                new Location { Id = "customer5", Name = "Store E", Latitude = 1, Longitude = 4, Demand = 6 }
            },
            Vehicles = new[]
            {
                new Vehicle { Id = "truck1", Name = "Truck 1", Capacity = 15, StartLocationId = "depot", EndLocationId = "depot" },
                new Vehicle { Id = "truck2", Name = "Truck 2", Capacity = 12, StartLocationId = "depot", EndLocationId = "depot" }
            },
            DistanceMatrix = new[]
            {
                new[] { 0, 22, 32, 36, 57, 41 },
                new[] { 22, 0, 22, 14, 36, 32 },
                new[] { 32, 22, 0, 22, 22, 36 },
                new[] { 36, 14, 22, 0, 14, 22 },
                new[] { 57, 36, 22, 14, 0, 14 },
                new[] { 41, 32, 36, 22, 14, 0 }
            },
            Objective = new RoutingObjective
            {
                Goal = RoutingGoal.MinimizeDistance
            },
            Constraints = new RoutingConstraints
            {
                EnforceCapacity = true
            },
            Options = new RoutingOptions
            {
                TimeLimit = 60
            }
        };
    }

    /// <summary>
    /// Creates a sample TSP problem.
    /// </summary>
    public static RoutingProblem CreateSampleTspProblem()
    {
        // The single vehicle has no Capacity and no location has a Demand, so only distance
        // matters here. The 5 by 5 matrix follows the Locations order. For example, the tour
        // city1→city3→city4→city5→city2→city1 measures 95 + 135 + 35 + 395 + 215 = 875.
        return new RoutingProblem
        {
            Locations = new[]
            {
                new Location { Id = "city1", Name = "New York", Latitude = 40.7128, Longitude = -74.0060 },
                new Location { Id = "city2", Name = "Boston", Latitude = 42.3601, Longitude = -71.0589 },
                new Location { Id = "city3", Name = "Philadelphia", Latitude = 39.9526, Longitude = -75.1652 },
                new Location { Id = "city4", Name = "Washington DC", Latitude = 38.9072, Longitude = -77.0369 },
                new Location { Id = "city5", Name = "Baltimore", Latitude = 39.2904, Longitude = -76.6122 }
            },
            Vehicles = new[]
            {
                new Vehicle { Id = "salesperson", Name = "Sales Rep", StartLocationId = "city1", EndLocationId = "city1" }
            },
            DistanceMatrix = new[]
            {
                new[] { 0, 215, 95, 230, 185 },
                new[] { 215, 0, 310, 440, 395 },
                new[] { 95, 310, 0, 135, 90 },
                new[] { 230, 440, 135, 0, 35 },
                new[] { 185, 395, 90, 35, 0 }
            },
            Objective = new RoutingObjective
            {
                Goal = RoutingGoal.MinimizeDistance
            },
            Options = new RoutingOptions
            {
                TimeLimit = 30
            }
        };
    }

    /// <summary>
    /// Creates a sample maximum flow problem.
    /// </summary>
    public static NetworkFlowProblem CreateSampleMaxFlowProblem()
    {
        // Supply of 1 and -1 marks the source and the sink; the amount itself is not a flow
        // quantity. The arcs leaving the source total 30, and all 30 can reach the sink. Route 20
        // to node1 and 10 to node2, then send node1's 20 on as 10 to node3 and 10 to node2. Node2
        // then forwards 20 to node3, which passes 30 over arc6.
        return new NetworkFlowProblem
        {
            Nodes = new[]
            {
                new FlowNode { Id = "source", Name = "Source", Supply = 1 },
                new FlowNode { Id = "node1", Name = "Intermediate 1", Supply = 0 },
                new FlowNode { Id = "node2", Name = "Intermediate 2", Supply = 0 },
                new FlowNode { Id = "node3", Name = "Intermediate 3", Supply = 0 },
                new FlowNode { Id = "sink", Name = "Sink", Supply = -1 }
            },
            Arcs = new[]
            {
                new FlowArc { Id = "arc1", FromNodeId = "source", ToNodeId = "node1", Capacity = 20 },
                new FlowArc { Id = "arc2", FromNodeId = "source", ToNodeId = "node2", Capacity = 10 },
                new FlowArc { Id = "arc3", FromNodeId = "node1", ToNodeId = "node2", Capacity = 30 },
                new FlowArc { Id = "arc4", FromNodeId = "node1", ToNodeId = "node3", Capacity = 10 },
                new FlowArc { Id = "arc5", FromNodeId = "node2", ToNodeId = "node3", Capacity = 20 },
                new FlowArc { Id = "arc6", FromNodeId = "node3", ToNodeId = "sink", Capacity = 30 }
            },
            Type = FlowProblemType.MaxFlow,
            Objective = new FlowObjective
            {
                Goal = FlowGoal.MaximizeFlow
            },
            Options = new FlowOptions
            {
                TimeLimit = 30
            }
        };
    }

    /// <summary>
    /// Creates a sample minimum cost flow problem.
    /// </summary>
    public static NetworkFlowProblem CreateSampleMinCostFlowProblem()
    {
        // Supplies of 20 and 15 exactly balance demands of 10, 15 and 10. Each supplier1 arc costs
        // one more per unit than the supplier2 arc to the same customer. So every flow that ships
        // all 35 units costs 175 + 20 = 195, for example 10 on s1_c1, 10 on s1_c3 and 15 on s2_c2
        // gives 40 + 80 + 75.
        return new NetworkFlowProblem
        {
            Nodes = new[]
            {
                new FlowNode { Id = "supplier1", Name = "Factory A", Supply = 20 },
                new FlowNode { Id = "supplier2", Name = "Factory B", Supply = 15 },
                new FlowNode { Id = "customer1", Name = "Store X", Supply = -10 },
                new FlowNode { Id = "customer2", Name = "Store Y", Supply = -15 },
                new FlowNode { Id = "customer3", Name = "Store Z", Supply = -10 }
            },
            Arcs = new[]
            {
                new FlowArc { Id = "s1_c1", FromNodeId = "supplier1", ToNodeId = "customer1", Capacity = 15, UnitCost = 4 },
                new FlowArc { Id = "s1_c2", FromNodeId = "supplier1", ToNodeId = "customer2", Capacity = 20, UnitCost = 6 },
                new FlowArc { Id = "s1_c3", FromNodeId = "supplier1", ToNodeId = "customer3", Capacity = 10, UnitCost = 8 },
                new FlowArc { Id = "s2_c1", FromNodeId = "supplier2", ToNodeId = "customer1", Capacity = 10, UnitCost = 3 },
                new FlowArc { Id = "s2_c2", FromNodeId = "supplier2", ToNodeId = "customer2", Capacity = 15, UnitCost = 5 },
                new FlowArc { Id = "s2_c3", FromNodeId = "supplier2", ToNodeId = "customer3", Capacity = 12, UnitCost = 7 }
            },
            Type = FlowProblemType.MinCostFlow,
            Objective = new FlowObjective
            {
                Goal = FlowGoal.MinimizeCost
            },
            Options = new FlowOptions
            {
                TimeLimit = 30
            }
        };
    }

    /// <summary>
    /// Creates a sample polygon packing problem (5-point star).
    /// </summary>
    public static PolygonPackingProblem CreateSamplePolygonPackingProblem()
    {
        // The five vertices span x from -0.3 to 0.3 and y from -0.5 to 0.5, a shape 0.6 wide and
        // 1.0 tall, and Count asks for 5 of them. Only the two rotations 0 and 180 are listed.
        return new PolygonPackingProblem
        {
            // 5-point star vertices
            Polygon = new double[][]
            {
                new double[] { 0, 0.5 },
                new double[] { -0.3, -0.1 },
                new double[] { -0.1, -0.5 },
                new double[] { 0.1, -0.5 },
                new double[] { 0.3, -0.1 }
            },
            Count = 5,
            AllowedRotations = new double[] { 0, 180 },
            ScaleFactor = 1000,
            Objective = PolygonPackingObjective.MinimizeSquareBoundingBox,
            TimeLimit = 60,
            NumWorkers = 8,
            UseSymmetryBreaking = true,
            CollisionMethod = CollisionMethod.TruePolygon
        };
    }

    /// <summary>
    /// Creates a sample cooperative game for Shapley Value calculation.
    /// A company with three shareholders A, B, C forms alliances to maximize profit.
    /// </summary>
    public static CooperativeGame CreateSampleCooperativeGame()
    {
        // The keys cover all 2^3 = 8 subsets, including the empty one, and use the same strings as
        // Players. Under the standard Shapley definition, averaging each player's marginal gain
        // over the 6 join orders gives A 15, B 25 and C 20. These add up to the grand coalition's
        // 60.
        return new CooperativeGame
        {
            Players = new[] { "A", "B", "C" },
            CoalitionValues = new Dictionary<string, double>
            {
                // Individual values (base profit for each player alone)
                ["{}"] = 0,
                ["{A}"] = 10,
                ["{B}"] = 20,
                ["{C}"] = 15,
                
                // Pair values (higher profit when two players cooperate - synergy effect)
                ["{A,B}"] = 40,
                ["{A,C}"] = 35,
                ["{B,C}"] = 45,
                
                // Grand coalition (maximum collaborative profit)
                ["{A,B,C}"] = 60
            },
            Method = ShapleyMethod.Auto,
            IncludeDetails = false
        };
    }

    /// <summary>
    /// Creates a sample Banzhaf Power Index game.
    /// Four shareholders with weighted voting: A=40%, B=30%, C=20%, D=10%.
    /// Quota requires >51% majority to pass decisions.
    /// Note: Banzhaf power may differ significantly from voting weight due to threshold effects.
    /// </summary>
    public static BanzhafPowerIndexRequest CreateSampleBanzhafGame()
    {
        // The weights sum to 100 and every coalition total is a multiple of 10, so a quota of 51
        // gives the same winners whether the test is "at least" or "more than". Counting the
        // winning coalitions where a player's exit turns the vote into a loss gives
        // MajorShareholder 5, VC_Fund 3, Founder 3 and MinorityHolder 1, 12 in total. Normalized,
        // that is about 0.417, 0.25, 0.25 and 0.083, so VC_Fund and Founder get equal power
        // despite their different weights.
        return new BanzhafPowerIndexRequest
        {
            Players = new[] { "MajorShareholder", "VC_Fund", "Founder", "MinorityHolder" },
            Weights = new Dictionary<string, double>
            {
                ["MajorShareholder"] = 40,
                ["VC_Fund"] = 30,
                ["Founder"] = 20,
                ["MinorityHolder"] = 10
            },
            Quota = 51,
            Normalize = true
        };
    }
}
