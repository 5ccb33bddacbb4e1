using System.Text.Json;
using System.Text.Json.Serialization;

namespace LP.Models.Constraint;

// === Constraint Programming Problem ===

/// <summary>
/// Constraint Programming problem definition
/// </summary>
public class ConstraintProblem
{
    public CpVariable[] Variables { get; set; } = [];
    public CpConstraint[] Constraints { get; set; } = [];
    public CpObjective? Objective { get; set; }
    public CpSolverOptions Options { get; set; } = new();
}

/// <summary>
/// A CP variable. An empty Domain means LowerBound..UpperBound; two values on a variable that is
/// not Discrete are a range; any other Domain lists the allowed values.
/// </summary>
public class CpVariable
{
    public string Name { get; set; } = string.Empty;
    public CpVariableType Type { get; set; }
    public long LowerBound { get; set; }
    public long UpperBound { get; set; }
    public long[] Domain { get; set; } = [];
}

/// <summary>
/// A single constraint over the problem's variables
/// </summary>
public class CpConstraint
{
    public CpConstraintType Type { get; set; }
    public string Name { get; set; } = string.Empty;

    // For Linear constraints
    public Dictionary<string, long> Coefficients { get; set; } = new();
    /// <summary>
    /// Defaults to Equal, so a linear constraint with no operator given becomes an equality against
    /// Target.
    /// </summary>
    public CpConstraintOperator Operator { get; set; } = CpConstraintOperator.Equal;
    public long Target { get; set; }

    // For AllDifferent constraint
    public string[] VariableNames { get; set; } = [];

    // For 2D Geometric constraints
    public Rectangle2DItem[]? Rectangles { get; set; }

    // For MaxOf/MinOf constraints
    public string? ResultVariable { get; set; }
    /// <summary>
    /// Each entry evaluates to its Constant plus the weighted sum of its variables, and
    /// ResultVariable is the variable these expressions are tied to.
    /// </summary>
    public LinearExpression[]? Expressions { get; set; }

    // Additional parameters
    public Dictionary<string, object> Parameters { get; set; } = new();
}

/// <summary>
/// Constraint types for Constraint Programming
/// </summary>
public enum CpConstraintType
{
    LinearConstraint,
    AllDifferent,
    Circuit,
    Inverse,
    Table,
    Automaton,
    Reservoir,

    // Task Scheduling Constraints
    Cumulative,
    NoOverlap,
    NoOverlap2D,

    // Global Constraints
    MaxOf,
    MinOf,
    Element,
    Modulo,
    Division,
    Abs,

    // 2D Placement Constraints
    BoundingBox
}

/// <summary>
/// Constraint comparison operators for CP
/// </summary>
public enum CpConstraintOperator
{
    LessThanOrEqual,
    Equal,
    GreaterThanOrEqual
}

/// <summary>
/// Variable types for CP
/// </summary>
public enum CpVariableType
{
    Integer,
    Boolean,
    Discrete
}

/// <summary>
/// Rectangle for 2D No-Overlap constraints
/// </summary>
public class Rectangle2DItem
{
    /// <summary>
    /// X coordinate variable name (or fixed value if XVar is empty)
    /// </summary>
    public string XVar { get; set; } = string.Empty;

    /// <summary>
    /// Y coordinate variable name (or fixed value if YVar is empty)
    /// </summary>
    public string YVar { get; set; } = string.Empty;

    /// <summary>
    /// Width (fixed value)
    /// </summary>
    public long Width { get; set; }

    /// <summary>
    /// Height (fixed value)
    /// </summary>
    public long Height { get; set; }

    /// <summary>
    /// Width variable name (if Width is computed from a variable)
    /// </summary>
    public string? WidthVar { get; set; }

    /// <summary>
    /// Height variable name (if Height is computed from a variable)
    /// </summary>
    public string? HeightVar { get; set; }

    /// <summary>
    /// Optional label for identification
    /// </summary>
    public string? Label { get; set; }
}

/// <summary>
/// Linear expression for MaxOf/MinOf constraints
/// Represents: constant + sum(coefficient[i] * variable[i])
/// </summary>
public class LinearExpression
{
    /// <summary>
    /// Constant term
    /// </summary>
    public long Constant { get; set; }

    /// <summary>
    /// Variable coefficients (variable name -> coefficient)
    /// </summary>
    public Dictionary<string, long> Coefficients { get; set; } = new();
}

/// <summary>
/// CP objective definition
/// </summary>
public class CpObjective
{
    /// <summary>
    /// Minimize or maximize
    /// </summary>
    public ObjectiveType Type { get; set; }

    /// <summary>
    /// Variable coefficients (variable name -> coefficient)
    /// </summary>
    public Dictionary<string, long> Coefficients { get; set; } = new();
}

// === CP-SAT Configuration ===

/// <summary>
/// CP-SAT solver options
/// </summary>
public class CpSolverOptions
{
    /// <summary>
    /// Time limit in seconds
    /// </summary>
    public double TimeLimit { get; set; } = 30.0;

    /// <summary>
    /// Number of parallel threads (null for auto)
    /// </summary>
    public int? NumSearchWorkers { get; set; }

    /// <summary>
    /// Find multiple solutions
    /// </summary>
    public int SolutionLimit { get; set; } = int.MaxValue;

    /// <summary>
    /// Enable solution enumeration
    /// </summary>
    public bool EnumerateAllSolutions { get; set; }
}

// === CP-SAT Results ===

/// <summary>
/// CP-SAT solver result
/// </summary>
public class CpSolution
{
    /// <summary>
    /// Solution status
    /// </summary>
    public CpSolutionStatus Status { get; set; }

    /// <summary>
    /// Variable values (variable name -> value)
    /// </summary>
    public Dictionary<string, long> VariableValues { get; set; } = new();

    /// <summary>
    /// Objective value (if optimization problem)
    /// </summary>
    public long ObjectiveValue { get; set; }

    /// <summary>
    /// Solving time in seconds
    /// </summary>
    public double SolveTimeSeconds { get; set; }

    /// <summary>
    /// Number of search branches
    /// </summary>
    public int NumBranches { get; set; }

    /// <summary>
    /// Number of conflicts encountered
    /// </summary>
    public int NumConflicts { get; set; }

    /// <summary>
    /// Error message (if applicable)
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// CP solution status
/// </summary>
public enum CpSolutionStatus
{
    /// <summary>
    /// Unknown is the first member, so it is the default value of an unset Status.
    /// </summary>
    Unknown,
    ModelInvalid,
    Feasible,
    Infeasible,
    Optimal
}

// === Parameterized CP Problem (DSL format) ===

/// <summary>
/// 自然言語から生成される汎用的な制約充足問題（DSL形式）
/// </summary>
public class ParameterizedCpProblem
{
    /// <summary>
    /// Keys are group names that ConstraintTemplate.Over refers to.
    /// </summary>
    public Dictionary<string, VariableGroup> Variables { get; set; } = new();
    public ConstraintTemplate[] Constraints { get; set; } = [];
    public ParameterizedObjective? Objective { get; set; }
    public CpSolverOptions Options { get; set; } = new();
}

/// <summary>
/// 変数グループ定義（JSON-LP準拠）
/// </summary>
public class VariableGroup
{
    /// <summary>
    /// This is the number of variables in the group, and Domain gives the value range they share.
    /// </summary>
    public int Count { get; set; }
    /// <summary>1-based indexing. "both" = x_{j,i} form with bidirectional domain</summary>
    public string? Indexing { get; set; }
    /// <summary>
    /// Accepts either [min, max] or {"min": x, "max": y} when reading.
    /// </summary>
    [JsonConverter(typeof(FlexibleDomainConverter))]
    public long[] Domain { get; set; } = [];
}

/// <summary>
/// Flexible domain converter that handles both array format [min, max] and object format {"min": x, "max": y}
/// </summary>
public class FlexibleDomainConverter : JsonConverter<long[]>
{
    /// <summary>
    /// Returns a two-element [min, max] array when the JSON is usable and an empty array otherwise,
    /// so callers must check the length before indexing.
    /// </summary>
    public override long[] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null becomes an empty domain, not a null array, which keeps the non-null contract
        // of VariableGroup.Domain.
        if (reader.TokenType == JsonTokenType.Null)
        {
            return [];
        }

        // The array form is copied as written, with no length check: [5] gives one element and [1,
        // 2, 3] gives three.
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            // Array format: [0, 100]
            var list = new List<long>();
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                // Tokens that are not numbers, such as strings or booleans, are skipped silently
                // rather than rejected.
                if (reader.TokenType == JsonTokenType.Number)
                {
                    // GetInt64 throws when the number is fractional or out of Int64 range, for
                    // example 1.5, so such a domain fails deserialization.
                    list.Add(reader.GetInt64());
                }
            }
            return list.ToArray();
        }

        // The object form produces a pair only from its "min" and "max" fields, and there is no
        // check that min is less than or equal to max.
        if (reader.TokenType == JsonTokenType.StartObject)
        {
            // Object format: {"min": 0, "max": 100}
            long? min = null, max = null;
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                if (reader.TokenType == JsonTokenType.PropertyName)
                {
                    // Lower-casing makes the key match case-insensitive, so "Min", "MIN" and "min"
                    // are all accepted.
                    var propName = reader.GetString()?.ToLowerInvariant();
                    // Moves the reader onto the property value so its type can be tested.
                    reader.Read();
                    if (propName == "min" && reader.TokenType == JsonTokenType.Number)
                    {
                        min = reader.GetInt64();
                    }
                    else if (propName == "max" && reader.TokenType == JsonTokenType.Number)
                    {
                        max = reader.GetInt64();
                    }
                    else
                    {
                        // Any other value, nested ones too, is passed over whole.
                        reader.Skip();
                    }
                }
            }
            // If either bound is missing or is not a number, the result is empty; a partial range
            // is never returned.
            if (min.HasValue && max.HasValue)
            {
                return [min.Value, max.Value];
            }
            return [];
        }

        // Any other top-level token, such as a bare number or string, yields an empty domain.
        return [];
    }

    /// <summary>
    /// Always writes the array form, so {"min": 0, "max": 100} read in comes back out as [0, 100].
    /// </summary>
    public override void Write(Utf8JsonWriter writer, long[] value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, options);
    }
}

/// <summary>
/// 制約テンプレート（JSON-LP準拠）
/// </summary>
public class ConstraintTemplate
{
    /// <summary>Variable group name (e.g., "assignment", "x")</summary>
    public string? Over { get; set; }
    /// <summary>Index pattern (e.g., "row[i]!=row[j]", "i,j", "row(j)=i")</summary>
    public string? Pattern { get; set; }
    /// <summary>Constraint type: AllDifferent, LinearEquality, Element, Inverse, Modulo, Cumulative, etc.</summary>
    public string Type { get; set; } = string.Empty;
    /// <summary>Comparison operator: "=", "!=", "&lt;", "&lt;=", "&gt;", "&gt;="</summary>
    public string? Operator { get; set; }
    /// <summary>Value for comparison constraints (JSON-LP style)</summary>
    public long Value { get; set; }
    /// <summary>Target variable for Element-type constraints</summary>
    public string? Variable { get; set; }
    /// <summary>Human-readable explanation</summary>
    public string? Note { get; set; }
    // Legacy fields (kept for backward compatibility)
    public long Target { get; set; }
    /// <summary>
    /// Defaults to 1 when the JSON omits it.
    /// </summary>
    public int MinGap { get; set; } = 1;
}

/// <summary>
/// 目的関数定義（DSL形式）
/// </summary>
public class ParameterizedObjective
{
    /// <summary>
    /// Holds the objective as a string; when both this and Minimize are set, which one wins depends
    /// on the consumer.
    /// </summary>
    public string? Maximize { get; set; }
    public string? Minimize { get; set; }
}
