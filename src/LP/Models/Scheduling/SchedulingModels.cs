/*
 * Plain data types for a machine scheduling problem and its result, with no logic of their own. A
 * SchedulingSolution maps keys to TaskSchedule entries, each naming a task and a machine by string
 * Id with integer start and end times. Objective and options carry weights, a time limit and a
 * worker count.
 */
using System;
using System.Collections.Generic;

namespace LP.Models.Scheduling
{
    public class Machine
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int Capacity { get; set; } = 1;
        /// <summary>
        /// Starts as an empty array, so a machine with nothing set has no unavailable periods
        /// listed.
        /// </summary>
        public TimeSpan[] UnavailablePeriods { get; set; } = Array.Empty<TimeSpan>();
    }

    /// <summary>
    /// Scheduling solution result
    /// </summary>
    public class SchedulingSolution
    {
        public SchedulingStatus Status { get; set; }
        public int Makespan { get; set; }
        public double TotalTardiness { get; set; }
        public double SolveTimeMs { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Created empty, so it is not null by default even when no task is scheduled.
        /// </summary>
        public Dictionary<string, TaskSchedule> TaskSchedules { get; set; } = new();
    }

    public class TaskSchedule
    {
        public string TaskId { get; set; } = string.Empty;
        public string MachineId { get; set; } = string.Empty;
        public int StartTime { get; set; }
        public int EndTime { get; set; }
    }

    public class SchedulingObjective
    {
        public SchedulingGoal Goal { get; set; }
        public double TardinessWeight { get; set; } = 1.0;
        public double MachineCostWeight { get; set; } = 0.1;
    }

    public class SchedulingOptions
    {
        public bool OptimizeForFirstSolution { get; set; }
        public double TimeLimit { get; set; } = 300.0; // seconds
        /// <summary>
        /// Defaults to 1 worker.
        /// </summary>
        public int NumSearchWorkers { get; set; } = 1;
    }
}
