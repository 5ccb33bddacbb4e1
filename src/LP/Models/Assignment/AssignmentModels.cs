namespace LP.Models.Assignment;

// === Assignment Problem ===

/// <summary>
/// Assignment problem type
/// </summary>
public enum AssignmentType
{
    /// <summary>
    /// Minimum cost assignment
    /// </summary>
    MinimumCost,

    /// <summary>
    /// Maximum profit assignment
    /// </summary>
    MaximumProfit,

    /// <summary>
    /// Balanced assignment (minimize maximum cost)
    /// </summary>
    BalancedAssignment
}

/// <summary>
/// Assignment problem definition
/// </summary>
public class AssignmentProblem
{
    /// <summary>
    /// Cost matrix: [worker][task] -> cost
    /// </summary>
    public int[][] CostMatrix { get; set; } = [];

    /// <summary>
    /// Number of workers/agents
    /// </summary>
    public int NumWorkers { get; set; }

    /// <summary>
    /// Number of tasks
    /// </summary>
    public int NumTasks { get; set; }

    /// <summary>
    /// Assignment problem type
    /// </summary>
    public AssignmentType Type { get; set; }

    /// <summary>
    /// Worker names (optional)
    /// </summary>
    public string[] WorkerNames { get; set; } = [];

    /// <summary>
    /// Task names (optional)
    /// </summary>
    public string[] TaskNames { get; set; } = [];

    /// <summary>
    /// Additional constraints
    /// </summary>
    public AssignmentConstraints Constraints { get; set; } = new();
}

/// <summary>
/// Assignment constraints
/// </summary>
public class AssignmentConstraints
{
    /// <summary>
    /// Allow unassigned workers (if workers > tasks)
    /// </summary>
    public bool AllowUnassignedWorkers { get; set; } = false;

    /// <summary>
    /// Allow unassigned tasks (if tasks > workers)
    /// </summary>
    public bool AllowUnassignedTasks { get; set; } = false;

    /// <summary>
    /// Worker-task restrictions (worker index -> allowed task indices)
    /// Empty = all tasks allowed for all workers
    /// </summary>
    public Dictionary<int, int[]> WorkerTaskRestrictions { get; set; } = new();

    /// <summary>
    /// Maximum tasks per worker
    /// </summary>
    public int MaxTasksPerWorker { get; set; } = 1;

    /// <summary>
    /// Maximum workers per task
    /// </summary>
    public int MaxWorkersPerTask { get; set; } = 1;
}

/// <summary>
/// Assignment solution
/// </summary>
public class AssignmentSolution
{
    /// <summary>
    /// Solution status
    /// </summary>
    public AssignmentStatus Status { get; set; }

    /// <summary>
    /// Worker-task assignments: worker index -> task index
    /// -1 means unassigned
    /// </summary>
    public Dictionary<int, int> WorkerAssignments { get; set; } = new();

    /// <summary>
    /// Task-worker assignments: task index -> worker index
    /// -1 means unassigned
    /// </summary>
    public Dictionary<int, int> TaskAssignments { get; set; } = new();

    /// <summary>
    /// Total assignment cost
    /// </summary>
    public long TotalCost { get; set; }

    /// <summary>
    /// Solve time in milliseconds
    /// </summary>
    public double SolveTimeMs { get; set; }

    /// <summary>
    /// Unassigned workers (if any)
    /// </summary>
    public string[] UnassignedWorkers { get; set; } = [];

    /// <summary>
    /// Unassigned tasks (if any)
    /// </summary>
    public string[] UnassignedTasks { get; set; } = [];
}

/// <summary>
/// Assignment solution status
/// </summary>
public enum AssignmentStatus
{
    /// <summary>
    /// Optimal is the first member, so it is the default value of an unset AssignmentStatus.
    /// </summary>
    Optimal,
    Feasible,
    Infeasible,
    Unbounded,
    Abnormal
}
