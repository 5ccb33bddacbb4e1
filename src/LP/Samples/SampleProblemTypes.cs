namespace LP.Samples;

/// <summary>
/// Sample linear problem types
/// </summary>
public enum SampleProblemType
{
    ProductionPlanning,
    DietOptimization,
    TransportationProblem,
    PortfolioOptimization
}

/// <summary>
/// Sample quadratic problem types
/// </summary>
public enum SampleQpProblemType
{
    DiagonalPortfolioOptimization,
    QuadraticCostMinimization,
    RiskMinimization
}
