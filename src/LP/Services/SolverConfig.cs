namespace LP.Services;

/// <summary>
/// Configuration for CP-SAT solver threading.
/// Uses DYNAMIC calculation based on actual processor count.
/// Default: 75% of processors (not a hard-coded number).
/// Supports explicit override for advanced users.
/// </summary>
public static class SolverConfig
{
    // Default: 0.75 = 75% of available processors
    private static double _workerPercentage = 0.75;
    
    // Explicit override (null = use formula)
    private static int? _numWorkers = null;
    
    /// <summary>
    /// Available CPU processors (dynamic detection)
    /// </summary>
    public static int AvailableProcessors => Environment.ProcessorCount;
    
    /// <summary>
    /// Get/set worker percentage (0.1 to 1.0)
    /// Example: 0.75 = 75% of cores
    /// Example: 0.50 = 50% of cores
    /// Example: 1.00 = 100% of cores
    /// </summary>
    public static double WorkerPercentage
    {
        get => _workerPercentage;
        // Out-of-range values are clamped silently rather than rejected, so 0 becomes 10% and 2.0
        // becomes 100%.
        set => _workerPercentage = Math.Clamp(value, 0.1, 1.0);
    }
    
    /// <summary>
    /// Get or set number of worker threads explicitly.
    /// If set, overrides WorkerPercentage calculation.
    /// Setter validates and clamps to valid range.
    /// </summary>
    public static int NumWorkers
    {
        // Without an override this is recomputed on every read, so a later WorkerPercentage change
        // takes effect.
        get => _numWorkers ?? GetDefaultWorkers();
        set 
        {
            // Max keeps the upper bound at least 1, so on a single-processor machine Math.Clamp
            // never gets max below min, which would throw; one processor is still left free
            // whenever there are two or more.
            var maxWorkers = Math.Max(1, AvailableProcessors - 1);
            _numWorkers = Math.Clamp(value, 1, maxWorkers);
        }
    }
    
    /// <summary>
    /// Check if NumWorkers was explicitly set
    /// </summary>
    public static bool IsNumWorkersExplicitlySet => _numWorkers.HasValue;
    
    /// <summary>
    /// Calculate default workers using formula: processors × percentage
    /// Example: 8 CPUs × 0.75 = 6 workers (75% of cores)
    /// Example: 4 CPUs × 0.75 = 3 workers (75% of cores)
    /// Example: 2 CPUs × 0.75 = 1.5 → 1 worker (minimum)
    /// </summary>
    public static int GetDefaultWorkers()
    {
        // The cast truncates rather than rounds, so 6 processors at 0.75 gives 4.5, which becomes
        // 4 workers, and 2 processors gives 1.
        int worker = (int)(AvailableProcessors * _workerPercentage);
        // Even at 100% this caps the result at processors minus one, so 8 processors give 7
        // workers, not 8.
        var maxWorkers = Math.Max(1, AvailableProcessors - 1);
        return Math.Clamp(worker, 1, maxWorkers);
    }
    
    /// <summary>
    /// Get effective workers for a request
    /// Returns NumWorkers if not specified in request
    /// </summary>
    public static int GetEffectiveWorkers(int? requestedWorkers = null)
    {
        // Zero or a negative count means "no preference" and falls back to the service setting,
        // not to 1 worker.
        if (requestedWorkers == null || requestedWorkers <= 0)
            return NumWorkers;
        
        var maxWorkers = Math.Max(1, AvailableProcessors - 1);
        return Math.Clamp(requestedWorkers.Value, 1, maxWorkers);
    }
    
    /// <summary>
    /// Reset to defaults (formula-based)
    /// </summary>
    public static void Reset()
    {
        _numWorkers = null;  // Clear explicit override
        _workerPercentage = 0.75;  // Reset to 75%
    }
    
    /// <summary>
    /// Get configuration summary for logging
    /// </summary>
    public static string GetConfigSummary()
    {
        return $"Threading: {NumWorkers} workers " +
               $"({(IsNumWorkersExplicitlySet ? "explicit" : $"auto {WorkerPercentage:P0}")}) " +
               $"of {AvailableProcessors} available processors";
    }
}
