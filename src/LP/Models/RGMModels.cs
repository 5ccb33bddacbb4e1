using System.Text.Json.Serialization;

namespace LP.Models;

/// <summary>
/// A product of a revenue growth management portfolio. Prices are per unit; demand and volume are
/// weekly units; elasticities are constant (e.g. -1.8: a 1% price rise costs 1.8% of demand).
/// </summary>
public class RGMProduct
{
    public string SKU { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public double CurrentPrice { get; set; }
    /// <summary>0 means unset.</summary>
    public double MinPrice { get; set; }
    /// <summary>0 means unset.</summary>
    public double MaxPrice { get; set; }
    public double CurrentVolume { get; set; }
    public double BaselineDemand { get; set; }
    /// <summary>Margin as a fraction of the price, e.g. 0.35.</summary>
    public double Margin { get; set; }
    public double UnitCost { get; set; }
    public double PriceElasticity { get; set; }
    /// <summary>Relative standard deviation of the elasticity, e.g. 0.1 for ±10%.</summary>
    public double ElasticityUncertainty { get; set; }
    public double SeasonalityFactor { get; set; } = 1.0;
    /// <summary>Chance that a competitor follows a price change.</summary>
    public double CompetitiveResponseProbability { get; set; }
    /// <summary>Other SKU -> elasticity of this product's demand to that SKU's price.</summary>
    public Dictionary<string, double> CrossElasticities { get; set; } = new();
    /// <summary>Competitor name -> that competitor's price for this product.</summary>
    public Dictionary<string, double> CompetitorPrices { get; set; } = new();
    public Dictionary<string, object> Attributes { get; set; } = new();
}

public class RGMConstraints
{
    public double MinMargin { get; set; }
    /// <summary>Largest price rise as a fraction; applied only when above 0.</summary>
    public double MaxPriceIncrease { get; set; }
    public double MinVolumeRetention { get; set; }
    /// <summary>Category -> volume limit.</summary>
    public Dictionary<string, double> CategoryLimits { get; set; } = new();
}

public class RGMProblem
{
    public List<RGMProduct> Products { get; set; } = new();
    /// <summary>n×n in Products order; null means no cross effects.</summary>
    [JsonConverter(typeof(Matrix2DJsonConverter))]
    public double[,]? CannibalizationMatrix { get; set; }
    /// <summary>SKU -> competitor price.</summary>
    public Dictionary<string, double> CompetitorPrices { get; set; } = new();
    public RGMConstraints Constraints { get; set; } = new();
    public RGMObjective TargetKPI { get; set; }
}

/// <summary>
/// A pricing strategy: prices and promotions per SKU, judged over TimeHorizon weeks.
/// </summary>
public class RGMStrategy
{
    public Dictionary<string, double> ProposedPrices { get; set; } = new();
    /// <summary>SKU -> promotion discount as a fraction of the price.</summary>
    public Dictionary<string, double> PromotionDiscounts { get; set; } = new();
    /// <summary>SKU -> promotion length in weeks, from the first week.</summary>
    public Dictionary<string, int> PromotionDurations { get; set; } = new();
    /// <summary>Annual discount rate for the NPV.</summary>
    public double DiscountRate { get; set; }
    public int TimeHorizon { get; set; } = 52;
    /// <summary>Confidence level: the accepted chance of a loss is 1 - RiskTolerance.</summary>
    public double RiskTolerance { get; set; } = 0.95;
}

public class RGMMarketAssumptions
{
    /// <summary>Annual market growth, e.g. 0.02.</summary>
    public double MarketGrowthRate { get; set; }
    /// <summary>Annual volatility of the market level, e.g. 0.15.</summary>
    public double MarketVolatility { get; set; }
    /// <summary>Annual growth of unit costs.</summary>
    public double InflationRate { get; set; }
    /// <summary>Weeks before competitors react.</summary>
    public int CompetitorResponseDelay { get; set; }
    public bool IncludeCanibalization { get; set; } = true;
    public bool IncludeHaloEffects { get; set; } = true;
    /// <summary>"Q1".."Q4" -> demand factor of that quarter.</summary>
    public Dictionary<string, double> SeasonalFactors { get; set; } = new();
}

/// <summary>
/// Statistics of a simulated strategy. Revenue and profit are totals over the horizon; NPV is the
/// discounted profit; VaR and CVaR are losses (positive when the tail NPV is negative); the
/// downside gaps are the distance from the mean NPV down to the 5% and 1% quantiles.
/// </summary>
public class RGMMonteCarloResult
{
    public int NumberOfScenarios { get; set; }
    public TimeSpan ComputationTime { get; set; }
    public double ExpectedRevenue { get; set; }
    public double RevenueVolatility { get; set; }
    public double ExpectedProfit { get; set; }
    public double ProfitVolatility { get; set; }
    public double NPV_Mean { get; set; }
    public double NPV_StdDev { get; set; }
    public double DownsideGap_95 { get; set; }
    public double DownsideGap_99 { get; set; }
    public double VaR_95 { get; set; }
    public double VaR_99 { get; set; }
    public double CVaR_95 { get; set; }
    public double CVaR_99 { get; set; }
    public double NPV_5thPercentile { get; set; }
    public double NPV_95thPercentile { get; set; }
    /// <summary>SKU -> expected units over the horizon.</summary>
    public Dictionary<string, double> ExpectedDemands { get; set; } = new();
    public Dictionary<string, double> DemandVolatility { get; set; } = new();
    public Dictionary<string, double> OptimalPrices { get; set; } = new();
    /// <summary>"SKU/competitor" -> expected competitor price at the end of the horizon.</summary>
    public Dictionary<string, double> CompetitiveEquilibrium { get; set; } = new();
    /// <summary>SKU -> share of its market against its competitors, 0..1.</summary>
    public Dictionary<string, double> MarketShareProjections { get; set; } = new();
}

public class RGMValidationResult
{
    public bool IsValid { get; set; }
    public double ConfidenceScore { get; set; }
    public List<string> Warnings { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    public List<string> RecommendedActions { get; set; } = new();
    public RGMMonteCarloResult MonteCarloAnalysis { get; set; } = new();
}
