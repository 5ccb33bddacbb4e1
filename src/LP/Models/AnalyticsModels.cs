/*
 * Request and result shapes for three analytics operations: time-series analysis, forecasting and
 * clustering. Each request carries its input points and options with defaults, and each result
 * nests per-item types such as AnomalyPoint, ForecastPoint, Cluster and ClusterAssignment. The
 * types only hold data and do no checks, so rules such as matching lengths or valid ranges depend
 * on the code that fills and reads them.
 */
namespace LP.Models;

// === Time series ===

public class TimeSeriesDataPoint
{
    /// <summary>
    /// The timestamp is kept as an unparsed string, so its format is whatever the caller supplies.
    /// </summary>
    public string Timestamp { get; set; } = string.Empty;
    public float Value { get; set; }
    public string? Label { get; set; }
}

public class TimeSeriesAnalysisRequest
{
    public List<TimeSeriesDataPoint> Data { get; set; } = new();
    public TimeSeriesAnalysisType AnalysisType { get; set; } = TimeSeriesAnalysisType.Full;
    /// <summary>
    /// Nullable, so a missing period can be told apart from any given one.
    /// </summary>
    public int? Seasonality { get; set; }
    /// <summary>
    /// A fraction, not a percentage: the default 0.95 stands for 95%.
    /// </summary>
    public float ConfidenceLevel { get; set; } = 0.95f;
    /// <summary>Detects both anomalies and change points.</summary>
    public bool DetectAnomalies { get; set; } = true;
    public bool DecomposeComponents { get; set; } = true;
}

/// <summary>
/// Statistics, and the components and findings that the request asked for (null otherwise).
/// </summary>
public class TimeSeriesAnalysisResult
{
    /// <summary>
    /// Starts as an empty instance, so it is not null by default, unlike the nullable lists below.
    /// </summary>
    public TimeSeriesStatistics Statistics { get; set; } = new();
    public List<float>? Trend { get; set; }
    public List<float>? Seasonal { get; set; }
    public List<float>? Residual { get; set; }
    public List<AnomalyPoint>? Anomalies { get; set; }
    public List<ChangePoint>? ChangePoints { get; set; }
}

public class TimeSeriesStatistics
{
    public float Mean { get; set; }
    public float StandardDeviation { get; set; }
    public float Min { get; set; }
    public float Max { get; set; }
    /// <summary>
    /// Nullable, so these measures can be left out of a result, unlike the four figures above.
    /// </summary>
    public float? Autocorrelation { get; set; }
    public float? TrendStrength { get; set; }
    public float? SeasonalStrength { get; set; }
}

public class AnomalyPoint
{
    public string Timestamp { get; set; } = string.Empty;
    public float Value { get; set; }
    public bool IsAnomaly { get; set; }
    public float AnomalyScore { get; set; }
    public float ExpectedValue { get; set; }
}

public class ChangePoint
{
    public string Timestamp { get; set; } = string.Empty;
    public float ChangeScore { get; set; }
    public float Confidence { get; set; }
}

// === Forecasting ===

public class ForecastRequest
{
    public List<TimeSeriesDataPoint> HistoricalData { get; set; } = new();
    /// <summary>
    /// Defaults to 6 forecast points.
    /// </summary>
    public int Horizon { get; set; } = 6;
    public ForecastMethod Method { get; set; } = ForecastMethod.SSA;
    public int? Seasonality { get; set; }
    public float ConfidenceLevel { get; set; } = 0.95f;
    public bool IncludeConfidenceIntervals { get; set; } = true;
    /// <summary>
    /// Both are optional; null leaves them unset.
    /// </summary>
    public int? WindowSize { get; set; }
    public int? SeriesLength { get; set; }
}

public class ForecastResult
{
    /// <summary>
    /// A plain string here, while the request holds the ForecastMethod enum.
    /// </summary>
    public string Method { get; set; } = string.Empty;
    public int? Seasonality { get; set; }
    public List<ForecastPoint> Forecasts { get; set; } = new();
    public ModelMetrics? ModelMetrics { get; set; }
}

public class ForecastPoint
{
    public string Timestamp { get; set; } = string.Empty;
    public float Forecast { get; set; }
    /// <summary>
    /// Nullable, so a forecast point can carry no interval.
    /// </summary>
    public float? LowerBound { get; set; }
    public float? UpperBound { get; set; }
}

public class ModelMetrics
{
    public float MeanAbsoluteError { get; set; }
    public float RootMeanSquareError { get; set; }
    public float MeanAbsolutePercentageError { get; set; }
    public float RSquared { get; set; }
}

// === Clustering ===

public class DataPoint
{
    public string? Id { get; set; }
    /// <summary>
    /// Defaults to an empty array, not null; nothing here checks that all points have the same
    /// number of features.
    /// </summary>
    public float[] Features { get; set; } = Array.Empty<float>();
    public string? Label { get; set; }
}

public class ClusteringRequest
{
    public List<DataPoint> Data { get; set; } = new();
    /// <summary>
    /// Nullable and separate from DetermineClustersAutomatically and the MinClusters..MaxClusters
    /// range, which defaults to 2..10.
    /// </summary>
    public int? NumberOfClusters { get; set; }
    public ClusteringMethod Method { get; set; } = ClusteringMethod.KMeans;
    public int MaxIterations { get; set; } = 100;
    public bool NormalizeFeatures { get; set; } = true;
    public bool DetermineClustersAutomatically { get; set; }
    public int MinClusters { get; set; } = 2;
    public int MaxClusters { get; set; } = 10;
    public bool UsePCA { get; set; }
    /// <summary>
    /// Nullable; it sits alongside UsePCA, which defaults to false.
    /// </summary>
    public int? PcaComponents { get; set; }
}

public class ClusteringResult
{
    public List<Cluster> Clusters { get; set; } = new();
    public List<ClusterAssignment> Assignments { get; set; } = new();
    public int? OptimalClusters { get; set; }
    /// <summary>Inertia and silhouette per K; only when K is chosen automatically.</summary>
    public List<ElbowPoint>? ElbowData { get; set; }
    public ClusteringMetrics? Metrics { get; set; }
}

public class Cluster
{
    public int ClusterId { get; set; }
    public List<string> Members { get; set; } = new();
    /// <summary>
    /// Stored apart from Members; nothing in this type keeps Size equal to Members.Count.
    /// </summary>
    public int Size { get; set; }
    public float[] Centroid { get; set; } = Array.Empty<float>();
    public float Inertia { get; set; }
}

public class ClusterAssignment
{
    /// <summary>
    /// Not nullable, while DataPoint.Id may be null.
    /// </summary>
    public string DataPointId { get; set; } = string.Empty;
    public int ClusterId { get; set; }
    public float Distance { get; set; }
}

public class ElbowPoint
{
    public int K { get; set; }
    public float Inertia { get; set; }
    public float SilhouetteScore { get; set; }
}

public class ClusteringMetrics
{
    public float Inertia { get; set; }
    public float SilhouetteScore { get; set; }
    public float AverageDistance { get; set; }
    public float DaviesBouldinIndex { get; set; }
}
