/*
 * Builds and solves Google OR-Tools CP-SAT models for two kinds of scheduling, and produces a
 * plain-text summary of a job shop problem. For a job shop, each task becomes an interval.
 * Consecutive tasks of a job are chained, tasks that share a machine may not overlap, and the
 * latest end time is minimized. For employee scheduling, each employee–shift pair is a boolean.
 * The helper predicates decide which pairs may be set, and a weighted cost-and-preference
 * objective is minimized. Each call builds its own model and solver and turns the result, or any
 * exception, into a SchedulingSolution.
 */
using Google.OrTools.Sat;
using LP.Models.Scheduling;
using LP.Scheduling;
using SchedulingSolution = LP.Models.Scheduling.SchedulingSolution;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace LP.Services.Specialized;

/// <summary>
/// Solver service for job shop and scheduling problems
/// </summary>
public class SchedulingSolverService : ISchedulingSolverService
{
    private readonly ILogger<SchedulingSolverService> _logger;

    public SchedulingSolverService(ILogger<SchedulingSolverService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Solves a job shop scheduling problem using CP-SAT
    /// </summary>
    public Task<SchedulingSolution> SolveJobShopAsync(JobShopProblem problem)
    {
        // Starting the timer before the model is built means SolveTimeMs covers model construction
        // as well as the solver run.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Starting job shop scheduling with CP-SAT...");

            var model = new CpModel();
            // Both maps are keyed by task Id across all jobs, so a repeated Id overwrites the
            // earlier entry and later lookups see only the last task with that Id.
            var taskIntervals = new Dictionary<string, IntervalVar>();
            var taskStarts = new Dictionary<string, IntVar>();
            // Every task end is bounded above by this variable, so minimizing it drives it down to
            // the largest task end.
            var makespan = model.NewIntVar(0, int.MaxValue, "makespan");

            // Calculate horizon
            int horizon = problem.Jobs.Sum(j => j.Tasks.Sum(t => t.Duration)) * 2;

            // Create task variables
            foreach (var job in problem.Jobs)
            {
                foreach (var task in job.Tasks)
                {
                    // Start and end are bounded by the horizon, which is twice the total duration.
                    // For example, tasks of 3 and 2 in one job and 4 in another give 2 × 9 = 18.
                    // The interval variable fixes end = start + duration.
                    var start = model.NewIntVar(0, horizon, $"start_{task.Id}");
                    var end = model.NewIntVar(0, horizon, $"end_{task.Id}");
                    var interval = model.NewIntervalVar(start, task.Duration, end, $"interval_{task.Id}");

                    taskStarts[task.Id] = start;
                    taskIntervals[task.Id] = interval;

                    // Task end time constraint
                    model.Add(end <= makespan);
                }
            }

            // Precedence constraints within jobs
            foreach (var job in problem.Jobs)
            {
                // Stopping at Length - 1 links each task only to its successor. A job with one
                // task or no tasks adds no precedence.
                for (int i = 0; i < job.Tasks.Length - 1; i++)
                {
                    var currentTask = job.Tasks[i];
                    var nextTask = job.Tasks[i + 1];

                    // Using start + duration instead of the end variable gives the same bound,
                    // because the interval already ties them together.
                    model.Add(taskStarts[nextTask.Id] >= taskStarts[currentTask.Id] + currentTask.Duration);
                }
            }

            // Machine constraints - no two tasks can use the same machine at the same time
            var tasksByMachine = problem.Jobs.SelectMany(j => j.Tasks).GroupBy(t => t.MachineId);

            // Only machines that appear in some task form a group. problem.Machines is used only
            // in the log line below.
            foreach (var machineGroup in tasksByMachine)
            {
                var intervals = machineGroup.Select(t => taskIntervals[t.Id]).ToArray();
                model.AddNoOverlap(intervals);
            }

            // Objective: minimize makespan
            model.Minimize(makespan);

            var solver = new CpSolver();
            var workers = SolverConfig.GetEffectiveWorkers();
            // The time limit comes from the problem options in seconds. The worker count is
            // appended as a space-separated parameter only when it exceeds one.
            solver.StringParameters = $"max_time_in_seconds:{problem.Options.TimeLimit}";
            if (workers > 1)
            {
                solver.StringParameters += $" num_search_workers:{workers}";
            }

            _logger.LogInformation($"Job shop problem: {problem.Jobs.Length} jobs, {problem.Machines.Length} machines, {workers} workers");

            var status = solver.Solve(model);

            stopwatch.Stop();
            _logger.LogInformation($"Job shop solve completed with status: {status} in {stopwatch.ElapsedMilliseconds}ms");

            var solution = new SchedulingSolution
            {
                Status = MapSchedulingStatus(status),
                SolveTimeMs = stopwatch.ElapsedMilliseconds
            };

            // Feasible means a schedule was found but not proven minimal, so the reported makespan
            // may be larger than the best possible.
            if (status == CpSolverStatus.Optimal || status == CpSolverStatus.Feasible)
            {
                solution.Makespan = (int)solver.Value(makespan);

                // Extract task schedules
                foreach (var job in problem.Jobs)
                {
                    foreach (var task in job.Tasks)
                    {
                        // EndTime is rebuilt from the start plus duration, which matches the
                        // solver's end value through the interval constraint.
                        var startTime = (int)solver.Value(taskStarts[task.Id]);
                        solution.TaskSchedules[task.Id] = new TaskSchedule
                        {
                            TaskId = task.Id,
                            MachineId = task.MachineId,
                            StartTime = startTime,
                            EndTime = startTime + task.Duration
                        };
                    }
                }

                _logger.LogInformation($"Job shop solution found with makespan: {solution.Makespan}");
            }
            else
            {
                solution.ErrorMessage = $"Job shop problem not solved: {status}";
                _logger.LogWarning(solution.ErrorMessage);
            }

            // All work here is synchronous, so the result is returned as an already completed
            // task.
            return System.Threading.Tasks.Task.FromResult(solution);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error solving job shop problem");
            stopwatch.Stop();

            // Exceptions are reported as an Unknown result rather than thrown. The raw exception
            // message is passed through without a prefix.
            return System.Threading.Tasks.Task.FromResult(new SchedulingSolution
            {
                Status = SchedulingStatus.Unknown,
                ErrorMessage = ex.Message,
                SolveTimeMs = stopwatch.ElapsedMilliseconds
            });
        }
    }

    /// <summary>
    /// Solves an employee scheduling problem using CP-SAT
    /// </summary>
    public async Task<SchedulingSolution> SolveEmployeeSchedulingAsync(EmployeeSchedulingProblem problem)
    {
        // Yielding first returns control to the caller before any model building starts, so the
        // rest of the method runs as a continuation.
        await System.Threading.Tasks.Task.Yield();
        var stopwatch = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Starting employee scheduling with CP-SAT...");

            var model = new CpModel();

            // Decision variables: assignment[employee, shift] = 1 if assigned
            var assignment = new Dictionary<string, Dictionary<string, BoolVar>>();

            // Create variables
            foreach (var employee in problem.Employees)
            {
                // Every employee–shift pair gets a variable before any constraint is added, so the
                // lookups below always find an entry for ids that appear in the input.
                assignment[employee.Id] = new Dictionary<string, BoolVar>();
                foreach (var shift in problem.Shifts)
                {
                    var varName = $"assign_{employee.Id}_{shift.Id}";
                    assignment[employee.Id][shift.Id] = model.NewBoolVar(varName);
                }
            }

            _logger.LogInformation($"Created {problem.Employees.Length * problem.Shifts.Length} assignment variables");

            // Constraint: Each shift needs the required number of staff
            foreach (var shift in problem.Shifts)
            {
                var builder = LinearExpr.NewBuilder();
                foreach (var employee in problem.Employees)
                {
                    // Check if employee can work this shift (skills match, availability)
                    if (IsEmployeeAvailableForShift(employee, shift) && HasRequiredSkills(employee, shift))
                    {
                        // Only eligible employees count toward staffing. Ineligible pairs are
                        // pinned to 0 so the solver cannot use them.
                        builder.AddTerm(assignment[employee.Id][shift.Id], 1);
                    }
                    else
                    {
                        // Force assignment to 0 if employee cannot work this shift
                        model.Add(assignment[employee.Id][shift.Id] == 0);
                    }
                }

                // Staffing must equal RequiredStaff exactly, not at least. If RequiredStaff is 2
                // and only one employee is eligible, the whole model is infeasible.
                model.Add(builder == shift.RequiredStaff);
            }

            // Constraint: Employee work hour limits
            if (problem.Constraints.EnforceMaxHours || problem.Constraints.EnforceMinHours)
            {
                foreach (var employee in problem.Employees)
                {
                    var builder = LinearExpr.NewBuilder();

                    foreach (var shift in problem.Shifts)
                    {
                        // A shift from 22:00 to 06:00 gives -16 hours, and adding 24 yields 8. The
                        // coefficient is cast to long, so a 7.5-hour shift counts as 7 in these
                        // bounds.
                        var shiftHours = (shift.EndTime - shift.StartTime).TotalHours;
                        if (shiftHours < 0) shiftHours += 24; // ends on the next day
                        builder.AddTerm(assignment[employee.Id][shift.Id], (long)shiftHours);
                    }

                    // The same weighted-hours sum serves as both the upper and lower bound, each
                    // applied only when its flag is set.
                    if (problem.Constraints.EnforceMaxHours)
                    {
                        model.Add(builder <= employee.MaxHoursPerWeek);
                    }
                    if (problem.Constraints.EnforceMinHours)
                    {
                        model.Add(builder >= employee.MinHoursPerWeek);
                    }
                }
            }

            // Objective: Minimize cost and maximize preferences
            var objectiveBuilder = LinearExpr.NewBuilder();

            foreach (var employee in problem.Employees)
            {
                foreach (var shift in problem.Shifts)
                {
                    var shiftHours = (shift.EndTime - shift.StartTime).TotalHours;
                    if (shiftHours < 0) shiftHours += 24; // ends on the next day

                    // Cost component
                    var shiftCost = (long)(employee.HourlyRate * shiftHours * shift.OvertimeMultiplier * problem.Objective.CostWeight);

                    // Preference component (negative because we minimize)
                    var preferenceScore = (long)(-GetEmployeeShiftPreference(employee, shift) * problem.Objective.PreferenceWeight);

                    var objectiveTerm = shiftCost + preferenceScore;

                    // Each pair's coefficient is cost minus weighted preference. For example, rate
                    // 20 × 8 hours × multiplier 1.5 × CostWeight 1 gives 240. Preference 3 ×
                    // PreferenceWeight 10 gives -30, so the coefficient is 210. Pairs pinned to 0
                    // contribute nothing.
                    objectiveBuilder.AddTerm(assignment[employee.Id][shift.Id], objectiveTerm);
                }
            }

            model.Minimize(objectiveBuilder);

            var solver = new CpSolver();
            var workers = SolverConfig.GetEffectiveWorkers();
            // Unlike the job shop path, the time limit here is fixed at 300 seconds rather than
            // read from the problem.
            solver.StringParameters = "max_time_in_seconds:300";
            if (workers > 1)
            {
                solver.StringParameters += $" num_search_workers:{workers}";
            }

            var status = solver.Solve(model);

            stopwatch.Stop();
            _logger.LogInformation($"Employee scheduling solved with status: {status} in {stopwatch.ElapsedMilliseconds}ms");

            var solution = new SchedulingSolution();
            var assignments = new List<string>();

            if (status == CpSolverStatus.Optimal || status == CpSolverStatus.Feasible)
            {
                // Any other status, including running out of time with no solution, is reported as
                // Infeasible in the branch below.
                solution.Status = status == CpSolverStatus.Optimal
                    ? SchedulingStatus.Optimal
                    : SchedulingStatus.Feasible;

                // Extract assignments and calculate costs
                foreach (var employee in problem.Employees)
                {
                    var employeeHours = new List<string>();
                    double totalHours = 0;

                    foreach (var shift in problem.Shifts)
                    {
                        // A boolean variable's value is 0 or 1, so a value above 0 means the
                        // employee is assigned to the shift.
                        if (solver.Value(assignment[employee.Id][shift.Id]) > 0)
                        {
                            employeeHours.Add(shift.Id);
                            var shiftHours = (shift.EndTime - shift.StartTime).TotalHours;
                            if (shiftHours < 0) shiftHours += 24; // ends on the next day
                            totalHours += shiftHours;

                            // The assignment is kept as a task (the shift) on a machine (the
                            // employee), timed in minutes from the start of the week.
                            var start = (int)shift.Day * 1440 + (int)shift.StartTime.TotalMinutes;
                            // The key combines employee and shift ids so that several employees on
                            // one shift get separate entries. For example, (int)Day 2 with a 09:00
                            // start gives 2 × 1440 + 540 = 3420, and an 8-hour shift ends at 3900.
                            solution.TaskSchedules[$"{employee.Id}:{shift.Id}"] = new TaskSchedule
                            {
                                TaskId = shift.Id,
                                MachineId = employee.Id,
                                StartTime = start,
                                EndTime = start + (int)(shiftHours * 60)
                            };
                        }
                    }

                    // Check constraint compliance
                    if (totalHours > employee.MaxHoursPerWeek)
                    {
                        // These checks run whether or not the hour limits were enforced, and they
                        // use fractional hours. A note can therefore appear when the model had no
                        // hour bounds, or when truncated coefficients let the real total drift
                        // past a limit.
                        assignments.Add($"Employee {employee.Name} scheduled for {totalHours:F1} hours (exceeds max {employee.MaxHoursPerWeek})");
                    }
                    if (totalHours < employee.MinHoursPerWeek)
                    {
                        assignments.Add($"Employee {employee.Name} scheduled for {totalHours:F1} hours (below min {employee.MinHoursPerWeek})");
                    }
                }

                // Compliance notes, if any, go with the schedule.
                solution.ErrorMessage = assignments.Count > 0 ? string.Join("\n", assignments) : null;
                _logger.LogInformation("Employee scheduling solution found");
            }
            else
            {
                solution.Status = SchedulingStatus.Infeasible;
                solution.ErrorMessage = $"Could not find optimal schedule: {status}";
                assignments.Add($"Could not find optimal schedule: {status}");
            }

            // The stopwatch was stopped right after the solve, so the time excludes extracting the
            // results.
            solution.SolveTimeMs = stopwatch.ElapsedMilliseconds;

            return solution;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error solving employee scheduling problem");

            // The error message is prefixed here. The stopwatch is still running, so the elapsed
            // time is read at this moment.
            return new SchedulingSolution
            {
                Status = SchedulingStatus.Unknown,
                ErrorMessage = "Scheduling failed: " + ex.Message,
                SolveTimeMs = stopwatch.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Analyzes job shop problem
    /// </summary>
    public async Task<string> AnalyzeJobShopAsync(JobShopProblem problem)
    {
        // Null Jobs or null Tasks are counted as zero instead of throwing. The processing-time
        // line appears only when there is at least one job.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Job Shop Problem Analysis:");
        sb.AppendLine($"- Number of jobs: {problem.Jobs?.Length ?? 0}");
        sb.AppendLine($"- Total tasks: {problem.Jobs?.Sum(j => j.Tasks?.Length ?? 0) ?? 0}");

        if (problem.Jobs?.Length > 0)
        {
            var totalTime = problem.Jobs.Sum(j => j.Tasks?.Sum(t => t.Duration) ?? 0);
            sb.AppendLine($"- Total processing time: {totalTime}");
        }

        return await System.Threading.Tasks.Task.FromResult(sb.ToString());
    }

    // Helper methods
    private SchedulingStatus MapSchedulingStatus(CpSolverStatus status)
    {
        // Statuses without their own mapping, such as Unknown or ModelInvalid, become
        // SchedulingStatus.Unknown.
        return status switch
        {
            CpSolverStatus.Optimal => SchedulingStatus.Optimal,
            CpSolverStatus.Feasible => SchedulingStatus.Feasible,
            CpSolverStatus.Infeasible => SchedulingStatus.Infeasible,
            _ => SchedulingStatus.Unknown
        };
    }

    /// <summary>
    /// Days are matched by the string form of shift.Day. The first AvailableHours entry is the
    /// window start and the second, if present, is its end; otherwise the end is 24:00. For
    /// example, a window of 08:00–17:00 rejects a 09:00–18:00 shift because its end is later than
    /// 17:00.
    /// </summary>
    private bool IsEmployeeAvailableForShift(global::LP.Scheduling.Employee employee, Shift shift)
    {
        // Check if shift day is in unavailable days
        if (employee.UnavailableDays.Contains(shift.Day.ToString()))
        {
            return false;
        }

        // Check available hours
        if (employee.AvailableHours.Length > 0)
        {
            var employeeStart = employee.AvailableHours[0];
            var employeeEnd = employee.AvailableHours.Length > 1 ? employee.AvailableHours[1] : TimeSpan.FromHours(24);

            if (shift.StartTime < employeeStart || shift.EndTime > employeeEnd)
            {
                return false;
            }
        }

        return true;
    }

    private bool HasRequiredSkills(global::LP.Scheduling.Employee employee, Shift shift)
    {
        // A shift with no required skills accepts every employee.
        if (shift.RequiredSkills.Length == 0)
        {
            return true;
        }

        // Only skill names are compared, so skill levels play no part. An employee must hold every
        // required skill to qualify.
        var employeeSkills = employee.Skills.Select(s => s.Skill).ToHashSet();
        return shift.RequiredSkills.All(skill => employeeSkills.Contains(skill));
    }

    /// <summary>
    /// Only the first preference whose ShiftId matches is used. The score is Weight × (int)Level,
    /// so Weight 1.5 with a Level value of 2 gives 3.0, and no match gives 0.
    /// </summary>
    private double GetEmployeeShiftPreference(global::LP.Scheduling.Employee employee, Shift shift)
    {
        // Check if employee has a preference for this shift
        var shiftPref = employee.Preferences.FirstOrDefault(p => p.ShiftId == shift.Id);
        if (shiftPref == null)
        {
            return 0.0;
        }
        return shiftPref.Weight * (int)shiftPref.Level;
    }
}
