/*
 * Builds and solves vehicle routing and single-vehicle tour models with the OR-Tools routing
 * library, and writes a plain-text report on a routing problem. SolveVrpAsync first runs
 * ValidateProblem and DetectProblemType, which fill one SolutionDiagnostics object that travels
 * with the whole solve and is attached to the result only when VerboseErrors is set. It then
 * builds an index manager, registers cost callbacks and adds time, window, depot-resource,
 * capacity, pickup-delivery and dropped-visit rules before it solves. Finally it walks each used
 * vehicle's route into a RoutingSolution. The solve methods do their work on the caller's thread
 * and hand back already-completed tasks, and every exception becomes a NotSolved result.
 * AnalyzeAsync reads the same problem shape but builds no model.
 */
using Google.OrTools.ConstraintSolver;
using Google.Protobuf.WellKnownTypes;
using LP.Models.Routing;
using Microsoft.Extensions.Logging;

namespace LP.Services.Specialized;

/// <summary>
/// Service for solving Vehicle Routing Problems (VRP) using Google OR-Tools Routing.
/// 
/// VRP is a combinatorial optimization problem where a fleet of vehicles must
/// serve a set of customers while minimizing total cost (distance/time).
/// </summary>
public class RoutingSolverService : IRoutingSolverService
{
    /// <summary>
    /// This is the only instance state. Each solve builds its own manager, model and callbacks as
    /// locals, so separate calls share no routing state.
    /// </summary>
    private readonly ILogger<RoutingSolverService> _logger;

    public RoutingSolverService(ILogger<RoutingSolverService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Solve a Vehicle Routing Problem with multiple vehicles, capacity constraints, and time windows.
    /// </summary>
    public Task<RoutingSolution> SolveVrpAsync(RoutingProblem problem)
    {
        // Started before validation, so SolveTimeMs also covers validation and model building,
        // including the early-return and exception paths.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Filled in step by step: validation sets the capacity analysis and issues, detection sets
        // the problem type and depot count, and the result handling sets the final message.
        var diagnostics = new SolutionDiagnostics();
        
        try
        {
            _logger.LogInformation("Starting VRP solve with OR-Tools routing...");
            
            // Validate problem and collect diagnostics
            var validationResult = ValidateProblem(problem, diagnostics);
            // ValidateProblem returns false only for missing locations, missing vehicles or a
            // badly sized distance matrix. Demand above capacity and unknown start or end ids are
            // only recorded, and the solve goes on.
            if (!validationResult.IsValid)
            {
                // The early exit gives no routes or totals. The diagnostics are dropped unless
                // VerboseErrors is set.
                return Task.FromResult(new RoutingSolution
                {
                    Status = RoutingStatus.NotSolved,
                    SolveTimeMs = stopwatch.ElapsedMilliseconds,
                    Diagnostics = problem.Options.VerboseErrors ? diagnostics : null
                });
            }
            
            // Detect problem type
            var problemType = DetectProblemType(problem, diagnostics);
            // The detected type only decides which RoutingIndexManager constructor is used below.
            // The constraint blocks further down test the Constraints flags directly.
            _logger.LogInformation("Detected VRP problem type: {type}", problemType);

            // Handle missing time matrix - use distance matrix as fallback
            if (problem.TimeMatrix == null || problem.TimeMatrix.Length == 0)
            {
                _logger.LogInformation("TimeMatrix is null or empty, using DistanceMatrix as fallback");
                // This assigns the same array reference and changes the caller's problem object:
                // afterwards TimeMatrix and DistanceMatrix are one array, so the time dimension
                // measures distances.
                problem.TimeMatrix = problem.DistanceMatrix;
            }

            // Create location index mapping
            var locIndexDict = problem.Locations
                .Select((loc, idx) => new { Id = loc.Id, Index = idx })
                .ToDictionary(x => x.Id, x => x.Index);

            // Determine start and end locations (supporting multi-depot)
            int[] startLocs, endLocs;
            RoutingIndexManager manager;
            
            // Open-route and pickup-delivery problems also take the per-vehicle branch. Each
            // vehicle is handled by its own start and end node. locIndexDict maps location Id to
            // array position. Because it is built with ToDictionary, duplicate location Ids throw,
            // and that ends in the catch block's NotSolved result.
            if (problemType == VrpProblemType.MultiDepot || problemType == VrpProblemType.OpenRoutes || problemType == VrpProblemType.PickupDelivery)
            {
                // Multi-depot: each vehicle has its own start/end depot
                startLocs = new int[problem.Vehicles.Length];
                endLocs = new int[problem.Vehicles.Length];
                
                // Vehicle i in this loop is vehicle i in OR-Tools, so startLocs and endLocs run
                // parallel to Vehicles.
                for (int i = 0; i < problem.Vehicles.Length; i++)
                {
                    var vehicle = problem.Vehicles[i];
                    
                    // Get start location
                    if (!string.IsNullOrEmpty(vehicle.StartLocationId) && 
                        locIndexDict.TryGetValue(vehicle.StartLocationId, out int startIdx))
                    {
                        startLocs[i] = startIdx;
                    }
                    else
                    {
                        // Fallback to first location marked as depot
                        var depotLoc = problem.Locations.Select((loc, idx) => new { loc, idx })
                            .FirstOrDefault(x => x.loc.IsDepot);
                        // An empty or unknown StartLocationId falls back to the first IsDepot
                        // location, or to 0 if none exists. Example: for locations [A, B(depot),
                        // C], the vehicle starts at index 1.
                        startLocs[i] = depotLoc?.idx ?? 0;
                        _logger.LogWarning("Vehicle {vid} has no valid StartLocationId, using index {idx}", vehicle.Id, startLocs[i]);
                    }
                    
                    // Get end location; an open route's end is its start, reached at no cost
                    if (problem.Constraints.OpenRoutes)
                    {
                        // An open route ignores EndLocationId. It ends on its start node, and the
                        // cost and time callbacks return 0 for any arc into an end index, so the
                        // closing leg adds nothing.
                        endLocs[i] = startLocs[i];
                    }
                    else if (!string.IsNullOrEmpty(vehicle.EndLocationId) &&
                        locIndexDict.TryGetValue(vehicle.EndLocationId, out int endIdx))
                    {
                        endLocs[i] = endIdx;
                    }
                    else
                    {
                        // When no usable EndLocationId is given, the route closes at whatever
                        // start was chosen above, including a fallback depot.
                        endLocs[i] = startLocs[i]; // Return to start depot
                    }
                    
                    _logger.LogDebug("Vehicle {idx} ({vid}): start={start}, end={end}", 
                        i, vehicle.Id, startLocs[i], endLocs[i]);
                }

                // Create per-vehicle routing indices
                manager = new RoutingIndexManager(
                    problem.Locations.Length,
                    problem.Vehicles.Length,
                    startLocs,
                    endLocs);

                // DepotCount comes from DetectProblemType. That method sets it only when the type
                // is inferred, not when ProblemType is given explicitly.
                diagnostics.Message = $"Multi-depot VRP with {diagnostics.DepotCount} depots";
            }
            else
            {
                // Single depot - standard VRP
                var depotLoc = problem.Locations.Select((loc, idx) => new { loc, idx })
                    .FirstOrDefault(x => x.loc.IsDepot);
                // Every vehicle starts and ends at this single node. If all vehicles share one
                // StartLocationId "X" that is not marked IsDepot, detection still reports
                // SingleDepot, and the routes run from the first IsDepot location rather than from
                // X.
                var mainDepot = depotLoc?.idx ?? 0;
                
                manager = new RoutingIndexManager(
                    problem.Locations.Length,
                    problem.Vehicles.Length,
                    mainDepot);
                    
                diagnostics.Message = "Single-depot VRP";
            }

            // Create routing model
            var localRouting = new RoutingModel(manager);
            
            // Register transit callbacks
            var distanceCallbackIndex = localRouting.RegisterTransitCallback((fromIndex, toIndex) =>
            {
                // OR-Tools calls this with routing indices, not location positions. IndexToNode
                // converts them, because per-vehicle starts and ends get extra indices beyond the
                // location count. The closure captures localRouting and problem and is invoked
                // throughout the solve.
                if (problem.Constraints.OpenRoutes && localRouting.IsEnd(toIndex)) return 0;
                var fromNode = manager.IndexToNode(fromIndex);
                var toNode = manager.IndexToNode(toIndex);
                return problem.DistanceMatrix[fromNode][toNode];
            });
            var timeCallbackIndex = localRouting.RegisterTransitCallback((fromIndex, toIndex) =>
            {
                // Same open-route rule as the distance callback. Without it the time dimension
                // would count the return leg that the distance cost ignores.
                if (problem.Constraints.OpenRoutes && localRouting.IsEnd(toIndex)) return 0;
                var fromNode = manager.IndexToNode(fromIndex);
                var toNode = manager.IndexToNode(toIndex);
                // After the earlier fallback this reads TimeMatrix, which holds distances when no
                // times were supplied. TimeMatrix is indexed with the same node positions as
                // DistanceMatrix.
                if (problem.TimeMatrix != null && problem.TimeMatrix.Length > 0)
                {
                    return problem.TimeMatrix[fromNode][toNode];
                }
                return problem.DistanceMatrix[fromNode][toNode];
            });
            
            // Set objective based on problem type
            if (problem.Objective.Goal == RoutingGoal.MaximizePriorityCoverage && problem.Objective.PriorityWeight > 0 &&
                problem.Locations.Any(l => l.Priority > 0))
            {
                // Priority-weighted objective: minimize distance while favoring high-priority locations
                // Create a combined cost function that balances distance with priority
                var priorityWeight = problem.Objective.PriorityWeight;
                // This branch is taken only with a positive PriorityWeight and at least one
                // location with Priority above 0, so maxPriority is positive here.
                var maxPriority = problem.Locations.Max(l => l.Priority);
                // Maps the top priority to about 1000 per unit of weight. Example: maxPriority 4
                // gives scale 250. A maxPriority above 1000 truncates the scale to 0, so no bonus
                // is ever given.
                var priorityScale = maxPriority > 0 ? (long)(1000.0 / maxPriority) : 1L; // Scale for integer math
                
                var combinedCostCallback = localRouting.RegisterTransitCallback((fromIndex, toIndex) =>
                {
                    if (problem.Constraints.OpenRoutes && localRouting.IsEnd(toIndex)) return 0;
                    var fromNode = manager.IndexToNode(fromIndex);
                    var toNode = manager.IndexToNode(toIndex);
                    var distance = problem.DistanceMatrix[fromNode][toNode];
                    // The bonus depends only on the destination node. The result is clamped at
                    // zero so no arc cost is negative. Example: scale 250, weight 2, destination
                    // priority 3 gives a bonus of 1500; an arc of length 800 then costs 0 and one
                    // of 2000 costs 500.
                    var priorityBonus = (long)(problem.Locations[toNode].Priority * priorityScale * priorityWeight);
                    // Subtract priority bonus to favor high-priority locations (minimize negative = maximize priority)
                    return Math.Max(0, distance - priorityBonus);
                });
                
                // One evaluator serves all vehicles. The plain distance and time callbacks stay
                // registered, because the time dimension below still uses timeCallbackIndex.
                localRouting.SetArcCostEvaluatorOfAllVehicles(combinedCostCallback);
                _logger.LogInformation("Using priority-weighted objective with scale={scale}, weight={weight}", 
                    priorityScale, priorityWeight);
            }
            else if (problem.Objective.Goal == RoutingGoal.MinimizeTime)
            {
                // With MinimizeTime the objective sums time-matrix transits. Route.Distance is
                // still measured from DistanceMatrix when routes are read back.
                localRouting.SetArcCostEvaluatorOfAllVehicles(timeCallbackIndex);
            }
            else
            {
                // Default: minimize distance (MinimizeCost, MinimizeDistance, MinimizeVehicles with distance tie-breaker)
                localRouting.SetArcCostEvaluatorOfAllVehicles(distanceCallbackIndex);
            }

            // Add time window constraints with enforcement
            var maxTime = problem.TimeMatrix?.SelectMany(row => row).Max() ?? problem.DistanceMatrix.SelectMany(row => row).Max();
            // maxDwellTime and maxWorkTime only widen the horizon computed below. They are never
            // added to any transit, so no service time is modelled at the locations.
            var maxDwellTime = 10;
            var maxWorkTime = 60;
            // This is the upper bound for every time cumul. Example: maxTime 30, 5 locations and 2
            // vehicles give 30*5*2 + 2*10 + 5*60 = 300 + 20 + 300 = 620.
            var maxTotalTime = (maxTime * problem.Locations.Length * 2) + (problem.Vehicles.Length * maxDwellTime) + (problem.Locations.Length * maxWorkTime);
            
            _logger.LogInformation("Time dimension: maxTime={maxTime}, totalMaxTime={total}", maxTime, maxTotalTime);
            // The slack of 60 lets a vehicle wait up to 60 units at a node before it leaves, which
            // lets it meet a later window. Leaving the start cumul unfixed lets start times move
            // inside the bounds set below.
            localRouting.AddDimension(
                timeCallbackIndex,
                60, // allow waiting time
                maxTotalTime,
                false, // don't force start at 0
                "Time");
            
            // Fetched by the name given in AddDimension, so the two strings must stay equal.
            var timeDimension = localRouting.GetMutableDimension("Time");

            // Time window constraints - ENFORCED
            if (problem.Constraints.EnforceTimeWindows)
            {
                // Add time window constraints for each location
                for (int i = 0; i < problem.Locations.Length; i++)
                {
                    var loc = problem.Locations[i];
                    // Locations marked IsDepot get no window here. The window of the chosen depot
                    // location is applied to the vehicle start variables below.
                    if (loc.IsDepot) continue; // Skip depot as it's handled by vehicle start/end
                    
                    var index = manager.NodeToIndex(i);
                    // Arrival time at this node must fall inside [EarliestTime, LatestTime]. An
                    // early arrival can only be absorbed by the 60-unit slack.
                    timeDimension.CumulVar(index).SetRange(
                        loc.TimeWindow.EarliestTime,
                        loc.TimeWindow.LatestTime);
                    
                    _logger.LogDebug("Added time window for location {id}: [{earliest}, {latest}]",
                        loc.Id, loc.TimeWindow.EarliestTime, loc.TimeWindow.LatestTime);
                }
                
                // Add constraints for depot (starts and ends)
                var depotLocation = problem.Locations.FirstOrDefault(l => l.IsDepot) ?? problem.Locations[0];
                // Every vehicle's start gets the window of the first IsDepot location, or of
                // location 0, whatever its StartLocationId is. End times are not bounded in this
                // loop.
                for (int i = 0; i < problem.Vehicles.Length; i++)
                {
                    var startIndex = localRouting.Start(i);
                    timeDimension.CumulVar(startIndex).SetRange(
                        depotLocation.TimeWindow.EarliestTime,
                        depotLocation.TimeWindow.LatestTime);
                }
                
                _logger.LogInformation("Added time window constraints for {num} locations", problem.Locations.Length - 1);
            }

            // Add working hours constraints for vehicles (depot resource usage at route start and end)
            if (problem.Constraints.EnforceTimeWindows)
            {
                // Runs only under the same EnforceTimeWindows flag, and only if at least one
                // vehicle has EarliestTime of 0 or more. Once it runs, the bounds are applied to
                // every vehicle, including any with a negative EarliestTime.
                if (problem.Vehicles.Any(v => v.WorkingHours.EarliestTime >= 0))
                {
                    var solver = localRouting.solver();
                    var vehicleIntervals = new List<IntervalVar>();

                    for (int i = 0; i < problem.Vehicles.Length; i++)
                    {
                        // The vehicle leaves no earlier and is back no later than its working hours allow
                        timeDimension.CumulVar(localRouting.Start(i)).SetMin(problem.Vehicles[i].WorkingHours.EarliestTime);
                        // The end bound caps the return time. On open routes the closing leg costs
                        // 0 time, so this caps the time at the last stop. These bounds intersect
                        // with the depot window set above.
                        timeDimension.CumulVar(localRouting.End(i)).SetMax(problem.Vehicles[i].WorkingHours.LatestTime);

                        // Create time interval for each vehicle start/end
                        var startInterval = solver.MakeFixedDurationIntervalVar(
                            timeDimension.CumulVar(localRouting.Start(i)),
                            5, // buffer
                            "depot_interval"
                        );
                        // A 5-unit interval begins at the vehicle's start time. A later end
                        // interval begins at its end time.
                        vehicleIntervals.Add(startInterval);

                        var endInterval = solver.MakeFixedDurationIntervalVar(
                            timeDimension.CumulVar(localRouting.End(i)),
                            5, // buffer
                            "depot_interval"
                        );
                        vehicleIntervals.Add(endInterval);
                    }

                    // Only constrain if we have valid intervals
                    if (vehicleIntervals.Count > 0)
                    {
                        // The array is passed as each interval's usage of the shared resource, one
                        // unit apiece. Start and end intervals of all vehicles compete for the
                        // same resource, whatever depot they use.
                        long[] durations = vehicleIntervals.Select(_ => 1L).ToArray();
                        // With capacity 2 and 5-unit intervals, at most two departures or arrivals
                        // may overlap. Example: if three vehicles want to leave at time 0, one
                        // must leave at 5 or later.
                        var vehicleCumul = solver.MakeCumulative(
                            vehicleIntervals.ToArray(),
                            durations,
                            2, // depot capacity
                            "depot"
                        );
                        // Posted on the routing model's underlying solver, so the routing search
                        // must respect it.
                        solver.Add(vehicleCumul);
                        _logger.LogInformation("Added depot resource constraints with capacity 2 for {num} intervals", vehicleIntervals.Count);
                    }

                    // Let the finalizer minimize route start and end times
                    for (int i = 0; i < problem.Vehicles.Length; i++)
                    {
                        // After search, the finalizer pushes these cumuls to their smallest
                        // feasible values. This sets the reported start and end times but does not
                        // change the arc cost objective.
                        localRouting.AddVariableMinimizedByFinalizer(timeDimension.CumulVar(localRouting.Start(i)));
                        localRouting.AddVariableMinimizedByFinalizer(timeDimension.CumulVar(localRouting.End(i)));
                    }
                }
            }

            // Add capacity constraints - ENFORCED with vehicle capacities
            if (problem.Constraints.EnforceCapacity)
            {
                // Only add capacity constraint if there are locations with demand
                if (problem.Locations.Any(l => l.Demand > 0))
                {
                    // The dimension is added only if some vehicle has a finite positive capacity,
                    // yet every vehicle's capacity goes into the array. Example: capacities [100,
                    // int.MaxValue, 0] leave the second vehicle practically unbounded, and the
                    // third can serve no location with positive demand.
                    if (problem.Vehicles.Any(v => v.Capacity > 0 && v.Capacity < int.MaxValue))
                    {
                        _logger.LogInformation("Adding capacity constraints - Total demand: {demand}, Total capacity: {capacity}",
                            problem.Locations.Sum(l => l.Demand), problem.Vehicles.Sum(v => v.Capacity));

                        // This is a unary callback: a node's demand is added when the vehicle
                        // leaves that node, so depot demand counts too.
                        var demandCallbackIndex = localRouting.RegisterUnaryTransitCallback(
                            fromIndex => problem.Locations[manager.IndexToNode(fromIndex)].Demand);

                        // Zero slack with the start load fixed at 0 means the running load at
                        // every node equals the summed demand so far and must stay within the
                        // vehicle's capacity.
                        localRouting.AddDimensionWithVehicleCapacity(
                            demandCallbackIndex,
                            0, // null capacity slack
                            problem.Vehicles.Select(v => (long)v.Capacity).ToArray(),
                            true, // start cumul to zero
                            "Capacity");
                    }
                }
            }

            // Add pickup-delivery constraints - ENFORCED
            if (problem.Constraints.EnforcePickupDelivery && 
                problem.Constraints.PickupDeliveryPairs != null && 
                problem.Constraints.PickupDeliveryPairs.Length > 0)
            {
                // Pairs only constrain the model when EnforcePickupDelivery is set.
                // DetectProblemType still reports PickupDelivery whenever any pairs are given.
                _logger.LogInformation("Adding {count} pickup-delivery pairs", problem.Constraints.PickupDeliveryPairs.Length);
                
                foreach (var pair in problem.Constraints.PickupDeliveryPairs)
                {
                    // A pair with an unknown id is skipped with a warning, and the remaining pairs
                    // are still added.
                    if (!locIndexDict.TryGetValue(pair.PickupLocationId, out int pickupIdx) ||
                        !locIndexDict.TryGetValue(pair.DeliveryLocationId, out int deliveryIdx))
                    {
                        _logger.LogWarning("Pickup-delivery pair references unknown locations: {pickup} -> {delivery}",
                            pair.PickupLocationId, pair.DeliveryLocationId);
                        continue;
                    }
                    
                    // Get routing indices
                    var pickupIndices = new long[problem.Vehicles.Length];
                    var deliveryIndices = new long[problem.Vehicles.Length];
                    
                    for (int v = 0; v < problem.Vehicles.Length; v++)
                    {
                        // NodeToIndex depends only on the node, so every entry of both arrays gets
                        // the same index.
                        pickupIndices[v] = manager.NodeToIndex(pickupIdx);
                        deliveryIndices[v] = manager.NodeToIndex(deliveryIdx);
                    }
                    
                    // Add pickup and delivery constraints
                    localRouting.AddPickupAndDelivery(pickupIndices[0], deliveryIndices[0]);
                    
                    // Ensure pickup and delivery are served by the same vehicle
                    var solver = localRouting.solver();
                    // Because all entries hold the same two indices, each pass posts the equality
                    // VehicleVar(pickup) == VehicleVar(delivery). This puts both nodes on one
                    // vehicle's route.
                    for (int v = 0; v < problem.Vehicles.Length; v++)
                    {
                        solver.Add(solver.MakeEquality(
                            localRouting.VehicleVar(pickupIndices[v]),
                            localRouting.VehicleVar(deliveryIndices[v])));
                    }
                    
                    _logger.LogDebug("Added pickup-delivery constraint: {pickup} (index {pidx}) -> {delivery} (index {didx})",
                        pair.PickupLocationId, pickupIdx, pair.DeliveryLocationId, deliveryIdx);
                }
            }

            // Set search parameters
            var searchParams = operations_research_constraint_solver.DefaultRoutingSearchParameters();
            // EvaluatorStrategy maps to Automatic. Unmapped values fall back to PathCheapestArc.
            searchParams.FirstSolutionStrategy = problem.Options.Strategy switch
            {
                RoutingSearchStrategy.PathCheapestArc => FirstSolutionStrategy.Types.Value.PathCheapestArc,
                RoutingSearchStrategy.PathMostConstrainedArc => FirstSolutionStrategy.Types.Value.PathMostConstrainedArc,
                RoutingSearchStrategy.EvaluatorStrategy => FirstSolutionStrategy.Types.Value.Automatic,
                RoutingSearchStrategy.SavingsStrategy => FirstSolutionStrategy.Types.Value.Savings,
                _ => FirstSolutionStrategy.Types.Value.PathCheapestArc
            };

            // Any unmapped value falls back to GuidedLocalSearch. These metaheuristics do not stop
            // on their own, so the time limit is what ends the search.
            searchParams.LocalSearchMetaheuristic = problem.Options.LocalSearch switch
            {
                LocalSearchStrategy.GuidedLocalSearch => LocalSearchMetaheuristic.Types.Value.GuidedLocalSearch,
                LocalSearchStrategy.SimulatedAnnealing => LocalSearchMetaheuristic.Types.Value.SimulatedAnnealing,
                LocalSearchStrategy.TabuSearch => LocalSearchMetaheuristic.Types.Value.TabuSearch,
                LocalSearchStrategy.GenericTabuSearch => LocalSearchMetaheuristic.Types.Value.GenericTabuSearch,
                _ => LocalSearchMetaheuristic.Types.Value.GuidedLocalSearch
            };

            // The limit never goes below 30 seconds: a requested 10 becomes 30, while 120 stays
            // 120.
            searchParams.TimeLimit = new Duration { Seconds = Math.Max((long)problem.Options.TimeLimit, 30L) };

            _logger.LogInformation("VRP problem: {locations} locations, {vehicles} vehicles, time limit: {limit}s",
                problem.Locations.Length, problem.Vehicles.Length, searchParams.TimeLimit.Seconds);

            // Allow dropped visits if configured
            if (problem.Constraints.AllowDroppedVisits)
            {
                // Each non-depot location gets its own one-node disjunction. The solver may skip
                // the location and pay DroppedVisitPenalty in the objective instead.
                for (int i = 0; i < problem.Locations.Length; i++)
                {
                    if (!problem.Locations[i].IsDepot)
                    {
                        localRouting.AddDisjunction(
                            new long[] { manager.NodeToIndex(i) },
                            problem.Constraints.DroppedVisitPenalty);
                    }
                }
                _logger.LogInformation("Enabled dropped visits with penalty: {penalty}", problem.Constraints.DroppedVisitPenalty);
            }

            // Solve
            var solution = localRouting.SolveWithParameters(searchParams);
            
            stopwatch.Stop();
            // Elapsed time includes validation and model building, so a solve that used just under
            // the full search time can still be marked as timed out. With a 30-second limit the
            // threshold is 30000 ms.
            diagnostics.TimedOut = stopwatch.ElapsedMilliseconds >= (searchParams.TimeLimit.Seconds * 1000);
            _logger.LogInformation("VRP solve completed in {elapsed}ms", stopwatch.ElapsedMilliseconds);

            // Optimal here only means a solution came back. No optimality proof is checked, and
            // the status is refined below once dropped visits and empty routes are known.
            var result = new RoutingSolution
            {
                Status = solution != null ? RoutingStatus.Optimal : RoutingStatus.NotSolved,
                SolveTimeMs = stopwatch.ElapsedMilliseconds,
                Diagnostics = problem.Options.VerboseErrors ? diagnostics : null
            };

            if (solution != null)
            {
                // Extract routes
                int vehiclesUsed = 0;
                long totalTime = 0;
                long totalDistance = 0;
                var unserviced = new List<string>();

                // Check for unserviced locations
                if (problem.Constraints.AllowDroppedVisits)
                {
                    for (int i = 0; i < problem.Locations.Length; i++)
                    {
                        if (problem.Locations[i].IsDepot) continue;

                        var index = manager.NodeToIndex(i);
                        // In an OR-Tools assignment, an unperformed node's next variable points to
                        // itself. UnservicedLocations is set only when dropping is allowed;
                        // otherwise it keeps its default.
                        if (solution.Value(localRouting.NextVar(index)) == index)
                        {
                            unserviced.Add(problem.Locations[i].Id);
                        }
                    }
                    result.UnservicedLocations = unserviced.ToArray();
                }

                for (int vehicleId = 0; vehicleId < problem.Vehicles.Length; vehicleId++)
                {
                    // A vehicle counts as used only when its route visits at least one node
                    // between start and end. Unused vehicles get no Routes entry.
                    if (localRouting.IsVehicleUsed(solution, vehicleId))
                    {
                        vehiclesUsed++;
                        
                        var vehicle = problem.Vehicles[vehicleId];
                        var route = new Route
                        {
                            VehicleId = vehicle.Id,
                            LocationSequence = new List<string>(),
                            Distance = 0,
                            Duration = 0,
                            Load = 0
                        };

                        var index = localRouting.Start(vehicleId);
                        // Each route node is visited once, so a repeat index or a sequence longer
                        // than twice the location count stops the walk with a warning instead of
                        // looping.
                        var visitedIndices = new HashSet<long>(); // Prevent infinite loops in broken solutions
                        
                        while (!localRouting.IsEnd(index))
                        {
                            // Safety check for infinite loops
                            if (visitedIndices.Contains(index))
                            {
                                _logger.LogWarning("Detected cycle in route extraction for vehicle {vid}, breaking loop", vehicleId);
                                break;
                            }
                            visitedIndices.Add(index);
                            
                            if (route.LocationSequence.Count > problem.Locations.Length * 2)
                            {
                                _logger.LogWarning("Route for vehicle {vid} exceeds expected length, breaking loop", vehicleId);
                                break;
                            }
                            
                            var nodeIndex = manager.IndexToNode(index);
                            route.LocationSequence.Add(problem.Locations[nodeIndex].Id);
                            // Load sums the demand of every node added to the sequence, including
                            // the start depot.
                            route.Load += problem.Locations[nodeIndex].Demand;
                            
                            var previousIndex = index;
                            index = solution.Value(localRouting.NextVar(index));
                            
                            if (!(problem.Constraints.OpenRoutes && localRouting.IsEnd(index)))
                            {
                                // Distance comes from DistanceMatrix, not from the arc cost
                                // evaluator, so priority or time objectives do not change it.
                                // Example: A→B→C→A with legs 5, 7 and 9 gives 21 when closed and
                                // 12 when open.
                                route.Distance += problem.DistanceMatrix[manager.IndexToNode(previousIndex)][manager.IndexToNode(index)];
                            }
                        }

                        var endNodeIndex = manager.IndexToNode(index);
                        if (!problem.Constraints.OpenRoutes)
                        {
                            // A closed route lists its end depot, so the sequence begins and ends
                            // at a depot. An open route stops at its last customer.
                            route.LocationSequence.Add(problem.Locations[endNodeIndex].Id);
                        }
                        
                        // Get final time
                        var endTime = timeDimension.CumulVar(index);
                        // Duration is end time minus start time in the time dimension, so it
                        // includes any waiting slack. On open routes the end time equals the time
                        // at the last stop.
                        route.Duration = solution.Min(endTime) - solution.Min(timeDimension.CumulVar(localRouting.Start(vehicleId)));
                        totalTime += route.Duration;
                        totalDistance += route.Distance;

                        // Routes are keyed by vehicle Id. If two used vehicles share an Id, the
                        // later one overwrites the earlier, while vehiclesUsed still counts both.
                        result.Routes[vehicle.Id] = route;
                        _logger.LogDebug("Vehicle {vid}: {stops} stops, distance={dist}, load={load}",
                            vehicle.Id, route.LocationSequence.Count, route.Distance, route.Load);
                    }
                }

                result.TotalTime = totalTime;
                result.TotalDistance = totalDistance;
                result.VehiclesUsed = vehiclesUsed;
                
                // If we have a solution but no routes (shouldn't happen normally)
                if (vehiclesUsed == 0 || result.Routes.Count == 0)
                {
                    // A solution can come back with no used vehicle. For example, with dropped
                    // visits allowed and a penalty cheaper than travel, every customer may be
                    // dropped.
                    result.Status = RoutingStatus.NotSolved;
                    diagnostics.Message = "No valid routes found - problem may be infeasible";
                    diagnostics.Suggestions.Add("Try enabling AllowDroppedVisits to get partial solution");
                    diagnostics.Suggestions.Add("Check that total demand does not exceed total capacity");
                    _logger.LogWarning("No valid routes found - problem may be infeasible or all vehicles unused");
                }
                else
                {
                    // Check if all locations were serviced
                    var unservicedCount = result.UnservicedLocations?.Length ?? 0;
                    // Any dropped location downgrades the result to Feasible. A missing
                    // UnservicedLocations counts as zero dropped.
                    result.Status = unservicedCount == 0 ? RoutingStatus.Optimal : RoutingStatus.Feasible;
                    
                    diagnostics.Message = $"Solution found: {vehiclesUsed} vehicles, {result.TotalDistance} total distance";
                    if (unservicedCount > 0)
                    {
                        diagnostics.Message += $", {unservicedCount} locations unserviced";
                    }
                    
                    _logger.LogInformation("VRP solution found with total distance: {distance}, vehicles used: {vehicles}",
                        result.TotalDistance, vehiclesUsed);
                }
            }
            else
            {
                diagnostics.Message = "VRP problem could not be solved";
                // Read from the model after the failed solve. The numeric status code is stored
                // for callers that compare raw values.
                var solverStatus = localRouting.GetStatus();
                diagnostics.SolverStatusCode = (int)solverStatus;

                // Determine detailed reason for failure
                switch (solverStatus)
                {
                    case RoutingSearchStatus.Types.Value.RoutingNotSolved:
                        diagnostics.ConstraintIssues.Add("Solver returned NOT_SOLVED - no solution attempt was made");
                        diagnostics.Suggestions.Add("Check that all input data is valid");
                        break;
                        
                    case RoutingSearchStatus.Types.Value.RoutingFail:
                        diagnostics.ConstraintIssues.Add("Solver returned FAIL - problem is infeasible");
                        diagnostics.Suggestions.Add("Check capacity constraints: total demand vs total capacity");
                        diagnostics.Suggestions.Add("Check time windows are not too restrictive");
                        diagnostics.Suggestions.Add("Try enabling AllowDroppedVisits");
                        break;
                        
                    case RoutingSearchStatus.Types.Value.RoutingFailTimeout:
                        diagnostics.ConstraintIssues.Add("Solver timed out before finding a solution");
                        diagnostics.Suggestions.Add("Increase TimeLimit in Options");
                        diagnostics.Suggestions.Add("Try different Strategy (e.g., SavingsStrategy for large problems)");
                        break;
                        
                    default:
                        diagnostics.ConstraintIssues.Add($"Solver returned status: {solverStatus}");
                        break;
                }
                
                _logger.LogWarning("VRP problem could not be solved. Status: {status}", solverStatus);
            }

            return Task.FromResult(result);
        }
        catch (Exception ex)
        {
            // Any exception thrown while building or solving, such as duplicate location Ids or a
            // short TimeMatrix row, ends here as a NotSolved result, not as a faulted task.
            _logger.LogError(ex, "Error solving VRP problem");
            stopwatch.Stop();
            
            diagnostics.Message = $"Exception: {ex.Message}";
            // The full exception text, including its stack trace, is exposed only when
            // VerboseErrors is set.
            diagnostics.ConstraintIssues.Add(ex.ToString());
            
            return Task.FromResult(new RoutingSolution
            {
                Status = RoutingStatus.NotSolved,
                SolveTimeMs = stopwatch.ElapsedMilliseconds,
                Diagnostics = problem.Options.VerboseErrors ? diagnostics : null
            });
        }
    }
        

    /// <summary>
    /// Solve a Traveling Salesperson Problem (single vehicle).
    /// </summary>
    public Task<RoutingSolution> SolveTspAsync(RoutingProblem problem)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        
        try
        {
            _logger.LogInformation("Starting TSP solve with OR-Tools routing...");

            // Validate problem
            if (problem.Locations == null || problem.Locations.Length == 0)
            {
                // Thrown inside the try, so the caller gets a NotSolved result without diagnostics
                // rather than an exception.
                throw new ArgumentException("Problem must have at least one location");
            }

            // Only the row count is checked here. Column lengths are not validated for the tour
            // solve.
            if (problem.DistanceMatrix == null || problem.DistanceMatrix.Length != problem.Locations.Length)
            {
                throw new ArgumentException("Distance matrix size must match number of locations");
            }

            // Create routing model for single vehicle
            var manager = new RoutingIndexManager(problem.Locations.Length, 1, 0);
            // Uses one vehicle with location 0 as the depot whatever its IsDepot flag. Vehicles,
            // Constraints, Objective and Options are all ignored.
            var routing = new RoutingModel(manager);

            // Register transit callback
            var transitCallbackIndex = routing.RegisterTransitCallback((fromIndex, toIndex) =>
                {
                    var fromNode = manager.IndexToNode(fromIndex);
                    var toNode = manager.IndexToNode(toIndex);
                    return problem.DistanceMatrix[fromNode][toNode];
                });

            routing.SetArcCostEvaluatorOfAllVehicles(transitCallbackIndex);

            // Set search parameters
            var searchParams = operations_research_constraint_solver.DefaultRoutingSearchParameters();
            searchParams.FirstSolutionStrategy = FirstSolutionStrategy.Types.Value.PathCheapestArc;
            searchParams.LocalSearchMetaheuristic = LocalSearchMetaheuristic.Types.Value.GuidedLocalSearch;
            // A fixed 10 seconds applies regardless of Options.TimeLimit. With guided local search
            // the solve normally runs that full time.
            searchParams.TimeLimit = new Duration { Seconds = 10 }; // 10 seconds for TSP

            _logger.LogInformation("TSP problem: {locations} locations", problem.Locations.Length);

            // Solve
            var solution = routing.SolveWithParameters(searchParams);

            stopwatch.Stop();
            _logger.LogInformation("TSP solve completed in {elapsed}ms", stopwatch.ElapsedMilliseconds);

            var result = new RoutingSolution
            {
                Status = solution != null ? RoutingStatus.Optimal : RoutingStatus.NotSolved,
                SolveTimeMs = stopwatch.ElapsedMilliseconds
            };

            if (solution != null)
            {
                // TotalTime is not set for tours. Only the distance is filled in.
                result.VehiclesUsed = 1; // TSP uses 1 vehicle

                // Extract route
                var route = new Route
                {
                    VehicleId = "tsp_vehicle",
                    LocationSequence = new List<string>(),
                    Distance = 0
                };

                var index = routing.Start(0);
                var visitedIndices = new HashSet<long>(); // Safety check for cycles
                
                while (!routing.IsEnd(index))
                {
                    // The tour visits each location once, so more entries than the location count
                    // means the walk must stop.
                    if (visitedIndices.Contains(index) || route.LocationSequence.Count > problem.Locations.Length)
                    {
                        _logger.LogWarning("TSP route extraction safety break");
                        break;
                    }
                    visitedIndices.Add(index);
                    
                    var nodeIndex = manager.IndexToNode(index);
                    route.LocationSequence.Add(problem.Locations[nodeIndex].Id);
                    
                    var previousIndex = index;
                    index = solution.Value(routing.NextVar(index));
                    // The arc cost for vehicle 0 equals the matrix distance here, and the final
                    // arc back to the depot is included. Example: 0→2→1→0 with legs 4, 6 and 3
                    // gives 13.
                    route.Distance += routing.GetArcCostForVehicle(previousIndex, index, 0);
                }

                var endNodeIndex = manager.IndexToNode(index);
                // The end index maps back to location 0, so the sequence starts and ends with its
                // Id.
                route.LocationSequence.Add(problem.Locations[endNodeIndex].Id);
                result.TotalDistance = route.Distance;

                // The fixed key matches the route's VehicleId.
                result.Routes["tsp_vehicle"] = route;
                _logger.LogInformation("TSP solution found with total distance: {distance}", result.TotalDistance);
            }
            else
            {
                _logger.LogWarning("TSP problem could not be solved");
            }

            return Task.FromResult(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error solving TSP problem");
            stopwatch.Stop();
            // The tour result carries no diagnostics on any path.
            return Task.FromResult(new RoutingSolution
            {
                Status = RoutingStatus.NotSolved,
                SolveTimeMs = stopwatch.ElapsedMilliseconds
            });
        }
    }

    /// <summary>
    /// Analyze a routing problem.
    /// </summary>
    public async Task<string> AnalyzeAsync(RoutingProblem problem)
    {
        // Builds the report on the thread pool. Nothing is validated, so a null Locations,
        // Vehicles or DistanceMatrix faults the task, and the await rethrows that error.
        return await Task.Run(() =>
        {
            var report = new System.Text.StringBuilder();
            report.AppendLine("=== Vehicle Routing Problem Analysis ===");
            report.AppendLine($"Locations: {problem.Locations.Length}");
            report.AppendLine($"Vehicles: {problem.Vehicles.Length}");
            report.AppendLine($"Objective: {problem.Objective.Goal}");
            
            // Analyze locations and depots
            var depots = problem.Locations.Where(l => l.IsDepot).ToList();
            // Empty ids are left out and repeats collapse, so three vehicles all starting at "D1"
            // count as one start location.
            var startLocations = problem.Vehicles.Select(v => v.StartLocationId).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            var endLocations = problem.Vehicles.Select(v => v.EndLocationId).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            
            report.AppendLine("\n🏠 Depot Analysis:");
            report.AppendLine($"  • Locations marked as depot: {depots.Count}");
            report.AppendLine($"  • Unique vehicle start locations: {startLocations.Count}");
            report.AppendLine($"  • Unique vehicle end locations: {endLocations.Count}");
            
            // This label uses IsDepot and start ids only. DetectProblemType also counts distinct
            // end ids.
            if (depots.Count > 1 || startLocations.Count > 1)
            {
                report.AppendLine("  ✅ Multi-depot VRP detected");
            }
            
            // Analyze distances
            if (problem.DistanceMatrix.Length > 0)
            {
                // Only the upper triangle is sampled, so the diagonal and the j→i direction are
                // left out. Three locations give the pairs (0,1), (0,2) and (1,2).
                var distances = new List<int>();
                for (int i = 0; i < problem.Locations.Length; i++)
                {
                    for (int j = i + 1; j < problem.Locations.Length; j++)
                    {
                        distances.Add(problem.DistanceMatrix[i][j]);
                    }
                }
                
                // A single location yields no pairs, and then the distance section is left out.
                if (distances.Any())
                {
                    report.AppendLine("\n📏 Distance Analysis:");
                    report.AppendLine($"  • Range: {distances.Min()} to {distances.Max()}");
                    report.AppendLine($"  • Average: {distances.Average():F1}");
                }
            }
            
            // Analyze demand vs capacity
            var totalDemand = problem.Locations.Sum(l => l.Demand);
            // Vehicles at int.MaxValue count as 0. If every vehicle is unlimited, the total is 0
            // and the report prints "Unlimited".
            var totalCapacity = problem.Vehicles.Sum(v => v.Capacity == int.MaxValue ? 0 : v.Capacity);
            
            report.AppendLine("\n📦 Capacity Analysis:");
            report.AppendLine($"  • Total Demand: {totalDemand}");
            report.AppendLine($"  • Total Vehicle Capacity: {(totalCapacity > 0 ? totalCapacity.ToString() : "Unlimited")}");
            
            if (totalCapacity > 0 && totalDemand > 0)
            {
                // Example: demand 150 against capacity 200 gives 0.75, printed as 75.0%. Anything
                // above 1.0 triggers the warning.
                var utilization = (double)totalDemand / totalCapacity;
                report.AppendLine($"  • Required Utilization: {utilization:P1}");
                
                if (utilization > 1.0)
                {
                    report.AppendLine("  ⚠️ WARNING: Demand exceeds capacity - problem may be infeasible!");
                }
            }
            
            // Analyze priorities
            var prioritizedLocations = problem.Locations.Where(l => l.Priority > 0).ToList();
            if (prioritizedLocations.Any())
            {
                report.AppendLine("\n🎯 Priority Analysis:");
                report.AppendLine($"  • Locations with priority: {prioritizedLocations.Count}");
                // Only locations with positive priority are included, so the range's lower end is
                // above zero.
                report.AppendLine($"  • Priority range: {prioritizedLocations.Min(l => l.Priority):F1} to {prioritizedLocations.Max(l => l.Priority):F1}");
            }
            
            // Problem type detection
            var problemTypeStr = "VRP";
            // The order matters: one vehicle is always labelled TSP, and multi-depot wins over
            // open routes and pairs. DetectProblemType uses a different order and honours an
            // explicit ProblemType, which this report ignores.
            if (problem.Vehicles.Length == 1)
            {
                problemTypeStr = "TSP (Traveling Salesperson)";
            }
            else if (depots.Count > 1 || startLocations.Count > 1)
            {
                problemTypeStr = "Multi-Depot VRP";
            }
            else if (problem.Constraints.OpenRoutes)
            {
                problemTypeStr = "Open VRP (no return to depot)";
            }
            else if (problem.Constraints.PickupDeliveryPairs?.Length > 0)
            {
                problemTypeStr = "Pickup & Delivery VRP";
            }
            report.AppendLine($"\n🚛 Problem Type: {problemTypeStr}");
            
            // Complexity estimate
            var complexity = problem.Locations.Length switch
            {
                <= 20 => "Low - seconds",
                <= 100 => "Medium - under a minute",
                <= 500 => "High - may need longer time limit",
                _ => "Very High - requires metaheuristics"
            };
            // Buckets by location count alone: 20 gives Low, 21 gives Medium, 500 gives High and
            // 501 gives Very High.
            report.AppendLine($"📊 Problem Complexity: {complexity}");
            
            // Constraint summary
            report.AppendLine("\n⚙️ Constraints:");
            report.AppendLine($"  • Capacity enforcement: {(problem.Constraints.EnforceCapacity ? "✅" : "❌")}");
            report.AppendLine($"  • Time windows: {(problem.Constraints.EnforceTimeWindows ? "✅" : "❌")}");
            report.AppendLine($"  • Open routes: {(problem.Constraints.OpenRoutes ? "✅" : "❌")}");
            report.AppendLine($"  • Allow dropped visits: {(problem.Constraints.AllowDroppedVisits ? "✅" : "❌")}");

            return report.ToString();
        });
    }
        
        // =======================================================================
        // VRP Helper Methods with Diagnostics
        // =======================================================================

        /// <summary>
        /// Validate the VRP problem and collect diagnostics.
        /// </summary>
        private (bool IsValid, string Message) ValidateProblem(RoutingProblem problem, SolutionDiagnostics diagnostics)
        {
            // Basic validation
            if (problem.Locations == null || problem.Locations.Length == 0)
            {
                // Each failure check sets the message and returns at once, so only the first
                // structural problem is reported.
                diagnostics.Message = "Problem must have at least one location";
                diagnostics.ConstraintIssues.Add("No locations defined");
                diagnostics.Suggestions.Add("Add at least one location to the Locations array");
                return (false, diagnostics.Message);
            }

            if (problem.Vehicles == null || problem.Vehicles.Length == 0)
            {
                diagnostics.Message = "Problem must have at least one vehicle";
                diagnostics.ConstraintIssues.Add("No vehicles defined");
                diagnostics.Suggestions.Add("Add at least one vehicle to the Vehicles array");
                return (false, diagnostics.Message);
            }

            // Rows are checked here and columns below. A null row or wrong-length row fails
            // validation, so the solve callbacks can index any pair of location positions in
            // DistanceMatrix.
            if (problem.DistanceMatrix == null || problem.DistanceMatrix.Length != problem.Locations.Length)
            {
                diagnostics.Message = $"Distance matrix size ({problem.DistanceMatrix?.Length ?? 0}) must match number of locations ({problem.Locations.Length})";
                diagnostics.ConstraintIssues.Add("Distance matrix size mismatch");
                diagnostics.Suggestions.Add($"Provide a {problem.Locations.Length}x{problem.Locations.Length} distance matrix");
                return (false, diagnostics.Message);
            }
            
            // Validate distance matrix is square
            for (int i = 0; i < problem.DistanceMatrix.Length; i++)
            {
                if (problem.DistanceMatrix[i] == null || problem.DistanceMatrix[i].Length != problem.Locations.Length)
                {
                    diagnostics.Message = $"Distance matrix row {i} has wrong size";
                    diagnostics.ConstraintIssues.Add($"Row {i} of distance matrix has {problem.DistanceMatrix[i]?.Length ?? 0} columns, expected {problem.Locations.Length}");
                    return (false, diagnostics.Message);
                }
            }
            
            // Check capacity feasibility
            var totalDemand = problem.Locations.Sum(l => l.Demand);
            // Vehicles at int.MaxValue are treated as unlimited and left out of the total. If all
            // vehicles are unlimited, the total is 0 and the over-capacity check is skipped.
            var totalCapacity = problem.Vehicles.Where(v => v.Capacity < int.MaxValue).Sum(v => v.Capacity);
            
            // This is only recorded, and validation still passes. With AllowDroppedVisits the
            // check is skipped, so demand 120 against capacity 100 is labelled "Feasible:
            // demand=120, capacity=100, utilization=120.0%".
            if (totalCapacity > 0 && totalDemand > totalCapacity && !problem.Constraints.AllowDroppedVisits)
            {
                diagnostics.CapacityAnalysis = $"Total demand ({totalDemand}) exceeds total capacity ({totalCapacity})";
                diagnostics.ConstraintIssues.Add("Infeasible: demand exceeds capacity");
                diagnostics.Suggestions.Add("Either increase vehicle capacity, add more vehicles, or set AllowDroppedVisits=true");
                _logger.LogWarning(diagnostics.CapacityAnalysis);
            }
            else
            {
                // Example: demand 75 and capacity 100 give "75.0%". Zero capacity prints "N/A".
                diagnostics.CapacityAnalysis = $"Feasible: demand={totalDemand}, capacity={totalCapacity}, utilization={(totalCapacity > 0 ? (100.0 * totalDemand / totalCapacity).ToString("F1") + "%" : "N/A")}";
            }

            // Check for valid start/end locations
            var validLocationIds = new HashSet<string>(problem.Locations.Select(l => l.Id));
            foreach (var vehicle in problem.Vehicles)
            {
                // Unknown start and end ids are reported but do not fail validation. The solve
                // falls back to the first depot for starts and to the start node for ends.
                if (!string.IsNullOrEmpty(vehicle.StartLocationId) && !validLocationIds.Contains(vehicle.StartLocationId))
                {
                    diagnostics.ConstraintIssues.Add($"Vehicle {vehicle.Id} has invalid StartLocationId: {vehicle.StartLocationId}");
                    diagnostics.Suggestions.Add($"Ensure StartLocationId '{vehicle.StartLocationId}' exists in Locations array");
                }
                if (!string.IsNullOrEmpty(vehicle.EndLocationId) && !validLocationIds.Contains(vehicle.EndLocationId))
                {
                    diagnostics.ConstraintIssues.Add($"Vehicle {vehicle.Id} has invalid EndLocationId: {vehicle.EndLocationId}");
                }
            }

            // The message is empty on success. SolveVrpAsync reads only IsValid.
            return (true, string.Empty);
        }

        /// <summary>
        /// Detect the type of VRP problem based on location/vehicle configuration.
        /// </summary>
        private VrpProblemType DetectProblemType(RoutingProblem problem, SolutionDiagnostics diagnostics)
        {
            // Check for explicitly set problem type
            if (problem.ProblemType.HasValue)
            {
                // An explicit ProblemType wins and leaves DepotCount untouched.
                diagnostics.ProblemType = problem.ProblemType.Value.ToString();
                return problem.ProblemType.Value;
            }

            // Analyze depot structure
            var uniqueDepotLocations = problem.Locations.Where(l => l.IsDepot).ToList();
            // Set before the type checks, so open-route and pickup-delivery results carry the
            // count of IsDepot locations.
            diagnostics.DepotCount = uniqueDepotLocations.Count;

            // Check for multi-depot (different start or end locations per vehicle)
            var uniqueStartLocs = problem.Vehicles.Select(v => v.StartLocationId).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            var uniqueEndLocs = problem.Vehicles.Select(v => v.EndLocationId).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();

            // Check for open routes (start != end or not returning to depot)
            if (problem.Constraints.OpenRoutes)
            {
                // Open routes take precedence over pairs and multiple depots. A problem with open
                // routes and pickup-delivery pairs is typed OpenRoutes, yet its pairs are still
                // added later, because that block tests the flags directly.
                diagnostics.ProblemType = "OpenRoutes";
                return VrpProblemType.OpenRoutes;
            }

            // Check for pickup-delivery
            if (problem.Constraints.PickupDeliveryPairs?.Length > 0)
            {
                // Any non-empty pair list gives this type, whether or not EnforcePickupDelivery is
                // set.
                diagnostics.ProblemType = "PickupDelivery";
                return VrpProblemType.PickupDelivery;
            }

            // Multi-depot: different start/end locations OR multiple depot locations
            if (uniqueDepotLocations.Count > 1 || uniqueStartLocs.Count > 1 || uniqueEndLocs.Count > 1)
            {
                diagnostics.ProblemType = "MultiDepot";
                // Takes the largest of the three counts. Example: 1 IsDepot location, 3 distinct
                // start ids and 2 distinct end ids give 3.
                diagnostics.DepotCount = Math.Max(uniqueDepotLocations.Count, Math.Max(uniqueStartLocs.Count, uniqueEndLocs.Count));
                return VrpProblemType.MultiDepot;
            }

            // Default: single depot
            diagnostics.ProblemType = "SingleDepot";
            // Forced to 1 even when no location is marked IsDepot; location 0 then serves as the
            // depot.
            diagnostics.DepotCount = 1;
            return VrpProblemType.SingleDepot;
        }
    }
