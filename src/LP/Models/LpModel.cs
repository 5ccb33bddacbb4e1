/*
 * Plain data shapes for linear and quadratic optimisation problems, with defaults so that an empty
 * instance is usable. Objectives and constraints store coefficients in string-keyed dictionaries.
 * QpProblem and FullQuadraticObjective extend the linear types through inheritance, while
 * FullMatrixQpProblem stands apart with its own lists of variables and constraints and its own
 * objective.
 */
namespace LP.Models;

public class LpProblem
{
    public Variable[] Variables { get; set; } = [];
    public Objective Objective { get; set; } = new();
    public LpConstraint[] Constraints { get; set; } = [];
    /// <summary>
    /// Unlike the other members, this is nullable, so a problem can carry no solver options at all.
    /// </summary>
    public SolverOptions? Options { get; set; }
}

public class QpProblem : LpProblem
{
    /// <summary>
    /// The new modifier hides the base property rather than overriding it, so code that holds the
    /// object as an LpProblem reads the base Objective, which is a separate value from this one.
    /// </summary>
    public new QuadraticObjective Objective { get; set; } = new();
}

public class Variable
{
    public string Name { get; set; } = string.Empty;
    public double LowerBound { get; set; }
    /// <summary>
    /// LowerBound defaults to 0, so a variable with no bounds set ranges from 0 to 1e9.
    /// </summary>
    public double UpperBound { get; set; } = 1e9;
    public VariableType Type { get; set; }
}

public class Objective
{
    public ObjectiveType Type { get; set; }
    public Dictionary<string, double> Coefficients { get; set; } = [];
}

public class QuadraticObjective : Objective
{
    public Dictionary<string, double> QuadraticCoefficients { get; set; } = [];
    public double RiskAversionParameter { get; set; } = 1.0;
}

public class LpConstraint
{
    public string Name { get; set; } = string.Empty;
    public Dictionary<string, double> Coefficients { get; set; } = [];
    public ConstraintOperator Operator { get; set; }
    public double RightHandSide { get; set; }
}

public class SolverOptions
{
    public string Solver { get; set; } = "GLOP";
    public double TimeLimit { get; set; } = 300.0;
    public double RelativeGapTolerance { get; set; } = 1e-4;
    public bool ComputeDuals { get; set; } = true;
    public bool Presolve { get; set; } = true;
}

/// <summary>
/// Quadratic problem with a full covariance matrix (portfolio optimisation)
/// </summary>
public class FullMatrixQpProblem
{
    public Variable[] Variables { get; set; } = [];
    public LpConstraint[] Constraints { get; set; } = [];
    public FullQuadraticObjective Objective { get; set; } = new();
    public QuadraticSolverOptions SolverOptions { get; set; } = new();
}

/// <summary>
/// Objective with a full covariance matrix; clients send it as CovarianceMatrixJagged.
/// </summary>
public class FullQuadraticObjective : QuadraticObjective
{
    /// <summary>
    /// System.Text.Json skips this two-dimensional array, so it is neither read nor written during
    /// serialisation; the jagged form below carries the matrix.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double[,]? CovarianceMatrix { get; set; }
    public double[][]? CovarianceMatrixJagged { get; set; }
    public Dictionary<string, double> ExpectedReturns { get; set; } = new();
    public string[] AssetNames { get; set; } = [];
    /// <summary>
    /// Null means that no target return is set.
    /// </summary>
    public double? TargetReturn { get; set; }
    public QuadraticProblemType ProblemType { get; set; }
}

public class QuadraticSolverOptions
{
    /// <summary>Auto lets the tool choose the solver.</summary>
    public QuadraticSolver PreferredSolver { get; set; } = QuadraticSolver.Auto;
    public bool LongOnly { get; set; } = true;
}
