using System;
using System.Collections.Generic;
using System.Linq;

namespace LP.Models.Packing
{
    /// <summary>
    /// Result of 2D Polygon Packing: N polygons packed into square box.
    /// </summary>
    public class PolygonPackingSolution
    {
        public PolygonPackingStatus Status { get; set; }
        
        /// <summary>
        /// Final box side length (if optimizing square side).
        /// </summary>
        public double BoxSize { get; set; }
        
        /// <summary>
        /// Optional: Box width (if non-square).
        /// </summary>
        public double BoxWidth { get; set; }
        
        /// <summary>
        /// Optional: Box height (if non-square).
        /// </summary>
        public double BoxHeight { get; set; }
        
        /// <summary>
        /// Polygon placements with position and rotation.
        /// </summary>
        public PolygonPlacement[] Placements { get; set; } = Array.Empty<PolygonPlacement>();
        
        /// <summary>
        /// Packing efficiency = (total_polygon_area / box_area).
        /// </summary>
        public double PackingEfficiency { get; set; }
        
        /// <summary>
        /// Solve time in seconds.
        /// </summary>
        public double SolveTimeSeconds { get; set; }
        
        /// <summary>
        /// Number of branching nodes explored.
        /// </summary>
        public long NumBranches { get; set; }
        
        /// <summary>
        /// Number of conflicts encountered.
        /// </summary>
        public long NumConflicts { get; set; }
        
        /// <summary>
        /// Error message for failed solves.
        /// </summary>
        public string? ErrorMessage { get; set; }
        
        /// <summary>
        /// Gap between best bound and incumbent (for early-stopped solves).
        /// </summary>
        public double? OptimalityGap { get; set; }
    }
    
    /// <summary>
    /// Placement of a polygon in 2D: position, rotation, and reference.
    /// </summary>
    public class PolygonPlacement
    {
        /// <summary>
        /// Polygon index (0 to N-1).
        /// </summary>
        public int Index { get; set; }
        
        /// <summary>
        /// X-coordinate of placed polygon's reference point.
        /// </summary>
        public double X { get; set; }
        
        /// <summary>
        /// Y-coordinate of placed polygon's reference point.
        /// </summary>
        public double Y { get; set; }
        
        /// <summary>
        /// Rotation angle in degrees applied to this polygon.
        /// </summary>
        public double Rotation { get; set; }
        
        /// <summary>
        /// Which discrete rotation index was used.
        /// </summary>
        public int RotationIndex { get; set; }
        
        /// <summary>
        /// Transformed vertices (after rotation and translation).
        /// </summary>
        public double[][]? TransformedVertices { get; set; }
    }
    
    /// <summary>
    /// Batch polygon-packing problem: the same polygon packed for each N from StartN to MaxN.
    /// </summary>
    public class PolygonPacker2DProblem
    {
        /// <summary>
        /// The shared polygon shape for all N problems (same polygon, different N each time).
        /// </summary>
        public double[][] Polygon { get; set; } = Array.Empty<double[]>();
        
        /// <summary>
        /// Largest N to solve.
        /// </summary>
        public int MaxN { get; set; } = 200;
        
        /// <summary>
        /// Starting N (usually 1).
        /// </summary>
        public int StartN { get; set; } = 1;
        
        /// <summary>
        /// Allowed rotation angles in degrees (default includes 45-degree rotations).
        /// </summary>
        public double[] AllowedRotations { get; set; } = new double[] { 0, 45, 90, 135, 180, 225, 270, 315 };
        
        /// <summary>
        /// Collision detection method (true polygon collision by default).
        /// </summary>
        public CollisionMethod CollisionMethod { get; set; } = CollisionMethod.TruePolygon;
        
        /// <summary>
        /// Time limit per N in seconds.
        /// </summary>
        public double TimeLimitPerN { get; set; } = 30.0;
        
        /// <summary>
        /// Enable dynamic time allocation (more time for larger N).
        /// </summary>
        public bool UseDynamicTimeAllocation { get; set; } = true;
        
        /// <summary>
        /// Enable tiered rotation optimization (fewer rotations for larger N).
        /// </summary>
        public bool UseTieredRotations { get; set; } = true;
        
        /// <summary>
        /// Enable warm-start from previous N solution.
        /// </summary>
        public bool UseWarmStart { get; set; } = true;
        
        /// <summary>
        /// Enable heuristic fallback.
        /// </summary>
        public bool UseHeuristicFallback { get; set; } = true;
        
        /// <summary>
        /// Enable pattern seeding for specific N values.
        /// </summary>
        public bool UsePatternSeeding { get; set; } = true;
        
        /// <summary>
        /// Simulated Annealing time limit per N.
        /// </summary>
        public double SATimeLimit { get; set; } = 15.0;
        
        /// <summary>
        /// LNS (Large Neighborhood Search) post-processing neighborhood size.
        /// </summary>
        public int LNSNeighborhoodSize { get; set; } = 5;
        
        /// <summary>
        /// LNS max iterations (per N solution).
        /// </summary>
        public int LNSMaxIterations { get; set; } = 20;
        
        /// <summary>
        /// LNS time limit per iteration (seconds).
        /// </summary>
        public double LNSTimePerIteration { get; set; } = 5.0;
        
        /// <summary>
        /// Time multiplier for small N values (N &lt;= SmallNThreshold).
        /// </summary>
        public double SmallNTimeMultiplier { get; set; } = 3.0;
        
        /// <summary>
        /// Threshold: N values at or below this get extra time allocation.
        /// </summary>
        public int SmallNThreshold { get; set; } = 20;
        
        /// <summary>
        /// Enable LNS post-processing.
        /// </summary>
        public bool UseLNSPostProcessing { get; set; }
        
        /// <summary>
        /// Enable SA post-processing (alternative to LNS).
        /// </summary>
        public bool UseSAPostProcessing { get; set; } = false;
        
        /// <summary>
        /// Use hybrid SAT+NFP+SDF collision method.
        /// </summary>
        public bool UseHybridCollision { get; set; }
        
        /// <summary>
        /// Auto-save submission CSV to this path (e.g., "submission.csv").
        /// </summary>
        public string? OutputPath { get; set; } = null;
        
        /// <summary>
        /// Save training data for reflection analysis to this path.
        /// </summary>
        public string? TrainingDataPath { get; set; } = null;
        
        /// <summary>
        /// Track experiment with this ID for reflection database.
        /// </summary>
        public string? ExperimentId { get; set; } = null;
        
        /// <summary>
        /// Scaling factor (default 10000) balances sensitivity and numeric stability.
        /// </summary>
        public int ScaleFactor { get; set; } = 10000;
        
        /// <summary>
        /// Enable symmetry breaking for identical polygons.
        /// </summary>
        public bool UseSymmetryBreaking { get; set; } = true;
        
        /// <summary>
        /// NFP sampling resolution. Higher = more accurate but slower.
        /// </summary>
        public int NfpResolution { get; set; } = 100;
        
        /// <summary>
        /// Number of parallel solver workers.
        /// If null, GetWorkersForN picks a count based on N.
        /// </summary>
        public int? NumWorkers { get; set; }
        
        /// <summary>
        /// Use full NFP constraints without clique approximation (for final validation).
        /// </summary>
        public bool UseFullNfpConstraints { get; set; }
        
        /// <summary>
        /// Score threshold for deadline management.
        /// </summary>
        public double? TargetScoreThreshold { get; set; }
        
        /// <summary>
        /// Target box size multiplier for efficiency (1.0 = perfect square fit).
        /// </summary>
        public double? TargetBoxSizeMultiplier { get; set; }
        
        /// <summary>
        /// Get dynamic time limit for specific N based on problem size.
        /// </summary>
        public double GetTimeLimitForN(int n)
        {
            // When dynamic allocation is off, N at or below SmallNThreshold gets the per-N limit
            // times the multiplier. With the defaults that is 30 × 3 = 90 seconds.
            if (!UseDynamicTimeAllocation)
                return n <= SmallNThreshold ? TimeLimitPerN * SmallNTimeMultiplier : TimeLimitPerN;
            
            // Tiered allocation: more time for larger N
            if (n <= 5) return 20;
            // When dynamic allocation is on, this fixed table ignores TimeLimitPerN,
            // SmallNTimeMultiplier and SmallNThreshold.
            if (n <= 10) return 30;
            if (n <= 20) return 45;
            if (n <= 40) return 60;
            if (n <= 80) return 90;
            return 120;
        }
        
        /// <summary>
        /// Get rotations for specific N based on problem size.
        /// </summary>
        public double[] GetRotationsForN(int n)
        {
            if (!UseTieredRotations)
                return AllowedRotations;
            
            // N up to 30 keeps the full rotation list. N from 31 to 80 uses 4 orthogonal angles,
            // and larger N uses only 2. These fixed lists ignore AllowedRotations.
            if (n <= 30)
                return AllowedRotations; // Full rotations for small N
            else if (n <= 80)
                return new double[] { 0, 90, 180, 270 }; // Orthogonal only for mid N
            else
                return new double[] { 0, 180 }; // Minimal for large N
        }
        
        /// <summary>
        /// Get CPU workers for specific N (leave 1 core free).
        /// </summary>
        public int? GetWorkersForN(int n)
        {
            // A value of zero or less counts as unset and falls through to scaling by N.
            if (NumWorkers.HasValue && NumWorkers.Value > 0)
            {
                // This keeps one core free, but never goes below one worker. With 8 cores a
                // request for 16 gives 7.
                int availableCores = Math.Max(1, Environment.ProcessorCount - 1);
                return Math.Min(NumWorkers.Value, availableCores);
            }

            // Default auto-scale: use more cores for larger N (harder problems)
            if (n > 150) return Math.Max(8, Environment.ProcessorCount / 2);
            // The Max floor can be higher than the real core count. With 4 cores, N over 100 still
            // asks for 12 workers.
            if (n > 100) return Math.Max(12, (int)(Environment.ProcessorCount * 0.6));
            // Returning null leaves the number of workers to the solver's own default.
            return null; // Auto-detect for small N
        }
        
        /// <summary>
        /// Get all hyperparameters for a specific N value.
        /// </summary>
        public (double TimeLimit, double[] Rotations, int? Workers) GetHyperparamsForN(int n)
        {
            // The three parts are worked out on their own, so each part follows its own flags.
            return (GetTimeLimitForN(n), GetRotationsForN(n), GetWorkersForN(n));
        }
    }
    
    /// <summary>
    /// Result summary for N polygon-packing problems.
    /// </summary>
    public class PolygonPacker2DResult
    {
        /// <summary>
        /// Sum of (side^2 / N) for all N (lower is better).
        /// </summary>
        public double EstimatedScore { get; set; }
        
        /// <summary>
        /// Number of problems successfully solved.
        /// </summary>
        public int SolvedCount { get; set; }
        
        /// <summary>
        /// Number of optimal solutions found.
        /// </summary>
        public int OptimalCount { get; set; }
        
        /// <summary>
        /// Number of feasible solutions found.
        /// </summary>
        public int FeasibleCount { get; set; }
        
        /// <summary>
        /// Number of problems that failed/timed out.
        /// </summary>
        public int FailedCount { get; set; }
        
        /// <summary>
        /// Total solve time across all problems.
        /// </summary>
        public double TotalSolveTimeSeconds { get; set; }
        
        /// <summary>
        /// Solution details keyed by N.
        /// </summary>
        public Dictionary<int, PolygonPacker2DNResult> Results { get; set; } = new();
        
        /// <summary>
        /// Status of overall run.
        /// </summary>
        public string Status { get; set; } = "Unknown";
        
        /// <summary>
        /// Score contribution breakdown by N: side_length^2 / N.
        /// </summary>
        public Dictionary<string, double> ScoreBreakdown { get; set; } = new();
        
        /// <summary>
        /// Output file path if auto-saved.
        /// </summary>
        public string? OutputFilePath { get; set; }
        
        /// <summary>
        /// Performance reflection metrics for continuous improvement.
        /// </summary>
        public PerformanceReflection? Reflection { get; set; }
        
        /// <summary>
        /// Projected final score and leaderboard position.
        /// </summary>
        public ProjectedScore? Projection { get; set; }
    }
    
    /// <summary>
    /// Score projection when running partial problem sets (e.g., N=1-10 only).
    /// Extrapolates final score and estimates leaderboard ranking.
    /// </summary>
    public class ProjectedScore
    {
        /// <summary>
        /// True if this is a partial run (not all 200 N values).
        /// </summary>
        public bool IsPartialRun { get; set; }
        
        /// <summary>
        /// N values actually solved.
        /// </summary>
        public int StartN { get; set; }
        public int MaxN { get; set; }
        
        /// <summary>
        /// Score from partial run (sum of side²/n for solved N).
        /// </summary>
        public double PartialScore { get; set; }
        
        /// <summary>
        /// Projected total score if all 200 N values were solved.
        /// </summary>
        public double ProjectedTotalScore { get; set; }
        
        /// <summary>
        /// Confidence level: "Exact" (complete run), "High", "Medium" or "Low".
        /// </summary>
        public string Confidence { get; set; } = "Medium";
        
        /// <summary>
        /// Estimated leaderboard position based on projected score.
        /// </summary>
        public string ProjectedRank { get; set; } = "";
        
        /// <summary>
        /// Description of how the projection was made.
        /// </summary>
        public string ProjectionMethod { get; set; } = "";
        
        /// <summary>
        /// Average multiplier from solved N: side = multiplier * sqrt(n).
        /// </summary>
        public double AverageMultiplier { get; set; }
        
        /// <summary>
        /// Calculate projection from partial results.
        /// </summary>
        public static ProjectedScore Calculate(Dictionary<int, PolygonPacker2DNResult> results, int startN, int maxN)
        {
            // A run counts as partial unless it covers every N from 1 to 200. PartialScore adds up
            // the contributions of every result, including failed ones.
            var projection = new ProjectedScore
            {
                IsPartialRun = startN > 1 || maxN < 200,
                StartN = startN,
                MaxN = maxN,
                PartialScore = results.Values.Sum(r => r.ScoreContribution)
            };
            
            // For a complete run the partial score is the final score, and no extrapolation is
            // done.
            if (!projection.IsPartialRun)
            {
                projection.ProjectedTotalScore = projection.PartialScore;
                projection.Confidence = "Exact";
                projection.ProjectionMethod = "Complete run - no projection needed";
                projection.ProjectedRank = GetLeaderboardPosition(projection.ProjectedTotalScore);
                return projection;
            }
            
            // Calculate multipliers for solved N: side / sqrt(n)
            var multipliers = results.Values
                .Where(r => r.Status == PolygonPackingStatus.Optimal || r.Status == PolygonPackingStatus.Feasible)
                .Select(r => r.BoxSize / Math.Sqrt(r.N))
                .ToList();
            
            // If no result is Optimal or Feasible, nothing can be extrapolated.
            // ProjectedTotalScore stays at 0 and no rank is given.
            if (multipliers.Count == 0)
            {
                projection.Confidence = "Low";
                projection.ProjectionMethod = "No valid solutions - cannot project";
                return projection;
            }
            
            // An N that is not solved is assumed to have side = m·√n, so its score is m² whatever
            // n is. For example, m = 0.6 adds 0.36 for each missing N.
            projection.AverageMultiplier = multipliers.Average();
            
            // Calculate remaining score using average multiplier
            double remainingScore = 0;
            // Only the N values outside startN..maxN are estimated, so failed N inside the range
            // add nothing beyond their own contribution.
            for (int n = 1; n <= 200; n++)
            {
                if (n < startN || n > maxN)
                {
                    // Estimated: side = avg_multiplier * sqrt(n), score = side²/n = avg_multiplier²
                    remainingScore += projection.AverageMultiplier * projection.AverageMultiplier;
                }
            }
            
            projection.ProjectedTotalScore = projection.PartialScore + remainingScore;
            
            // Confidence based on consistency
            double stdDev = multipliers.Count > 1 
                ? Math.Sqrt(multipliers.Sum(m => Math.Pow(m - projection.AverageMultiplier, 2)) / (multipliers.Count - 1))
                : 0;
            // A zero average multiplier sets cv to 1.0, which forces Low confidence and avoids
            // dividing by zero.
            double cv = projection.AverageMultiplier > 0 ? stdDev / projection.AverageMultiplier : 1.0;
            
            // The count is the number of successful results, so failed N do not add confidence.
            int solvedCount = multipliers.Count;
            if (solvedCount >= 100 && cv < 0.1)
                projection.Confidence = "High";
            else if (solvedCount >= 30 && cv < 0.2)
                projection.Confidence = "Medium";
            else
                projection.Confidence = "Low";
            
            projection.ProjectionMethod = $"Extrapolation using avg multiplier={projection.AverageMultiplier:F4} (σ/μ={cv:F2})";
            projection.ProjectedRank = GetLeaderboardPosition(projection.ProjectedTotalScore);
            
            return projection;
        }
        
        /// <summary>
        /// The thresholds are checked in ascending order, and the first one the score falls below
        /// sets the rank, since a lower score ranks higher.
        /// </summary>
        private static string GetLeaderboardPosition(double score)
        {
            // Leaderboard thresholds (lower score = higher rank)
            if (score < 69.5) return "🥇 #1 (would beat current leader!)";
            if (score < 69.6) return "🥈 Top 2";
            if (score < 70.0) return "🥉 Top 3";
            if (score < 70.3) return "Top 5";
            if (score < 70.5) return "Top 5-6";
            if (score < 70.9) return "Top 6-10";
            if (score < 71.5) return "Top 10-20";
            if (score < 73.0) return "Top 20-50";
            if (score < 75.0) return "Top 50-100";
            if (score < 80.0) return "Top 100-200";
            return "Below Top 200";
        }
    }
}
