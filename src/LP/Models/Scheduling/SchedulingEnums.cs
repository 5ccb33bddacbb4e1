namespace LP.Models.Scheduling;

/// <summary>
/// Scheduling goal
/// </summary>
public enum SchedulingGoal
{
    MinimizeMakespan,
    MinimizeTotalTardiness,
    MinimizeWeightedTardiness,
    MaximizeUtilization
}

/// <summary>
/// Scheduling solution status
/// </summary>
public enum SchedulingStatus
{
    /// <summary>
    /// Unknown is last here, so the default value of an unset status is Optimal.
    /// </summary>
    Optimal,
    Feasible,
    Infeasible,
    Unknown
}
