/*
 * Compares a set of per-n packing results against a target box-size multiplier and produces a
 * readable report on where the score falls short. Analyze measures each n's box against
 * targetMultiplier·√n and keeps those more than 5% over. It also groups results into five fixed n
 * ranges. It then fills the remaining fields in a fixed order: bottleneck, recommendations,
 * potential improvement, severity, summary. The order matters because each later step reads fields
 * set by the earlier ones, and the recommendations match substrings of the bottleneck text.
 * UnderperformingN and RangeAnalysis are plain holders for those findings, and
 * PolygonPacker2DNResult is the per-n input.
 */
using LP.Models.Packing;

namespace LP.Models.Packing;

/// <summary>
/// Simple performance reflection for Packing competition results.
/// Helps identify bottlenecks and suggests targeted fixes.
/// </summary>
public class PerformanceReflection
{
    public string Summary { get; set; } = "";
    /// <summary>
    /// Set by Analyze from ScoreGap: zero or below gives Info, below 5.0 gives Warning, anything
    /// else gives Critical.
    /// </summary>
    public string Severity { get; set; } = "Info"; // Info, Warning, Critical
    
    // === Performance Analysis ===
    public bool TargetMet { get; set; }
    /// <summary>
    /// Every n is expected to contribute the square of the multiplier, so 200 results at multiplier
    /// 0.7 give 200 × 0.49 = 98.
    /// </summary>
    public double TargetScore { get; set; }
    public double ActualScore { get; set; }
    /// <summary>
    /// Actual minus target; a positive value means the score is above target, which this class
    /// treats as a shortfall.
    /// </summary>
    public double ScoreGap { get; set; }
    public double TargetBoxSizeMultiplier { get; set; }
    
    // === Specific Problem Areas ===
    public List<UnderperformingN> UnderperformingValues { get; set; } = new();
    /// <summary>
    /// Keyed by the range labels used in AnalyzeRanges; a range with no results in it has no entry.
    /// </summary>
    public Dictionary<string, RangeAnalysis> RangeAnalyses { get; set; } = new();
    /// <summary>
    /// GenerateRecommendations searches this text for fixed substrings, so rewording the messages
    /// changes which recommendations appear.
    /// </summary>
    public string PrimaryBottleneck { get; set; } = "";
    public List<string> Recommendations { get; set; } = new();
    
    // === Quick Stats ===
    public double PotentialImprovement { get; set; } // Estimated recoverable score
    
    /// <summary>
    /// Takes results keyed by n. With an empty dictionary the target is 0, no ranges or
    /// underperformers are found, and the summary's worst range prints blank.
    /// </summary>
    public static PerformanceReflection Analyze(
        Dictionary<int, PolygonPacker2DNResult> results,
        double targetMultiplier,
        double actualScore)
    {
        var reflection = new PerformanceReflection
        {
            TargetBoxSizeMultiplier = targetMultiplier,
            ActualScore = actualScore
        };
        
        // Target score calculation
        var targetScore = results.Count * targetMultiplier * targetMultiplier;
        reflection.TargetScore = targetScore;
        reflection.ScoreGap = actualScore - targetScore;
        // The 1% allowance means a target of 98 still counts as met up to 98.98.
        reflection.TargetMet = actualScore <= targetScore * 1.01; // 1% tolerance
        
        // Find underperforming individual n values
        foreach (var (n, result) in results.OrderBy(kv => kv.Key))
        {
            // The target box grows with √n; at multiplier 0.7, n = 4 gives 0.7 × 2 = 1.4.
            var targetBoxForN = targetMultiplier * Math.Sqrt(n);
            // The per-n target does not depend on n; it equals targetBoxForN squared divided by n.
            var targetScoreForN = targetMultiplier * targetMultiplier;
            var actualScoreForN = result.ScoreContribution;
            var scoreGap = actualScoreForN - targetScoreForN;
            var boxRatio = result.BoxSize / targetBoxForN;
            
            // Box 1.5 against target 1.4 gives a ratio of about 1.071, so that n is recorded.
            if (boxRatio > 1.05) // More than 5% worse than target
            {
                var underperformer = new UnderperformingN
                {
                    N = n,
                    ActualBoxSize = result.BoxSize,
                    TargetBoxSize = targetBoxForN,
                    BoxRatio = boxRatio,
                    ExcessScoreContribution = scoreGap,
                    Status = result.Status,
                    SolveTimeSeconds = result.SolveTimeSeconds,
                    Diagnosis = DiagnoseN(n, result, targetBoxForN, boxRatio)
                };
                
                reflection.UnderperformingValues.Add(underperformer);
            }
        }
        
        // Range analysis
        reflection.RangeAnalyses = AnalyzeRanges(results, targetMultiplier);
        
        // Primary bottleneck
        reflection.PrimaryBottleneck = IdentifyPrimaryBottleneck(reflection);
        
        // Recommendations
        reflection.Recommendations = GenerateRecommendations(reflection);
        
        // Potential improvement estimate
        reflection.PotentialImprovement = reflection.UnderperformingValues
            .Sum(u => u.ExcessScoreContribution) * 0.5; // Assume we recover 50%
        
        // Severity
        reflection.Severity = reflection.ScoreGap switch
        {
            <= 0 => "Info",
            < 5.0 => "Warning",
            _ => "Critical"
        };
        
        reflection.Summary = GenerateSummary(reflection);
        
        return reflection;
    }
    
    /// <summary>
    /// Runs each check on its own and joins every matching message. One n can therefore collect a
    /// status note, a time note, an LNS note, a multiplier note and a size note at once.
    /// </summary>
    private static string DiagnoseN(int n, PolygonPacker2DNResult result, 
        double targetBox, double boxRatio)
    {
        var issues = new List<string>();
        
        // Check solve status
        if (result.Status == PolygonPackingStatus.Infeasible)
        {
            issues.Add("INFEASIBLE - constraints too tight or bug");
        }
        else if (result.Status != PolygonPackingStatus.Optimal)
        {
            issues.Add($"Non-optimal solve ({result.Status})");
        }
        
        // Check if time was insufficient
        if (result.SolveTimeSeconds < 5 && boxRatio > 1.2)
        {
            issues.Add("Insufficient solve time");
        }
        
        // Check if LNS helped
        if (result.BoxSizeBeforeLNS > 0 && result.BoxSizeBeforeLNS <= result.BoxSize)
        {
            issues.Add("LNS provided no improvement");
        }
        
        // Check diagonal interlock opportunity
        double requiredInterlock = result.BoxSize / Math.Sqrt(n);
        if (requiredInterlock > 0.75)
        {
            issues.Add($"High multiplier ({requiredInterlock:F3}) suggests collision method limitation");
        }
        else if (requiredInterlock > 0.65)
        {
            issues.Add($"Moderate multiplier ({requiredInterlock:F3}) - more time/rotations may help");
        }
        
        // n-specific issues
        if (n <= 10 && boxRatio > 1.1)
        {
            issues.Add("CRITICAL: Small n has huge score impact (1/n weighting)");
        }
        else if (n > 100 && boxRatio > 1.05)
        {
            issues.Add("Large n - limited rotation/worker capacity");
        }
        
        // With no matching checks the fallback text is returned, even though this n was already
        // flagged as more than 5% over.
        return issues.Count > 0 ? string.Join("; ", issues) : "Minor gap, within tolerance";
    }
    
    private static Dictionary<string, RangeAnalysis> AnalyzeRanges(
        Dictionary<int, PolygonPacker2DNResult> results,
        double targetMultiplier)
    {
        // Keys outside 1–200 fall into no range and are ignored here, though Analyze still counts
        // them.
        var ranges = new Dictionary<string, (int min, int max)>
        {
            { "1-10", (1, 10) },
            { "11-30", (11, 30) },
            { "31-80", (31, 80) },
            { "81-150", (81, 150) },
            { "151-200", (151, 200) }
        };
        
        var analyses = new Dictionary<string, RangeAnalysis>();
        
        foreach (var (range, (min, max)) in ranges)
        {
            var rangeResults = results.Where(kv => kv.Key >= min && kv.Key <= max).ToList();
            if (!rangeResults.Any()) continue;
            
            var totalScore = rangeResults.Sum(kv => kv.Value.ScoreContribution);
            var targetScore = rangeResults.Count * targetMultiplier * targetMultiplier;
            // Uses the same ratio as Analyze, averaged over the range, so one bad n can lift a
            // range's status.
            var avgBoxRatio = rangeResults.Average(kv => kv.Value.BoxSize / (targetMultiplier * Math.Sqrt(kv.Key)));
            var avgSolveTime = rangeResults.Average(kv => kv.Value.SolveTimeSeconds);
            var underperformers = rangeResults.Count(kv => 
                kv.Value.BoxSize / (targetMultiplier * Math.Sqrt(kv.Key)) > 1.05);
            
            // An average ratio of 1.08 falls into Good, and 1.25 into Poor.
            var status = avgBoxRatio switch
            {
                <= 1.02 => "Excellent",
                <= 1.10 => "Good",
                <= 1.20 => "Needs Improvement",
                _ => "Poor"
            };
            
            analyses[range] = new RangeAnalysis
            {
                Range = range,
                Count = rangeResults.Count,
                TotalScore = totalScore,
                TargetScore = targetScore,
                ScoreGap = totalScore - targetScore,
                AverageBoxRatio = avgBoxRatio,
                AverageSolveTimeSeconds = avgSolveTime,
                UnderperformerCount = underperformers,
                Status = status
            };
        }
        
        return analyses;
    }
    
    /// <summary>
    /// Checks run in priority order and the first match wins. The large range is judged by absolute
    /// score gap, while the small and mid ranges are judged by average ratio.
    /// </summary>
    private static string IdentifyPrimaryBottleneck(PerformanceReflection reflection)
    {
        // Check small n range (highest priority due to 1/n weighting)
        if (reflection.RangeAnalyses.TryGetValue("1-10", out var smallAnalysis) && 
            smallAnalysis.AverageBoxRatio > 1.10)
        {
            return "Small n (1-10) underperformance - HIGHEST PRIORITY due to 1/n score weighting";
        }
        
        // Check large n range
        if (reflection.RangeAnalyses.TryGetValue("151-200", out var largeAnalysis) && 
            largeAnalysis.ScoreGap > 5.0)
        {
            return "Large n (151-200) - likely needs SA post-processing or more time";
        }
        
        // Check mid range
        if (reflection.RangeAnalyses.TryGetValue("31-80", out var midAnalysis) && 
            midAnalysis.AverageBoxRatio > 1.15)
        {
            return "Mid-range n (31-80) - collision method may be limiting (axis-aligned vs diagonal)";
        }
        
        // Check time allocation
        var quickButBad = reflection.UnderperformingValues
            .Where(u => u.SolveTimeSeconds < 10 && u.BoxRatio > 1.15)
            .ToList();
        // Needs at least six fast but poor values before time is named as the cause.
        if (quickButBad.Count > 5)
        {
            return $"Time starvation - {quickButBad.Count} values had <10s solve time";
        }
        
        // Check collision method limitation
        var diagonalLimited = reflection.UnderperformingValues
            .Count(u => u.ActualBoxSize / Math.Sqrt(u.N) > 0.72);
        // Needs more than half of the underperformers; with none, 0 > 0 fails and the fallback
        // text is returned.
        if (diagonalLimited > reflection.UnderperformingValues.Count * 0.5)
        {
            return "Collision method limitation - axis-aligned separation prevents tight diagonal interlocking";
        }
        
        return "No single dominant bottleneck - distributed underperformance";
    }
    
    /// <summary>
    /// Adds messages from independent checks, so several groups can appear together. The mid-range
    /// bottleneck text also contains "axis-aligned", so it triggers the collision-method advice
    /// too.
    /// </summary>
    private static List<string> GenerateRecommendations(PerformanceReflection reflection)
    {
        var recommendations = new List<string>();
        
        // Check which n range is worst
        if (reflection.RangeAnalyses.TryGetValue("1-10", out var small) && 
            small.AverageBoxRatio > 1.05)
        {
            recommendations.Add("🔴 PRIORITY: Increase time for n=1-10 (try 60-120s each) - small n dominates score");
            recommendations.Add("🔴 Use full NFP constraints (useFullNfpConstraints=true) for n≤20");
        }
        
        // Check if SA/LNS would help
        if (reflection.PrimaryBottleneck.Contains("axis-aligned") || 
            reflection.PrimaryBottleneck.Contains("Collision method"))
        {
            recommendations.Add("🟡 Enable SA post-processing (useSAPostProcessing=true) for diagonal interlocking");
            recommendations.Add("🟡 Try NoFitPolygon collision with nfpResolution=200 for tighter constraints");
        }
        
        // Check time allocation
        if (reflection.PrimaryBottleneck.Contains("Time starvation"))
        {
            recommendations.Add("🟡 Increase base time limits or enable dynamic allocation");
        }
        
        // Large n specific
        if (reflection.RangeAnalyses.TryGetValue("151-200", out var large) && 
            large.AverageBoxRatio > 1.15)
        {
            recommendations.Add("🟢 Large n (150+): Enable LNS post-processing with more iterations");
            recommendations.Add("🟢 Consider reducing rotations to 2 for n>100 (already minimal branching)");
        }
        
        // General
        if (reflection.ScoreGap > 10.0)
        {
            recommendations.Add("⚠️ Large gap suggests fundamental approach limitation");
            recommendations.Add("⚠️ Consider hybrid: CP-SAT for initial placement, SA for refinement");
        }
        else if (reflection.ScoreGap > 5.0)
        {
            recommendations.Add("💡 Moderate gap - tuning parameters should help");
        }
        
        // Only added when no other check fired, which keeps the list from ever being empty.
        if (recommendations.Count == 0)
        {
            recommendations.Add("✅ Performance is near target - minor tuning may help");
        }
        
        return recommendations;
    }
    
    private static string GenerateSummary(PerformanceReflection reflection)
    {
        if (reflection.TargetMet)
        {
            return $"✅ TARGET MET! Score {reflection.ActualScore:F2} meets target {reflection.TargetScore:F2} " +
                   $"(multiplier {reflection.TargetBoxSizeMultiplier:F3})";
        }
        
        // Picks the range whose score gap is largest. With no ranges FirstOrDefault gives a
        // default pair whose Value is null, and the ?. in the message then prints nothing.
        var worstRange = reflection.RangeAnalyses
            .OrderByDescending(kv => kv.Value.ScoreGap)
            .FirstOrDefault();
        
        return $"❌ TARGET MISSED by {reflection.ScoreGap:F2} points. " +
               $"Score: {reflection.ActualScore:F2}, Target: {reflection.TargetScore:F2}. " +
               $"Worst range: {worstRange.Key} (gap: {worstRange.Value?.ScoreGap:F2}). " +
               $"Bottleneck: {reflection.PrimaryBottleneck}";
    }
}

/// <summary>
/// One entry per n whose box is more than 5% above its target box, built in Analyze.
/// </summary>
public class UnderperformingN
{
    public int N { get; set; }
    public double ActualBoxSize { get; set; }
    public double TargetBoxSize { get; set; }
    public double BoxRatio { get; set; }
    /// <summary>
    /// Actual score contribution minus the multiplier squared; Analyze halves the sum of these for
    /// PotentialImprovement.
    /// </summary>
    public double ExcessScoreContribution { get; set; }
    public PolygonPackingStatus Status { get; set; }
    public double SolveTimeSeconds { get; set; }
    public string Diagnosis { get; set; } = "";
}

/// <summary>
/// Totals and averages for one fixed n range, filled by AnalyzeRanges.
/// </summary>
public class RangeAnalysis
{
    public string Range { get; set; } = "";
    public int Count { get; set; }
    public double TotalScore { get; set; }
    public double TargetScore { get; set; }
    /// <summary>
    /// TotalScore minus TargetScore; GenerateSummary ranks ranges by this value, and the 151-200
    /// bottleneck check reads it.
    /// </summary>
    public double ScoreGap { get; set; }
    public double AverageBoxRatio { get; set; }
    public double AverageSolveTimeSeconds { get; set; }
    public int UnderperformerCount { get; set; }
    /// <summary>
    /// One of Excellent, Good, Needs Improvement or Poor, chosen from AverageBoxRatio.
    /// </summary>
    public string Status { get; set; } = "";
}

/// <summary>
/// Result container for polygon packing.
/// Used by PerformanceReflection for analysis.
/// </summary>
public class PolygonPacker2DNResult
{
    public int N { get; set; }
    public double BoxSize { get; set; }
    /// <summary>
    /// Summed per range and compared with the multiplier squared per n, in both Analyze and
    /// AnalyzeRanges.
    /// </summary>
    public double ScoreContribution { get; set; }
    public PolygonPlacement[] Placements { get; set; } = [];
    public PolygonPackingStatus Status { get; set; }
    public double SolveTimeSeconds { get; set; }
    public int LNSImprovements { get; set; }
    public double TotalTimeForN { get; set; }
    /// <summary>
    /// A value of zero or below makes DiagnoseN skip the LNS check.
    /// </summary>
    public double BoxSizeBeforeLNS { get; set; }
    public int ActualRotationsUsed { get; set; }
    public double ActualTimeLimit { get; set; }

    /// <summary>
    /// Shows box and score to four decimals and time to two.
    /// </summary>
    public override string ToString()
    {
        return $"n={N}: box={BoxSize:F4}, score={ScoreContribution:F4}, status={Status}, time={SolveTimeSeconds:F2}s";
    }
}
