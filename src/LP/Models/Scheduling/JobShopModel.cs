/*
 * Input for job-shop scheduling: jobs hold arrays of tasks, and each task names the machine it
 * runs on and the ids of the tasks it depends on. The objective and the options default to fresh
 * instances.
 */
namespace LP.Models.Scheduling;

public class JobShopProblem
{
    public Job[] Jobs { get; set; } = [];
    public Machine[] Machines { get; set; } = [];
    public SchedulingObjective Objective { get; set; } = new();
    public SchedulingOptions Options { get; set; } = new();
}

public class Job
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Within this namespace, Task resolves to the class below, not to System.Threading.Tasks.Task.
    /// </summary>
    public Task[] Tasks { get; set; } = [];
    public int Priority { get; set; } = 1;
    public DateTime? ReleaseTime { get; set; }
    public DateTime? DueTime { get; set; }
}

public class Task
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Duration { get; set; }
    public string MachineId { get; set; } = string.Empty;
    public string[] Prerequisites { get; set; } = [];
}
