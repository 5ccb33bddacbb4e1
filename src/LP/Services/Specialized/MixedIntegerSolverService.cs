/*
 * Prepares integer and binary linear programs and hands them to a general LP solver service,
 * choosing a solver name in the problem's options first. SolveBinaryProgramAsync forces every
 * variable to binary and then runs SolveAsync, which fills in the options and solver before
 * delegating. AnalyzeAsync only counts variable types and builds a text report; it does not solve
 * anything.
 */
using System.Linq;
using System.Threading.Tasks;
using LP.Models;
using Microsoft.Extensions.Logging;

namespace LP.Services.Specialized;

/// <summary>
/// Service for solving Mixed Integer and Binary Integer Programming problems.
/// </summary>
public class MixedIntegerSolverService : IMixedIntegerSolverService
{
    private readonly Microsoft.Extensions.Logging.ILogger<MixedIntegerSolverService> _logger;
    private readonly ILpSolverService _lpSolverService;

    public MixedIntegerSolverService(
        Microsoft.Extensions.Logging.ILogger<MixedIntegerSolverService> logger,
        ILpSolverService lpSolverService)
    {
        _logger = logger;
        _lpSolverService = lpSolverService;
    }

    public async Task<LpSolution> SolveAsync(LpProblem problem)
    {
        // Check if problem actually has integer/binary variables
        var hasIntegerVars = problem.Variables.Any(v => v.Type != VariableType.Continuous);

        // Continuous-only problems are still solved; they only produce a warning.
        if (!hasIntegerVars)
        {
            _logger.LogWarning("MixedIntegerSolverService called for continuous-only problem");
        }

        // Configure for MIP solving
        if (problem.Options == null)
        {
            // Options is created on the caller's own problem object, so the chosen solver stays on
            // it after the call.
            problem.Options = new SolverOptions();
        }

        // Prefer CBC for binary, SCIP for general MIP
        if (string.IsNullOrEmpty(problem.Options.Solver) || problem.Options.Solver == "GLOP")
        {
            // Auto-select solver based on variable types
            var allBinary = problem.Variables.All(v => v.Type == VariableType.Binary || v.Type == VariableType.Continuous);
            // Only an empty or "GLOP" solver is replaced. Continuous variables count as
            // compatible, so 3 binary and 2 continuous picks CBC, while a single Integer variable
            // picks SCIP.
            problem.Options.Solver = allBinary ? "CBC" : "SCIP";
        }

        _logger.LogInformation("Solving MIP problem with {Solver} solver", problem.Options.Solver);
        return await _lpSolverService.SolveAsync(problem);
    }

    public async Task<LpSolution> SolveBinaryProgramAsync(LpProblem problem)
    {
        // Ensure all variables are binary
        foreach (var variable in problem.Variables)
        {
            // This overwrites type and bounds on the caller's variables, so SolveAsync will then
            // pick CBC unless another non-GLOP solver is already set.
            variable.Type = VariableType.Binary;
            variable.LowerBound = 0;
            variable.UpperBound = 1;
        }

        return await SolveAsync(problem);
    }

    public Task<string> AnalyzeAsync(LpProblem problem)
    {
        var result = new System.Text.StringBuilder();
        result.AppendLine("=== Mixed Integer Programming Analysis ===");

        var integerVars = problem.Variables.Count(v => v.Type == VariableType.Integer);
        var binaryVars = problem.Variables.Count(v => v.Type == VariableType.Binary);
        var continuousVars = problem.Variables.Count(v => v.Type == VariableType.Continuous);

        result.AppendLine($"Variables: {problem.Variables.Length}");
        result.AppendLine($"  Integer: {integerVars}");
        result.AppendLine($"  Binary: {binaryVars}");
        result.AppendLine($"  Continuous: {continuousVars}");
        result.AppendLine($"Constraints: {problem.Constraints.Length}");

        // Provide complexity assessment
        var complexity = "Unknown";
        if (binaryVars > 0 && integerVars == 0)
        {
            // 20 binary gives Low, 21 to 50 gives Medium, and 51 or more gives High. With no
            // binary and no integer variables, the label stays "Unknown".
            complexity = binaryVars <= 20 ? "Low (Binary)" : binaryVars <= 50 ? "Medium (Binary)" : "High (Binary)";
        }
        else if (integerVars > 0)
        {
            // Any integer variable wins over binary ones, so 5 binary and 12 integer gives "High
            // (Integer)".
            complexity = integerVars <= 10 ? "Medium (Integer)" : "High (Integer)";
        }

        result.AppendLine($"\n📊 Problem Complexity: {complexity}");

        // Recommend solver
        if (binaryVars > continuousVars + integerVars)
        {
            // This is a strict majority test, unlike SolveAsync's all-binary test: 4 binary
            // against 2 continuous plus 2 integer gives CBC, but a 4-to-4 tie falls through to
            // SCIP.
            result.AppendLine("\n💡 Recommended: CBC solver for binary-dominated problems");
        }
        else
        {
            result.AppendLine("\n💡 Recommended: SCIP solver for mixed integer problems");
        }

        // The work is synchronous and is wrapped in an already completed task.
        return Task.FromResult(result.ToString());
    }
}
