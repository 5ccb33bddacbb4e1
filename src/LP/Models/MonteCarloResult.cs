namespace LP.Models;

/// <summary>
/// Outcome of a Monte Carlo pricing or risk run: the estimate, its confidence band, and the tail
/// of the scenario distribution.
/// </summary>
public class MonteCarloResult
{
    public double Price { get; set; }
    public double StandardError { get; set; }
    public double ConfidenceLevel { get; set; }
    public double LowerBound { get; set; }
    public double UpperBound { get; set; }
    public int NumberOfScenarios { get; set; }
    public TimeSpan ComputationTime { get; set; }
    public List<double> ScenarioResults { get; set; } = new();
    public double VaR_95 { get; set; }
    public double VaR_99 { get; set; }
    public double ExpectedShortfall_95 { get; set; }
    public double ExpectedShortfall_99 { get; set; }
}
