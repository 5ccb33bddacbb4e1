using LP.Models.Scheduling;

namespace LP.Services.Specialized;

/// <summary>
/// Job shop and employee scheduling solver
/// </summary>
public interface ISchedulingSolverService
{
    Task<SchedulingSolution> SolveJobShopAsync(JobShopProblem problem);
    /// <summary>
    /// The employee problem type is taken from the LP.Scheduling namespace.
    /// </summary>
    Task<SchedulingSolution> SolveEmployeeSchedulingAsync(LP.Scheduling.EmployeeSchedulingProblem problem);
    Task<string> AnalyzeJobShopAsync(JobShopProblem problem);
}
