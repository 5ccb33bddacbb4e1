/*
 * Plain data types that describe a vehicle routing problem and its result, with no logic of their
 * own. A RoutingProblem gathers locations, vehicles, integer distance and time matrices, an
 * objective, constraints and options. Entries refer to each other by string Id: vehicle start and
 * end points, pickup-delivery pairs and vehicle restrictions all name Location or Vehicle Ids. A
 * RoutingSolution reports totals, routes keyed by vehicle Id, unserviced location Ids and optional
 * diagnostics.
 */
using System;
using System.Collections.Generic;

namespace LP.Models.Routing
{
    /// <summary>
    /// Vehicle routing problem
    /// </summary>
    public class RoutingProblem
    {
        /// <summary>
        /// Nullable, so a problem can leave its type unset.
        /// </summary>
        public VrpProblemType? ProblemType { get; set; }
        public Location[] Locations { get; set; } = Array.Empty<Location>();
        public Vehicle[] Vehicles { get; set; } = Array.Empty<Vehicle>();
        /// <summary>
        /// Jagged arrays of integer rows that start empty; nothing in this class checks their shape
        /// against Locations.
        /// </summary>
        public int[][] DistanceMatrix { get; set; } = Array.Empty<int[]>();
        public int[][] TimeMatrix { get; set; } = Array.Empty<int[]>();
        public RoutingObjective Objective { get; set; } = new();
        public RoutingConstraints Constraints { get; set; } = new();
        public RoutingOptions Options { get; set; } = new();
    }

    public class Location
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public int Demand { get; set; }
        public int ServiceTime { get; set; }
        public bool IsDepot { get; set; }
        public double Priority { get; set; }
        /// <summary>
        /// Starts as a new TimeWindow, so a location's window is not null unless set to null.
        /// </summary>
        public TimeWindow TimeWindow { get; set; } = new();
    }

    public class Vehicle
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to int.MaxValue, the largest value an int holds, so a vehicle built without a
        /// capacity gets that value.
        /// </summary>
        public int Capacity { get; set; } = int.MaxValue;
        /// <summary>
        /// These hold Location Ids as strings and start empty; they are not checked against
        /// Locations here.
        /// </summary>
        public string StartLocationId { get; set; } = string.Empty;
        public string EndLocationId { get; set; } = string.Empty;
        public int FixedCost { get; set; }
        public int CostPerKm { get; set; } = 1;
        public TimeWindow WorkingHours { get; set; } = new();
        /// <summary>
        /// Also defaults to int.MaxValue when not set.
        /// </summary>
        public int MaxDuration { get; set; } = int.MaxValue;
    }

    public class TimeWindow
    {
        /// <summary>
        /// EarliestTime starts at 0, so an unset window covers 0 through 1440; nothing here keeps
        /// EarliestTime at or below LatestTime for other values.
        /// </summary>
        public int EarliestTime { get; set; }
        public int LatestTime { get; set; } = 1440; // minutes in a day
    }

    public class RoutingObjective
    {
        public RoutingGoal Goal { get; set; }
        /// <summary>
        /// Default weights are 1.0 for distance, 0.1 for time, 100.0 for vehicles and 0 for
        /// priority.
        /// </summary>
        public double DistanceWeight { get; set; } = 1.0;
        public double TimeWeight { get; set; } = 0.1;
        public double VehicleWeight { get; set; } = 100.0;
        public double PriorityWeight { get; set; }
    }

    public class RoutingConstraints
    {
        public bool EnforceCapacity { get; set; } = true;
        public bool EnforceTimeWindows { get; set; } = true;
        public bool EnforceMaxDuration { get; set; } = true;
        public bool EnforcePickupDelivery { get; set; } = true;
        public bool OpenRoutes { get; set; }
        public bool AllowDroppedVisits { get; set; }
        /// <summary>
        /// Defaults to int.MaxValue when not set.
        /// </summary>
        public int MaxLocationsPerRoute { get; set; } = int.MaxValue;
        public Dictionary<string, string[]> VehicleLocationRestrictions { get; set; } = new(); // Vehicle Id -> Location Ids
        public PickupDeliveryPair[] PickupDeliveryPairs { get; set; } = Array.Empty<PickupDeliveryPair>();
        /// <summary>
        /// A long, starting at one million.
        /// </summary>
        public long DroppedVisitPenalty { get; set; } = 1_000_000;
    }

    public class RoutingOptions
    {
        public RoutingSearchStrategy Strategy { get; set; }
        public LocalSearchStrategy LocalSearch { get; set; }
        public double TimeLimit { get; set; } = 300.0; // seconds
        public int LogLevel { get; set; } = 1;
        public bool ReturnPartialSolution { get; set; }
        public bool VerboseErrors { get; set; }
    }

    /// <summary>
    /// Routing solution result
    /// </summary>
    public class RoutingSolution
    {
        public RoutingStatus Status { get; set; }
        public long TotalDistance { get; set; }
        public long TotalTime { get; set; }
        public int VehiclesUsed { get; set; }
        public double TotalCost { get; set; }
        public double SolveTimeMs { get; set; }
        /// <summary>
        /// Created empty, so a solution with no routes still has a usable dictionary.
        /// </summary>
        public Dictionary<string, Route> Routes { get; set; } = new(); // Vehicle Id -> Route
        public string[] UnservicedLocations { get; set; } = Array.Empty<string>();
        /// <summary>
        /// Nullable and not created by default, unlike the other collections here.
        /// </summary>
        public SolutionDiagnostics? Diagnostics { get; set; }
    }

    public class SolutionDiagnostics
    {
        public string Message { get; set; } = string.Empty;
        public string ProblemType { get; set; } = string.Empty;
        public int DepotCount { get; set; }
        public string CapacityAnalysis { get; set; } = string.Empty;
        public List<string> ConstraintIssues { get; set; } = new();
        public List<string> Suggestions { get; set; } = new();
        public int SolverStatusCode { get; set; }
        public bool TimedOut { get; set; }
    }

    public class Route
    {
        public string VehicleId { get; set; } = string.Empty;
        public List<string> LocationSequence { get; set; } = new();
        public long Distance { get; set; }
        public long Duration { get; set; }
        public int Load { get; set; }
        public double Cost { get; set; }
    }

    public class PickupDeliveryPair
    {
        public string PickupLocationId { get; set; } = string.Empty;
        public string DeliveryLocationId { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 1 when not set.
        /// </summary>
        public int Demand { get; set; } = 1;
    }
}
