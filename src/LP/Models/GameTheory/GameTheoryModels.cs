namespace LP.Models.GameTheory;

/// <summary>
/// Cooperative game: players and the value of each coalition, keyed by the coalition's players
/// (or by one character per player in AlternativeCoalitionFormat).
/// </summary>
public class CooperativeGame
{
    public string[] Players { get; set; } = [];
    public Dictionary<string, double> CoalitionValues { get; set; } = new();
    public Dictionary<string, double>? AlternativeCoalitionFormat { get; set; }
    public ShapleyMethod Method { get; set; }
    public bool IncludeDetails { get; set; }
    /// <summary>Permutations sampled by the Monte Carlo method; must be positive.</summary>
    public int MonteCarloSamples { get; set; } = 10000;
    public int? RandomSeed { get; set; }
}

public class ShapleyValueResult
{
    public ShapleyStatus Status { get; set; }
    public Dictionary<string, double> ShapleyValues { get; set; } = new();
    public ShapleyMethod MethodUsed { get; set; }
    public long PermutationsEvaluated { get; set; }
    public int NumPlayers { get; set; }
    public double TotalValue { get; set; }
    public bool Efficiency { get; set; }
    public double EfficiencyError { get; set; }
    public Dictionary<string, (double Lower, double Upper)>? ConfidenceIntervals { get; set; }
    public GameProperties? Properties { get; set; }
    public ShapleyDetails? Details { get; set; }
    public double ComputeTimeMs { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ShapleyDetails
{
    public Dictionary<string, double> NormalizedCoalitionValues { get; set; } = new();
    public Dictionary<string, List<MarginalContribution>> MarginalContributions { get; set; } = new();
}

/// <summary>
/// What one player adds when joining a coalition, with the weight of that case in its Shapley value.
/// </summary>
public class MarginalContribution
{
    public string Context { get; set; } = string.Empty;
    public string CoalitionBefore { get; set; } = string.Empty;
    public double ValueBefore { get; set; }
    public double ValueAfter { get; set; }
    public double Contribution { get; set; }
    public double Weight { get; set; }
}

public class GameProperties
{
    public bool IsNonNegative { get; set; }
    public bool IsMonotonic { get; set; }
    public bool IsSuperadditive { get; set; }
    public bool IsSubadditive { get; set; }
    public bool IsConvex { get; set; }
    public bool HasNonEmptyCore { get; set; }
    public double TotalSynergy { get; set; }
    public List<string> Violations { get; set; } = new();
}

/// <summary>
/// Weighted voting game: a coalition wins when its players' weights reach the quota.
/// </summary>
public class BanzhafPowerIndexRequest
{
    public string[] Players { get; set; } = [];
    public Dictionary<string, double> Weights { get; set; } = new();
    public double Quota { get; set; }
    public bool Normalize { get; set; } = true;
}

public class BanzhafPowerIndexResult
{
    public ShapleyStatus Status { get; set; }
    public Dictionary<string, double> PowerIndices { get; set; } = new();
    public Dictionary<string, int> SwingCounts { get; set; } = new();
    public int TotalSwings { get; set; }
    public double ComputeTimeMs { get; set; }
    public string? ErrorMessage { get; set; }
}
