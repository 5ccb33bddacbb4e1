namespace LP.Models;

/// <summary>
/// Clustering method
/// </summary>
public enum ClusteringMethod
{
    KMeans
}

/// <summary>
/// Constraint comparison operators
/// </summary>
public enum ConstraintOperator
{
    LessThanOrEqual,
    Equal,
    GreaterThanOrEqual
}

/// <summary>
/// Forecasting method
/// </summary>
public enum ForecastMethod
{
    SSA,
    MovingAverage,
    Naive
}

/// <summary>
/// Objective direction
/// </summary>
public enum ObjectiveType
{
    Minimize,
    Maximize
}

/// <summary>
/// Quadratic problem type
/// </summary>
public enum QuadraticProblemType
{
    General,
    PortfolioOptimization,
    DiagonalRisk,
    FactorModel,
    RGMOptimization
}

/// <summary>
/// Quadratic solver selection
/// </summary>
public enum QuadraticSolver
{
    Auto,
    PDLP,
    OSQP,
    Analytical,
    PDQP,
    InteriorPoint,
    SQP
}

/// <summary>
/// Revenue growth management objective
/// </summary>
public enum RGMObjective
{
    Profit,
    Revenue,
    Volume,
    MarketShare,
    WeightedMultiObjective
}

/// <summary>
/// Solution status
/// </summary>
public enum SolutionStatus
{
    /// <summary>
    /// NotSolved marks a result for which no solve produced a status.
    /// </summary>
    Optimal,
    Feasible,
    Infeasible,
    Unbounded,
    Abnormal,
    NotSolved
}

/// <summary>
/// Time series analysis type
/// </summary>
public enum TimeSeriesAnalysisType
{
    Decomposition,
    AnomalyDetection,
    ChangePointDetection,
    AutoCorrelation,
    Full
}

/// <summary>
/// Variable type
/// </summary>
public enum VariableType
{
    Continuous,
    Integer,
    Binary
}
