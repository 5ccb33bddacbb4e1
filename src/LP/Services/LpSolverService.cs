/*
 * Turns optimization requests into Google OR-Tools models, solves them and maps the results back
 * into the service's own solution types, and also builds text reports that describe a problem
 * without solving it. Employee scheduling builds its own CBC model with one yes/no variable per
 * employee and shift, solves it, and rebuilds per-employee and per-shift views from the variable
 * values. The general linear path chooses a solver from the variable types, copies variables,
 * constraints and objective into it, and reads back values, duals and statistics. The quadratic
 * entry points reuse the linear ones through one shared conversion. The only state kept between
 * calls is the logger.
 */
using System.Diagnostics;
using System.Text;
using Google.OrTools.LinearSolver;
using LP.Models;
using LP.Scheduling;
using Microsoft.Extensions.Logging;
using Variable = Google.OrTools.LinearSolver.Variable;
using Constraint = Google.OrTools.LinearSolver.Constraint;

namespace LP.Services
{
    /// <summary>
    /// Implementation of ILpSolverService using Google OR-Tools
    /// </summary>
    public class LpSolverService : ILpSolverService
    {
        /// <summary>
        /// Used by every solve method to report progress, solver status and caught exceptions.
        /// </summary>
        private readonly ILogger<LpSolverService> _logger;

        public LpSolverService(ILogger<LpSolverService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Builds and solves a binary assignment model in which the solver picks, for each shift,
        /// which employees work it. Staffing, hour, availability and skill rules become linear
        /// constraints, and cost minus preference becomes the objective. Any exception is caught
        /// and returned as a solution whose only content is a warning, so callers must check
        /// Warnings rather than expect an exception.
        /// </summary>
        public async Task<SchedulingSolution> SolveEmployeeSchedulingAsync(EmployeeSchedulingProblem problem)
        {
            // Yields at once so the caller gets control back before the synchronous model building
            // and solving run on the continuation.
            await Task.Yield();

            var stopwatch = Stopwatch.StartNew();
            try
            {
                _logger.LogInformation("Starting employee scheduling optimization...");

                // Use CBC MIP solver for binary assignment problem
                var solver = Solver.CreateSolver("CBC");
                // CreateSolver returns null rather than throwing when the requested backend is not
                // in the OR-Tools build; this turns that case into an exception that the outer
                // catch reports as a warning.
                if (solver == null)
                {
                    throw new InvalidOperationException("CBC solver not available for employee scheduling");
                }

                // Create assignment variables: x[employee][shift] = 1 if employee assigned to shift
                var assignmentVars = new Dictionary<string, Dictionary<string, Variable>>();

                // The outer key is the employee Id and the inner key is the shift Id, so every
                // later step reaches the variable for a pair as
                // assignmentVars[employee.Id][shift.Id]; the map is full, one entry for each
                // employee and each shift.
                foreach (var employee in problem.Employees)
                {
                    assignmentVars[employee.Id] = new Dictionary<string, Variable>();

                    foreach (var shift in problem.Shifts)
                    {
                        // Variable name: assign_empId_shiftId
                        var varName = $"assign_{employee.Id}_{shift.Id}";
                        assignmentVars[employee.Id][shift.Id] = solver.MakeBoolVar(varName);
                    }
                }

                _logger.LogInformation("Created {count} assignment variables",
                    problem.Employees.Length * problem.Shifts.Length);

                // Constraint 1: Each shift must have exactly the required number of staff
                foreach (var shift in problem.Shifts)
                {
                    // Lower and upper bound are both RequiredStaff, which makes this an equality:
                    // the coefficients set below must add up to exactly that many assigned
                    // employees. A shift with RequiredStaff 2 and three eligible employees forces
                    // exactly two of their variables to 1.
                    var constraint = solver.MakeConstraint(
                        shift.RequiredStaff,
                        shift.RequiredStaff,
                        $"shift_coverage_{shift.Id}");

                    // Only employees who pass both the availability and the skill check get
                    // coefficient 1 here; the others get no coefficient in this constraint, so
                    // they do not count toward the staffing total.
                    foreach (var employee in problem.Employees)
                    {
                        // Only add if employee can work this shift (availability + skills)
                        if (IsEmployeeAvailableForShift(employee, shift) &&
                            HasRequiredSkills(employee, shift))
                        {
                            constraint.SetCoefficient(assignmentVars[employee.Id][shift.Id], 1);
                        }
                    }
                }

                // Constraint 2: Employee hours within bounds
                if (problem.Constraints.EnforceMaxHours || problem.Constraints.EnforceMinHours)
                {
                    // One row for each employee sums shift lengths over that employee's assignment
                    // variables, so the row value is total hours worked. With MinHoursPerWeek 20,
                    // MaxHoursPerWeek 40 and 8-hour shifts, the employee must take between three
                    // and five shifts.
                    foreach (var employee in problem.Employees)
                    {
                        // The lower bound is MinHoursPerWeek whenever EnforceMinHours is set, and
                        // 0 otherwise. The upper bound is MaxHoursPerWeek in both cases.
                        var hoursConstraint = problem.Constraints.EnforceMinHours ?
                            solver.MakeConstraint(employee.MinHoursPerWeek, employee.MaxHoursPerWeek, $"hours_{employee.Id}") :
                            solver.MakeConstraint(0, employee.MaxHoursPerWeek, $"max_hours_{employee.Id}");

                        foreach (var shift in problem.Shifts)
                        {
                            // The TimeSpan difference is negative when a shift wraps past
                            // midnight: 22:00 to 06:00 gives -16 hours, and adding 24 yields 8.
                            // The same calculation is repeated in the objective loop and in
                            // extraction so that all three agree on a shift's length.
                            var shiftHours = (shift.EndTime - shift.StartTime).TotalHours;
                            if (shiftHours < 0) shiftHours += 24; // ends on the next day
                            hoursConstraint.SetCoefficient(
                                assignmentVars[employee.Id][shift.Id], shiftHours);
                        }
                    }
                }

                // Constraint 3: Employee availability
                if (problem.Constraints.EnforceAvailability)
                {
                    // Each unavailable pair gets its own row with bounds 0 to 0, which pins that
                    // one variable to 0 and keeps the solver from assigning it.
                    foreach (var employee in problem.Employees)
                    {
                        foreach (var shift in problem.Shifts)
                        {
                            // Employee can only work if available
                            if (!IsEmployeeAvailableForShift(employee, shift))
                            {
                                var availConstraint = solver.MakeConstraint(0, 0,
                                    $"availability_{employee.Id}_{shift.Id}");
                                availConstraint.SetCoefficient(assignmentVars[employee.Id][shift.Id], 1);
                            }
                        }
                    }
                }

                // Constraint 4: Skill requirements
                if (problem.Constraints.EnforceSkillRequirements)
                {
                    foreach (var shift in problem.Shifts)
                    {
                        // Shifts without required skills are skipped, since HasRequiredSkills
                        // returns true for them and no row would be added.
                        if (shift.RequiredSkills.Length > 0)
                        {
                            // Employees lacking the required skills cannot be assigned
                            foreach (var employee in problem.Employees)
                            {
                                if (!HasRequiredSkills(employee, shift))
                                {
                                    var skillConstraint = solver.MakeConstraint(0, 0,
                                        $"skills_{employee.Id}_{shift.Id}");
                                    skillConstraint.SetCoefficient(assignmentVars[employee.Id][shift.Id], 1);
                                }
                            }
                        }
                    }
                }

                // Objective: Minimize total cost (hours × hourly rate + overtime) + maximize preferences
                var objective = solver.Objective();
                objective.SetMinimization();

                // Every employee-shift pair gets an objective coefficient, including pairs pinned
                // to 0 above, so the objective is the sum over assigned pairs only.
                foreach (var employee in problem.Employees)
                {
                    foreach (var shift in problem.Shifts)
                    {
                        var shiftHours = (shift.EndTime - shift.StartTime).TotalHours;
                        if (shiftHours < 0) shiftHours += 24; // ends on the next day
                        // Example: HourlyRate 20, an 8-hour shift, OvertimeMultiplier 1.5 and
                        // CostWeight 1 give 20 × 8 × 1.5 × 1 = 240.
                        var baseCost = employee.HourlyRate * shiftHours * shift.OvertimeMultiplier * problem.Objective.CostWeight;

                        // Preference bonus (negative cost for preferred shifts)
                        var preferenceBonus = GetEmployeeShiftPreference(employee, shift) * problem.Objective.PreferenceWeight;

                        var totalCost = baseCost - preferenceBonus; // Lower score = better

                        objective.SetCoefficient(assignmentVars[employee.Id][shift.Id], totalCost);
                    }
                }

                // Set time limit
                solver.SetTimeLimit(300000); // 5 minutes max

                // Solve
                var status = solver.Solve();
                stopwatch.Stop();

                _logger.LogInformation("Employee scheduling solved with status: {status} in {time}ms",
                    status, stopwatch.ElapsedMilliseconds);

                // Build solution
                var solution = new SchedulingSolution();
                var warnings = new List<string>();

                // FEASIBLE is accepted as well as OPTIMAL, so a run cut off by the time limit can
                // still return a schedule that is valid but not the best.
                if (status == Solver.ResultStatus.OPTIMAL || status == Solver.ResultStatus.FEASIBLE)
                {
                    // This is the weighted objective, with CostWeight applied and the preference
                    // bonus subtracted, so it can differ from the sum of EmployeeCosts computed
                    // below.
                    solution.TotalCost = objective.Value();

                    // Extract assignments
                    foreach (var employee in problem.Employees)
                    {
                        // Every employee gets an entry even with no shifts, so
                        // EmployeeAssignments, EmployeeHours and EmployeeCosts always hold a key
                        // for each employee after a successful solve.
                        solution.EmployeeAssignments[employee.Id] = new List<string>();

                        double assignedHours = 0;
                        double assignedCost = 0;

                        foreach (var shift in problem.Shifts)
                        {
                            // Binary variables come back as doubles that may sit slightly off 0 or
                            // 1, so 0.5 is the cut between unassigned and assigned.
                            if (assignmentVars[employee.Id][shift.Id].SolutionValue() > 0.5)
                            {
                                solution.EmployeeAssignments[employee.Id].Add(shift.Id);

                                // Also add to shift assignments
                                if (!solution.ShiftAssignments.ContainsKey(shift.Id))
                                {
                                    solution.ShiftAssignments[shift.Id] = new List<string>();
                                }
                                solution.ShiftAssignments[shift.Id].Add(employee.Id);

                                var shiftHours = (shift.EndTime - shift.StartTime).TotalHours;

                                if (shiftHours < 0) shiftHours += 24; // ends on the next day
                                assignedHours += shiftHours;
                                // This per-employee cost uses rate, hours and multiplier only,
                                // without CostWeight or preferences, so it is a plain pay figure
                                // and not the solver's score.
                                assignedCost += employee.HourlyRate * shiftHours * shift.OvertimeMultiplier;
                            }
                        }

                        solution.EmployeeHours[employee.Id] = assignedHours;
                        solution.EmployeeCosts[employee.Id] = assignedCost;

                        // Check constraints
                        if (assignedHours > employee.MaxHoursPerWeek)
                        {
                            warnings.Add($"Employee {employee.Name} scheduled for {assignedHours:F1} hours (exceeds max {employee.MaxHoursPerWeek})");
                        }
                        if (assignedHours < employee.MinHoursPerWeek)
                        {
                            warnings.Add($"Employee {employee.Name} scheduled for {assignedHours:F1} hours (below min {employee.MinHoursPerWeek})");
                        }
                    }

                    // Check unassigned shifts
                    var unassignedShifts = new List<string>();
                    foreach (var shift in problem.Shifts)
                    {
                        // A shift with nobody assigned has no key, so an empty list stands in and
                        // its count is 0.
                        var assignedCount = solution.ShiftAssignments.GetValueOrDefault(shift.Id, new List<string>()).Count;
                        if (assignedCount < shift.RequiredStaff)
                        {
                            // Example: a shift needing 3 with 1 assigned is listed as "Name (needs
                            // 2 more)".
                            unassignedShifts.Add($"{shift.Name} (needs {shift.RequiredStaff - assignedCount} more)");
                        }
                    }
                    solution.UnassignedShifts = unassignedShifts.ToArray();

                    // Calculate preference satisfaction
                    solution.PreferenceSatisfaction = CalculatePreferenceSatisfaction(problem, solution);
                }
                else
                {
                    // Reached for INFEASIBLE, UNBOUNDED and any other non-solution status; the
                    // returned solution then has only this warning and empty assignment maps.
                    warnings.Add($"Could not find optimal schedule: {status}");
                }

                solution.Warnings = warnings.ToArray();
                return solution;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error solving employee scheduling problem");
                // Returning instead of rethrowing means callers see failures only through
                // Warnings.
                return new SchedulingSolution { Warnings = new[] { $"Scheduling failed: {ex.Message}" } };
            }
        }

        /// <summary>
        /// Copies a generic LpProblem into an OR-Tools model, solves it and maps the outcome into
        /// LpSolution, adding duals and reduced costs for continuous problems. As with scheduling,
        /// exceptions become a NotSolved result carrying the message instead of propagating.
        /// </summary>
        public async Task<LpSolution> SolveAsync(LpProblem problem)
        {
            await Task.Yield(); // Make this actually async
            
            var stopwatch = Stopwatch.StartNew();
            try
            {
                _logger.LogInformation("Starting linear programming optimization...");

                // Determine solver type based on problem characteristics
                var hasIntegerVars = problem.Variables.Any(v =>
                    v.Type == VariableType.Integer || v.Type == VariableType.Binary);

                // SCIP is used if any variable is Integer or Binary, and GLOP otherwise.
                // Options.Solver replaces this choice, except that the default "GLOP" on an
                // integer problem counts as no choice.
                var solverType = hasIntegerVars ? "SCIP" : "GLOP";
                // Example: Options.Solver "CBC" on an integer problem gives CBC; "GLOP" on an
                // integer problem keeps SCIP; any named solver on a continuous problem replaces
                // GLOP.
                if (problem.Options?.Solver != null && !(hasIntegerVars && problem.Options.Solver == "GLOP"))
                {
                    solverType = problem.Options.Solver;
                }

                // Create solver
                Solver? solver = Solver.CreateSolver(solverType);
                if (solver == null)
                {
                    throw new InvalidOperationException($"Could not create {solverType} solver. Ensure OR-Tools is properly installed with required solvers.");
                }

                // Also logs "MIP" when the user forced a solver; the label follows the variable
                // types, not the chosen backend.
                _logger.LogInformation($"Using {solverType} solver for {(hasIntegerVars ? "MIP" : "LP")} problem");

                // Create variables
                var varDict = new Dictionary<string, Variable>();
                var variableValues = new Dictionary<string, double>();

                foreach (var variable in problem.Variables)
                {
                    Variable solverVar;

                    // Binary variables ignore the given bounds because MakeBoolVar fixes them to 0
                    // and 1; integer bounds are passed through as they are without the infinity
                    // mapping applied to continuous ones.
                    switch (variable.Type)
                    {
                        case VariableType.Binary:
                            solverVar = solver.MakeBoolVar(variable.Name);
                            break;
                        case VariableType.Integer:
                            solverVar = solver.MakeIntVar(variable.LowerBound, variable.UpperBound, variable.Name);
                            break;
                        case VariableType.Continuous:
                        default:
                            // Handle infinity bounds - use OR-Tools safe values
                            double lowerBound = variable.LowerBound;
                            double upperBound = variable.UpperBound;

                            // Bounds at or beyond one billion in size become real infinities. A
                            // lower bound of -1e12 becomes negative infinity and an upper bound of
                            // 1e9 becomes positive infinity; an upper bound of -1e12 is left as
                            // is, because only large positive upper bounds are mapped.
                            if (Math.Abs(lowerBound) >= 1e9)
                            {
                                lowerBound = lowerBound < 0 ? double.NegativeInfinity : double.PositiveInfinity;
                            }
                            if (upperBound >= 1e9)
                            {
                                upperBound = double.PositiveInfinity;
                            }

                            solverVar = solver.MakeNumVar(lowerBound, upperBound, variable.Name);
                            break;
                    }

                    // Variables are keyed by name; constraint and objective coefficients look them
                    // up here, so names must match exactly.
                    varDict[variable.Name] = solverVar;
                }

                // Set solver parameters
                if (problem.Options != null)
                {
                    if (problem.Options.TimeLimit > 0)
                    {
                        // TimeLimit is in seconds and SetTimeLimit takes milliseconds, so 2.5
                        // becomes 2500.
                        solver.SetTimeLimit((long)(problem.Options.TimeLimit * 1000));
                    }

                    // Gap tolerance is only applied for SCIP and CBC, each in its own parameter
                    // syntax; other backends and continuous problems ignore it.
                    if (hasIntegerVars && problem.Options.RelativeGapTolerance > 0)
                    {
                        if (solverType == "SCIP")
                        {
                            // InvariantCulture keeps the decimal point a period, so a value like
                            // 0.01 is not written as "0,01" under cultures that use a comma.
                            solver.SetSolverSpecificParametersAsString($"limits/gap = {problem.Options.RelativeGapTolerance.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                        }
                        else if (solverType == "CBC")
                        {
                            solver.SetSolverSpecificParametersAsString($"ratioGap = {problem.Options.RelativeGapTolerance.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                        }
                    }
                }

                // Create constraints
                var constraintDict = new Dictionary<string, Constraint>();
                foreach (var constraint in problem.Constraints)
                {
                    double lowerBound, upperBound;

                    // Each operator maps to a range row: Equal gives [rhs, rhs], LessThanOrEqual
                    // gives (-∞, rhs], and GreaterThanOrEqual gives [rhs, +∞). Any other operator
                    // throws, and the outer catch turns that into a NotSolved result.
                    switch (constraint.Operator)
                    {
                        case ConstraintOperator.Equal:
                            lowerBound = constraint.RightHandSide;
                            upperBound = constraint.RightHandSide;
                            break;
                        case ConstraintOperator.LessThanOrEqual:
                            lowerBound = double.NegativeInfinity;
                            upperBound = constraint.RightHandSide;
                            break;
                        case ConstraintOperator.GreaterThanOrEqual:
                            lowerBound = constraint.RightHandSide;
                            upperBound = double.PositiveInfinity;
                            break;
                        default:
                            throw new ArgumentException($"Unsupported constraint operator: {constraint.Operator}");
                    }

                    var solverConstraint = solver.MakeConstraint(lowerBound, upperBound, constraint.Name);
                    // Keyed by constraint name so duals can be reported under the same names; a
                    // repeated name replaces the earlier dictionary entry.
                    constraintDict[constraint.Name] = solverConstraint;

                    foreach (var coeff in constraint.Coefficients)
                    {
                        // Coefficients that name no known variable are skipped without error, so a
                        // misspelled name just drops that term from the row.
                        if (varDict.ContainsKey(coeff.Key))
                        {
                            solverConstraint.SetCoefficient(varDict[coeff.Key], coeff.Value);
                        }
                    }
                }

                // Set objective
                var objective = solver.Objective();
                foreach (var coeff in problem.Objective.Coefficients)
                {
                    // The same silent skip applies to the objective: unknown names contribute
                    // nothing.
                    if (varDict.ContainsKey(coeff.Key))
                    {
                        objective.SetCoefficient(varDict[coeff.Key], coeff.Value);
                    }
                }

                // Any objective type other than Maximize is treated as minimization.
                if (problem.Objective.Type == ObjectiveType.Maximize)
                {
                    objective.SetMaximization();
                }
                else
                {
                    objective.SetMinimization();
                }

                // Solve the problem
                var status = solver.Solve();
                stopwatch.Stop();

                // Extract variable values
                foreach (var variable in problem.Variables)
                {
                    // Values are read after every status, including infeasible ones, so the
                    // numbers are only meaningful when the status is Optimal or Feasible.
                    if (varDict.ContainsKey(variable.Name))
                    {
                        double value = varDict[variable.Name].SolutionValue();
                        // Round to nearest integer for integer/binary variables to avoid floating point precision errors
                        if (variable.Type == VariableType.Integer || variable.Type == VariableType.Binary)
                        {
                            // Example: an integer variable returned as 2.9999999 is reported as 3.
                            value = Math.Round(value);
                        }
                        variableValues[variable.Name] = value;
                    }
                }

                // Extract dual values and reduced costs (LP only)
                var dualValues = new Dictionary<string, double>();
                var reducedCosts = new Dictionary<string, double>();

                // Duals and reduced costs are only meaningful for a pure LP, so they are read only
                // with GLOP or CLP, on a continuous problem, and after an OPTIMAL status.
                bool supportsDuals = !hasIntegerVars && (solverType == "GLOP" || solverType == "CLP");
                // When Options is absent, duals are requested by default.
                bool extractDuals = supportsDuals && (problem.Options?.ComputeDuals ?? true) && status == Solver.ResultStatus.OPTIMAL;

                if (extractDuals)
                {
                    // Extract dual values from constraints
                    foreach (var kvp in constraintDict)
                    {
                        try
                        {
                            var dualValue = kvp.Value.DualValue();
                            // Values within 1e-10 of zero are left out, so a constraint that is
                            // not binding has no entry rather than a 0.
                            if (Math.Abs(dualValue) > 1e-10) // Only include non-zero duals
                            {
                                dualValues[kvp.Key] = dualValue;
                            }
                        }
                        catch
                        {
                            // Some constraints may not have dual values if problem is structured differently
                        }
                    }

                    // Extract reduced costs from variables
                    foreach (var kvp in varDict)
                    {
                        try
                        {
                            var reducedCost = kvp.Value.ReducedCost();
                            if (Math.Abs(reducedCost) > 1e-10) // Only include non-zero reduced costs
                            {
                                reducedCosts[kvp.Key] = reducedCost;
                            }
                        }
                        catch
                        {
                            // Some variables may not have reduced costs
                        }
                    }
                }

                // Build solution object
                var solution = new LpSolution
                {
                    Status = ConvertStatus(status),
                    ObjectiveValue = solver.Objective().Value(),
                    VariableValues = variableValues,
                    DualValues = dualValues.Count > 0 ? dualValues : null,
                    ReducedCosts = reducedCosts.Count > 0 ? reducedCosts : null,
                    Statistics = new SolverStatistics
                    {
                        SolveTimeMs = stopwatch.ElapsedMilliseconds,
                        Iterations = (int)solver.Iterations(),
                        SolverUsed = solverType,
                        Nodes = (int)solver.Nodes()
                    }
                };

                if (status == Solver.ResultStatus.OPTIMAL)
                {
                    _logger.LogInformation($"Optimal solution found. Objective value: {solution.ObjectiveValue}");
                }
                else
                {
                    // Any status other than OPTIMAL, even FEASIBLE, gets an ErrorMessage, while
                    // Status still reports the actual result.
                    solution.ErrorMessage = $"Problem not solved optimally: {status}";
                    _logger.LogWarning(solution.ErrorMessage);
                }

                return solution;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error solving linear programming problem");
                // The stopwatch is stopped here too, so SolveTimeMs in the error result measures
                // time up to the failure.
                stopwatch.Stop();
                return new LpSolution
                {
                    Status = SolutionStatus.NotSolved,
                    ErrorMessage = ex.Message,
                    Statistics = new SolverStatistics
                    {
                        SolveTimeMs = stopwatch.ElapsedMilliseconds,
                        Iterations = 0,
                        SolverUsed = "Error",
                        Nodes = 0
                    }
                };
            }
        }

        public async Task<LpSolution> SolveQuadraticAsync(QpProblem problem)
        {
            // This goes through the linear path with the QP's own objective, so only its
            // Coefficients reach the solver.
            return await SolveAsync(AsLinearProblem(problem));
        }

        /// <summary>
        /// Shares the QP's variables, constraints, options and objective object with the new
        /// LpProblem instead of copying them, so the LP paths see the same instances.
        /// </summary>
        private static LpProblem AsLinearProblem(QpProblem problem)
        {
            return new LpProblem { Variables = problem.Variables, Constraints = problem.Constraints, Options = problem.Options, Objective = problem.Objective };
        }

        /// <summary>
        /// Builds a Markdown-style text report of structure, size, variable and constraint mix,
        /// sparsity, coefficient scaling, solver advice and simple feasibility checks, all from
        /// counting the input without solving it. Null variable or constraint arrays count as zero
        /// and their sections are skipped.
        /// </summary>
        public Task<string> AnalyzeAsync(LpProblem problem)
        {
            var analysis = new StringBuilder();
            analysis.AppendLine("🔍 **COMPREHENSIVE LINEAR PROGRAMMING ANALYSIS**");
            analysis.AppendLine("=" + new string('=', 55));

            // Basic problem structure
            var numVars = problem.Variables?.Length ?? 0;
            var numConstraints = problem.Constraints?.Length ?? 0;

            analysis.AppendLine($"\n📊 **Problem Structure:**");
            analysis.AppendLine($"   • Variables: {numVars}");
            analysis.AppendLine($"   • Constraints: {numConstraints}");
            analysis.AppendLine($"   • Objective: {problem.Objective?.Type.ToString() ?? "None"}");

            // Problem complexity assessment
            analysis.AppendLine($"\n⚡ **Complexity Assessment:**");
            // The rating tuple is also passed to GetSolverRecommendations, which reads its size
            // label.
            var complexityRating = GetComplexityRating(numVars, numConstraints);
            analysis.AppendLine($"   • Size Category: {complexityRating.Item1}");
            analysis.AppendLine($"   • Expected Solve Time: {complexityRating.Item2}");
            analysis.AppendLine($"   • Memory Requirements: {complexityRating.Item3}");

            // Variable analysis
            if (problem.Variables != null && problem.Variables.Length > 0)
            {
                analysis.AppendLine($"\n🎯 **Variable Analysis:**");

                var continuousVars = problem.Variables.Count(v => v.Type == VariableType.Continuous);
                var integerVars = problem.Variables.Count(v => v.Type == VariableType.Integer);
                var binaryVars = problem.Variables.Count(v => v.Type == VariableType.Binary);

                // numVars is non-zero inside this block, so the percentages cannot divide by zero.
                analysis.AppendLine($"   • Continuous: {continuousVars} ({continuousVars * 100.0 / numVars:F1}%)");
                analysis.AppendLine($"   • Integer: {integerVars} ({integerVars * 100.0 / numVars:F1}%)");
                analysis.AppendLine($"   • Binary: {binaryVars} ({binaryVars * 100.0 / numVars:F1}%)");

                // Bounds analysis
                var unboundedVars = problem.Variables.Count(v => double.IsInfinity(v.UpperBound));
                var fixedVars = problem.Variables.Count(v => Math.Abs(v.UpperBound - v.LowerBound) < 1e-9);

                analysis.AppendLine($"   • Unbounded: {unboundedVars}");
                analysis.AppendLine($"   • Fixed Values: {fixedVars}");

                if (integerVars > 0 || binaryVars > 0)
                {
                    analysis.AppendLine($"   ⚠️  **Mixed-Integer Problem** - Requires CP-SAT or MIP solver");
                }
            }

            // Constraint analysis
            if (problem.Constraints != null && problem.Constraints.Length > 0)
            {
                analysis.AppendLine($"\n🔗 **Constraint Analysis:**");

                var equalityConstraints = problem.Constraints.Count(c => c.Operator == ConstraintOperator.Equal);
                var inequalityConstraints = problem.Constraints.Count(c => c.Operator != ConstraintOperator.Equal);

                analysis.AppendLine($"   • Equality (=): {equalityConstraints}");
                analysis.AppendLine($"   • Inequality (≤,≥): {inequalityConstraints}");

                // Density analysis
                var totalNonZeros = problem.Constraints.Sum(c => c.Coefficients?.Count ?? 0);
                var maxPossibleNonZeros = numConstraints * numVars;
                var sparsityRatio = maxPossibleNonZeros > 0 ? (1.0 - (double)totalNonZeros / maxPossibleNonZeros) * 100 : 0;

                analysis.AppendLine($"   • Matrix Sparsity: {sparsityRatio:F1}% (higher = more efficient)");

                if (sparsityRatio > 90)
                {
                    analysis.AppendLine($"   ✅ **Highly Sparse** - Excellent for large-scale optimization");
                }
                else if (sparsityRatio > 70)
                {
                    analysis.AppendLine($"   ✅ **Moderately Sparse** - Good optimization potential");
                }
                else
                {
                    analysis.AppendLine($"   ⚠️  **Dense Matrix** - May require specialized algorithms");
                }
            }

            // Objective function analysis
            if (problem.Objective?.Coefficients != null)
            {
                analysis.AppendLine($"\n🎯 **Objective Function Analysis:**");

                var coefficients = problem.Objective.Coefficients.Values;
                if (coefficients.Any())
                {
                    var minCoeff = coefficients.Min();
                    var maxCoeff = coefficients.Max();
                    var avgCoeff = coefficients.Average();

                    analysis.AppendLine($"   • Coefficient Range: [{minCoeff:F2}, {maxCoeff:F2}]");
                    analysis.AppendLine($"   • Average Coefficient: {avgCoeff:F2}");

                    // Scaling analysis, on the sizes of the nonzero coefficients
                    var magnitudes = coefficients.Where(c => c != 0).Select(Math.Abs).ToList();
                    if (magnitudes.Count > 0 && magnitudes.Max() / magnitudes.Min() > 1e6)
                    {
                        analysis.AppendLine($"   ⚠️  **Poor Scaling** - Consider coefficient normalization");
                    }
                    else
                    {
                        analysis.AppendLine($"   ✅ **Good Scaling** - Coefficients well-balanced");
                    }
                }
                else
                {
                    analysis.AppendLine($"   ⚠️  **No Objective Coefficients** - Coefficients dictionary is empty");
                }
            }

            // Solver recommendations
            analysis.AppendLine($"\n🚀 **Solver Recommendations:**");
            var recommendations = GetSolverRecommendations(problem, complexityRating);
            foreach (var rec in recommendations)
            {
                analysis.AppendLine($"   • {rec}");
            }

            // Potential issues
            analysis.AppendLine($"\n🔍 **Feasibility Assessment:**");
            var feasibilityIssues = CheckFeasibilityIssues(problem);
            if (feasibilityIssues.Count == 0)
            {
                analysis.AppendLine($"   ✅ **No obvious feasibility issues detected**");
            }
            else
            {
                foreach (var issue in feasibilityIssues)
                {
                    analysis.AppendLine($"   ⚠️  {issue}");
                }
            }

            // The work is synchronous; the result is wrapped in a completed task.
            return Task.FromResult(analysis.ToString());
        }

        /// <summary>
        /// Rates by the larger of the two counts. Example: 500 variables and 2000 constraints give
        /// size 2000, which lands in the "Large" band.
        /// </summary>
        private (string, string, string) GetComplexityRating(int numVars, int numConstraints)
        {
            var size = Math.Max(numVars, numConstraints);

            return size switch
            {
                <= 100 => ("Small", "< 1 second", "< 10 MB"),
                <= 1000 => ("Medium", "1-10 seconds", "10-100 MB"),
                <= 10000 => ("Large", "10 seconds - 5 minutes", "100 MB - 1 GB"),
                <= 100000 => ("Very Large", "5-60 minutes", "1-10 GB"),
                _ => ("Massive", "> 1 hour", "> 10 GB")
            };
        }

        /// <summary>
        /// Advice depends on whether any variable is integer or binary and on size thresholds; the
        /// parallel and memory advice is added only for the "Large" and "Very Large" labels, so
        /// "Massive" problems do not receive it.
        /// </summary>
        private List<string> GetSolverRecommendations(LpProblem problem, (string, string, string) complexity)
        {
            var recommendations = new List<string>();

            var hasIntegerVars = problem.Variables?.Any(v => v.Type == VariableType.Integer || v.Type == VariableType.Binary) == true;
            var numVars = problem.Variables?.Length ?? 0;
            var numConstraints = problem.Constraints?.Length ?? 0;

            if (hasIntegerVars)
            {
                recommendations.Add("**CP-SAT Solver** - Optimal for mixed-integer problems");
                if (numVars > 10000)
                {
                    recommendations.Add("**Consider problem decomposition** - Large MIP problems benefit from decomposition");
                }
            }
            else
            {
                recommendations.Add("**GLOP Solver** - Google's linear optimizer, excellent for continuous LP");
                if (numVars > 50000)
                {
                    recommendations.Add("**PDLP Solver** - Consider for very large problems");
                }
            }

            if (complexity.Item1 == "Large" || complexity.Item1 == "Very Large")
            {
                recommendations.Add("**Parallel Solving** - Enable multiple threads for faster solution");
                recommendations.Add("**Memory Management** - Monitor memory usage during solve");
            }

            return recommendations;
        }

        private List<string> CheckFeasibilityIssues(LpProblem problem)
        {
            var issues = new List<string>();

            // Check for obvious bounds issues
            if (problem.Variables != null)
            {
                // Example: a variable with LowerBound 5 and UpperBound 3 is listed here.
                var invalidBounds = problem.Variables.Where(v => v.LowerBound > v.UpperBound).ToList();
                if (invalidBounds.Any())
                {
                    issues.Add($"Variables with impossible bounds: {string.Join(", ", invalidBounds.Select(v => v.Name))}");
                }

                // Check for variables with very tight bounds
                var tightBounds = problem.Variables.Where(v =>
                    !double.IsInfinity(v.UpperBound) &&
                    Math.Abs(v.UpperBound - v.LowerBound) < 1e-10 &&
                    Math.Abs(v.UpperBound - v.LowerBound) > 0).ToList();
                if (tightBounds.Any())
                {
                    issues.Add($"Variables with very tight bounds (potential numerical issues): {string.Join(", ", tightBounds.Select(v => v.Name))}");
                }
            }

            // Check for potentially infeasible constraints
            if (problem.Constraints != null && problem.Constraints.Length > 1)
            {
                // Simple heuristic: if we have more equality constraints than variables, likely infeasible
                var equalityCount = problem.Constraints.Where(c => c.Operator == ConstraintOperator.Equal).ToList().Count;
                var varCount = problem.Variables?.Length ?? 0;

                if (equalityCount > varCount)
                {
                    issues.Add("More equality constraints than variables - likely overconstrained system");
                }
            }

            return issues;
        }

        /// <summary>
        /// Produces the LP report for the same problem, then a QP section covering quadratic term
        /// counts, sign-based convexity, density, solver fit, risk aversion and name-based
        /// portfolio hints, and finally places the LP report in front.
        /// </summary>
        public Task<string> AnalyzeQuadraticAsync(QpProblem problem)
        {
            var analysis = new StringBuilder();
            analysis.AppendLine("🔍 **COMPREHENSIVE QUADRATIC PROGRAMMING ANALYSIS**");
            analysis.AppendLine("=" + new string('=', 60));

            // Base analysis is the same as LP
            var baseLPAnalysis = AnalyzeAsync(AsLinearProblem(problem)).Result;

            // Add QP-specific analysis
            analysis.AppendLine($"\n🎯 **Quadratic Programming Specifics:**");

            if (problem.Objective?.QuadraticCoefficients != null && problem.Objective.QuadraticCoefficients.Count > 0)
            {
                var quadCoeffs = problem.Objective.QuadraticCoefficients;
                analysis.AppendLine($"   • Quadratic Terms: {quadCoeffs.Count}");

                if (quadCoeffs.Values.Any())
                {
                    var minQuad = quadCoeffs.Values.Min();
                    var maxQuad = quadCoeffs.Values.Max();
                    var avgQuad = quadCoeffs.Values.Average();

                    analysis.AppendLine($"   • Quad Coefficient Range: [{minQuad:F4}, {maxQuad:F4}]");
                    analysis.AppendLine($"   • Average Quad Coefficient: {avgQuad:F4}");

                    // Convexity analysis (diagonal PSD check)
                    var nonNegativeCount = quadCoeffs.Values.Count(c => c >= 0);
                    if (nonNegativeCount == quadCoeffs.Count)
                    {
                        analysis.AppendLine($"   ✅ **Convex QP** - All quadratic coefficients non-negative");
                        analysis.AppendLine($"   ✅ **Global Optimum Guaranteed**");
                    }
                    else
                    {
                        analysis.AppendLine($"   ⚠️  **Non-Convex QP** - {quadCoeffs.Count - nonNegativeCount} negative coefficients detected");
                        analysis.AppendLine($"   ⚠️  **Local Optima Possible** - Solution may not be global");
                    }

                    // Matrix density
                    var variableCount = problem.Variables?.Length ?? 0;
                    var maxPossibleQuad = variableCount * variableCount;
                    // Example: 5 quadratic terms over 10 variables give 5 / 100 × 100 = 5%, which
                    // falls in the sparse band; between 10% and 50% no density note is added.
                    var quadDensity = (double)quadCoeffs.Count / maxPossibleQuad * 100;

                    analysis.AppendLine($"   • Matrix Density: {quadDensity:F1}%");

                    if (quadDensity < 10)
                    {
                        analysis.AppendLine($"   ✅ **Sparse Quadratic Matrix** - Efficient for large problems");
                    }
                    else if (quadDensity > 50)
                    {
                        analysis.AppendLine($"   ⚠️  **Dense Quadratic Matrix** - Consider full matrix QP solver");
                    }

                    // PDLP Compatibility Assessment
                    analysis.AppendLine($"\n🔧 **Solver Compatibility:**");
                    if (nonNegativeCount == quadCoeffs.Count)
                    {
                        analysis.AppendLine($"   ✅ **PDLP Compatible** - Diagonal Q matrix with non-negative entries");
                        analysis.AppendLine($"   ✅ **solve_qp** tool recommended");
                    }
                    else
                    {
                        analysis.AppendLine($"   ❌ **PDLP Incompatible** - Negative quadratic coefficients detected");
                        analysis.AppendLine($"   🚀 **solve_full_matrix_qp** tool required for full correlation modeling");
                    }

                    // Risk Analysis
                    if (problem.Objective.RiskAversionParameter > 0)
                    {
                        analysis.AppendLine($"\n📊 **Risk Analysis:**");
                        analysis.AppendLine($"   • Risk Aversion Parameter: {problem.Objective.RiskAversionParameter:F4}");

                        // Interpret risk aversion
                        if (problem.Objective.RiskAversionParameter > 1.0)
                        {
                            analysis.AppendLine($"   🛡️  **High Risk Aversion** - Conservative optimization");
                        }
                        else if (problem.Objective.RiskAversionParameter < 0.1)
                        {
                            analysis.AppendLine($"   ⚡ **Low Risk Aversion** - Aggressive optimization");
                        }
                        else
                        {
                            analysis.AppendLine($"   ⚖️  **Balanced Risk Profile** - Moderate risk tolerance");
                        }
                    }
                }
                else
                {
                    analysis.AppendLine($"   ⚠️  **Empty Quadratic Coefficients** - Dictionary exists but contains no values");
                }
            }
            else
            {
                analysis.AppendLine($"   ⚠️  **No Quadratic Terms** - This is effectively a Linear Problem");
                analysis.AppendLine($"   💡 **Recommendation:** Use solve_lp instead for better performance");
            }

            // Portfolio-specific insights
            var variableNames = problem.Variables?.Select(v => v.Name).ToList() ?? new List<string>();
            // && binds tighter than ||, so a name qualifies by containing "weight" or
            // "allocation", or by being at most 10 characters long and starting with an upper-case
            // letter; "AAPL" qualifies.
            if (variableNames.Any(name => name.Contains("weight") || name.Contains("allocation") || name.Length <= 10 && char.IsUpper(name[0])))
            {
                analysis.AppendLine($"\n📈 **Portfolio Optimization Detected:**");
                analysis.AppendLine($"   🎯 **Recommended Tools:**");
                analysis.AppendLine($"     • solve_full_matrix_qp - Full correlation modeling");
                analysis.AppendLine($"     • generate_efficient_frontier - Risk-return analysis");
                analysis.AppendLine($"     • export_portfolio_results - CSV export");

                if (variableNames.Count > 20)
                {
                    analysis.AppendLine($"     • apply_pca_reduction - Dimensionality reduction for large portfolios");
                }
            }

            // Combine base LP analysis with QP-specific insights
            var finalAnalysis = baseLPAnalysis.Replace("LINEAR PROGRAMMING", "QUADRATIC PROGRAMMING (Base LP Analysis)")
                                              .Replace("🔍 **COMPREHENSIVE QUADRATIC PROGRAMMING", "📋 **Base Linear Programming");

            // Inserting at position 0 places the relabeled LP report and a separator line above
            // the QP header built earlier.
            analysis.Insert(0, finalAnalysis + "\n" + new string('=', 60) + "\n");

            return Task.FromResult(analysis.ToString());
        }

        #region Employee Scheduling Helper Methods

        /// <summary>
        /// Used both to decide which employees count toward shift coverage and, when enforced, to
        /// pin assignments to zero. The day check compares the string form of shift.Day with the
        /// UnavailableDays entries.
        /// </summary>
        private bool IsEmployeeAvailableForShift(Employee employee, Shift shift)
        {
            // Check if employee is unavailable on this day
            if (employee.UnavailableDays.Contains(shift.Day.ToString()))
                return false;

            // Check if shift time is within employee's available hours
            if (employee.AvailableHours.Length > 0)
            {
                // The first entry is the start of the window and an optional second is its end;
                // with only one entry the window runs to 24:00. Example: a window from 09:00 to
                // 17:00 rejects a shift from 08:00 to 12:00 because it starts too early.
                var availableStart = employee.AvailableHours[0];
                var availableEnd = employee.AvailableHours.Length > 1 ? employee.AvailableHours[1] : TimeSpan.FromHours(24);

                return shift.StartTime >= availableStart && shift.EndTime <= availableEnd;
            }

            return true; // Available if no restrictions
        }

        private bool HasRequiredSkills(Employee employee, Shift shift)
        {
            if (shift.RequiredSkills.Length == 0)
                return true;

            // A set keeps the lookup of each required skill fast; the employee must hold every
            // required skill, not just one of them.
            var employeeSkills = employee.Skills.Select(s => s.Skill).ToHashSet();
            return shift.RequiredSkills.All(skill => employeeSkills.Contains(skill));
        }

        private double GetEmployeeShiftPreference(Employee employee, Shift shift)
        {
            // Only the first preference matching the shift Id is used; with no match the score is
            // 0, which leaves the objective coefficient as pure cost.
            var preference = employee.Preferences.FirstOrDefault(p => p.ShiftId == shift.Id);
            // Example: Weight 2 with a Level whose numeric value is 3 gives a score of 6.
            return preference != null ? preference.Weight * (int)preference.Level : 0;
        }

        /// <summary>
        /// Averages the preference score over all assignments in the solution. Example: two
        /// assignments scoring 6 and 0 give 3; with no assignments the result is 0 rather than a
        /// division by zero.
        /// </summary>
        private double CalculatePreferenceSatisfaction(EmployeeSchedulingProblem problem, SchedulingSolution solution)
        {
            double totalSatisfaction = 0;
            int totalAssignments = 0;

            foreach (var employee in problem.Employees)
            {
                var assignedShifts = solution.EmployeeAssignments.GetValueOrDefault(employee.Id, new List<string>());
                foreach (var shiftId in assignedShifts)
                {
                    // Shift Ids here come from the solution built from problem.Shifts, so a
                    // matching shift is found.
                    var shift = problem.Shifts.First(s => s.Id == shiftId);
                    totalSatisfaction += GetEmployeeShiftPreference(employee, shift);
                    totalAssignments++;
                }
            }

            return totalAssignments > 0 ? totalSatisfaction / totalAssignments : 0;
        }

        #endregion

        /// <summary>
        /// Maps the OR-Tools result codes onto SolutionStatus; any status without its own case,
        /// such as ABNORMAL or MODEL_INVALID, becomes NotSolved.
        /// </summary>
        private SolutionStatus ConvertStatus(Solver.ResultStatus status)
        {
            return status switch
            {
                Solver.ResultStatus.OPTIMAL => SolutionStatus.Optimal,
                Solver.ResultStatus.FEASIBLE => SolutionStatus.Feasible,
                Solver.ResultStatus.INFEASIBLE => SolutionStatus.Infeasible,
                Solver.ResultStatus.UNBOUNDED => SolutionStatus.Unbounded,
                _ => SolutionStatus.NotSolved
            };
        }
    }
}
