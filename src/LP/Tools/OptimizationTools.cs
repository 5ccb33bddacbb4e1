/*
 * Exposes optimization solvers as MCP server tools: each tool passes a problem model to a solver
 * service given as a parameter and turns the returned solution into a plain-text report through a
 * private formatter. The linear and quadratic tools also offer structural validation and
 * ready-made sample problems, and ValidateQpProblem reuses ValidateLpProblem by parsing its text,
 * so the two share one report layout. Every solve and analyze tool catches exceptions and returns
 * them as text. The batch polygon packer solves one packing per count in a range, adds up a
 * size-based score, falls back to a grid on failure and can write placements to a CSV file.
 */
using System.ComponentModel;
using System.Text;
using ModelContextProtocol.Server;
using LP.Models;
using LP.Models.Constraint;
using LP.Models.Assignment;
using LP.Models.Scheduling;
using LP.Models.Packing;
using LP.Models.Routing;
using LP.Models.NetworkFlow;
using LP.Models.GameTheory;
using LP.Services;
using LP.Services.Specialized;
using LP.Samples;

namespace LP.Tools;

/// <summary>
/// Provides optimization tools using Google OR-Tools for linear programming problems.
/// </summary>
[McpServerToolType]
public static class OptimizationTools
{
    /// <summary>
    /// Solve a linear programming problem using Google OR-Tools.
    /// </summary>
    [McpServerTool]
    [Description("Solve a linear programming problem with optional integer constraints. Supports continuous, integer, and binary variables with various constraint types.")]
    public static async Task<string> SolveLp(
           ILpSolverService solverService,
        [Description("Linear programming problem definition with variables, objective, constraints, and solver options")] LpProblem problem,
        CancellationToken cancellationToken = default)
    {
        // The service result goes straight into FormatSolution inside the try, so an exception
        // from either the solve or the formatting is caught below. The tool call then still ends
        // normally, with an error report in place of a solution report.
        try
        {
            var solution = await solverService.SolveAsync(problem);
            return FormatSolution(solution);
        }
        catch (Exception ex)
        {
            // Both the message and the stack trace are returned. The fixed prefix names the tool,
            // so a caller can tell a failed call from a report, which starts with the === header
            // instead.
            return $"Error solving LP problem: {ex.Message}\n{ex.StackTrace}";
        }
    }

    /// <summary>
    /// Solve a quadratic programming problem with diagonal Q matrix using PDLP.
    /// </summary>
    [McpServerTool]
    [Description("Solve a quadratic programming problem with diagonal Q matrix using PDLP. Supports quadratic objectives of the form: min c^T x + (1/2)x^T Q x where Q is diagonal.")]
    public static async Task<string> SolveQp(
           ILpSolverService solverService,
        [Description("Quadratic programming problem definition with variables, quadratic objective, constraints, and solver options")] QpProblem problem,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The quadratic result is rendered by the same FormatSolution as the linear one. It
            // therefore gets the same sections: status, objective, variable values, duals, reduced
            // costs and solver statistics.
            var solution = await solverService.SolveQuadraticAsync(problem);
            return FormatSolution(solution);
        }
        catch (Exception ex)
        {
            return $"Error solving QP problem: {ex.Message}\n{ex.StackTrace}";
        }
    }

    /// <summary>
    /// Analyze the structure of an LP problem and provide insights.
    /// </summary>
    [McpServerTool]
    [Description("Analyze the structure of a linear programming problem and provide insights, recommendations, and problem characteristics.")]
    public static async Task<string> AnalyzeLp(
           ILpSolverService solverService,
        [Description("Linear programming problem to analyze")] LpProblem problem,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The analysis text from the service is returned unchanged. On failure only the
            // message is returned, without the stack trace that the solve tools add.
            return await solverService.AnalyzeAsync(problem);
        }
        catch (Exception ex)
        {
            return $"Error analyzing LP problem: {ex.Message}";
        }
    }

    /// <summary>
    /// Analyze the structure of a QP problem and provide insights.
    /// </summary>
    [McpServerTool]
    [Description("Analyze the structure of a quadratic programming problem and provide insights, recommendations, and problem characteristics.")]
    public static async Task<string> AnalyzeQp(
           ILpSolverService solverService,
        [Description("Quadratic programming problem to analyze")] QpProblem problem,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Same pattern as AnalyzeLp: service text passes through untouched, and errors return
            // the message alone.
            return await solverService.AnalyzeQuadraticAsync(problem);
        }
        catch (Exception ex)
        {
            return $"Error analyzing QP problem: {ex.Message}";
        }
    }

    /// <summary>
    /// Create sample LP problems for demonstration.
    /// </summary>
    [McpServerTool]
    [Description("Create a sample linear programming problem for demonstration purposes. Useful for learning and testing.")]
    public static LpProblem CreateSampleProblem(
        [Description("Type of sample problem to create")] SampleProblemType problemType = SampleProblemType.ProductionPlanning)
    {
        // Each call builds a new problem object, so a caller can change the returned sample
        // without affecting later calls. An enum value outside the four named cases, such as an
        // integer cast to the enum, falls back to production planning.
        return problemType switch
        {
            SampleProblemType.ProductionPlanning => CreateProductionPlanningProblem(),
            SampleProblemType.DietOptimization => CreateDietOptimizationProblem(),
            SampleProblemType.TransportationProblem => CreateTransportationProblem(),
            SampleProblemType.PortfolioOptimization => CreatePortfolioOptimizationProblem(),
            _ => CreateProductionPlanningProblem()
        };
    }

    /// <summary>
    /// Create sample QP problems for demonstration.
    /// </summary>
    [McpServerTool]
    [Description("Create a sample quadratic programming problem for demonstration. Includes diagonal risk models and portfolio optimization examples.")]
    public static QpProblem CreateSampleQpProblem(
        [Description("Type of sample QP problem to create")] SampleQpProblemType problemType = SampleQpProblemType.DiagonalPortfolioOptimization)
    {
        // Any value outside the three named cases falls back to the diagonal portfolio sample,
        // which is also the parameter's default.
        return problemType switch
        {
            SampleQpProblemType.DiagonalPortfolioOptimization => CreateDiagonalPortfolioProblem(),
            SampleQpProblemType.QuadraticCostMinimization => CreateQuadraticCostProblem(),
            SampleQpProblemType.RiskMinimization => CreateRiskMinimizationProblem(),
            _ => CreateDiagonalPortfolioProblem()
        };
    }

    /// <summary>
    /// Validate an LP problem definition and return diagnostics.
    /// </summary>
    [McpServerTool]
    [Description("Validate a linear programming problem definition and check for common issues or inconsistencies.")]
    public static string ValidateLpProblem([Description("Linear programming problem to validate")] LpProblem problem)
    {
        // Issues decide the "critical issue(s)" count and headline. Warnings are listed after them
        // but never change that count.
        var issues = new List<string>();
        var warnings = new List<string>();

        // Check variables
        if (problem.Variables == null || problem.Variables.Length == 0)
        {
            // A missing or empty variable array skips the per-variable checks. The objective and
            // constraint checks below then use an empty name set, so every variable they reference
            // is also reported as undefined.
            issues.Add("No variables defined");
        }
        else
        {
            // Check for duplicate variable names
            var duplicateNames = problem.Variables
                .GroupBy(v => v.Name)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key);

            // Each repeated name is reported once, whatever its count: three variables named x
            // give a single "Duplicate variable name: x" line.
            foreach (var dup in duplicateNames)
            {
                issues.Add($"Duplicate variable name: {dup}");
            }

            // Check variable bounds
            foreach (var variable in problem.Variables)
            {
                // Equal bounds pass, so a variable fixed at one value (lower 5, upper 5) is valid.
                // Only a lower bound strictly above the upper bound is an issue.
                if (variable.LowerBound > variable.UpperBound)
                {
                    issues.Add($"Variable {variable.Name}: Lower bound ({variable.LowerBound}) > Upper bound ({variable.UpperBound})");
                }
            }
        }

        // Check objective
        if (problem.Objective?.Coefficients == null || problem.Objective.Coefficients.Count == 0)
        {
            // A null Objective, null coefficients and an empty dictionary all end up here.
            // ValidateQpProblem matches this exact wording to drop the issue when quadratic terms
            // are present, so the text must not change on its own.
            issues.Add("No objective function defined");
        }
        else
        {
            // Check that objective coefficients reference defined variables
            var varNames = problem.Variables?.Select(v => v.Name).ToHashSet() ?? new HashSet<string>();
            // Names are matched with the default ordinal, case-sensitive string comparer of
            // ToHashSet. For example, "X1" in the objective does not match a variable named "x1"
            // and is reported as undefined.
            foreach (var coeff in problem.Objective.Coefficients.Keys)
            {
                if (!varNames.Contains(coeff))
                {
                    issues.Add($"Objective references undefined variable: {coeff}");
                }
            }
        }

        // Check constraints
        if (problem.Constraints != null && problem.Constraints.Length > 0)
        {
            // The name set is rebuilt because the one above lives only in the objective branch.
            // This block runs only when at least one constraint exists.
            var varNames = problem.Variables?.Select(v => v.Name).ToHashSet() ?? new HashSet<string>();

            // Constraints are identified by position, numbered from 1 in messages, so the element
            // at index 0 is reported as "Constraint 1" whatever its Name is.
            for (int i = 0; i < problem.Constraints.Length; i++)
            {
                var constraint = problem.Constraints[i];

                if (constraint.Coefficients == null || constraint.Coefficients.Count == 0)
                {
                    // An empty constraint only earns a warning. The continue skips its reference
                    // check, so it can never add to the critical count.
                    warnings.Add($"Constraint {i + 1}: No coefficients defined");
                    continue;
                }

                // Check that constraint coefficients reference defined variables
                foreach (var coeff in constraint.Coefficients.Keys)
                {
                    if (!varNames.Contains(coeff))
                    {
                        issues.Add($"Constraint {i + 1} references undefined variable: {coeff}");
                    }
                }
            }
        }

        // This layout is a contract. ValidateQpProblem splits this text and reads the bullet lines
        // under the "critical issue(s) found:" header, so changing that header or the two-space
        // bullet prefix silently stops QP validation from picking up LP issues.
        var result = new StringBuilder();
        result.AppendLine("=== LP Problem Validation ===");

        if (issues.Count == 0)
        {
            result.AppendLine("✅ No critical issues found");
        }
        else
        {
            result.AppendLine($"❌ {issues.Count} critical issue(s) found:");
            foreach (var issue in issues)
            {
                result.AppendLine($"  • {issue}");
            }
        }

        // The leading newline produces an empty line when the text is split. That empty line is
        // what ends the run of critical bullets for the QP parser, so warnings are never mistaken
        // for issues.
        if (warnings.Count > 0)
        {
            result.AppendLine($"\n⚠️ {warnings.Count} warning(s):");
            foreach (var warning in warnings)
            {
                result.AppendLine($"  • {warning}");
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Validate a QP problem definition and return diagnostics.
    /// </summary>
    [McpServerTool]
    [Description("Validate a quadratic programming problem definition and check for PDLP compatibility and common issues.")]
    public static string ValidateQpProblem([Description("Quadratic programming problem to validate")] QpProblem problem)
    {
        var issues = new List<string>();
        var warnings = new List<string>();

        // First validate as LP, with the QP's own objective. Its critical issues count here too,
        // save a missing linear objective where quadratic terms stand for it.
        var baseValidation = ValidateLpProblem(new LpProblem { Variables = problem.Variables, Constraints = problem.Constraints, Objective = problem.Objective });
        // Walks the LP report line by line. TrimEnd strips a trailing carriage return left by
        // platform line endings. SkipWhile passes everything up to the critical header, Skip(1)
        // drops the header itself, TakeWhile keeps the consecutive bullet lines, and [4..] removes
        // the two spaces, bullet and space. A clean LP report never shows that header, so nothing
        // is added. The final filter keeps "No objective function defined" only when quadratic
        // coefficients are null or empty, since "is not > 0" holds for both. LP warnings are not
        // carried over.
        issues.AddRange(baseValidation.Split('\n').Select(line => line.TrimEnd())
            .SkipWhile(line => !line.EndsWith("critical issue(s) found:")).Skip(1)
            .TakeWhile(line => line.StartsWith("  • ")).Select(line => line[4..])
            .Where(issue => issue != "No objective function defined" || problem.Objective?.QuadraticCoefficients?.Count is not > 0));

        // Check quadratic-specific validation
        if (problem.Objective?.QuadraticCoefficients != null)
        {
            // Check that quadratic coefficients reference defined variables
            var varNames = problem.Variables?.Select(v => v.Name).ToHashSet() ?? new HashSet<string>();
            // These names need their own check because the LP pass above only looks at the linear
            // Coefficients dictionary, not the quadratic one.
            foreach (var coeff in problem.Objective.QuadraticCoefficients.Keys)
            {
                if (!varNames.Contains(coeff))
                {
                    issues.Add($"Quadratic objective references undefined variable: {coeff}");
                }
            }

            // Check for negative coefficients (problematic for PDLP)
            foreach (var (varName, coeff) in problem.Objective.QuadraticCoefficients.Where(kvp => kvp.Value < 0))
            {
                // A coefficient of exactly zero is neither negative nor inside the small window
                // below, so it passes both checks silently.
                issues.Add($"Negative quadratic coefficient for {varName}: {coeff} (PDLP requires non-negative diagonal Q matrix)");
            }

            // Check for very small coefficients
            foreach (var (varName, coeff) in problem.Objective.QuadraticCoefficients.Where(kvp => kvp.Value > 0 && kvp.Value < 1e-8))
            {
                // The window is strictly between 0 and 1e-8. A value of 5e-9 warns and prints in
                // scientific form as 5.00E-009, while 1e-8 itself does not warn.
                warnings.Add($"Very small quadratic coefficient for {varName}: {coeff:E2} (may cause numerical issues)");
            }
        }
        else
        {
            // Only a null quadratic dictionary reaches this warning. An empty one enters the
            // branch above, finds nothing to flag and adds no warning at all.
            warnings.Add("No quadratic coefficients defined - this is a linear problem, consider using SolveLp instead");
        }

        var result = new StringBuilder();
        result.AppendLine("=== QP Problem Validation ===");
        // Compatibility depends only on the critical count, so warnings such as tiny coefficients
        // never turn it into "Issues Found".
        result.AppendLine($"PDLP Compatibility: {(issues.Count == 0 ? "✅ Compatible" : "❌ Issues Found")}");
        result.AppendLine();

        if (issues.Count == 0)
        {
            result.AppendLine("✅ No critical issues found");
        }
        else
        {
            result.AppendLine($"❌ {issues.Count} critical issue(s) found:");
            foreach (var issue in issues)
            {
                result.AppendLine($"  • {issue}");
            }
        }

        if (warnings.Count > 0)
        {
            result.AppendLine($"\n⚠️ {warnings.Count} warning(s):");
            foreach (var warning in warnings)
            {
                result.AppendLine($"  • {warning}");
            }
        }

        return result.ToString();
    }

    // Helper methods for formatting solutions
    private static string FormatSolution(LpSolution solution)
    {
        var sb = new StringBuilder();

        sb.AppendLine($"=== Linear Programming Solution ===");
        sb.AppendLine($"Status: {solution.Status}");

        // Only Optimal and Feasible print the objective and values. Every other status takes the
        // failure branch, and both paths still end with the performance section.
        if (solution.Status == SolutionStatus.Optimal || solution.Status == SolutionStatus.Feasible)
        {
            sb.AppendLine($"Objective Value: {solution.ObjectiveValue:F6}");

            // A solved status with no values is reported as such rather than treated as a failure.
            if (solution.VariableValues != null && solution.VariableValues.Any())
            {
                sb.AppendLine("\n📊 Variable Values:");
                foreach (var (varName, value) in solution.VariableValues.OrderBy(kvp => kvp.Key))
                {
                    sb.AppendLine($"  {varName} = {value:F6}");
                }
            }
            else
            {
                sb.AppendLine("\n⚠️ No variable values available");
            }

            if (solution.DualValues != null && solution.DualValues.Any())
            {
                // The header is written before the near-zero filter. A solution whose duals all
                // lie within 1e-8 of zero therefore shows the header with no rows under it.
                sb.AppendLine("\n💰 Shadow Prices (Dual Values):");
                foreach (var (constraintName, dualValue) in solution.DualValues.OrderBy(kvp => kvp.Key))
                {
                    if (Math.Abs(dualValue) > 1e-8)
                    {
                        sb.AppendLine($"  {constraintName} = {dualValue:F6}");
                    }
                }
            }

            if (solution.ReducedCosts != null && solution.ReducedCosts.Any())
            {
                sb.AppendLine("\n📉 Reduced Costs:");
                // Here the filter runs before sorting. As with duals, the header appears whenever
                // any reduced cost exists, even if none pass the filter.
                foreach (var (varName, reducedCost) in solution.ReducedCosts.Where(kvp => Math.Abs(kvp.Value) > 1e-8).OrderBy(kvp => kvp.Key))
                {
                    sb.AppendLine($"  {varName} = {reducedCost:F6}");
                }
            }
        }
        else
        {
            // The status is repeated in the failure line, and the solver's error message follows
            // only when it is non-empty.
            sb.AppendLine($"\n❌ Problem could not be solved: {solution.Status}");
            if (!string.IsNullOrEmpty(solution.ErrorMessage))
            {
                sb.AppendLine($"   Error: {solution.ErrorMessage}");
            }
        }

        sb.AppendLine($"\n⏱️ Performance:");
        // Statistics is read without a null check, so every solution passed in, including failed
        // ones, must carry a statistics object.
        sb.AppendLine($"  Solve Time: {solution.Statistics.SolveTimeMs:F2} ms");
        sb.AppendLine($"  Solver: {solution.Statistics.SolverUsed}");
        sb.AppendLine($"  Iterations: {solution.Statistics.Iterations:N0}");
        // A zero node count leaves this line out. N0 adds group separators, so 12345 prints as
        // 12,345 under an English culture.
        if (solution.Statistics.Nodes > 0)
            sb.AppendLine($"  Nodes: {solution.Statistics.Nodes:N0}");

        return sb.ToString();
    }

    // Sample problem generators
    private static LpProblem CreateProductionPlanningProblem()
    {
        // Two products share two limited resources: 2x1 + x2 ≤ 100 and x1 + 2x2 ≤ 80. Tracing the
        // corners, (50, 0) gives 150, (0, 40) gives 80, and the crossing point (40, 20) gives 3·40
        // + 2·20 = 160, the maximum. The 1e9 upper bounds never bind, because the rows already cap
        // x1 at 50 and x2 at 40.
        return new LpProblem
        {
            Variables = new Variable[]
            {
                new Variable { Name = "x1", LowerBound = 0, UpperBound = 1e9, Type = VariableType.Continuous },
                new Variable { Name = "x2", LowerBound = 0, UpperBound = 1e9, Type = VariableType.Continuous }
            },
            Objective = new Objective
            {
                Type = ObjectiveType.Maximize,
                Coefficients = new Dictionary<string, double>
                {
                    ["x1"] = 3,
                    ["x2"] = 2
                }
            },
            Constraints = new LpConstraint[]
            {
                new LpConstraint
                {
                    Name = "Material",
                    Coefficients = new Dictionary<string, double> { ["x1"] = 2, ["x2"] = 1 },
                    Operator = ConstraintOperator.LessThanOrEqual,
                    RightHandSide = 100
                },
                new LpConstraint
                {
                    Name = "Labor",
                    Coefficients = new Dictionary<string, double> { ["x1"] = 1, ["x2"] = 2 },
                    Operator = ConstraintOperator.LessThanOrEqual,
                    RightHandSide = 80
                }
            },
            Options = new SolverOptions
            {
                Solver = "GLOP",
                ComputeDuals = true
            }
        };
    }

    /// <summary>
    /// Minimizes food cost subject to at least 2000 calories and 55 protein. Bread gives 400
    /// calories for 2.0, or 200 per cost unit, ahead of every other food (yogurt 150, potato about
    /// 47, fish about 18). Five units of bread give exactly 2000 calories and 60 protein for a cost
    /// of 10, leaving the protein row slack.
    /// </summary>
    private static LpProblem CreateDietOptimizationProblem()
    {
        return new LpProblem
        {
            Variables = new Variable[]
            {
                new Variable { Name = "bread", LowerBound = 0, UpperBound = 1e6, Type = VariableType.Continuous },
                new Variable { Name = "milk", LowerBound = 0, UpperBound = 1e6, Type = VariableType.Continuous },
                new Variable { Name = "cheese", LowerBound = 0, UpperBound = 1e6, Type = VariableType.Continuous },
                new Variable { Name = "potato", LowerBound = 0, UpperBound = 1e6, Type = VariableType.Continuous },
                new Variable { Name = "fish", LowerBound = 0, UpperBound = 1e6, Type = VariableType.Continuous },
                new Variable { Name = "yogurt", LowerBound = 0, UpperBound = 1e6, Type = VariableType.Continuous }
            },
            Objective = new Objective
            {
                Type = ObjectiveType.Minimize,
                Coefficients = new Dictionary<string, double>
                {
                    ["bread"] = 2.0,
                    ["milk"] = 3.5,
                    ["cheese"] = 8.0,
                    ["potato"] = 1.5,
                    ["fish"] = 11.0,
                    ["yogurt"] = 1.0
                }
            },
            Constraints = new LpConstraint[]
            {
                new LpConstraint
                {
                    Name = "Calories",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["bread"] = 400,
                        ["milk"] = 150,
                        ["cheese"] = 300,
                        ["potato"] = 70,
                        ["fish"] = 200,
                        ["yogurt"] = 150
                    },
                    Operator = ConstraintOperator.GreaterThanOrEqual,
                    RightHandSide = 2000
                },
                new LpConstraint
                {
                    Name = "Protein",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["bread"] = 12,
                        ["milk"] = 8,
                        ["cheese"] = 25,
                        ["potato"] = 2,
                        ["fish"] = 40,
                        ["yogurt"] = 10
                    },
                    Operator = ConstraintOperator.GreaterThanOrEqual,
                    RightHandSide = 55
                }
            },
            Options = new SolverOptions
            {
                Solver = "GLOP",
                ComputeDuals = true
            }
        };
    }

    /// <summary>
    /// A balanced transport with two suppliers and two customers, where xij carries supplier i to
    /// customer j. Supply 320 + 270 = 590 equals demand 200 + 390 = 590, which is what lets all
    /// four rows be equalities at once. Changing any single right-hand side breaks that balance and
    /// makes the model infeasible.
    /// </summary>
    private static LpProblem CreateTransportationProblem()
    {
        return new LpProblem
        {
            Variables = new Variable[]
            {
                new Variable { Name = "x11", LowerBound = 0, UpperBound = 1e6, Type = VariableType.Continuous },
                new Variable { Name = "x12", LowerBound = 0, UpperBound = 1e6, Type = VariableType.Continuous },
                new Variable { Name = "x21", LowerBound = 0, UpperBound = 1e6, Type = VariableType.Continuous },
                new Variable { Name = "x22", LowerBound = 0, UpperBound = 1e6, Type = VariableType.Continuous }
            },
            Objective = new Objective
            {
                Type = ObjectiveType.Minimize,
                Coefficients = new Dictionary<string, double>
                {
                    ["x11"] = 8,
                    ["x12"] = 6,
                    ["x21"] = 10,
                    ["x22"] = 9
                }
            },
            Constraints = new LpConstraint[]
            {
                new LpConstraint
                {
                    Name = "Supply1",
                    Coefficients = new Dictionary<string, double> { ["x11"] = 1, ["x12"] = 1 },
                    Operator = ConstraintOperator.Equal,
                    RightHandSide = 320
                },
                new LpConstraint
                {
                    Name = "Supply2",
                    Coefficients = new Dictionary<string, double> { ["x21"] = 1, ["x22"] = 1 },
                    Operator = ConstraintOperator.Equal,
                    RightHandSide = 270
                },
                new LpConstraint
                {
                    Name = "Demand1",
                    Coefficients = new Dictionary<string, double> { ["x11"] = 1, ["x21"] = 1 },
                    Operator = ConstraintOperator.Equal,
                    RightHandSide = 200
                },
                new LpConstraint
                {
                    Name = "Demand2",
                    Coefficients = new Dictionary<string, double> { ["x12"] = 1, ["x22"] = 1 },
                    Operator = ConstraintOperator.Equal,
                    RightHandSide = 390
                }
            },
            Options = new SolverOptions
            {
                Solver = "GLOP",
                ComputeDuals = true
            }
        };
    }

    /// <summary>
    /// Splits a budget of 1 into fractions, with stocks capped at 0.8 by its bound and bonds held
    /// at 0.2 or more. Being linear, the model puts as much as allowed into the highest return. The
    /// result is stocks 0.8, bonds 0.2, cash 0, with a return of 0.12·0.8 + 0.05·0.2 = 0.106.
    /// </summary>
    private static LpProblem CreatePortfolioOptimizationProblem()
    {
        return new LpProblem
        {
            Variables = new Variable[]
            {
                new Variable { Name = "stocks", LowerBound = 0, UpperBound = 0.8, Type = VariableType.Continuous },
                new Variable { Name = "bonds", LowerBound = 0, UpperBound = 1.0, Type = VariableType.Continuous },
                new Variable { Name = "cash", LowerBound = 0, UpperBound = 1.0, Type = VariableType.Continuous }
            },
            Objective = new Objective
            {
                Type = ObjectiveType.Maximize,
                Coefficients = new Dictionary<string, double>
                {
                    ["stocks"] = 0.12,  // Expected return
                    ["bonds"] = 0.05,
                    ["cash"] = 0.02
                }
            },
            Constraints = new LpConstraint[]
            {
                new LpConstraint
                {
                    Name = "Budget",
                    Coefficients = new Dictionary<string, double> { ["stocks"] = 1, ["bonds"] = 1, ["cash"] = 1 },
                    Operator = ConstraintOperator.Equal,
                    RightHandSide = 1
                },
                new LpConstraint
                {
                    Name = "MinBonds",
                    Coefficients = new Dictionary<string, double> { ["bonds"] = 1 },
                    Operator = ConstraintOperator.GreaterThanOrEqual,
                    RightHandSide = 0.2
                }
            },
            Options = new SolverOptions
            {
                Solver = "GLOP",
                ComputeDuals = true,
                TimeLimit = 300,
                RelativeGapTolerance = 1e-4,
                Presolve = true
            }
        };
    }

    // Sample QP problem generators
    private static QpProblem CreateDiagonalPortfolioProblem()
    {
        // Returns enter as negative linear costs, so minimizing favors return, while each asset's
        // variance is a diagonal quadratic term. Every quadratic coefficient is positive, and the
        // smallest (cash, 0.0001) is far above the 1e-8 warning threshold, so ValidateQpProblem
        // reports this sample as compatible. RiskAversionParameter is not read anywhere in this
        // file.
        return new QpProblem
        {
            Variables = new Variable[]
            {
                new Variable { Name = "stocks", LowerBound = 0, UpperBound = 0.8, Type = VariableType.Continuous },
                new Variable { Name = "bonds", LowerBound = 0, UpperBound = 1.0, Type = VariableType.Continuous },
                new Variable { Name = "reits", LowerBound = 0, UpperBound = 0.3, Type = VariableType.Continuous },
                new Variable { Name = "cash", LowerBound = 0, UpperBound = 1.0, Type = VariableType.Continuous }
            },
            Objective = new QuadraticObjective
            {
                Type = ObjectiveType.Minimize,
                // Linear terms (negative returns for minimization)
                Coefficients = new Dictionary<string, double>
                {
                    ["stocks"] = -0.12,    // -12% return
                    ["bonds"] = -0.05,     // -5% return
                    ["reits"] = -0.10,     // -10% return
                    ["cash"] = -0.02       // -2% return
                },
                // Diagonal quadratic terms (variance for each asset)
                QuadraticCoefficients = new Dictionary<string, double>
                {
                    ["stocks"] = 0.04,     // 4% variance
                    ["bonds"] = 0.01,      // 1% variance
                    ["reits"] = 0.06,      // 6% variance
                    ["cash"] = 0.0001      // 0.01% variance (near zero)
                },
                RiskAversionParameter = 0.5
            },
            Constraints = new LpConstraint[]
            {
                new LpConstraint
                {
                    // Together, the three rows keep stocks plus REITs at 0.6 or less, so at least
                    // 0.4 of the budget sits in bonds and cash, with bonds alone at 0.2 or more.
                    Name = "Budget",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["stocks"] = 1,
                        ["bonds"] = 1,
                        ["reits"] = 1,
                        ["cash"] = 1
                    },
                    Operator = ConstraintOperator.Equal,
                    RightHandSide = 1
                },
                new LpConstraint
                {
                    Name = "MinBonds",
                    Coefficients = new Dictionary<string, double> { ["bonds"] = 1 },
                    Operator = ConstraintOperator.GreaterThanOrEqual,
                    RightHandSide = 0.2
                },
                new LpConstraint
                {
                    Name = "MaxRisk",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["stocks"] = 1,
                        ["reits"] = 1
                    },
                    Operator = ConstraintOperator.LessThanOrEqual,
                    RightHandSide = 0.6
                }
            },
            Options = new SolverOptions
            {
                Solver = "PDLP",
                ComputeDuals = true,
                TimeLimit = 300,
                RelativeGapTolerance = 1e-6,
                Presolve = true
            }
        };
    }

    /// <summary>
    /// No upper bounds are set, so x1 and x2 keep whatever default Variable gives them. With
    /// positive linear and quadratic costs on nonnegative variables, raising either one only adds
    /// cost. Any optimum therefore meets the single row x1 + x2 ≥ 1 with equality.
    /// </summary>
    private static QpProblem CreateQuadraticCostProblem()
    {
        return new QpProblem
        {
            Variables = new Variable[]
            {
                new Variable { Name = "x1", LowerBound = 0, Type = VariableType.Continuous },
                new Variable { Name = "x2", LowerBound = 0, Type = VariableType.Continuous }
            },
            Objective = new QuadraticObjective
            {
                Type = ObjectiveType.Minimize,
                // Linear costs
                Coefficients = new Dictionary<string, double>
                {
                    ["x1"] = 2.0,
                    ["x2"] = 3.0
                },
                // Quadratic penalty terms
                QuadraticCoefficients = new Dictionary<string, double>
                {
                    ["x1"] = 1.0,
                    ["x2"] = 2.0
                }
            },
            Constraints = new LpConstraint[]
            {
                new LpConstraint
                {
                    Name = "Resource",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["x1"] = 1,
                        ["x2"] = 1
                    },
                    Operator = ConstraintOperator.GreaterThanOrEqual,
                    RightHandSide = 1
                }
            },
            Options = new SolverOptions
            {
                Solver = "PDLP",
                ComputeDuals = true
            }
        };
    }

    /// <summary>
    /// The linear Coefficients dictionary is empty, so ValidateLpProblem flags "No objective
    /// function defined", and ValidateQpProblem then drops that issue because quadratic terms
    /// exist. The MinReturn row can be met: asset3 alone returns 0.12, above the 0.075 floor.
    /// </summary>
    private static QpProblem CreateRiskMinimizationProblem()
    {
        return new QpProblem
        {
            Variables = new Variable[]
            {
                new Variable { Name = "asset1", LowerBound = 0, UpperBound = 1.0, Type = VariableType.Continuous },
                new Variable { Name = "asset2", LowerBound = 0, UpperBound = 1.0, Type = VariableType.Continuous },
                new Variable { Name = "asset3", LowerBound = 0, UpperBound = 1.0, Type = VariableType.Continuous }
            },
            Objective = new QuadraticObjective
            {
                Type = ObjectiveType.Minimize,
                // No linear terms - focus on risk
                Coefficients = new Dictionary<string, double>(),
                // Pure risk (variance) minimization
                QuadraticCoefficients = new Dictionary<string, double>
                {
                    ["asset1"] = 0.05,
                    ["asset2"] = 0.03,
                    ["asset3"] = 0.08
                }
            },
            Constraints = new LpConstraint[]
            {
                new LpConstraint
                {
                    Name = "TotalInvestment",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["asset1"] = 1,
                        ["asset2"] = 1,
                        ["asset3"] = 1
                    },
                    Operator = ConstraintOperator.Equal,
                    RightHandSide = 1
                },
                new LpConstraint
                {
                    Name = "MinReturn",
                    Coefficients = new Dictionary<string, double>
                    {
                        ["asset1"] = 0.08,
                        ["asset2"] = 0.06,
                        ["asset3"] = 0.12
                    },
                    Operator = ConstraintOperator.GreaterThanOrEqual,
                    RightHandSide = 0.075  // 7.5% minimum return
                }
            },
            Options = new SolverOptions
            {
                Solver = "PDLP",
                ComputeDuals = true
            }
        };
    }

    // ==================== SPECIALIZED OPTIMIZATION TOOLS ====================

    /// <summary>
    /// Solve a constraint programming problem using CP-SAT.
    /// </summary>
    [McpServerTool]
    [Description("Solve a constraint programming problem using CP-SAT. Supports integer variables, global constraints, and constraint propagation.")]
    public static async Task<string> SolveConstraintProblem(
        IConstraintSolverService solverService,
        [Description("Constraint programming problem with variables and constraints")] ConstraintProblem problem,
        CancellationToken cancellationToken = default)
    {
        // Same wrap-and-format pattern as SolveLp. The CP formatter also prints branch and
        // conflict counts, and it omits the objective when that value is zero.
        try
        {
            var solution = await solverService.SolveAsync(problem);
            return FormatCpSolution(solution);
        }
        catch (Exception ex)
        {
            return $"Error solving CP problem: {ex.Message}\n{ex.StackTrace}";
        }
    }

    /// <summary>
    /// Solve an assignment problem using the Hungarian algorithm.
    /// </summary>
    [McpServerTool]
    [Description("Solve an assignment problem (workers to tasks) for minimum cost using the Hungarian algorithm.")]
    public static async Task<string> SolveAssignment(
        IAssignmentSolverService solverService,
        [Description("Assignment problem with cost matrix and constraints")] AssignmentProblem problem,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var solution = await solverService.SolveAsync(problem);
            // The problem is passed to the formatter too, because the solution holds only worker
            // and task indices. Display names and per-pair costs are looked up in the problem.
            return FormatAssignmentSolution(solution, problem);
        }
        catch (Exception ex)
        {
            return $"Error solving assignment problem: {ex.Message}\n{ex.StackTrace}";
        }
    }

    /// <summary>
    /// Solve a job shop scheduling problem.
    /// </summary>
    [McpServerTool]
    [Description("Solve a job shop scheduling problem to minimize makespan using constraint programming.")]
    public static async Task<string> SolveJobShop(
        ISchedulingSolverService solverService,
        [Description("Job shop problem with jobs, tasks, and machines")] JobShopProblem problem,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var solution = await solverService.SolveJobShopAsync(problem);
            // Errors and results follow the same text-report pattern; the formatter orders tasks
            // by start time across all machines.
            return FormatSchedulingSolution(solution);
        }
        catch (Exception ex)
        {
            return $"Error solving job shop problem: {ex.Message}\n{ex.StackTrace}";
        }
    }

    /// <summary>
    /// Solve a bin packing problem.
    /// </summary>
    [McpServerTool]
    [Description("Solve a bin packing problem to minimize the number of bins used.")]
    public static async Task<string> SolveBinPacking(
        IPackingSolverService solverService,
        [Description("Bin packing problem with items and bins")] BinPackingProblem problem,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var solution = await solverService.SolveBinPackingAsync(problem);
            // Bin packing and knapsack share one formatter. It picks its layout from the shape of
            // the result (one used bin or several), not from which tool called it.
            return FormatPackingSolution(solution, problem);
        }
        catch (Exception ex)
        {
            return $"Error solving bin packing problem: {ex.Message}\n{ex.StackTrace}";
        }
    }

    /// <summary>
    /// Solve a knapsack problem.
    /// </summary>
    [McpServerTool]
    [Description("Solve a knapsack problem to maximize value within weight constraints.")]
    public static async Task<string> SolveKnapsack(
        IPackingSolverService solverService,
        [Description("Knapsack problem with items, weights, values, and capacity")] BinPackingProblem problem,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var solution = await solverService.SolveKnapsackAsync(problem);
            // The knapsack tool takes the same BinPackingProblem model and passes it along. A
            // result with one used bin and one bin entry therefore gets the detailed packed and
            // unpacked listing.
            return FormatPackingSolution(solution, problem);
        }
        catch (Exception ex)
        {
            return $"Error solving knapsack problem: {ex.Message}\n{ex.StackTrace}";
        }
    }

    /// <summary>
    /// Solve a vehicle routing problem (VRP).
    /// </summary>
    [McpServerTool]
    [Description(@"Solve a vehicle routing problem (VRP) with support for:
- **Multi-depot VRP**: Vehicles can start/end at different depots using StartLocationId/EndLocationId
- **Capacity constraints**: Each vehicle has a capacity limit, locations have demands
- **Time windows**: Locations can have earliest/latest service times
- **Open routes**: Vehicles don't need to return to depot (set Constraints.OpenRoutes=true)
- **Priority/risk weighting**: Use Location.Priority and Objective.PriorityWeight for risk-based routing
- **Dropped visits**: Allow partial solutions with Constraints.AllowDroppedVisits=true

Example multi-depot format:
{
  ""Locations"": [
    {""Id"": ""Depot1"", ""IsDepot"": true},
    {""Id"": ""Depot2"", ""IsDepot"": true},
    {""Id"": ""Customer1"", ""Demand"": 10, ""Priority"": 100}
  ],
  ""Vehicles"": [
    {""Id"": ""V1"", ""StartLocationId"": ""Depot1"", ""EndLocationId"": ""Depot1"", ""Capacity"": 60},
    {""Id"": ""V2"", ""StartLocationId"": ""Depot2"", ""EndLocationId"": ""Depot2"", ""Capacity"": 60}
  ],
  ""DistanceMatrix"": [[0, 100, 200], [100, 0, 150], [200, 150, 0]],
  ""Options"": {""TimeLimit"": 60, ""VerboseErrors"": true}
}")]
    public static async Task<string> SolveVehicleRouting(
        IRoutingSolverService solverService,
        [Description("Vehicle routing problem with locations, vehicles, and constraints")] RoutingProblem problem,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var solution = await solverService.SolveVrpAsync(problem);
            // A null Options turns verbose diagnostics off. Only this tool forwards the flag, so
            // failure diagnostics can appear for VRP but not for TSP.
            return FormatRoutingSolution(solution, problem.Options?.VerboseErrors ?? false);
        }
        catch (Exception ex)
        {
            return $"Error solving VRP: {ex.Message}\n{ex.StackTrace}";
        }
    }

    /// <summary>
    /// Solve a traveling salesperson problem (TSP).
    /// </summary>
    [McpServerTool]
    [Description("Solve a traveling salesperson problem (TSP) to find the shortest route visiting all locations.")]
    public static async Task<string> SolveTSP(
        IRoutingSolverService solverService,
        [Description("TSP problem with locations and distance matrix")] RoutingProblem problem,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var solution = await solverService.SolveTspAsync(problem);
            // Called without the verbose flag, so the formatter's diagnostics branch never opens
            // for TSP results.
            return FormatRoutingSolution(solution);
        }
        catch (Exception ex)
        {
            return $"Error solving TSP: {ex.Message}\n{ex.StackTrace}";
        }
    }

    /// <summary>
    /// Solve a maximum flow problem.
    /// </summary>
    [McpServerTool]
    [Description("Solve a maximum flow problem in a network to find the maximum flow from source to sink.")]
    public static async Task<string> SolveMaxFlow(
        INetworkFlowSolverService solverService,
        [Description("Network flow problem with nodes, arcs, and capacities")] NetworkFlowProblem problem,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var solution = await solverService.SolveMaxFlowAsync(problem);
            // Max flow and min-cost flow share one formatter. It prints Maximum Flow only when
            // positive and Total Cost only when nonzero, so a result with a zero figure omits that
            // line.
            return FormatNetworkFlowSolution(solution);
        }
        catch (Exception ex)
        {
            return $"Error solving max flow problem: {ex.Message}\n{ex.StackTrace}";
        }
    }

    /// <summary>
    /// Solve a minimum cost flow problem.
    /// </summary>
    [McpServerTool]
    [Description("Solve a minimum cost flow problem to minimize the cost of transporting flow through a network.")]
    public static async Task<string> SolveMinCostFlow(
        INetworkFlowSolverService solverService,
        [Description("Minimum cost flow problem with supplies, demands, and costs")] NetworkFlowProblem problem,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var solution = await solverService.SolveMinCostFlowAsync(problem);
            // Same formatter as SolveMaxFlow, so the report shape matches except for which
            // headline figures are nonzero.
            return FormatNetworkFlowSolution(solution);
        }
        catch (Exception ex)
        {
            return $"Error solving min cost flow problem: {ex.Message}\n{ex.StackTrace}";
        }
    }

    /// <summary>
    /// Solve a polygon packing problem.
    /// </summary>
    [McpServerTool]
    [Description(@"Solve a 2D polygon packing problem to minimize bounding box size. 
Packs multiple instances of a convex polygon with optional rotations.

EXAMPLE - Christmas Tree Packing (15-vertex tiered tree):
{
  ""polygon"": [[0,0.8],[0.125,0.5],[0.0625,0.5],[0.2,0.25],[0.1,0.25],[0.35,0],[0.075,0],[0.075,-0.2],[-0.075,-0.2],[-0.075,0],[-0.35,0],[-0.1,0.25],[-0.2,0.25],[-0.0625,0.5],[-0.125,0.5]],
  ""count"": 10,
  ""allowedRotations"": [0, 180],
  ""scaleFactor"": 1000,
  ""objective"": ""MinimizeSquareBoundingBox"",
  ""timeLimit"": 60,
  ""numWorkers"": 8
}

Returns positions (x, y) and rotation for each polygon instance.")]
    public static async Task<string> SolvePolygonPacking(
        IPolygonPackingSolverService solverService,
        [Description("Polygon packing problem with vertices, count, and allowed rotations")] PolygonPackingProblem problem,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var solution = await solverService.SolveAsync(problem);
            // The single-run report lists each placement and a JSON array of positions and
            // rotations for copying.
            return FormatPolygonPackingSolution(solution, problem);
        }
        catch (Exception ex)
        {
            return $"Error solving polygon packing problem: {ex.Message}\n{ex.StackTrace}";
        }
    }

    /// <summary>
    /// Solve 2D polygon packing across all n values with CSV output.
    /// </summary>
    [McpServerTool]
    [Description(@"Solve 2D polygon packing problem.
Solves all n values from StartN to MaxN, optimizing bounding box for each, and exports results in CSV format.

The CSV format is:
- Header: id,x,y,deg
- Each row: {n:D3}_{treeIndex},s{x},s{y},s{rotation}

Example parameters:
{
  ""polygon"": [[0,0.8],[0.125,0.5],[0.0625,0.5],[0.2,0.25],[0.1,0.25],[0.35,0],[0.075,0],[0.075,-0.2],[-0.075,-0.2],[-0.075,0],[-0.35,0],[-0.1,0.25],[-0.2,0.25],[-0.0625,0.5],[-0.125,0.5]],
  ""maxN"": 200,
  ""startN"": 1,
  ""allowedRotations"": [0, 45, 90, 135, 180, 225, 270, 315],
  ""collisionMethod"": ""TruePolygon"",
  ""timeLimitPerN"": 30,
  ""smallNTimeMultiplier"": 3.0,
  ""smallNThreshold"": 20,
  ""outputPath"": ""D:\\submission.csv""
}

Returns estimated Kaggle score: Σ(boundingBox² / n)
Small n values have highest score impact due to 1/n weighting.")]
    public static async Task<string> SolvePolygonPacker2D(
        IPolygonPackingSolverService solverService,
        [Description("2D polygon packer problem with polygon, n range, rotations, and output path")] PolygonPacker2DProblem problem,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // result collects per-n outcomes and counters. csvLines starts with the header row, so
            // csvLines.Count - 1 at the end is the number of data rows.
            var result = new PolygonPacker2DResult();
            var csvLines = new List<string> { "id,x,y,deg" };
            // The stopwatch spans every per-n solve and is stopped before the CSV is written, so
            // the reported total leaves out file output.
            var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();

            // Validate polygon
            if (problem.Polygon == null || problem.Polygon.Length < 3)
            {
                // This check runs before any solve. A polygon with fewer than 3 vertices returns
                // plain text without the usual "Error solving" prefix.
                return "Error: Polygon must have at least 3 vertices";
            }

            // Set default rotations if not provided
            if (problem.AllowedRotations == null || problem.AllowedRotations.Length == 0)
            {
                // The default is written back into the caller's problem object. Every single-n
                // problem below therefore packs with the one rotation 0.0, and so does anything
                // that reads the problem later.
                problem.AllowedRotations = new[] { 0.0 };
            }

            double totalScore = 0;
            // The keys are fixed, so all five ranges appear in the report even when the n range
            // never reaches them; unreached ranges show a score of 0.
            var scoreByRange = new Dictionary<string, double>
            {
                { "n=1-10", 0 },
                { "n=11-20", 0 },
                { "n=21-50", 0 },
                { "n=51-100", 0 },
                { "n=101-200", 0 }
            };

            // Solve each n value
            for (int n = problem.StartN; n <= problem.MaxN; n++)
            {
                // The token is checked once per n, before that n's solve starts, so a solve
                // already running is not interrupted from here. The results gathered so far are
                // still summarized and written below. If StartN exceeds MaxN the loop never runs,
                // and the batch ends Complete with only the CSV header.
                if (cancellationToken.IsCancellationRequested)
                {
                    result.Status = "Cancelled";
                    break;
                }

                // Adjust time limit for small n values
                double currentTimeLimit = problem.TimeLimitPerN;
                // The threshold is inclusive. Example: TimeLimitPerN 30, SmallNThreshold 20 and
                // SmallNTimeMultiplier 3 give n = 1 to 20 a limit of 90 seconds, and n = 21 onward
                // 30 seconds.
                if (n <= problem.SmallNThreshold)
                {
                    currentTimeLimit *= problem.SmallNTimeMultiplier;
                }

                // Create single-n problem
                var singleProblem = new PolygonPackingProblem
                {
                    Polygon = problem.Polygon,
                    Count = n,
                    AllowedRotations = problem.AllowedRotations,
                    CollisionMethod = problem.CollisionMethod,
                    TimeLimit = currentTimeLimit,
                    NumWorkers = problem.NumWorkers,
                    ScaleFactor = problem.ScaleFactor,
                    UseSymmetryBreaking = problem.UseSymmetryBreaking,
                    Objective = PolygonPackingObjective.MinimizeSquareBoundingBox
                };

                // Solve
                var solution = await solverService.SolveAsync(singleProblem);

                // The record copies the raw solver outcome before the status check. Failed n
                // values therefore still appear in Results with the solver's own box size and
                // status.
                var nResult = new PolygonPacker2DNResult
                {
                    N = n,
                    BoxSize = solution.BoxSize,
                    Status = solution.Status,
                    SolveTimeSeconds = solution.SolveTimeSeconds,
                    Placements = solution.Placements
                };

                // Only Optimal and Feasible solves contribute their real placements. Any other
                // status takes the grid fallback below, so every n in the range still produces CSV
                // rows.
                if (solution.Status == PolygonPackingStatus.Optimal || solution.Status == PolygonPackingStatus.Feasible)
                {
                    // Calculate score contribution
                    double scoreContribution = (solution.BoxSize * solution.BoxSize) / n;
                    // A contribution is the box side squared over n. A side of 2.0 at n = 4 adds 4
                    // / 4 = 1.0, while the same side at n = 1 would add 4.0, which is why small n
                    // weigh most.
                    nResult.ScoreContribution = scoreContribution;
                    // The total and the range buckets get the same value here. Fallback
                    // contributions below reach only the total, so the buckets add up to less than
                    // the total whenever some n failed. Every n above 100 lands in the last
                    // bucket, even beyond 200.
                    totalScore += scoreContribution;

                    // Track by range
                    if (n <= 10) scoreByRange["n=1-10"] += scoreContribution;
                    else if (n <= 20) scoreByRange["n=11-20"] += scoreContribution;
                    else if (n <= 50) scoreByRange["n=21-50"] += scoreContribution;
                    else if (n <= 100) scoreByRange["n=51-100"] += scoreContribution;
                    else scoreByRange["n=101-200"] += scoreContribution;

                    // Add to CSV output
                    foreach (var placement in solution.Placements.OrderBy(p => p.Index))
                    {
                        // D3 zero-pads n to three digits, so n = 7 with index 2 gives id 007_2; n
                        // above 999 simply prints more digits.
                        string csvId = $"{n:D3}_{placement.Index}";
                        // Each value gets an "s" prefix and six decimals. Replacing commas with
                        // dots keeps the decimal point a dot under cultures that write decimals
                        // with a comma, which would otherwise split the CSV field.
                        string csvX = $"s{placement.X:F6}".Replace(',', '.');
                        string csvY = $"s{placement.Y:F6}".Replace(',', '.');
                        // Rotation keeps one decimal, so 45 becomes s45.0 and 22.5 becomes s22.5.
                        string csvDeg = $"s{placement.Rotation:F1}".Replace(',', '.');
                        csvLines.Add($"{csvId},{csvX},{csvY},{csvDeg}");
                    }

                    // Feasible counts separately from Optimal, so the summary shows how many n
                    // values ran out of time without a proven optimum.
                    if (solution.Status == PolygonPackingStatus.Optimal)
                        result.OptimalCount++;
                    else
                        result.FeasibleCount++;
                }
                else
                {
                    result.FailedCount++;
                    // Use a fallback - place items in a grid
                    double fallbackBoxSize = Math.Ceiling(Math.Sqrt(n)) * 1.0;  // Rough estimate
                    // The fallback box side is the smallest square grid that holds n unit cells.
                    // For n = 5, ceil(sqrt(5)) = 3, so the contribution is 9 / 5 = 1.8.
                    nResult.ScoreContribution = (fallbackBoxSize * fallbackBoxSize) / n;
                    totalScore += nResult.ScoreContribution;

                    int gridSize = (int)Math.Ceiling(Math.Sqrt(n));
                    for (int i = 0; i < n; i++)
                    {
                        // Items fill the grid one row at a time. With gridSize 3, item i sits in
                        // column i % 3 and row i / 3, so item 2 is at (2, 0) and item 4 at (1, 1).
                        // The column is written as x and the row as y, all with rotation 0.
                        int gridX = i / gridSize;
                        int gridY = i % gridSize;
                        string csvId = $"{n:D3}_{i}";
                        csvLines.Add($"{csvId},s{gridY:F1},s{gridX:F1},s0.0");
                    }
                }

                // Results is keyed by n, and SolvedCount grows by one for every attempted n,
                // whether it succeeded or took the fallback.
                result.Results[n] = nResult;
                result.SolvedCount++;

                // Log progress (could be shown to user in real implementation)
                if (n <= 20 || n % 10 == 0)
                {
                    // Progress goes to standard error for every n up to 20 and then every tenth n.
                    // The box shown is the solver's own value, even when the fallback grid was
                    // used.
                    Console.Error.WriteLine($"[n={n}] Box={solution.BoxSize:F4}, Score+={nResult.ScoreContribution:F4}, Total={totalScore:F2}, Time={solution.SolveTimeSeconds:F1}s");
                }
            }

            totalStopwatch.Stop();

            // Finalize result
            result.TotalSolveTimeSeconds = totalStopwatch.Elapsed.TotalSeconds;
            result.EstimatedScore = totalScore;
            result.ScoreBreakdown = scoreByRange;
            // A cancelled run keeps its Cancelled status. Otherwise a single fallback n is enough
            // to mark the batch PartiallyComplete.
            if (result.Status != "Cancelled")
            {
                result.Status = result.FailedCount == 0 ? "Complete" : "PartiallyComplete";
            }

            // Write CSV file if output path specified
            if (!string.IsNullOrEmpty(problem.OutputPath))
            {
                // A bare file name has no directory part, so nothing is created and the file is
                // written relative to the current working directory.
                var outputDir = Path.GetDirectoryName(problem.OutputPath);
                if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                // The token also goes to the write. A cancellation here throws, and the catch
                // below returns an error string instead of the summary.
                await File.WriteAllLinesAsync(problem.OutputPath, csvLines, cancellationToken);
                result.OutputFilePath = problem.OutputPath;
            }

            // The row count passed on excludes the header line added at the start.
            return FormatPolygonPacker2DResult(result, csvLines.Count - 1, problem);
        }
        catch (Exception ex)
        {
            return $"Error solving 2D polygon packing: {ex.Message}\n{ex.StackTrace}";
        }
    }

    private static string FormatPolygonPacker2DResult(PolygonPacker2DResult result, int totalRows, PolygonPacker2DProblem problem)
    {
        var sb = new StringBuilder();

        sb.AppendLine($"=== 📦 2D Polygon Packer Results ===");
        sb.AppendLine($"Status: {result.Status}");
        sb.AppendLine();

        // Score summary
        sb.AppendLine($"📊 ESTIMATED KAGGLE SCORE");
        sb.AppendLine($"   Total Score: {result.EstimatedScore:F4}");
        sb.AppendLine($"   (Lower is better - best submissions are ~73)");
        sb.AppendLine();

        sb.AppendLine($"📈 Score Breakdown by N Range:");
        // Ranges are ordered by their key text, not numerically. Each share is measured against
        // EstimatedScore, which includes fallback contributions that no range holds, so the
        // percentages can add up to less than 100.
        foreach (var (range, score) in result.ScoreBreakdown.OrderBy(kvp => kvp.Key))
        {
            double percentage = result.EstimatedScore > 0 ? (score / result.EstimatedScore) * 100 : 0;
            sb.AppendLine($"   {range}: {score:F4} ({percentage:F1}% of total)");
        }
        sb.AppendLine();

        sb.AppendLine($"📋 Solve Summary:");
        sb.AppendLine($"   N range: {problem.StartN} to {problem.MaxN}");
        sb.AppendLine($"   Solved: {result.SolvedCount}");
        sb.AppendLine($"   Optimal: {result.OptimalCount}");
        sb.AppendLine($"   Feasible: {result.FeasibleCount}");
        sb.AppendLine($"   Failed: {result.FailedCount}");
        // The total is also shown in minutes, so 150 seconds prints as 150.0s (2.5 min).
        sb.AppendLine($"   Total time: {result.TotalSolveTimeSeconds:F1}s ({result.TotalSolveTimeSeconds / 60:F1} min)");
        sb.AppendLine();

        sb.AppendLine($"📄 CSV Output:");
        sb.AppendLine($"   Total rows: {totalRows} (+ header)");
        if (!string.IsNullOrEmpty(result.OutputFilePath))
        {
            sb.AppendLine($"   Saved to: {result.OutputFilePath}");
        }
        else
        {
            sb.AppendLine($"   (No output path specified - results not saved to file)");
        }
        sb.AppendLine();

        // Show worst performers (highest score contribution)
        sb.AppendLine($"⚠️ Highest Score Contributors (worst packing - optimize these first!):");
        // Filtering by status keeps fallback grids out of both rankings even though they raise the
        // total. At most ten rows are listed, fewer when fewer n succeeded.
        var worstPerformers = result.Results.Values
            .Where(r => r.Status == PolygonPackingStatus.Optimal || r.Status == PolygonPackingStatus.Feasible)
            .OrderByDescending(r => r.ScoreContribution)
            .Take(10);

        foreach (var item in worstPerformers)
        {
            sb.AppendLine($"   n={item.N}: box={item.BoxSize:F4}, score+={item.ScoreContribution:F4}");
        }
        sb.AppendLine();

        // Show best performers
        sb.AppendLine($"✅ Best Packing Efficiency (lowest score contribution):");
        // This list is built separately and capped at five. With only a few successful n values,
        // the same entries can appear in both lists.
        var bestPerformers = result.Results.Values
            .Where(r => r.Status == PolygonPackingStatus.Optimal || r.Status == PolygonPackingStatus.Feasible)
            .OrderBy(r => r.ScoreContribution)
            .Take(5);

        foreach (var item in bestPerformers)
        {
            sb.AppendLine($"   n={item.N}: box={item.BoxSize:F4}, score+={item.ScoreContribution:F4}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Compute Shapley values for a cooperative game.
    /// </summary>
    [McpServerTool]
    [Description(@"Compute Shapley values for a cooperative game. The Shapley value is a fair division scheme that 
distributes the total value of a coalition among its members based on their marginal contributions.

USE CASES:
- Cost allocation: Fair distribution of shared infrastructure costs
- Revenue sharing: Airline alliances, joint ventures, partnerships
- ML interpretability: Feature importance via SHAP values
- Voting power: Power indices in weighted voting systems
- Supply chain: Coalition benefits in logistics networks

EXAMPLE - Three-Player Game:
{
  ""players"": [""A"", ""B"", ""C""],
  ""coalitionValues"": {
    ""{}"": 0,
    ""{A}"": 10,
    ""{B}"": 20,
    ""{C}"": 15,
    ""{A,B}"": 40,
    ""{A,C}"": 35,
    ""{B,C}"": 45,
    ""{A,B,C}"": 60
  }
}

METHODS:
- Auto (default): Exact enumeration for n≤10, Monte Carlo for n>10
- ExactEnumeration: Evaluates all n! permutations
- DirectFormula: Uses 2^n coalitions with weighted marginal contributions  
- MonteCarlo: Random sampling for large games, includes confidence intervals

PROPERTIES ANALYZED:
- Superadditivity: Is cooperation always beneficial?
- Monotonicity: Does adding players increase value?
- Convexity: Are increasing marginal returns guaranteed?
- Core non-emptiness: Do stable allocations exist?")]
    public static async Task<string> ComputeShapleyValues(
        IGameTheorySolverService gameTheoryService,
        [Description("Cooperative game definition with players and coalition values")] CooperativeGame game,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await gameTheoryService.ComputeShapleyValuesAsync(game);
            // Besides the values, the formatter prints confidence intervals, game properties and
            // sample marginal contributions when the result carries them.
            return FormatShapleyResult(result);
        }
        catch (Exception ex)
        {
            return $"Error computing Shapley values: {ex.Message}\n{ex.StackTrace}";
        }
    }

    /// <summary>
    /// Compute Banzhaf power index for voting games.
    /// </summary>
    [McpServerTool]
    [Description(@"Compute Banzhaf power indices for weighted voting games. The Banzhaf index measures 
a player's power by counting how often they are a 'swing voter' - where their vote changes the outcome.

USE CASES:
- Corporate governance: Shareholder voting power
- Political science: Legislative voting analysis
- Cooperative games: Fair cost allocation in voting scenarios

EXAMPLE - Weighted Voting [51: 40, 30, 20, 10]:
{
  ""players"": [""A"", ""B"", ""C"", ""D""],
  ""weights"": {""A"": 40, ""B"": 30, ""C"": 20, ""D"": 10},
  ""quota"": 51,
  ""normalize"": true
}

Returns normalized power index for each player (sums to 1).")]
    public static async Task<string> ComputeBanzhafIndex(
        IGameTheorySolverService gameTheoryService,
        [Description("Weighted voting game definition with players, weights, and quota")] BanzhafPowerIndexRequest request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await gameTheoryService.ComputeBanzhafIndexAsync(request);
            // Only a Success status shows indices. Any other status, including partial ones,
            // prints the service's error message.
            return FormatBanzhafResult(result);
        }
        catch (Exception ex)
        {
            return $"Error computing Banzhaf index: {ex.Message}\n{ex.StackTrace}";
        }
    }

    /// <summary>
    /// Create sample problems for testing.
    /// </summary>
    [McpServerTool]
    [Description("Create sample problems for any optimization type. Great for learning and testing different algorithms.")]
    public static object CreateSampleOptimizationProblem(
        [Description("Type of optimization problem to create")] OptimizationProblemType problemType)
    {
        // The return type is object because each case builds a different model type. Unlisted enum
        // values fall back to the constraint sample.
        return problemType switch
        {
            OptimizationProblemType.ConstraintProgramming => OptimizationSampleGenerator.CreateSampleConstraintProblem(),
            OptimizationProblemType.Assignment => OptimizationSampleGenerator.CreateSampleAssignmentProblem(),
            OptimizationProblemType.JobShopScheduling => OptimizationSampleGenerator.CreateSampleJobShopProblem(),
            OptimizationProblemType.BinPacking => OptimizationSampleGenerator.CreateSampleBinPackingProblem(),
            OptimizationProblemType.Knapsack => OptimizationSampleGenerator.CreateSampleKnapsackProblem(),
            OptimizationProblemType.VehicleRouting => OptimizationSampleGenerator.CreateSampleVrpProblem(),
            OptimizationProblemType.TSP => OptimizationSampleGenerator.CreateSampleTspProblem(),
            OptimizationProblemType.MaxFlow => OptimizationSampleGenerator.CreateSampleMaxFlowProblem(),
            OptimizationProblemType.MinCostFlow => OptimizationSampleGenerator.CreateSampleMinCostFlowProblem(),
            OptimizationProblemType.PolygonPacking => OptimizationSampleGenerator.CreateSamplePolygonPackingProblem(),
            OptimizationProblemType.ShapleyValue => OptimizationSampleGenerator.CreateSampleCooperativeGame(),
            OptimizationProblemType.BanzhafIndex => OptimizationSampleGenerator.CreateSampleBanzhafGame(),
            _ => OptimizationSampleGenerator.CreateSampleConstraintProblem()
        };
    }

    // Helper methods for formatting results
    private static string FormatCpSolution(CpSolution solution)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"=== Constraint Programming Solution ===");
        sb.AppendLine($"Status: {solution.Status}");

        if (solution.Status == CpSolutionStatus.Optimal || solution.Status == CpSolutionStatus.Feasible)
        {
            // A zero objective is not printed, so a model with no objective and one whose optimum
            // is exactly 0 look the same here.
            if (solution.ObjectiveValue != 0)
                sb.AppendLine($"Objective Value: {solution.ObjectiveValue}");

            sb.AppendLine("\n📊 Variable Values:");
            // VariableValues is enumerated without a null check, so a solved CP result must carry
            // a dictionary, even an empty one.
            foreach (var (varName, value) in solution.VariableValues.OrderBy(kvp => kvp.Key))
            {
                sb.AppendLine($"  {varName} = {value}");
            }
        }

        sb.AppendLine("\n⏱️ Performance:");
        sb.AppendLine($"  Solve Time: {solution.SolveTimeSeconds:F2} seconds");
        // Branches and conflicts are printed for every status, including unsolved ones.
        sb.AppendLine($"  Branches: {solution.NumBranches:N0}");
        sb.AppendLine($"  Conflicts: {solution.NumConflicts:N0}");

        return sb.ToString();
    }

    private static string FormatAssignmentSolution(AssignmentSolution solution, AssignmentProblem problem)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"=== Assignment Solution ===");
        sb.AppendLine($"Status: {solution.Status}");
        // Total cost prints for every status, but pairs only for Optimal. A result with any other
        // status shows a cost and no assignments.
        sb.AppendLine($"Total Cost: {solution.TotalCost}");

        if (solution.Status == AssignmentStatus.Optimal)
        {
            sb.AppendLine("\n👥 Worker Assignments:");
            foreach (var (worker, task) in solution.WorkerAssignments.OrderBy(kvp => kvp.Key))
            {
                // An index past the names array gets a generated label; for example, worker 3 with
                // only two names becomes Worker3. The cost is read straight from CostMatrix using
                // the same two indices.
                string workerName = worker < problem.WorkerNames.Length ? problem.WorkerNames[worker] : $"Worker{worker}";
                string taskName = task < problem.TaskNames.Length ? problem.TaskNames[task] : $"Task{task}";
                int cost = problem.CostMatrix[worker][task];
                sb.AppendLine($"  {workerName} → {taskName} (cost: {cost})");
            }
        }

        sb.AppendLine($"\n⏱️ Solve Time: {solution.SolveTimeMs:F2} ms");
        return sb.ToString();
    }

    private static string FormatSchedulingSolution(SchedulingSolution solution)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"=== Job Shop Scheduling Solution ===");
        sb.AppendLine($"Status: {solution.Status}");

        if (solution.Status == SchedulingStatus.Optimal || solution.Status == SchedulingStatus.Feasible)
        {
            sb.AppendLine($"Makespan: {solution.Makespan}");

            sb.AppendLine("\n📅 Task Schedule:");
            // Tasks from all machines are merged into one list in start-time order. OrderBy is
            // stable, so tasks that start together keep the dictionary's order.
            foreach (var (taskKey, schedule) in solution.TaskSchedules.OrderBy(kvp => kvp.Value.StartTime))
            {
                sb.AppendLine($"  {taskKey}: Machine {schedule.MachineId}, Time [{schedule.StartTime}-{schedule.EndTime}]");
            }
        }

        sb.AppendLine($"\n⏱️ Solve Time: {solution.SolveTimeMs:F2} ms");
        return sb.ToString();
    }

    private static string FormatPackingSolution(PackingSolution solution, BinPackingProblem? problem = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"=== Bin Packing Solution ===");
        sb.AppendLine($"Status: {solution.Status}");
        // Bins used and total value are printed before the status check, so they appear even for
        // failed solves.
        sb.AppendLine($"Bins Used: {solution.UsedBins}");
        sb.AppendLine($"Total Value: {solution.TotalValue}");

        if (solution.Status == PackingStatus.Optimal || solution.Status == PackingStatus.Feasible)
        {
            // Knapsack problem (single bin) - detailed format
            if (solution.UsedBins == 1 && solution.BinAssignments.Count == 1 && problem != null)
            {
                var usedBin = solution.BinAssignments.First();
                var packedItems = usedBin.Value.ToList();
                // The capacities used for utilization come from the first entry in problem.Bins,
                // not from the bin the solver actually filled.
                var binConfig = problem.Bins.FirstOrDefault();

                sb.AppendLine($"\n📦 Packed Items:");
                long totalWeight = 0;
                long totalVolume = 0;

                foreach (var itemId in packedItems)
                {
                    // Items are found by Id with a linear scan. A packed Id that is not among the
                    // problem's items is skipped and adds nothing to the totals.
                    var item = problem.Items.FirstOrDefault(i => i.Id == itemId);
                    if (item != null)
                    {
                        sb.AppendLine($"  ✓ {(string.IsNullOrEmpty(item.Name) ? item.Id : item.Name)}: value={item.Value}, weight={item.Weight}kg, volume={item.Volume}");
                        totalWeight += item.Weight;
                        totalVolume += item.Volume;
                    }
                }

                if (binConfig != null)
                {
                    // Example: 45 kg packed into a capacity of 60 shows 75.0%. A capacity of zero
                    // or less shows 0% instead of dividing by zero.
                    var weightPercent = binConfig.Capacity > 0 ? (totalWeight * 100.0) / binConfig.Capacity : 0;
                    var volumePercent = binConfig.VolumeCapacity > 0 ? (totalVolume * 100.0) / binConfig.VolumeCapacity : 0;
                    sb.AppendLine($"\n📊 Utilization: {totalWeight}/{binConfig.Capacity} kg ({weightPercent:F1}%), {totalVolume}/{binConfig.VolumeCapacity} volume ({volumePercent:F1}%)");
                }

                // Show unpacked items
                var unpackedItems = problem.Items.Where(i => !packedItems.Contains(i.Id)).ToList();
                // This list compares the problem's items against the packed Ids, separately from
                // solution.UnpackedItems. That second list is printed after the branches, so both
                // can appear.
                if (unpackedItems.Any())
                {
                    sb.AppendLine($"\n❌ Items Not Packed:");
                    foreach (var item in unpackedItems)
                    {
                        sb.AppendLine($"  ✗ {(string.IsNullOrEmpty(item.Name) ? item.Id : item.Name)}: value={item.Value}, weight={item.Weight}kg, volume={item.Volume}");
                    }
                }
            }
            // Simple single bin format (no problem context available)
            else if (solution.UsedBins == 1 && solution.BinAssignments.Count == 1)
            {
                // This layout is used when no problem is given, so weights can only come from
                // solution.ItemWeights.
                var usedBin = solution.BinAssignments.First();
                var packedItems = usedBin.Value.ToList();

                // Calculate total weight if item weights are available
                long totalWeight = 0;
                var packedWeights = new List<int>();

                if (solution.ItemWeights != null && solution.ItemWeights.Count > 0)
                {
                    foreach (var itemId in packedItems)
                    {
                        // Parse numeric ID from items like "item_0", "item_3", etc.
                        if (itemId.StartsWith("item_") && int.TryParse(itemId.Substring(5), out int itemIndex))
                        {
                            // An Id like item_3 maps to ItemWeights[3]. An index past the list, or
                            // an Id in any other form, is skipped and adds no weight.
                            if (itemIndex < solution.ItemWeights.Count)
                            {
                                var weight = solution.ItemWeights[itemIndex];
                                packedWeights.Add(weight);
                                totalWeight += weight;
                            }
                        }
                    }

                    // A total of zero suppresses the weight line, so all-zero weights look the
                    // same as missing ones.
                    if (totalWeight > 0)
                    {
                        sb.AppendLine($"Total weight: {totalWeight}");
                    }
                }

                sb.AppendLine($"Packed items: [{string.Join(", ", packedItems)}]");

                if (packedWeights.Count > 0)
                {
                    sb.AppendLine($"Packed weights: [{string.Join(", ", packedWeights)}]");
                }
            }
            // Bin packing (multiple bins) - existing format
            else
            {
                // Utilization is a fraction shown as a percentage with one decimal, so 0.853
                // prints as about 85.3%. Bins holding no items are left out of the list below.
                sb.AppendLine($"Utilization: {solution.Utilization:P1}");

                sb.AppendLine("\n📦 Bin Assignments:");
                foreach (var (bin, items) in solution.BinAssignments.Where(kvp => kvp.Value.Count > 0))
                {
                    sb.AppendLine($"  {bin}: {string.Join(", ", items)}");
                }
            }

            // UnpackedItems is read without a null check in every solved layout, so the solution
            // must always supply an array, possibly empty.
            if (solution.UnpackedItems.Length > 0)
            {
                sb.AppendLine($"\n⚠️ Unpacked Items: {string.Join(", ", solution.UnpackedItems)}");
            }
        }

        sb.AppendLine($"\n⏱️ Solve Time: {solution.SolveTimeMs:F2} ms");
        return sb.ToString();
    }

    private static string FormatRoutingSolution(RoutingSolution solution, bool verboseErrors = false)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"=== Vehicle Routing Solution ===");
        sb.AppendLine($"Status: {solution.Status}");
        // The totals print before the status check, so failed routings still show whatever totals
        // the solution carries.
        sb.AppendLine($"Total Distance: {solution.TotalDistance}");
        sb.AppendLine($"Total Time: {solution.TotalTime}");
        sb.AppendLine($"Vehicles Used: {solution.VehiclesUsed}");
        sb.AppendLine($"Total Cost: {solution.TotalCost:F2}");

        if (solution.Status == RoutingStatus.Optimal || solution.Status == RoutingStatus.Feasible)
        {
            sb.AppendLine("\n🚛 Vehicle Routes:");
            // Routes appear in the dictionary's enumeration order, not sorted by vehicle Id.
            foreach (var (vehicleId, route) in solution.Routes)
            {
                sb.AppendLine($"\n  📍 {vehicleId}:");
                sb.AppendLine($"     Route: {string.Join(" → ", route.LocationSequence)}");
                sb.AppendLine($"     Distance: {route.Distance}, Duration: {route.Duration}, Load: {route.Load}");
            }

            if (solution.UnservicedLocations.Length > 0)
            {
                sb.AppendLine($"\n⚠️ Unserviced Locations ({solution.UnservicedLocations.Length}): {string.Join(", ", solution.UnservicedLocations)}");
            }
        }
        else if (solution.Status == RoutingStatus.NotSolved && verboseErrors && solution.Diagnostics != null)
        {
            // Diagnostics appear only for NotSolved with the verbose flag set and a non-null
            // Diagnostics object. Any other failing status, or a run without VerboseErrors, shows
            // just the totals and the solve time.
            sb.AppendLine($"\n❌ Problem could not be solved");
            sb.AppendLine($"   Problem Type: {solution.Diagnostics.ProblemType}");
            sb.AppendLine($"   Depots: {solution.Diagnostics.DepotCount}");
            sb.AppendLine($"   Capacity: {solution.Diagnostics.CapacityAnalysis}");

            if (solution.Diagnostics.ConstraintIssues.Count > 0)
            {
                sb.AppendLine($"\n🔍 Issues Detected:");
                foreach (var issue in solution.Diagnostics.ConstraintIssues)
                {
                    sb.AppendLine($"   • {issue}");
                }
            }

            if (solution.Diagnostics.Suggestions.Count > 0)
            {
                sb.AppendLine($"\n💡 Suggestions:");
                foreach (var suggestion in solution.Diagnostics.Suggestions)
                {
                    sb.AppendLine($"   • {suggestion}");
                }
            }

            if (solution.Diagnostics.TimedOut)
            {
                sb.AppendLine($"\n⏰ Solver timed out - try increasing Options.TimeLimit");
            }
        }

        sb.AppendLine($"\n⏱️ Solve Time: {solution.SolveTimeMs:F2} ms");
        return sb.ToString();
    }

    private static string FormatNetworkFlowSolution(NetworkFlowSolution solution)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"=== Network Flow Solution ===");
        sb.AppendLine($"Status: {solution.Status}");

        // Any status other than Optimal skips the flow figures and goes straight to the solve
        // time.
        if (solution.Status == FlowStatus.Optimal)
        {
            if (solution.MaxFlow > 0)
                sb.AppendLine($"Maximum Flow: {solution.MaxFlow}");

            if (solution.TotalCost != 0)
                sb.AppendLine($"Total Cost: {solution.TotalCost:F2}");

            sb.AppendLine("\n🌊 Arc Flows:");
            // Arcs with zero flow are dropped and the rest are sorted by key, so a large network
            // lists only the arcs in use.
            foreach (var (arcKey, flow) in solution.ArcFlows.Where(kvp => kvp.Value > 0).OrderBy(kvp => kvp.Key))
            {
                sb.AppendLine($"  {arcKey}: {flow}");
            }
        }

        sb.AppendLine($"\n⏱️ Solve Time: {solution.SolveTimeMs:F2} ms");
        return sb.ToString();
    }

    private static string FormatPolygonPackingSolution(PolygonPackingSolution solution, PolygonPackingProblem problem)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"=== Polygon Packing Solution ===");
        sb.AppendLine($"Status: {solution.Status}");

        if (solution.Status == PolygonPackingStatus.Optimal || solution.Status == PolygonPackingStatus.Feasible)
        {
            sb.AppendLine($"📐 Box Size: {solution.BoxSize:F4}");
            
            // Width and height print separately only when they differ; for a square box, BoxSize
            // alone is shown.
            if (solution.BoxWidth != solution.BoxHeight)
                sb.AppendLine($"   Width: {solution.BoxWidth:F4}, Height: {solution.BoxHeight:F4}");

            sb.AppendLine($"📊 Packing Efficiency: {solution.PackingEfficiency:P2}");

            // The gap prints only when the solver supplied one; P2 turns 0.015 into about 1.50%.
            if (solution.OptimalityGap.HasValue)
                sb.AppendLine($"⚠️ Gap to optimal: {solution.OptimalityGap.Value:P2}");

            sb.AppendLine($"\n🎄 Polygon Placements ({solution.Placements.Length} items):");
            foreach (var placement in solution.Placements.OrderBy(x => x.Index))
            {
                sb.AppendLine($"  [{placement.Index}] Position: ({placement.X:F4}, {placement.Y:F4}), Rotation: {placement.Rotation}°");
            }

            // JSON format for easy copying
            sb.AppendLine($"\n📋 Submission Format (JSON):");
            sb.AppendLine("[");
            for (int i = 0; i < solution.Placements.Length; i++)
            {
                var p = solution.Placements[i];
                // A comma follows every entry except the last, so the text forms a JSON array. The
                // doubled braces in the interpolated string produce literal braces.
                string comma = i < solution.Placements.Length - 1 ? "," : "";
                sb.AppendLine($"  {{\"x\": {p.X:F6}, \"y\": {p.Y:F6}, \"rotation\": {p.Rotation}}}{comma}");
            }
            sb.AppendLine("]");
        }
        else if (!string.IsNullOrEmpty(solution.ErrorMessage))
        {
            // Without a solved status, the error line appears only when a message exists;
            // otherwise the report goes from status straight to timing.
            sb.AppendLine($"❌ Error: {solution.ErrorMessage}");
        }

        sb.AppendLine($"\n⏱️ Solve Time: {solution.SolveTimeSeconds:F2}s");
        sb.AppendLine($"🔍 Branches: {solution.NumBranches:N0}, Conflicts: {solution.NumConflicts:N0}");
        return sb.ToString();
    }

    private static string FormatShapleyResult(ShapleyValueResult result)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"=== 🎲 Shapley Value Computation ===");
        sb.AppendLine($"Status: {result.Status}");

        // PartialSuccess is handled like Success here, so incomplete results still print their
        // values and properties.
        if (result.Status == ShapleyStatus.Success || result.Status == ShapleyStatus.PartialSuccess)
        {
            sb.AppendLine($"Players: {result.NumPlayers}");
            sb.AppendLine($"Method: {result.MethodUsed}");
            sb.AppendLine($"Permutations/Samples Evaluated: {result.PermutationsEvaluated:N0}");

            sb.AppendLine("\n📊 Shapley Values:");
            foreach (var (player, value) in result.ShapleyValues.OrderByDescending(kvp => kvp.Value))
            {
                // Each share is taken against the grand coalition value, so 25 out of 60 prints as
                // 41.7%. When that value is zero or below, every player shows 0%.
                double percentage = result.TotalValue > 0 ? (value / result.TotalValue) * 100 : 0;
                sb.AppendLine($"  {player}: {value:F4} ({percentage:F1}% of total)");
            }

            sb.AppendLine($"\n💰 Grand Coalition Value: {result.TotalValue:F4}");
            // When efficiency fails, the printed figure is the EfficiencyError reported by the
            // service, to six decimals.
            sb.AppendLine($"✓ Efficiency Property: {(result.Efficiency ? "✅ Satisfied" : $"❌ Error: {result.EfficiencyError:F6}")}");

            if (result.ConfidenceIntervals != null && result.ConfidenceIntervals.Count > 0)
            {
                sb.AppendLine($"\n📈 95% Confidence Intervals:");
                // Intervals are ordered by each player's Shapley value, looked up by key. A player
                // with an interval but no Shapley value throws here, and the tool's catch turns
                // that into an error string.
                foreach (var (player, (lower, upper)) in result.ConfidenceIntervals.OrderByDescending(kvp => result.ShapleyValues[kvp.Key]))
                {
                    sb.AppendLine($"  {player}: [{lower:F4}, {upper:F4}]");
                }
            }

            if (result.Properties != null)
            {
                sb.AppendLine($"\n🔍 Game Properties:");
                sb.AppendLine($"  Superadditive: {(result.Properties.IsSuperadditive ? "✅ Yes" : "❌ No")}");
                sb.AppendLine($"  Monotonic: {(result.Properties.IsMonotonic ? "✅ Yes" : "❌ No")}");
                sb.AppendLine($"  Convex: {(result.Properties.IsConvex ? "✅ Yes" : "❌ No")}");
                // A false core flag prints as Unknown rather than No.
                sb.AppendLine($"  Non-empty Core: {(result.Properties.HasNonEmptyCore ? "✅ Yes" : "⚠️ Unknown")}");
                sb.AppendLine($"  Total Synergy: {result.Properties.TotalSynergy:F4}");

                if (result.Properties.Violations.Count > 0)
                {
                    sb.AppendLine($"\n⚠️ Property Violations:");
                    foreach (var violation in result.Properties.Violations)
                    {
                        sb.AppendLine($"  • {violation}");
                    }
                }
            }

            if (result.Details != null && result.Details.MarginalContributions.Count > 0)
            {
                sb.AppendLine($"\n📋 Marginal Contributions (Sample):");
                // Only the first three players are shown, with five contributions each and a count
                // of the rest. For example, 12 contributions print five lines followed by "... (7
                // more contributions)".
                foreach (var (player, contributions) in result.Details.MarginalContributions.Take(3))
                {
                    sb.AppendLine($"  {player}:");
                    foreach (var contrib in contributions.Take(5))
                    {
                        sb.AppendLine($"    {contrib.CoalitionBefore} → +{player}: {contrib.ValueBefore:F2} → {contrib.ValueAfter:F2} (Δ={contrib.Contribution:F2})");
                    }
                    if (contributions.Count > 5)
                    {
                        sb.AppendLine($"    ... ({contributions.Count - 5} more contributions)");
                    }
                }
            }
        }
        else
        {
            sb.AppendLine($"❌ Error: {result.ErrorMessage}");
        }

        sb.AppendLine($"\n⏱️ Compute Time: {result.ComputeTimeMs:F2} ms");
        return sb.ToString();
    }

    private static string FormatBanzhafResult(BanzhafPowerIndexResult result)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"=== 🗳️ Banzhaf Power Index ===");
        sb.AppendLine($"Status: {result.Status}");

        if (result.Status == ShapleyStatus.Success)
        {
            sb.AppendLine($"Total Swing Votes: {result.TotalSwings}");

            sb.AppendLine("\n📊 Power Indices:");
            foreach (var (player, power) in result.PowerIndices.OrderByDescending(kvp => kvp.Value))
            {
                // A player with an index but no swing count is shown with 0 swings.
                int swings = result.SwingCounts.GetValueOrDefault(player, 0);
                sb.AppendLine($"  {player}: {power:P2} (swings: {swings})");
            }

            // With normalized indices that sum to 1, a player at 0.999 or above is listed as
            // holding all the power, and one below 0.001 as a dummy; for example, 0.0004 lists as
            // a dummy.
            var dictators = result.PowerIndices.Where(kvp => kvp.Value >= 0.999).Select(kvp => kvp.Key).ToList();
            var dummies = result.PowerIndices.Where(kvp => kvp.Value < 0.001).Select(kvp => kvp.Key).ToList();

            if (dictators.Count > 0)
                sb.AppendLine($"\n👑 Dictator(s): {string.Join(", ", dictators)}");
            if (dummies.Count > 0)
                sb.AppendLine($"\n🚫 Dummy Player(s): {string.Join(", ", dummies)}");
        }
        else
        {
            sb.AppendLine($"❌ Error: {result.ErrorMessage}");
        }

        sb.AppendLine($"\n⏱️ Compute Time: {result.ComputeTimeMs:F2} ms");
        return sb.ToString();
    }
}
