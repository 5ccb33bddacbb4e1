/*
 * Plain data shapes for portfolio problems: a covariance matrix or factor loadings with per-asset
 * risks, expected returns keyed by string, and asset names. They only hold values and have no
 * validation or logic.
 */
namespace LP.Tools;

public class CovarianceProblem
{
    /// <summary>
    /// This starts null despite its non-nullable type, so it must be assigned before it is read.
    /// </summary>
    public double[][] Sigma { get; set; } = null!;
    public Dictionary<string, double> Mu { get; set; } = new();
    public string[] AssetNames { get; set; } = Array.Empty<string>();
    public double TargetReturn { get; set; }
    /// <summary>
    /// Callers that never set this get true.
    /// </summary>
    public bool LongOnly { get; set; } = true;
}

public class EfficientFrontierRequest : CovarianceProblem
{
    public int Points { get; set; } = 20;
}

public class MarkowitzSample
{
    public double[][] CovarianceMatrix { get; set; } = null!;
    public Dictionary<string, double> ExpectedReturns { get; set; } = new();
    public string[] AssetNames { get; set; } = Array.Empty<string>();
}


public class FullCovarianceSample
{
    public double[][] FactorLoadings { get; set; } = null!; 
    public Dictionary<string, double> SpecificRisks { get; set; } = new();
    public Dictionary<string, double> ExpectedReturns { get; set; } = new();
    public string[] AssetNames { get; set; } = Array.Empty<string>();
}
