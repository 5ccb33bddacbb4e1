/*
 * Declares asynchronous time series analysis, forecasting and clustering; each takes its own
 * request object and an optional cancellation token that defaults to none.
 */
using LP.Models;

namespace LP.Services;

/// <summary>
/// Time series analysis, forecasting and clustering
/// </summary>
public interface IAnalyticsService
{
    Task<TimeSeriesAnalysisResult> AnalyzeTimeSeriesAsync(TimeSeriesAnalysisRequest request, CancellationToken cancellationToken = default);
    Task<ForecastResult> ForecastAsync(ForecastRequest request, CancellationToken cancellationToken = default);
    Task<ClusteringResult> ClusterAsync(ClusteringRequest request, CancellationToken cancellationToken = default);
}
