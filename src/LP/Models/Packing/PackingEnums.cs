namespace LP.Models.Packing;

/// <summary>
/// Collision detection method for polygon packing
/// </summary>
public enum CollisionMethod
{
    BoundingBox,
    OrientedBoundingBox,
    ConvexHull,
    GridApproximation,
    NoFitPolygon,
    TruePolygon
}

/// <summary>
/// Packing goal
/// </summary>
public enum PackingGoal
{
    MinimizeBins,
    MaximizeValue,
    MinimizeCost,
    MaximizeUtilization
}

/// <summary>
/// Packing solution status
/// </summary>
public enum PackingStatus
{
    /// <summary>
    /// PartiallyPacked reports that only some items were placed.
    /// </summary>
    Optimal,
    Feasible,
    Infeasible,
    PartiallyPacked
}

/// <summary>
/// Packing strategy
/// </summary>
public enum PackingStrategy
{
    FirstFitDecreasing,
    BestFitDecreasing,
    NextFitDecreasing,
    OptimalPacking
}

/// <summary>
/// Polygon packing objective
/// </summary>
public enum PolygonPackingObjective
{
    MinimizeSquareBoundingBox,
    MinimizeRectangularArea,
    CheckFeasibility
}

/// <summary>
/// Polygon packing solution status
/// </summary>
public enum PolygonPackingStatus
{
    /// <summary>
    /// Unknown is the first member and the default value for an unset status.
    /// </summary>
    Unknown,
    Optimal,
    Feasible,
    Infeasible,
    Timeout,
    Error
}
