using LP.Models;

namespace LP.Scheduling;

/// <summary>
/// Employee scheduling problem definition.
/// </summary>
public class EmployeeSchedulingProblem
{
    /// <summary>
    /// List of employees available for scheduling.
    /// </summary>
    public Employee[] Employees { get; set; } = Array.Empty<Employee>();

    /// <summary>
    /// List of shifts to be scheduled.
    /// </summary>
    public Shift[] Shifts { get; set; } = Array.Empty<Shift>();

    /// <summary>
    /// Constraints for the scheduling problem.
    /// </summary>
    public SchedulingConstraints Constraints { get; set; } = new();

    /// <summary>
    /// Optimization objective.
    /// </summary>
    public SchedulingObjective Objective { get; set; } = new();
}

/// <summary>
/// Employee definition.
/// </summary>
public class Employee
{
    /// <summary>
    /// Unique employee identifier.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Employee name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Hourly rate (cost).
    /// </summary>
    public double HourlyRate { get; set; } = 0;

    /// <summary>
    /// Minimum hours per week.
    /// </summary>
    public int MinHoursPerWeek { get; set; } = 0;

    /// <summary>
    /// Maximum hours per week.
    /// </summary>
    public int MaxHoursPerWeek { get; set; } = 40;

    /// <summary>
    /// Available time slots.
    /// </summary>
    public TimeSpan[] AvailableHours { get; set; } = Array.Empty<TimeSpan>();

    /// <summary>
    /// Days off (e.g., "Sunday", "Saturday").
    /// </summary>
    public string[] UnavailableDays { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Skills/certifications with proficiency levels.
    /// </summary>
    public SkillLevel[] Skills { get; set; } = Array.Empty<SkillLevel>();

    /// <summary>
    /// Preferred shift times (higher weight = more preferred).
    /// </summary>
    public ShiftPreference[] Preferences { get; set; } = Array.Empty<ShiftPreference>();
}

/// <summary>
/// Shift definition.
/// </summary>
public class Shift
{
    /// <summary>
    /// Unique shift identifier.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Shift name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Day of week.
    /// </summary>
    public DayOfWeek Day { get; set; }

    /// <summary>
    /// Start time.
    /// </summary>
    public TimeSpan StartTime { get; set; }

    /// <summary>
    /// End time.
    /// </summary>
    public TimeSpan EndTime { get; set; }

    /// <summary>
    /// Required number of employees.
    /// </summary>
    public int RequiredStaff { get; set; } = 1;

    /// <summary>
    /// Required skills for this shift.
    /// </summary>
    public string[] RequiredSkills { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Cost multiplier for overtime hours.
    /// </summary>
    public double OvertimeMultiplier { get; set; } = 1.0;
}

/// <summary>
/// Employee skill level.
/// </summary>
public class SkillLevel
{
    /// <summary>
    /// Skill name.
    /// </summary>
    public string Skill { get; set; } = string.Empty;

    /// <summary>
    /// Proficiency level (1-10).
    /// </summary>
    public int Level { get; set; } = 1;
}

/// <summary>
/// Employee shift preference.
/// </summary>
public class ShiftPreference
{
    /// <summary>
    /// Shift identifier.
    /// </summary>
    public string ShiftId { get; set; } = string.Empty;

    /// <summary>
    /// Preference level.
    /// </summary>
    public PreferenceLevel Level { get; set; }

    /// <summary>
    /// Weight multiplier for this preference.
    /// </summary>
    public double Weight { get; set; } = 1.0;
}

/// <summary>
/// Constraints for employee scheduling.
/// </summary>
public class SchedulingConstraints
{
    /// <summary>
    /// Whether to enforce maximum hours per week.
    /// </summary>
    public bool EnforceMaxHours { get; set; } = true;

    /// <summary>
    /// Whether to enforce minimum hours per week.
    /// </summary>
    public bool EnforceMinHours { get; set; } = true;

    /// <summary>
    /// Whether to enforce skill requirements.
    /// </summary>
    public bool EnforceSkillRequirements { get; set; } = true;

    /// <summary>
    /// Whether to enforce availability constraints.
    /// </summary>
    public bool EnforceAvailability { get; set; } = true;

    /// <summary>
    /// Maximum consecutive shifts without break.
    /// </summary>
    public int MaxConsecutiveShifts { get; set; } = 5;

    /// <summary>
    /// Minimum rest hours between shifts.
    /// </summary>
    public int MinRestHoursBetweenShifts { get; set; } = 8;

    /// <summary>
    /// Whether to distribute shifts fairly.
    /// </summary>
    public bool FairDistribution { get; set; } = true;
}

/// <summary>
/// Optimization objective for scheduling.
/// </summary>
public class SchedulingObjective
{
    /// <summary>
    /// Objective type: Minimize cost, maximize preferences, etc.
    /// </summary>
    public ObjectiveType Type { get; set; }

    /// <summary>
    /// Weight for cost minimization.
    /// </summary>
    public double CostWeight { get; set; } = 1.0;

    /// <summary>
    /// Weight for preference satisfaction.
    /// </summary>
    public double PreferenceWeight { get; set; } = 0.5;

    /// <summary>
    /// Weight for fairness (equal distribution).
    /// </summary>
    public double FairnessWeight { get; set; } = 0.3;

    /// <summary>
    /// Weight for overtime avoidance.
    /// </summary>
    public double OvertimeWeight { get; set; } = 2.0;
}

/// <summary>
/// Scheduling solution result.
/// </summary>
public class SchedulingSolution
{
    /// <summary>
    /// Total cost of the schedule.
    /// </summary>
    public double TotalCost { get; set; }

    /// <summary>
    /// Preference satisfaction score (0-100).
    /// </summary>
    public double PreferenceSatisfaction { get; set; }

    /// <summary>
    /// Employee assignments (Employee ID -> Shift IDs).
    /// </summary>
    public Dictionary<string, List<string>> EmployeeAssignments { get; set; } = new();

    /// <summary>
    /// Shift assignments (Shift ID -> Employee IDs).
    /// </summary>
    public Dictionary<string, List<string>> ShiftAssignments { get; set; } = new();

    /// <summary>
    /// Hours worked per employee.
    /// </summary>
    public Dictionary<string, double> EmployeeHours { get; set; } = new();

    /// <summary>
    /// Cost per employee.
    /// </summary>
    public Dictionary<string, double> EmployeeCosts { get; set; } = new();

    /// <summary>
    /// Unassigned shifts (if any constraints couldn't be met).
    /// </summary>
    public string[] UnassignedShifts { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Warnings and constraint violations.
    /// </summary>
    public string[] Warnings { get; set; } = Array.Empty<string>();
}
