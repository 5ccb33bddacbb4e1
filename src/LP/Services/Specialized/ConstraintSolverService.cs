/*
 * Translates a ConstraintProblem into a Google OR-Tools CP-SAT model, solves it, and returns the
 * status, timing, search counters and variable values as a CpSolution. SolveAsync drives the flow.
 * It creates one IntVar per problem variable, keyed by name, and passes each constraint to
 * AddConstraintToModel, which dispatches by type to an Add…Constraint helper. It then sets the
 * objective, configures the time limit and worker count, and reads the values back. Every helper
 * resolves names through the name-to-variable dictionary built first, so variables must exist
 * before any constraint refers to them. AnalyzeAsync only builds a text summary of counts and
 * never solves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using LP.Models;
using Microsoft.Extensions.Logging;
using Google.OrTools.Sat;
using LP.Models.Constraint;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace LP.Services.Specialized
{
    /// <summary>
    /// CP-SAT (Constraint Programming - SAT) solver service using Google OR-Tools.
    /// Provides constraint satisfaction problem solving with automatic presolving, learning, and optimization.
    /// </summary>
    public class ConstraintSolverService : IConstraintSolverService
    {
        /// <summary>
        /// Receives progress messages, per-variable debug lines, warnings for constraints that are
        /// skipped or partly dropped, and the exception when a solve fails.
        /// </summary>
        private readonly ILogger<ConstraintSolverService> _logger;

        /// <summary>
        /// The logger is the only state; each solve builds its own model, dictionaries and solver
        /// as locals.
        /// </summary>
        public ConstraintSolverService(ILogger<ConstraintSolverService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Solves a constraint programming problem using CP-SAT solver.
        /// </summary>
        public Task<Models.Constraint.CpSolution> SolveAsync(ConstraintProblem problem)
        {
            // Started outside the try so the catch path can still report elapsed time; the
            // measured time covers model building as well as the search.
            var sw = Stopwatch.StartNew();
            
            try
            {
                _logger.LogInformation("Starting constraint programming solve with CP-SAT...");
                
                // Create CP-SAT model
                var model = new CpModel();
                // Every constraint helper and the objective look their variables up here by name,
                // so the dictionary must be complete before any constraint is added.
                var variables = new Dictionary<string, IntVar>();
                // These collect the X and Y intervals that AddNoOverlap2DConstraint creates, keyed
                // by rectangle label with an "_x" or "_y" suffix.
                var intervalVarsX = new Dictionary<string, IntervalVar>();
                var intervalVarsY = new Dictionary<string, IntervalVar>();
                
                // Add variables
                foreach (var v in problem.Variables)
                {
                    IntVar intVar;
                    
                    // A Boolean type takes precedence over any Domain or bounds, so the variable
                    // is always 0/1 whatever else is set on it.
                    if (v.Type == CpVariableType.Boolean)
                    {
                        intVar = model.NewBoolVar(v.Name);
                    }
                    else if (v.Domain.Length > 0)
                    {
                        // Discrete variable with explicit domain
                        if (v.Domain.Length == 2 && v.Type != CpVariableType.Discrete)
                        {
                            // Treat as intervals [min, max]
                            var lb = v.Domain[0];
                            var ub = v.Domain[1];
                            // A two-entry domain on a non-Discrete variable acts as inclusive
                            // bounds, so {3, 7} allows 3, 4, 5, 6 and 7; a Discrete variable with
                            // {3, 7} goes to the else branch and allows only 3 and 7.
                            intVar = model.NewIntVar(lb, ub, v.Name);
                            _logger.LogDebug($"Created CP variable {v.Name}: range [{lb}, {ub}]");
                        }
                        else
                        {
                            // Use specific discrete values
                            var minVal = v.Domain.Min();
                            var maxVal = v.Domain.Max();
                            // The range spans the smallest to largest listed value, and
                            // AddValueRestriction then narrows it to the listed values: {1, 5, 9}
                            // gives range [1, 9], but only 1, 5 and 9 can be chosen.
                            intVar = model.NewIntVar(minVal, maxVal, v.Name);
                            
                            // Add value restrictions using OnlyEnforceIf
                            var allowedValues = v.Domain.ToArray();
                            // One Boolean is added per distinct value, so the model grows linearly
                            // with the size of an explicit domain.
                            AddValueRestriction(model, intVar, allowedValues);
                                    
                            _logger.LogDebug($"Created CP variable {v.Name}: discrete domain [{string.Join(",", allowedValues)}]");
                        }
                    }
                    else
                    {
                        // Use LowerBound and UpperBound
                        var lb = v.LowerBound;
                        var ub = v.UpperBound;
                        
                        // CP-SAT has int64 limits, clamp to safe range
                        if (lb < -1000000000) lb = -1000000000;
                        if (ub > 1000000000) ub = 1000000000;
                        
                        // Only the lower bound is raised and only the upper bound is lowered, so
                        // bounds already inside ±1,000,000,000 pass unchanged; for example,
                        // [-5,000,000,000,000, 20] becomes [-1,000,000,000, 20]. This path serves
                        // any non-Boolean variable with an empty Domain.
                        intVar = model.NewIntVar(lb, ub, v.Name);
                        _logger.LogDebug($"Created CP variable {v.Name}: [{lb}, {ub}] Type: {v.Type}");
                    }
                    
                    // A later variable with the same name overwrites this entry, so the earlier
                    // variable stays in the model but can no longer be referenced by constraints
                    // or reported in the solution.
                    variables[v.Name] = intVar;
                }
                
                // Add constraints
                foreach (var constraint in problem.Constraints)
                {
                    // Constraints are added in array order, after all variables exist. A
                    // constraint whose variable names are not found is skipped or has those terms
                    // dropped rather than stopping the solve.
                    AddConstraintToModel(model, constraint, variables, intervalVarsX, intervalVarsY);
                }
                
                // Add objective (minimize or maximize)
                if (problem.Objective != null)
                {
                    var objExprBuilder = LinearExpr.NewBuilder();
                    foreach (var term in problem.Objective.Coefficients)
                    {
                        var varName = term.Key;
                        var coeff = term.Value;
                        
                        // Objective terms that name unknown variables are left out without a
                        // warning, so the objective then covers only the known terms.
                        if (variables.TryGetValue(varName, out var v))
                        {
                            objExprBuilder.AddTerm(v, coeff);
                        }
                    }
                    
                    // Any objective type other than Maximize is minimized.
                    if (problem.Objective.Type == ObjectiveType.Maximize)
                    {
                        model.Maximize(objExprBuilder);
                    }
                    else
                    {
                        model.Minimize(objExprBuilder);
                    }
                }
                
                // Create solver
                var solver = new CpSolver();

                // GetEffectiveWorkers turns the requested count into the count actually used; with
                // a single worker, num_search_workers is left out of the parameter string, so the
                // solver's default setting applies.
                var workers = SolverConfig.GetEffectiveWorkers(problem.Options.NumSearchWorkers);
                // The parameters are text-format field:value pairs separated by spaces, and
                // TimeLimit goes in as written, so a limit of 30 gives "max_time_in_seconds:30".
                solver.StringParameters = $"max_time_in_seconds:{problem.Options.TimeLimit}";
                if (workers > 1)
                {
                    solver.StringParameters += $" num_search_workers:{workers}";
                }
                _logger.LogInformation($"CP Problem summary: {variables.Count} variables, {problem.Constraints.Length} constraints, {workers} workers");
                
                // Solve
                var status = solver.Solve(model);
                
                // Stopped right after Solve, so SolveTimeSeconds covers model construction and
                // search but not the reading of values below.
                sw.Stop();
                _logger.LogInformation($"CP Solve completed with status: {status} in {sw.ElapsedMilliseconds}ms");
                
                // Build solution
                var solution = new Models.Constraint.CpSolution
                {
                    Status = MapStatus(status),
                    SolveTimeSeconds = sw.Elapsed.TotalSeconds,
                    NumBranches = (int)solver.NumBranches(),
                    NumConflicts = (int)solver.NumConflicts()
                };
                
                // Feasible means a solution was found but not proven optimal, for example when the
                // time limit ran out; both cases have values to read.
                if (status == CpSolverStatus.Optimal || status == CpSolverStatus.Feasible)
                {
                    // Extract variable values
                    foreach (var name in variables.Keys)
                    {
                        // Value reads from the best solution the solver found, so after a time-out
                        // these are the best values reached rather than proven optimal ones.
                        var value = solver.Value(variables[name]);
                        solution.VariableValues[name] = value;
                    }
                    
                    // Calculate objective value if objective was defined
                    if (problem.Objective != null)
                    {
                        // The solver reports the objective as a double, and the cast to long drops
                        // any fractional part; without an objective this field is left unset.
                        solution.ObjectiveValue = (long)solver.ObjectiveValue;
                    }
                    
                    _logger.LogInformation($"CP Solution found with objective value: {solution.ObjectiveValue}");
                }
                else
                {
                    // Infeasible, ModelInvalid and Unknown outcomes carry no variable values, only
                    // this message and the mapped status.
                    solution.ErrorMessage = $"Problem not solved: {status}";
                    _logger.LogWarning(solution.ErrorMessage);
                }
                
                // The task is already completed when it is returned: the whole solve runs
                // synchronously on the caller's thread.
                return Task.FromResult(solution);
            }
            catch (Exception ex)
            {
                // Any exception raised while building or solving the model, such as GetInt64
                // failing on a JSON parameter, is reported as a ModelInvalid solution carrying its
                // message instead of being rethrown.
                _logger.LogError(ex, "Error solving CP problem");
                sw.Stop();
                
                return Task.FromResult(new Models.Constraint.CpSolution
                {
                    Status = CpSolutionStatus.ModelInvalid,
                    ErrorMessage = ex.Message,
                    SolveTimeSeconds = sw.Elapsed.TotalSeconds
                });
            }
        }
        
        /// <summary>
        /// Gets problem analysis for complexity and performance insights.
        /// </summary>
        public async Task<string> AnalyzeAsync(ConstraintProblem problem)
        {
            // The counting runs on the thread pool; it only reads the problem and never builds a
            // model or calls the solver.
            return await Task.Run(() =>
            {
                var analysis = new System.Text.StringBuilder();
                analysis.AppendLine("=== Constraint Programming Problem Analysis ===");
                analysis.AppendLine($"Variables: {problem.Variables.Length}");
                analysis.AppendLine($"  Boolean: {problem.Variables.Count(v => v.Type == CpVariableType.Boolean)}");
                analysis.AppendLine($"  Integer: {problem.Variables.Count(v => v.Type == CpVariableType.Integer)}");
                analysis.AppendLine($"  Discrete: {problem.Variables.Count(v => v.Type == CpVariableType.Discrete)}");
                analysis.AppendLine($"Constraints: {problem.Constraints.Length}");
                
                // Groups keep the order in which each type first appears, so two linear
                // constraints followed by one AllDifferent give "LinearConstraint: 2,
                // AllDifferent: 1".
                var constraintGroups = problem.Constraints
                    .GroupBy(c => c.Type)
                    .Select(g => $"{g.Key}: {g.Count()}")
                    .ToArray();
                analysis.AppendLine($"Constraint Types: {string.Join(", ", constraintGroups)}");
                
                // Calculate domain sizes
                var totalDomainSize = problem.Variables
                    .Where(v => v.Type != CpVariableType.Boolean)
                    .Sum(v => v.Domain.Length > 0 ? v.Domain.Length : v.UpperBound - v.LowerBound + 1);
                // An explicit domain counts its entries, duplicates included; otherwise the count
                // is UpperBound - LowerBound + 1, so bounds 0..9 give 10. Boolean variables are
                // not counted. The total is a long, so wide bounds do not wrap.
                analysis.AppendLine($"Total Domain Size: {totalDomainSize:N0}");
                
                // Complexity estimate
                string complexity;
                // Both counts must be within a tier's limit for that tier to apply: 40 variables
                // with 60 constraints rate Medium, because the constraint count exceeds 50.
                if (problem.Variables.Length <= 50 && problem.Constraints.Length <= 50)
                {
                    complexity = "Low - should solve quickly";
                }
                else if (problem.Variables.Length <= 500 && problem.Constraints.Length <= 500)
                {
                    complexity = "Medium - may take several seconds";
                }
                else
                {
                    complexity = "High - may require significant time or tuning";
                }
                
                analysis.AppendLine($"\n💡 Complexity Assessment: {complexity}");
                // The feature list below is fixed text and does not depend on the problem.
                analysis.AppendLine("\n🔧 CP-SAT Solver Features:");
                analysis.AppendLine("  • Automatic search strategy selection");
                analysis.AppendLine("  • Built-in constraint propagation");
                analysis.AppendLine("  • Support for global constraints");
                analysis.AppendLine("  • Parallel solving capabilities");
                
                return analysis.ToString();
            });
        }
        
        /// <summary>
        /// Finds all feasible solutions (not just optimal).
        /// </summary>
        /// <remarks>
        /// Enumeration of all solutions is not available; an empty array is returned.
        /// </remarks>
        public async Task<Models.Constraint.CpSolution[]> FindAllSolutionsAsync(ConstraintProblem problem)
        {
            return await Task.Run(() => new Models.Constraint.CpSolution[0]);
        }
        
        #region Private Helper Methods
        
        /// <summary>
        /// Adds a constraint to the CP-SAT model based on its type.
        /// </summary>
        private void AddConstraintToModel(
            CpModel model, 
            Models.Constraint.CpConstraint constraint, 
            Dictionary<string, IntVar> variables,
            Dictionary<string, IntervalVar> intervalVarsX,
            Dictionary<string, IntervalVar> intervalVarsY)
        {
            // Dispatch is by type only, and each helper reads just the fields it needs, so, for
            // example, Coefficients set on an AllDifferent constraint are ignored.
            switch (constraint.Type)
            {
                case CpConstraintType.LinearConstraint:
                    AddLinearConstraint(model, constraint, variables);
                    break;
                    
                case CpConstraintType.AllDifferent:
                    // Names missing from the dictionary are dropped without a warning, so an
                    // AllDifferent that lists three names, one of them unknown, constrains only
                    // the other two.
                    var diffVars = constraint.VariableNames
                        .Where(name => variables.ContainsKey(name))
                        .Select(name => variables[name])
                        .ToArray();
                    model.AddAllDifferent(diffVars);
                    break;
                    
                case CpConstraintType.NoOverlap2D:
                    AddNoOverlap2DConstraint(model, constraint, variables, intervalVarsX, intervalVarsY);
                    break;
                    
                case CpConstraintType.MaxOf:
                    AddMaxOfConstraint(model, constraint, variables);
                    break;
                    
                case CpConstraintType.MinOf:
                    AddMinOfConstraint(model, constraint, variables);
                    break;
                    
                case CpConstraintType.BoundingBox:
                    AddBoundingBoxConstraint(model, constraint, variables);
                    break;
                    
                case CpConstraintType.Element:
                    AddElementConstraint(model, constraint, variables);
                    break;
                    
                case CpConstraintType.Abs:
                    AddAbsConstraint(model, constraint, variables);
                    break;
                    
                default:
                    // Unhandled types leave the model unchanged, and the solve continues without
                    // them.
                    _logger.LogWarning($"Constraint type {constraint.Type} not yet implemented");
                    break;
            }
        }
        
        /// <summary>
        /// Adds a linear constraint (sum of terms compared with a constant).
        /// </summary>
        private void AddLinearConstraint(
            CpModel model, 
            Models.Constraint.CpConstraint constraint, 
            Dictionary<string, IntVar> variables)
        {
            // Terms for unknown variable names are left out, so 2*a + 3*b with b unknown becomes
            // just 2*a compared with Target.
            var exprBuilder = LinearExpr.NewBuilder();
            
            foreach (var term in constraint.Coefficients)
            {
                var varName = term.Key;
                var coeff = term.Value;
                
                if (variables.TryGetValue(varName, out var v))
                {
                    exprBuilder.AddTerm(v, coeff);
                }
            }
            
            switch (constraint.Operator)
            {
                case CpConstraintOperator.Equal:
                    model.Add(exprBuilder == constraint.Target);
                    break;
                    
                case CpConstraintOperator.LessThanOrEqual:
                    model.Add(exprBuilder <= constraint.Target);
                    break;
                    
                case CpConstraintOperator.GreaterThanOrEqual:
                    model.Add(exprBuilder >= constraint.Target);
                    break;
                    
                default:
                    _logger.LogWarning($"Unknown constraint operator: {constraint.Operator}");
                    // After the warning the constraint is still added, as an equality with Target.
                    model.Add(exprBuilder == constraint.Target);
                    break;
            }
        }
        
        /// <summary>
        /// Adds a NoOverlap2D constraint for 2D rectangle packing problems.
        /// </summary>
        private void AddNoOverlap2DConstraint(
            CpModel model, 
            Models.Constraint.CpConstraint constraint, 
            Dictionary<string, IntVar> variables,
            Dictionary<string, IntervalVar> intervalVarsX,
            Dictionary<string, IntervalVar> intervalVarsY)
        {
            // With no rectangles, nothing is added to the model for this constraint.
            if (constraint.Rectangles == null || constraint.Rectangles.Length == 0)
            {
                _logger.LogWarning("NoOverlap2D constraint has no rectangles defined");
                return;
            }
            
            var xIntervals = new List<IntervalVar>();
            var yIntervals = new List<IntervalVar>();
            
            foreach (var rect in constraint.Rectangles)
            {
                // A rectangle needs both of its position variables; if either is missing, only
                // that rectangle is skipped and the others are still constrained.
                if (!variables.TryGetValue(rect.XVar, out var xVar) || !variables.TryGetValue(rect.YVar, out var yVar))
                {
                    _logger.LogWarning($"Rectangle references undefined variable: {rect.XVar} or {rect.YVar}");
                    continue;
                }
                
                // Get or create width/height as NewConstant
                IntVar width, height;
                // A named width variable takes precedence; otherwise the fixed Width becomes a
                // constant. A WidthVar that names no known variable therefore falls back to Width
                // without a warning, and the same holds for height below.
                if (!string.IsNullOrEmpty(rect.WidthVar) && variables.TryGetValue(rect.WidthVar, out var widthVar))
                {
                    width = widthVar;
                }
                else
                {
                    width = model.NewConstant(rect.Width);
                }
                
                if (!string.IsNullOrEmpty(rect.HeightVar) && variables.TryGetValue(rect.HeightVar, out var heightVar))
                {
                    height = heightVar;
                }
                else
                {
                    height = model.NewConstant(rect.Height);
                }
                
                // Create unique name for this rectangle
                var intervalName = rect.Label ?? $"{rect.XVar}_{rect.YVar}";
                
                // Must add an explicit end variable for interval
                var xEnd = model.NewIntVar(-1000000000, 1000000000, $"{intervalName}_xEnd");
                // The end variables get a fixed ±1,000,000,000 range, and NewIntervalVar ties each
                // one to start + size, so a rectangle at x 10 with width 4 has xEnd 14.
                var yEnd = model.NewIntVar(-1000000000, 1000000000, $"{intervalName}_yEnd");
                
                // Create interval variables with explicit end variables
                var xInterval = model.NewIntervalVar(xVar, width, xEnd, $"{intervalName}_xInterval");
                var yInterval = model.NewIntervalVar(yVar, height, yEnd, $"{intervalName}_yInterval");
                
                // The two lists stay index-aligned, so rectangle i pairs xIntervals[i] with
                // yIntervals[i] when the rectangles are added below.
                xIntervals.Add(xInterval);
                yIntervals.Add(yInterval);
                
                // Store for later use
                intervalVarsX[intervalName + "_x"] = xInterval;
                // Two rectangles with the same label, or two unlabelled ones on the same X and Y
                // names, share a key, so the later interval replaces the earlier entry here; both
                // are still in the lists added to the no-overlap constraint.
                intervalVarsY[intervalName + "_y"] = yInterval;
            }
            
            // Only rectangles whose variables resolved are included; if none did, no constraint is
            // created.
            if (xIntervals.Count > 0)
            {
                // AddNoOverlap2D returns NoOverlap2dConstraint, each rectangle is added to it
                var noOverlapConstraint = model.AddNoOverlap2D();
                for (int i = 0; i < xIntervals.Count; i++)
                {
                    // Each pair is a box that may not overlap any other box. Intervals exclude
                    // their end value, so a box spanning x 0 to 4 and one starting at x 4 only
                    // touch and are allowed.
                    noOverlapConstraint.AddRectangle(xIntervals[i], yIntervals[i]);
                }
                _logger.LogDebug($"Added NoOverlap2D constraint with {xIntervals.Count} rectangles");
            }
        }
        
        /// <summary>
        /// Adds a MaxOf constraint: result = max(expressions).
        /// Supports both computed expressions (Expressions) and simple variable names (VariableNames).
        /// </summary>
        private void AddMaxOfConstraint(
            CpModel model, 
            Models.Constraint.CpConstraint constraint, 
            Dictionary<string, IntVar> variables)
        {
            if (string.IsNullOrEmpty(constraint.ResultVariable))
            {
                _logger.LogWarning("MaxOf constraint missing ResultVariable");
                return;
            }
            
            // Both guards abandon the whole constraint with a warning, leaving the result variable
            // unconstrained by it.
            if (!variables.TryGetValue(constraint.ResultVariable, out var resultVar))
            {
                _logger.LogWarning($"MaxOf result variable not found: {constraint.ResultVariable}");
                return;
            }
            
            // Use VariableNames if provided (simpler, no extra constraints)
            if (constraint.VariableNames?.Length > 0)
            {
                // VariableNames takes precedence whenever it has any entry, and Expressions is
                // then ignored even if set. Unknown names are dropped, and if none remain nothing
                // is added and no warning is logged.
                var varArray = constraint.VariableNames
                    .Where(name => variables.ContainsKey(name))
                    .Select(name => variables[name])
                    .ToArray();
                    
                if (varArray.Length > 0)
                {
                    model.AddMaxEquality(resultVar, varArray);
                    _logger.LogDebug($"Added MaxOf constraint: {constraint.ResultVariable} = max({string.Join(",", constraint.VariableNames)})");
                }
            }
            // Otherwise use computed expressions (adds auxiliary variables and constraints)
            else if (constraint.Expressions?.Length > 0)
            {
                var tempVars = new List<IntVar>();
                
                for (int i = 0; i < constraint.Expressions.Length; i++)
                {
                    var expr = constraint.Expressions[i];
                    // Each expression gets its own auxiliary variable, named from the constraint
                    // name and index (for example _maxExpr_span_0) and bounded to ±1,000,000,000,
                    // so an expression whose value can exceed that range makes those assignments
                    // infeasible.
                    var tempVar = model.NewIntVar(-1000000000, 1000000000, $"_maxExpr_{constraint.Name}_{i}");
                    
                    // Build expression: tempVar = sum(coef * var) + constant
                    var exprBuilder = LinearExpr.NewBuilder();
                    foreach (var term in expr.Coefficients)
                    {
                        var varName = term.Key;
                        var coeff = term.Value;
                        
                        if (variables.TryGetValue(varName, out var v))
                        {
                            exprBuilder.AddTerm(v, coeff);
                        }
                    }
                    
                    // The constant is added to the weighted sum: coefficients {a: 2} with Constant
                    // 5 and a = 3 make tempVar equal 11.
                    exprBuilder.Add(expr.Constant);
                    model.Add(tempVar == exprBuilder);
                    tempVars.Add(tempVar);
                }
                
                // resultVar = max(tempVars)
                model.AddMaxEquality(resultVar, tempVars.ToArray());
                _logger.LogDebug($"Added MaxOf constraint with {tempVars.Count} expressions");
            }
        }
        /// <summary>
        /// Adds a MinOf constraint: result = min(expressions).
        /// Supports both computed expressions (Expressions) and simple variable names (VariableNames).
        /// </summary>
        private void AddMinOfConstraint(
            CpModel model, 
            Models.Constraint.CpConstraint constraint, 
            Dictionary<string, IntVar> variables)
        {
            if (string.IsNullOrEmpty(constraint.ResultVariable))
            {
                _logger.LogWarning("MinOf constraint missing ResultVariable");
                return;
            }
            
            if (!variables.TryGetValue(constraint.ResultVariable, out var resultVar))
            {
                _logger.LogWarning($"MinOf result variable not found: {constraint.ResultVariable}");
                return;
            }
            
            // Use VariableNames if provided (simpler, no extra constraints)
            if (constraint.VariableNames?.Length > 0)
            {
                // This follows the MaxOf path: VariableNames takes precedence over Expressions,
                // and unknown names are dropped without a warning.
                var varArray = constraint.VariableNames
                    .Where(name => variables.ContainsKey(name))
                    .Select(name => variables[name])
                    .ToArray();
                    
                if (varArray.Length > 0)
                {
                    model.AddMinEquality(resultVar, varArray);
                    _logger.LogDebug($"Added MinOf constraint: {constraint.ResultVariable} = min({string.Join(",", constraint.VariableNames)})");
                }
            }
            // Otherwise use computed expressions (adds auxiliary variables and constraints)
            else if (constraint.Expressions?.Length > 0)
            {
                var tempVars = new List<IntVar>();
                
                for (int i = 0; i < constraint.Expressions.Length; i++)
                {
                    var expr = constraint.Expressions[i];
                    // The _minExpr_ prefix keeps these auxiliary names apart from those of a MaxOf
                    // constraint with the same Name.
                    var tempVar = model.NewIntVar(-1000000000, 1000000000, $"_minExpr_{constraint.Name}_{i}");
                    
                    // Build expression: tempVar = sum(coef * var) + constant
                    var exprBuilder = LinearExpr.NewBuilder();
                    foreach (var term in expr.Coefficients)
                    {
                        var varName = term.Key;
                        var coeff = term.Value;
                        
                        if (variables.TryGetValue(varName, out var v))
                        {
                            exprBuilder.AddTerm(v, coeff);
                        }
                    }
                    
                    // For example, coefficients {a: -1, b: 1} with Constant 0 and a = 4, b = 10
                    // make tempVar equal 6, and the result is the smallest such value across all
                    // expressions.
                    exprBuilder.Add(expr.Constant);
                    model.Add(tempVar == exprBuilder);
                    tempVars.Add(tempVar);
                }
                
                // resultVar = min(tempVars)
                model.AddMinEquality(resultVar, tempVars.ToArray());
                _logger.LogDebug($"Added MinOf constraint with {tempVars.Count} expressions");
            }
        }
        /// <summary>
        /// Adds a bounding box constraint (all variables within specified bounds).
        /// </summary>
        private void AddBoundingBoxConstraint(
            CpModel model, 
            Models.Constraint.CpConstraint constraint, 
            Dictionary<string, IntVar> variables)
        {
            // Get bounds from parameters
            long minX = 0, maxX = 1000;
            long minY = 0, maxY = 1000;
            
            // Each bound is optional and defaults to the 0..1000 range, so supplying only maxX =
            // 500 gives X bounds [0, 500] and Y bounds [0, 1000].
            if (constraint.Parameters.TryGetValue("minX", out var minXObj))
                minX = ToInt64(minXObj);
            if (constraint.Parameters.TryGetValue("maxX", out var maxXObj))
                maxX = ToInt64(maxXObj);
            if (constraint.Parameters.TryGetValue("minY", out var minYObj))
                minY = ToInt64(minYObj);
            if (constraint.Parameters.TryGetValue("maxY", out var maxYObj))
                maxY = ToInt64(maxYObj);
            
            // Apply bounds to relevant variables based on their names
            foreach (var varName in constraint.VariableNames)
            {
                // Unknown names are skipped. The Y test ignores case, so any name containing y or
                // Y, such as "y1" or "posY", gets the Y bounds, and every other name gets the X
                // bounds. Both bounds are added as constraints on top of the variable's own range.
                if (variables.TryGetValue(varName, out var v))
                {
                    // Names containing "y" are treated as Y coordinates
                    if (varName.ToLower().Contains("y") || varName.EndsWith("Y"))
                    {
                        // Y coordinate
                        model.Add(v >= minY);
                        model.Add(v <= maxY);
                    }
                    else
                    {
                        // X coordinate (default)
                        model.Add(v >= minX);
                        model.Add(v <= maxX);
                    }
                }
            }
            
            _logger.LogDebug($"Added BoundingBox constraint: X=[{minX},{maxX}], Y=[{minY},{maxY}]");
        }

        // Over MCP, parameter values arrive as JsonElement, which Convert cannot take.
        private static long ToInt64(object value) =>
            value is System.Text.Json.JsonElement jsonElement ? jsonElement.GetInt64() : Convert.ToInt64(value);
        /// <summary>
        /// Adds an Element constraint (value lookup in array).
        /// </summary>
        private void AddElementConstraint(
            CpModel model, 
            Models.Constraint.CpConstraint constraint, 
            Dictionary<string, IntVar> variables)
        {
            // All three parameters are required: indexVar and resultVar hold variable names, and
            // array holds the lookup values.
            if (!constraint.Parameters.TryGetValue("indexVar", out var indexObj) ||
                !constraint.Parameters.TryGetValue("resultVar", out var resultObj) ||
                !constraint.Parameters.TryGetValue("array", out var arrayObj))
            {
                _logger.LogWarning("Element constraint missing required parameters");
                return;
            }
            
            // A JsonElement that holds a string returns its text from ToString, so names passed as
            // JSON strings still match the dictionary keys.
            var indexVarName = indexObj?.ToString() ?? "";
            var resultVarName = resultObj?.ToString() ?? "";
            
            if (!variables.TryGetValue(indexVarName, out var indexVar) ||
                !variables.TryGetValue(resultVarName, out var resultVar))
            {
                _logger.LogWarning("Element constraint references undefined variables");
                return;
            }
            
            // Convert array to long array
            long[] numericArray;
            // Only a long[] or a JSON array is accepted, and another type such as int[] is
            // rejected with a warning. GetInt64 throws on a non-integer element, and SolveAsync's
            // catch turns that into a ModelInvalid result.
            if (arrayObj is long[] longArray)
            {
                numericArray = longArray;
            }
            else if (arrayObj is System.Text.Json.JsonElement jsonElement)
            {
                numericArray = jsonElement.EnumerateArray().Select(e => e.GetInt64()).ToArray();
            }
            else
            {
                _logger.LogWarning("Element constraint has invalid array format");
                return;
            }
            
            // Add Element constraint
            model.AddElement(indexVar, numericArray, resultVar);
            // With array {10, 20, 30}, the constraint above limits the index to 0..2 and ties the
            // result to the chosen entry, so index 1 forces result 20.
            _logger.LogDebug($"Added Element constraint: {resultVarName} = array[{indexVarName}]");
        }
        
        /// <summary>
        /// Adds an Abs constraint (absolute value).
        /// </summary>
        private void AddAbsConstraint(
            CpModel model, 
            Models.Constraint.CpConstraint constraint, 
            Dictionary<string, IntVar> variables)
        {
            // Both parameters are required and are resolved as variable names the same way as in
            // AddElementConstraint.
            if (!constraint.Parameters.TryGetValue("inputVar", out var inputObj) ||
                !constraint.Parameters.TryGetValue("resultVar", out var resultObj))
            {
                _logger.LogWarning("Abs constraint missing required parameters");
                return;
            }
            
            var inputVarName = inputObj?.ToString() ?? "";
            var resultVarName = resultObj?.ToString() ?? "";
            
            if (!variables.TryGetValue(inputVarName, out var inputVar) ||
                !variables.TryGetValue(resultVarName, out var resultVar))
            {
                _logger.LogWarning("Abs constraint references undefined variables");
                return;
            }
            
            // Add Abs constraint
            model.AddAbsEquality(resultVar, inputVar);
            // The equality above makes resultVar = |inputVar|, so input -7 forces result 7, and
            // result 7 allows input 7 or -7.
            _logger.LogDebug($"Added Abs constraint: {resultVarName} = |{inputVarName}|");
        }
        
        /// <summary>
        /// Maps CP-SAT status to our enum.
        /// </summary>
        private CpSolutionStatus MapStatus(CpSolverStatus status)
        {
            // Statuses with no counterpart here, including the solver's Unknown when the time
            // limit ends without any solution, map to Unknown.
            return status switch
            {
                CpSolverStatus.Optimal => CpSolutionStatus.Optimal,
                CpSolverStatus.Feasible => CpSolutionStatus.Feasible,
                CpSolverStatus.Infeasible => CpSolutionStatus.Infeasible,
                CpSolverStatus.ModelInvalid => CpSolutionStatus.ModelInvalid,
                _ => CpSolutionStatus.Unknown
            };
        }
        /// <summary>
        /// Adds value restriction to a variable using OnlyEnforceIf.
        /// </summary>
        private static void AddValueRestriction(CpModel model, IntVar variable, long[] allowedValues)
        {
            // A null or empty list adds nothing, leaving the variable its full range.
            if (allowedValues == null || allowedValues.Length == 0)
                return;
                
            // Create boolean variables for each allowed value
            var boolVars = new List<ILiteral>();
            
            // Duplicates are removed first, so {2, 2, 5} yields two Booleans rather than three.
            foreach (var value in allowedValues.Distinct())
            {
                var boolVar = model.NewBoolVar($"allow_{variable.Name()}_{value}");
                // When a Boolean is true, it pins the variable to its value, and exactly one
                // Boolean must be true (added after the loop), so the variable takes one listed
                // value. With {1, 5, 9}, x = 5 forces allow_x_5 true and the other two false.
                boolVars.Add(boolVar);
                
                // If boolVar is true, variable must equal value
                model.Add(variable == value).OnlyEnforceIf(boolVar);
            }
            
            // Ensure exactly one value is selected
            model.AddExactlyOne(boolVars);
        }
        
        #endregion
    }
}
