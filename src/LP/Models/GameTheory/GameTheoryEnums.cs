namespace LP.Models.GameTheory;

/// <summary>
/// Shapley value computation method
/// </summary>
public enum ShapleyMethod
{
    /// <summary>
    /// Auto is the first member and therefore the default value.
    /// </summary>
    Auto,
    ExactEnumeration,
    MonteCarlo,
    DirectFormula
}

/// <summary>
/// Shapley value computation status
/// </summary>
public enum ShapleyStatus
{
    Success,
    PartialSuccess,
    InvalidInput,
    ComputationError,
    Timeout
}
