/*
 * Builds fixed employee scheduling scenarios. The public CreateSampleProblem maps a scenario type
 * to a private factory; the restaurant and hospital scenarios have data of their own, while the
 * other three return the restaurant model. Each factory builds employees and shifts, then wraps
 * them with constraint flags and objective weights in an EmployeeSchedulingProblem. Preferences
 * point at shifts by ShiftId string, and shift RequiredSkills are compared with employee
 * SkillLevel names, so these strings must stay in step across both arrays.
 */
using LP.Scheduling;
using LP.Tools;
using LP.Models;

namespace LP.Samples;

/// <summary>
/// Generator for sample employee scheduling problems
/// </summary>
public static class SchedulingSampleGenerator
{
    /// <summary>
    /// Create a sample scheduling problem for the given scenario
    /// </summary>
    /// <param name="scenarioType">Type of scheduling scenario</param>
    /// <returns>Sample scheduling problem</returns>
    public static EmployeeSchedulingProblem CreateSampleProblem(SchedulingScenarioType scenarioType)
    {
        // Retail, call center and security guard scenarios, and any value without an arm, all
        // produce the restaurant model.
        return scenarioType switch
        {
            SchedulingScenarioType.RestaurantStaffing => CreateRestaurantStaffingProblem(),
            SchedulingScenarioType.HospitalNursing => CreateHospitalNursingProblem(),
            SchedulingScenarioType.RetailStore => CreateRetailStoreProblem(),
            SchedulingScenarioType.CallCenter => CreateCallCenterProblem(),
            SchedulingScenarioType.SecurityGuards => CreateSecurityGuardsProblem(),
            _ => CreateRestaurantStaffingProblem()
        };
    }

    /// <summary>
    /// Create sample restaurant staffing problem
    /// </summary>
    private static EmployeeSchedulingProblem CreateRestaurantStaffingProblem()
    {
        // Sample employees
        var employees = new[]
        {
            new Employee
            {
                // Every ShiftId in the three employees' preferences (lunch_mon, dinner_fri,
                // lunch_tue, dinner_sat) names a shift defined below. Weights range from 1.0 to
                // 2.0, so Bob's liking for lunch_tue carries twice the weight of Alice's liking
                // for lunch_mon. Maximum hours sum to 40 + 35 + 30 = 105, enough to cover the
                // shifts.
                Id = "alice", Name = "Alice",
                HourlyRate = 15.0, MaxHoursPerWeek = 40, MinHoursPerWeek = 20,
                Skills = new[]
                {
                    new SkillLevel { Skill = "cooking", Level = 4 },
                    new SkillLevel { Skill = "serving", Level = 3 }
                },
                AvailableHours = new[] { TimeSpan.FromHours(8), TimeSpan.FromHours(23) },
                Preferences = new[]
                {
                    new ShiftPreference { ShiftId = "lunch_mon", Level = PreferenceLevel.Like, Weight = 1.0 },
                    new ShiftPreference { ShiftId = "dinner_fri", Level = PreferenceLevel.Strongly_Like, Weight = 1.5 }
                }
            },
            new Employee
            {
                Id = "bob", Name = "Bob",
                HourlyRate = 12.0, MaxHoursPerWeek = 35, MinHoursPerWeek = 15,
                Skills = new[]
                {
                    new SkillLevel { Skill = "cooking", Level = 2 },
                    new SkillLevel { Skill = "serving", Level = 4 },
                    new SkillLevel { Skill = "cashier", Level = 5 }
                },
                UnavailableDays = new[] { "Sunday" },
                Preferences = new[]
                {
                    new ShiftPreference { ShiftId = "lunch_tue", Level = PreferenceLevel.Strongly_Like, Weight = 2.0 },
                    new ShiftPreference { ShiftId = "dinner_sat", Level = PreferenceLevel.Dislike, Weight = 1.0 }
                }
            },
            new Employee
            {
                Id = "carol", Name = "Carol",
                HourlyRate = 18.0, MaxHoursPerWeek = 30, MinHoursPerWeek = 25,
                Skills = new[]
                {
                    new SkillLevel { Skill = "cooking", Level = 5 },
                    new SkillLevel { Skill = "serving", Level = 3 },
                    new SkillLevel { Skill = "management", Level = 3 }
                },
                AvailableHours = new[] { TimeSpan.FromHours(10), TimeSpan.FromHours(23) },
                Preferences = new[]
                {
                    new ShiftPreference { ShiftId = "dinner_fri", Level = PreferenceLevel.Neutral, Weight = 1.0 },
                    new ShiftPreference { ShiftId = "dinner_sat", Level = PreferenceLevel.Like, Weight = 1.2 }
                }
            }
        };

        // Sample shifts
        var shifts = new[]
        {
            new Shift
            {
                // Shift length is EndTime minus StartTime: 4 hours for each lunch, 5 for the
                // Monday and Tuesday dinners and 6 for the Friday and Saturday dinners. On Monday
                // and Friday, lunch ends at 15:00 and dinner starts at 17:00, only 2 hours later,
                // which is under the 8-hour MinRestHoursBetweenShifts set below. Only the two
                // 6-hour dinners set an OvertimeMultiplier.
                Id = "lunch_mon", Name = "Monday Lunch",
                Day = DayOfWeek.Monday,
                StartTime = TimeSpan.FromHours(11), EndTime = TimeSpan.FromHours(15),
                RequiredStaff = 2, RequiredSkills = new[] { "serving" }
            },
            new Shift
            {
                Id = "dinner_mon", Name = "Monday Dinner",
                Day = DayOfWeek.Monday,
                StartTime = TimeSpan.FromHours(17), EndTime = TimeSpan.FromHours(22),
                RequiredStaff = 2, RequiredSkills = new[] { "cooking", "serving" }
            },
            new Shift
            {
                Id = "lunch_tue", Name = "Tuesday Lunch",
                Day = DayOfWeek.Tuesday,
                StartTime = TimeSpan.FromHours(11), EndTime = TimeSpan.FromHours(15),
                RequiredStaff = 1, RequiredSkills = new[] { "serving" }
            },
            new Shift
            {
                Id = "dinner_tue", Name = "Tuesday Dinner",
                Day = DayOfWeek.Tuesday,
                StartTime = TimeSpan.FromHours(17), EndTime = TimeSpan.FromHours(22),
                RequiredStaff = 2, RequiredSkills = new[] { "cooking" }
            },
            new Shift
            {
                Id = "lunch_fri", Name = "Friday Lunch",
                Day = DayOfWeek.Friday,
                StartTime = TimeSpan.FromHours(11), EndTime = TimeSpan.FromHours(15),
                RequiredStaff = 2, RequiredSkills = new[] { "serving" }
            },
            new Shift
            {
                Id = "dinner_fri", Name = "Friday Dinner",
                Day = DayOfWeek.Friday,
                StartTime = TimeSpan.FromHours(17), EndTime = TimeSpan.FromHours(23),
                RequiredStaff = 3, RequiredSkills = new[] { "cooking", "serving" },
                OvertimeMultiplier = 1.5
            },
            new Shift
            {
                Id = "dinner_sat", Name = "Saturday Dinner",
                Day = DayOfWeek.Saturday,
                StartTime = TimeSpan.FromHours(17), EndTime = TimeSpan.FromHours(23),
                RequiredStaff = 3, RequiredSkills = new[] { "cooking", "serving" },
                OvertimeMultiplier = 1.5
            }
        };

        // Every hard constraint flag is on. Minimum hours (20 + 15 + 25 = 60) fit within the 76
        // hours the seven shifts need, and all three can cook and serve for the three-person dinners.
        return new EmployeeSchedulingProblem
        {
            Employees = employees,
            Shifts = shifts,
            Constraints = new SchedulingConstraints
            {
                EnforceMaxHours = true,
                EnforceMinHours = true,
                EnforceSkillRequirements = true,
                EnforceAvailability = true,
                MaxConsecutiveShifts = 3,
                MinRestHoursBetweenShifts = 8,
                FairDistribution = true
            },
            Objective = new SchedulingObjective
            {
                Type = ObjectiveType.Minimize,
                CostWeight = 1.0,
                PreferenceWeight = 0.4,
                FairnessWeight = 0.2,
                OvertimeWeight = 2.0
            }
        };
    }

    /// <summary>
    /// Create sample hospital nursing problem
    /// </summary>
    private static EmployeeSchedulingProblem CreateHospitalNursingProblem()
    {
        // The 12-hour rest rule lets a nurse take day_mon or night_mon, not both, so a week holds at
        // most 12 + 8 + 8 = 28 hours; the minimums, 28 and 24, fit within that.
        var employees = new[]
        {
            new Employee
            {
                // Every shift below requires general_nursing, which both nurses have, so the icu
                // and emergency skills do not change which shifts either nurse can fill. Under the
                // 28-hour ceiling, the only set reaching 24 hours or more is day_mon, evening_tue
                // and night_fri, so both minimums push both nurses onto those three shifts,
                // including the night_fri that Sarah dislikes.
                Id = "nurse_1", Name = "Sarah RN",
                HourlyRate = 35.0, MaxHoursPerWeek = 40, MinHoursPerWeek = 28,
                Skills = new[]
                {
                    new SkillLevel { Skill = "general_nursing", Level = 5 },
                    new SkillLevel { Skill = "icu", Level = 4 }
                },
                Preferences = new[]
                {
                    new ShiftPreference { ShiftId = "day_mon", Level = PreferenceLevel.Like, Weight = 1.0 },
                    new ShiftPreference { ShiftId = "night_fri", Level = PreferenceLevel.Dislike, Weight = 1.5 }
                }
            },
            new Employee
            {
                Id = "nurse_2", Name = "Mike RN",
                HourlyRate = 38.0, MaxHoursPerWeek = 36, MinHoursPerWeek = 24,
                Skills = new[]
                {
                    new SkillLevel { Skill = "general_nursing", Level = 4 },
                    new SkillLevel { Skill = "emergency", Level = 5 }
                },
                UnavailableDays = new[] { "Sunday" },
                Preferences = new[]
                {
                    new ShiftPreference { ShiftId = "evening_tue", Level = PreferenceLevel.Strongly_Like, Weight = 2.0 }
                }
            }
        };

        // Overnight shifts keep their start day and give the end in hours past that day's
        // midnight, so night_fri runs from 23 to 31, ending 8 hours later at Saturday 07:00.
        var shifts = new[]
        {
            new Shift
            {
                // night_mon ends at Tuesday 07:00 and evening_tue starts at Tuesday 15:00, only 8
                // hours apart and below the 12-hour rest set below, so night_mon cannot be paired
                // with evening_tue either.
                Id = "day_mon", Name = "Monday Day (7A-7P)",
                Day = DayOfWeek.Monday,
                StartTime = TimeSpan.FromHours(7), EndTime = TimeSpan.FromHours(19),
                RequiredStaff = 4, RequiredSkills = new[] { "general_nursing" }
            },
            new Shift
            {
                Id = "night_mon", Name = "Monday Night (7P-7A)",
                Day = DayOfWeek.Monday,
                StartTime = TimeSpan.FromHours(19), EndTime = TimeSpan.FromHours(31), // 24 + 7 = next day 7AM
                RequiredStaff = 2, RequiredSkills = new[] { "general_nursing" },
                OvertimeMultiplier = 1.25
            },
            new Shift
            {
                Id = "evening_tue", Name = "Tuesday Evening (3P-11P)",
                Day = DayOfWeek.Tuesday,
                StartTime = TimeSpan.FromHours(15), EndTime = TimeSpan.FromHours(23),
                RequiredStaff = 3, RequiredSkills = new[] { "general_nursing" }
            },
            new Shift
            {
                Id = "night_fri", Name = "Friday Night (11P-7A)",
                Day = DayOfWeek.Friday,
                StartTime = TimeSpan.FromHours(23), EndTime = TimeSpan.FromHours(31),
                RequiredStaff = 2, RequiredSkills = new[] { "general_nursing" },
                OvertimeMultiplier = 1.5
            }
        };

        // The rest rule caps a nurse at three of the four shifts, so MaxConsecutiveShifts of 4
        // never binds in this week. The two night shifts are the only ones with an
        // OvertimeMultiplier, 1.25 and 1.5, and OvertimeWeight sets how much that counts.
        return new EmployeeSchedulingProblem
        {
            Employees = employees,
            Shifts = shifts,
            Constraints = new SchedulingConstraints
            {
                EnforceMaxHours = true,
                EnforceMinHours = true,
                EnforceSkillRequirements = true,
                EnforceAvailability = true,
                MaxConsecutiveShifts = 4,
                MinRestHoursBetweenShifts = 12, // Longer rest for medical staff
                FairDistribution = true
            },
            Objective = new SchedulingObjective
            {
                Type = ObjectiveType.Minimize,
                CostWeight = 1.0,
                PreferenceWeight = 0.6, // Higher weight on preferences for staff satisfaction
                FairnessWeight = 0.4,
                OvertimeWeight = 1.8
            }
        };
    }

    /// <summary>
    /// Create sample retail store problem (uses the restaurant staffing sample)
    /// </summary>
    private static EmployeeSchedulingProblem CreateRetailStoreProblem()
    {
        // Delegates to the restaurant factory, which builds new arrays on every call, so the
        // returned problem shares nothing with problems from other calls.
        return CreateRestaurantStaffingProblem();
    }

    /// <summary>
    /// Create sample call center problem (uses the restaurant staffing sample)
    /// </summary>
    private static EmployeeSchedulingProblem CreateCallCenterProblem()
    {
        // Returns the same restaurant data as RestaurantStaffing and RetailStore; no shifts or
        // skills specific to a call center are defined.
        return CreateRestaurantStaffingProblem();
    }

    /// <summary>
    /// Create sample security guards problem (uses the restaurant staffing sample)
    /// </summary>
    private static EmployeeSchedulingProblem CreateSecurityGuardsProblem()
    {
        // Also returns the restaurant model, so its shifts, its cooking and serving skills, and
        // its objective weights all come unchanged from that factory.
        return CreateRestaurantStaffingProblem();
    }
}
