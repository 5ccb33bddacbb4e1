/*
 * Offers three asynchronous entry points: time series analysis, forecasting and K-means
 * clustering. Each checks its request on the caller's thread and then runs the numerical work on a
 * thread-pool task. Analysis always computes summary statistics and, on request, adds an additive
 * trend/seasonal/residual split plus anomaly and CUSUM change-point lists. Forecasting dispatches
 * on the request's method to Holt-Winters (falling back to simple exponential smoothing), moving
 * average or naive models, which share one future-timestamp generator and similar z-score
 * confidence bands. Clustering builds optionally z-scored feature arrays, takes k as given or from
 * an elbow/silhouette sweep, and runs K-means from K-means++ seeds. The logger is the only
 * instance state; every computation works on arrays built inside the call.
 */
using LP.Models;
using Microsoft.Extensions.Logging;
using MathNet.Numerics;
using AppModels = LP.Models;

namespace LP.Services
{
    /// <summary>
    /// Analytics service with statistical algorithms implemented in C#
    /// Implements: STL-style decomposition, Holt-Winters, exponential smoothing, moving average and naive forecasting, K-means clustering
    ///
    /// This implementation uses:
    /// - STL-style decomposition (centered moving average trend + seasonal phase averages)
    /// - Holt-Winters exponential smoothing for seasonal forecasting
    /// - Simple exponential smoothing when there is too little data for seasonality
    /// - Moving average and (seasonal) naive forecasting
    /// - K-means clustering with elbow method and silhouette analysis
    /// - CUSUM for change point detection
    ///
    /// Basic statistics (mean, variance, correlation) come from MathNet.Numerics.
    /// </summary>
    public class PureAnalyticsService : IAnalyticsService
    {
        private readonly ILogger<PureAnalyticsService> _logger;

        // Constants for validation
        private const int MAX_DATA_POINTS = 100000;         // Maximum data points to process
        /// <summary>
        /// Besides being the minimum history length for forecasting, 12 is also the default
        /// seasonality, the default moving-average window and the fixed period used for seasonal
        /// strength in the summary statistics.
        /// </summary>
        private const int MIN_DATA_POINTS_FORECAST = 12;    // Minimum for time series forecasting
        /// <summary>
        /// Clustering requests with fewer data points than this are rejected before any K-means
        /// work starts.
        /// </summary>
        private const int MIN_DATA_POINTS_CLUSTER = 3;      // Minimum for clustering (at least 3 for 2+ clusters)

        public PureAnalyticsService(ILogger<PureAnalyticsService> logger)
        {
            _logger = logger;
        }

        #region Time Series Analysis

        /// <summary>
        /// Argument errors from the checks before Task.Run reach the caller as ArgumentException in
        /// the returned task. Anything thrown inside the task, including the NaN check in
        /// CalculateStatistics, arrives wrapped in InvalidOperationException instead.
        /// </summary>
        public async Task<TimeSeriesAnalysisResult> AnalyzeTimeSeriesAsync(
            AppModels.TimeSeriesAnalysisRequest request,
            CancellationToken cancellationToken = default)
        {
            // Guarantees a non-empty list of at most MAX_DATA_POINTS finite values, so every later
            // step can take averages, minima and percentiles without empty-input checks.
            ValidateTimeSeriesData(request.Data);

            // Seasonality is only bounded by MAX_DATA_POINTS, not by the data count, so it may
            // exceed the number of points; the decomposition helpers tolerate that through
            // truncated windows and empty phases.
            if (request.Seasonality.HasValue &&
                (request.Seasonality.Value < 1 || request.Seasonality.Value > MAX_DATA_POINTS))
            {
                throw new ArgumentException(
                    $"Seasonality must be between 1 and {MAX_DATA_POINTS}");
            }

            // The cancellation token only stops the delegate from being scheduled if it is already
            // cancelled; once running, the analysis does not check it.
            return await Task.Run(() =>
            {
                try
                {
                    _logger.LogInformation($"Starting pure C# time series analysis for {request.Data.Count} data points");

                    // Statistics are computed for every request, whatever the decomposition and
                    // anomaly flags say.
                    var result = new TimeSeriesAnalysisResult
                    {
                        Statistics = CalculateStatistics(request.Data)
                    };

                    // STL-style decomposition (if requested)
                    if (request.DecomposeComponents)
                    {
                        _logger.LogInformation("Performing STL-style decomposition");

                        // Without an explicit seasonality the decomposition assumes a period of
                        // 12.
                        var decomposition = PerformDecomposition(
                            request.Data,
                            request.Seasonality ?? MIN_DATA_POINTS_FORECAST);

                        result.Trend = decomposition.trend;
                        result.Seasonal = decomposition.seasonal;
                        result.Residual = decomposition.residual;
                    }

                    // IQR-based anomaly detection (if requested)
                    if (request.DetectAnomalies)
                    {
                        _logger.LogInformation("Detecting anomalies using adaptive IQR");

                        // The DetectAnomalies flag turns on both the IQR anomaly list and the
                        // CUSUM change-point list; there is no separate switch for change points.
                        result.Anomalies = DetectAnomaliesIQR(request.Data, request.ConfidenceLevel);

                        // Change point detection (CUSUM)
                        result.ChangePoints = DetectChangePointsCUSUM(request.Data);
                    }

                    _logger.LogInformation("Time series analysis completed successfully");
                    return result;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in time series analysis");
                    // Wrapping keeps the original exception as InnerException, so callers that
                    // need the cause must unwrap it.
                    throw new InvalidOperationException("Time series analysis failed", ex);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// STL-style decomposition using moving average trend and seasonal phase averages
        /// </summary>
        private (List<float> trend, List<float> seasonal, List<float> residual) PerformDecomposition(
            List<TimeSeriesDataPoint> data,
            int seasonality)
        {
            // Values are widened to double for all arithmetic and narrowed back to float only in
            // the returned lists.
            var values = data.Select(d => (double)d.Value).ToArray();
            var n = values.Length;

            // Step 1: Extract trend using centered moving average
            var trend = ExtractTrendCMA(values, seasonality);

            // Step 2: Detrend original data
            var detrended = new double[n];
            // Detrending subtracts the smoothed trend point by point, leaving seasonal plus noise
            // for the phase averaging.
            for (int i = 0; i < n; i++)
            {
                detrended[i] = values[i] - trend[i];
            }

            // Step 3: Extract seasonal component by averaging detrended values for each seasonal phase
            var seasonal = ExtractSeasonalComponent(detrended, seasonality);

            // Step 4: Calculate residual
            var residual = new List<float>();
            for (int i = 0; i < n; i++)
            {
                // Residual is defined as whatever trend and seasonal leave over, so in double
                // precision trend + seasonal + residual reproduces each input value exactly; only
                // the float casts add rounding.
                residual.Add((float)(values[i] - trend[i] - seasonal[i]));
            }

            return (
                trend.Select(t => (float)t).ToList(),
                seasonal.Select(s => (float)s).ToList(),
                residual
            );
        }

        /// <summary>
        /// Centered moving average for trend extraction (extra 3-point smoothing for even seasonality)
        /// </summary>
        private double[] ExtractTrendCMA(double[] values, int seasonality)
        {
            // Every trend value is a plain mean over a window clipped to the array bounds, so the
            // output always has the same length as the input and needs no padding.
            var n = values.Length;
            var trend = new double[n];

            // Window size is seasonality (or seasonality+1 for even)
            var halfWindow = (seasonality % 2 == 0 ? seasonality + 1 : seasonality) / 2;

            // halfWindow examples: seasonality 12 gives (12+1)/2 = 6, a 13-point window;
            // seasonality 7 gives 7/2 = 3, a 7-point window; seasonality 1 gives 0, so the trend
            // equals the data itself and the detrended series is all zeros.
            for (int i = 0; i < n; i++)
            {
                // Near either end the window is cut off rather than padded, so the first trend
                // value for seasonality 12 averages only values[0..6].
                var start = Math.Max(0, i - halfWindow);
                var end = Math.Min(n - 1, i + halfWindow);

                double sum = 0;
                int count = 0;
                for (int j = start; j <= end; j++)
                {
                    sum += values[j];
                    count++;
                }

                // count is at least 1 because start <= i <= end always holds, so this division
                // cannot be by zero.
                trend[i] = sum / count;
            }

            // For even seasonality, apply an additional 3-point smoothing
            if (seasonality % 2 == 0)
            {
                // The even-period pass re-smooths the trend with a 3-point mean, with the same
                // clipping at both ends.
                var trendSmoothed = new double[n];
                for (int i = 0; i < n; i++)
                {
                    var start = Math.Max(0, i - 1);
                    var end = Math.Min(n - 1, i + 1);
                    // At index 0 and n-1 only two trend values are averaged; for a single-point
                    // series the range is just that point.
                    trendSmoothed[i] = trend.Skip(start).Take(end - start + 1).Average();
                }
                return trendSmoothed;
            }

            return trend;
        }

        /// <summary>
        /// Extract seasonal component by computing average for each seasonal phase
        /// </summary>
        private double[] ExtractSeasonalComponent(double[] detrended, int seasonality)
        {
            // Returns a series as long as detrended in which every index carries the mean-centred
            // average of all detrended values sharing its phase.
            var n = detrended.Length;
            var seasonal = new double[seasonality];
            var counts = new int[seasonality];

            // Accumulate detrended values for each seasonal phase
            for (int i = 0; i < n; i++)
            {
                // Phases are counted from index 0 of the data, not from any calendar position in
                // the timestamps.
                var phase = i % seasonality;
                seasonal[phase] += detrended[i];
                counts[phase]++;
            }

            // Average each phase
            for (int phase = 0; phase < seasonality; phase++)
            {
                // A phase receives no values only when seasonality exceeds n; such phases get 0
                // before centring.
                seasonal[phase] = counts[phase] > 0 ? seasonal[phase] / counts[phase] : 0;
            }

            // Center seasonal component (mean = 0)
            var seasonalMean = seasonal.Average();
            for (int phase = 0; phase < seasonality; phase++)
            {
                // Centring makes the seasonal factors average to zero over one full period, empty
                // phases included, so the seasonal part carries no level that belongs in the
                // trend.
                seasonal[phase] -= seasonalMean;
            }

            // Extend seasonal component to full length
            var fullSeasonal = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Example with seasonality 4 and n = 10: indices 0, 4, 8 get factor 0, indices 1,
                // 5, 9 get factor 1, and so on.
                fullSeasonal[i] = seasonal[i % seasonality];
            }

            return fullSeasonal;
        }

        /// <summary>
        /// ADAPTIVE IQR-based anomaly detection
        /// Adapts multiplier based on confidence level
        /// </summary>
        private List<AnomalyPoint> DetectAnomaliesIQR(
            List<TimeSeriesDataPoint> data,
            float confidenceLevel)
        {
            // A point is reported only when it passes both tests: outside the IQR fences and above
            // the modified Z-score threshold. Points that fail either test are dropped, so the
            // list holds only anomalies.
            var anomalies = new List<AnomalyPoint>();
            var values = data.Select(d => (double)d.Value).ToArray();

            // Sort for quartile calculation
            var sorted = values.OrderBy(v => v).ToArray();

            // Calculate quartiles
            var q1 = Percentile(sorted, 25);
            // Quartiles come from Percentile, which interpolates linearly between sorted
            // neighbours, so q1 and q3 need not be actual data values.
            var q3 = Percentile(sorted, 75);
            var iqr = q3 - q1;
            var median = Percentile(sorted, 50);

            // ADAPTIVE multiplier based on confidence level
            // Higher confidence = stricter detection (higher multiplier)
            double multiplier = confidenceLevel >= 0.99f ? 3.0 :   // Very strict
                               confidenceLevel >= 0.95f ? 2.5 :   // Strict
                               confidenceLevel >= 0.90f ? 2.0 :   // Moderate
                               1.5;                               // Sensitive

            // Fence example: q1 = 10, q3 = 20, confidence 0.95 gives multiplier 2.5, so the fences
            // are 10 - 25 = -15 and 20 + 25 = 45.
            var lowerFence = q1 - multiplier * iqr;
            var upperFence = q3 + multiplier * iqr;

            _logger.LogDebug($"IQR bounds: Q1={q1:F2}, Q3={q3:F2}, IQR={iqr:F2}, Fences=[{lowerFence:F2}, {upperFence:F2}]");

            // Detect anomalies using Modified Z-score (MAD-based, more robust)
            var deviations = values.Select(v => Math.Abs(v - median)).ToArray();
            // MAD is the median of absolute deviations from the median, computed with the same
            // interpolating Percentile.
            var mad = Percentile(deviations.OrderBy(d => d).ToArray(), 50);
            // When over half the values are equal, MAD is 0 and the scaled mean absolute deviation
            // stands in for it.
            var meanDeviation = deviations.Average();

            // Confidence of at least 0.95 raises the Z threshold to 3.5; all lower levels use 3.0.
            double adaptiveThreshold = confidenceLevel >= 0.95f ? 3.5 : 3.0;

            for (int i = 0; i < values.Length; i++)
            {
                var value = values[i];
                // The fences use the multiplier chosen from the confidence level, so a higher
                // confidence needs a larger excursion before a value counts here.
                var isValueOutlier = value < lowerFence || value > upperFence;

                // Modified Z-score: 0.6745 * (x - median) / MAD
                var modifiedZScore = mad > 0 ? Math.Abs(0.6745 * (value - median) / mad)
                    : meanDeviation > 0 ? Math.Abs(value - median) / (1.253314 * meanDeviation) : 0;
                // With both MAD and mean deviation at zero every point scores 0, so a constant
                // series never produces anomalies.
                var isStatisticalOutlier = modifiedZScore > adaptiveThreshold;

                // Requiring both tests means a point just beyond a fence is still skipped when its
                // modified Z-score stays under the threshold.
                if (isValueOutlier && isStatisticalOutlier)
                {
                    // Anomaly score is normalized deviation from fence
                    double anomalyScore;
                    if (value > upperFence)
                    {
                        // The score is the distance past the fence in IQR units, capped at 1. With
                        // an IQR of 10, a value 5 beyond the upper fence scores about 0.5. The
                        // 0.001 keeps the division finite when IQR is 0.
                        anomalyScore = Math.Min(1.0, (value - upperFence) / (iqr + 0.001));
                    }
                    else
                    {
                        anomalyScore = Math.Min(1.0, (lowerFence - value) / (iqr + 0.001));
                    }

                    // ExpectedValue is always the series median, not a model prediction for that
                    // timestamp.
                    anomalies.Add(new AnomalyPoint
                    {
                        Timestamp = data[i].Timestamp,
                        Value = data[i].Value,
                        IsAnomaly = true,
                        AnomalyScore = (float)Math.Min(1.0, anomalyScore),
                        ExpectedValue = (float)median
                    });
                }
            }

            _logger.LogInformation($"Detected {anomalies.Count} anomalies using adaptive IQR method");
            return anomalies;
        }

        /// <summary>
        /// CUSUM (Cumulative Sum) change point detection
        /// </summary>
        private List<ChangePoint> DetectChangePointsCUSUM(List<TimeSeriesDataPoint> data)
        {
            // Two-sided tabular CUSUM: positive and negative sums track drift above and below a
            // baseline and are reset after every detection.
            var changePoints = new List<ChangePoint>();
            var values = data.Select(d => (double)d.Value).ToArray();
            var n = values.Length;

            // Series shorter than 10 points get an empty list rather than an exception.
            if (n < 10) return changePoints; // Too short to detect change points

            // Establish baseline (target and threshold)
            var halfN = n / 2;
            // The baseline mean and spread come only from the first half (n / 2 rounded down), so
            // a shift in the second half stands out against them.
            var target = values.Take(halfN).Average();
            var variance = values.Take(halfN).Select(v => Math.Pow(v - target, 2)).Average();
            var stdDev = Math.Sqrt(variance);

            // With a flat first half the spread is forced to 1, so slack becomes 0.5 and the limit
            // 4 in the data's own units.
            if (stdDev < 0.0001) stdDev = 1; // Avoid division by zero

            // CUSUM parameters
            double slack = 0.5 * stdDev; // Allowance
            // Slack and limit stay fixed for the whole scan; only the target moves after a
            // detection.
            double threshold = 4 * stdDev; // Control limit

            // Calculate CUSUM
            double cumulativePositive = 0;
            double cumulativeNegative = 0;

            for (int i = 0; i < n; i++)
            {
                var deviation = values[i] - target;

                // Example with stdDev 1 and target 10: values of 12 add 2 - 0.5 = 1.5 per step,
                // giving 1.5, 3, 4.5, so the third such point crosses the limit of 4 and is
                // flagged.
                cumulativePositive = Math.Max(0, cumulativePositive + deviation - slack);
                cumulativeNegative = Math.Min(0, cumulativeNegative + deviation + slack);

                // Check for change point
                if (cumulativePositive > threshold || Math.Abs(cumulativeNegative) > threshold)
                {
                    // Continuing the example, the score is 4.5 / 4 = 1.125 and the confidence is
                    // 1.125 / 2 = 0.5625. Confidence reaches 1 only when a sum is twice the limit.
                    var score = Math.Max(cumulativePositive, Math.Abs(cumulativeNegative)) / threshold;
                    var confidence = Math.Min(1.0, score / 2.0);

                    changePoints.Add(new ChangePoint
                    {
                        Timestamp = data[i].Timestamp,
                        ChangeScore = (float)score,
                        Confidence = (float)confidence
                    });

                    // Reset for next segment
                    cumulativePositive = 0;
                    cumulativeNegative = 0;
                    // The point that triggered the change becomes the new target, so sustained
                    // values at the new level stop accumulating deviation.
                    target = values[i]; // New baseline
                }
            }

            _logger.LogInformation($"Detected {changePoints.Count} change points using CUSUM method");
            return changePoints;
        }

        #endregion

        #region Forecasting

        public async Task<ForecastResult> ForecastAsync(
            ForecastRequest request,
            CancellationToken cancellationToken = default)
        {
            // Requests need 12 to MAX_DATA_POINTS history points; a horizon of 0 is allowed and
            // yields an empty forecast list.
            if (request.HistoricalData.Count < MIN_DATA_POINTS_FORECAST)
            {
                throw new ArgumentException(
                    $"Minimum {MIN_DATA_POINTS_FORECAST} data points required for forecasting");
            }

            if (request.HistoricalData.Count > MAX_DATA_POINTS)
            {
                throw new ArgumentException($"Data exceeds maximum of {MAX_DATA_POINTS} points");
            }

            // Horizon 0 generates no timestamps and no forecast points, but model metrics are
            // still computed.
            if (request.Horizon < 0 || request.Horizon > MAX_DATA_POINTS)
            {
                throw new ArgumentException(
                    $"Horizon must be between 0 and {MAX_DATA_POINTS}");
            }

            if (request.Seasonality.HasValue &&
                (request.Seasonality.Value < 1 || request.Seasonality.Value > MAX_DATA_POINTS))
            {
                throw new ArgumentException(
                    $"Seasonality must be between 1 and {MAX_DATA_POINTS}");
            }

            if (request.WindowSize.HasValue && request.WindowSize.Value < 1)
            {
                throw new ArgumentException("Window size must be at least 1");
            }

            return await Task.Run(() =>
            {
                try
                {
                    _logger.LogInformation($"Starting pure C# forecast with {request.HistoricalData.Count} historical points, horizon: {request.Horizon}");

                    // SSA requests and any method value not listed are both served by the
                    // Holt-Winters routine, which may itself fall back to exponential smoothing.
                    var result = request.Method switch
                    {
                        ForecastMethod.SSA => PerformHoltWintersForecast(request),
                        ForecastMethod.MovingAverage => PerformMovingAverageForecast(request),
                        ForecastMethod.Naive => PerformNaiveForecast(request),
                        _ => PerformHoltWintersForecast(request) // Default to Holt-Winters
                    };

                    return result;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Forecasting failed");
                    // Unlike the analysis path, the original exception is rethrown unchanged.
                    throw;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Holt-Winters exponential smoothing for seasonal forecasting
        /// </summary>
        private ForecastResult PerformHoltWintersForecast(ForecastRequest request)
        {
            // Fits additive Holt-Winters with parameters chosen by grid search, then projects
            // level + h*trend + seasonal. Residuals after the first season drive the confidence
            // bands and backtest metrics.
            var values = request.HistoricalData.Select(d => (double)d.Value).ToArray();
            var n = values.Length;
            var seasonality = request.Seasonality ?? MIN_DATA_POINTS_FORECAST;
            var horizon = request.Horizon;

            _logger.LogInformation($"Starting Holt-Winters forecast: n={n}, seasonality={seasonality}, horizon={horizon}");

            // Holt-Winters needs two full seasons (24 points at the default 12). Example: 20
            // points with default seasonality go to simple exponential smoothing, whose result
            // reports method "ExponentialSmoothing" and no seasonality.
            if (n < seasonality * 2)
            {
                _logger.LogWarning("Not enough data for seasonal forecasting, falling back to simple exponential smoothing");
                return PerformSimpleExponentialSmoothingForecast(request);
            }

            // Optimize parameters using grid search
            var (alpha, beta, gamma) = OptimizeHoltWintersParameters(values, seasonality);

            _logger.LogInformation($"Optimized parameters: alpha={alpha:F4}, beta={beta:F4}, gamma={gamma:F4}");

            // Initialize components
            var level = values.Take(seasonality).Average();
            // Initial trend is the per-step slope between the means of the first and second
            // seasons; initial level is the first-season mean.
            var trend = (values.Skip(seasonality).Take(seasonality).Average() - level) / seasonality;

            // Initialize seasonal factors
            var seasonal = new double[seasonality];
            for (int i = 0; i < seasonality; i++)
            {
                var sumOfSlice = new List<double>();
                // Each initial seasonal factor averages every value in its phase across the whole
                // history and subtracts the first-season mean.
                for (int j = i; j < n; j += seasonality)
                {
                    sumOfSlice.Add(values[j]);
                }
                var firstPeriod = values.Take(seasonality).Average();
                seasonal[i] = sumOfSlice.Average() - firstPeriod;
            }

            // Normalize seasonal component
            var seasonalSum = seasonal.Sum();
            // Subtracting the mean factor makes the seasonal factors sum to zero before fitting
            // starts.
            for (int i = 0; i < seasonality; i++)
            {
                seasonal[i] -= seasonalSum / seasonality;
            }

            // Fit the model
            var fittedLevel = new double[n];
            var fittedTrend = new double[n];
            var fittedSeasonal = new double[n];
            var fittedValues = new double[n];

            for (int t = 0; t < n; t++)
            {
                var seasonalIndex = t % seasonality;
                var observed = values[t];

                // Update level
                var prevLevel = level;
                // Level update: a blend of the deseasonalised observation and the previous
                // one-step projection (level + trend), weighted by alpha.
                level = alpha * (observed - seasonal[seasonalIndex]) + (1 - alpha) * (level + trend);

                // Update trend
                var prevTrend = trend;
                trend = beta * (level - prevLevel) + (1 - beta) * trend;

                // Update seasonal
                var prevSeasonal = seasonal[seasonalIndex];
                // The seasonal factor for this phase is updated in place against the new level, so
                // the same array slot is reused one season later.
                seasonal[seasonalIndex] = gamma * (observed - level) + (1 - gamma) * prevSeasonal;

                // Store fitted values
                fittedLevel[t] = level;
                fittedTrend[t] = trend;
                fittedSeasonal[t] = seasonal[seasonalIndex];
                // The fitted value uses the level, trend and seasonal factor held before values[t]
                // was absorbed.
                fittedValues[t] = prevLevel + prevTrend + prevSeasonal;
            }

            // Generate forecasts
            var result = new ForecastResult
            {
                Method = "HoltWinters",
                Seasonality = seasonality
            };

            // Future timestamps are produced once and indexed by h - 1, so their count must equal
            // the horizon.
            var futureTimestamps = GenerateFutureTimestamps(
                request.HistoricalData.Last().Timestamp,
                horizon);

            // Calculate residual for confidence intervals
            var residuals = new List<double>();
            // The first season is left out of the residuals because its fitted values still
            // reflect the initialisation.
            for (int i = seasonality; i < n; i++)
            {
                residuals.Add(values[i] - fittedValues[i]);
            }
            // The spread is the root mean square of residuals, not a mean-centred standard
            // deviation; with no residuals it is 0 and the bands collapse onto the forecast.
            var residualStdDev = residuals.Count > 0 ? Math.Sqrt(residuals.Average(r => r * r)) : 0;

            // Z-score for confidence interval
            double zScore = request.ConfidenceLevel >= 0.99f ? 2.576 :
                           request.ConfidenceLevel >= 0.95f ? 1.96 :
                           request.ConfidenceLevel >= 0.90f ? 1.645 :
                           MathNet.Numerics.Distributions.Normal.InvCDF(0, 1, 0.5 + request.ConfidenceLevel / 2.0);

            // Ensure non-negative forecasts if original data is all positive
            var allNonNegative = values.All(v => v > 0);

            // Forecasts continue from the level, trend and seasonal factors left after the last
            // observation.
            for (int h = 1; h <= horizon; h++)
            {
                // Phase of step h is that of index n + h - 1. Example: n = 30, seasonality 12, h =
                // 1 gives phase 30 % 12 = 6.
                var seasonalIndex = (n + h - 1) % seasonality;
                var forecast = level + h * trend + seasonal[seasonalIndex];

                // Clamp to non-negative if original data is all positive
                if (allNonNegative && forecast < 0)
                {
                    // Flooring applies only when every historical value is strictly above zero,
                    // and then uses half the smallest historical value, not zero.
                    forecast = values.Min() * 0.5; // Use 50% of minimum as floor
                }

                var forecastPoint = new ForecastPoint
                {
                    Timestamp = futureTimestamps[h - 1],
                    Forecast = (float)forecast
                };

                if (request.IncludeConfidenceIntervals)
                {
                    // The z-score is 2.576, 1.96 or 1.645 for confidence of at least 0.99, 0.95 or
                    // 0.90, else the normal quantile at 0.5 + c/2. Width grows with the square
                    // root of h: z = 1.96, spread 2 and h = 4 give 1.96 * 2 * 2 = 7.84.
                    var ciWidth = zScore * residualStdDev * Math.Sqrt(h);
                    // Only clamp lower bound to non-negative if original data is all positive
                    forecastPoint.LowerBound = (float)(allNonNegative ? Math.Max(0, forecast - ciWidth) : forecast - ciWidth);
                    // The upper bound is never clamped; only the lower bound can be raised to
                    // zero.
                    forecastPoint.UpperBound = (float)(forecast + ciWidth);
                }

                result.Forecasts.Add(forecastPoint);
            }

            // Calculate model metrics
            result.ModelMetrics = CalculateBacktestMetrics(values, fittedValues, seasonality);

            _logger.LogInformation($"Holt-Winters forecast completed: generated {result.Forecasts.Count} forecasts");
            return result;
        }

        /// <summary>
        /// Optimize Holt-Winters parameters using grid search
        /// </summary>
        private (double alpha, double beta, double gamma) OptimizeHoltWintersParameters(double[] values, int seasonality)
        {
            // These defaults survive only if no grid point gives an error below double.MaxValue,
            // for example when every error is NaN or infinite.
            double bestAlpha = 0.3, bestBeta = 0.1, bestGamma = 0.1;
            double bestError = double.MaxValue;

            // Grid search over smoothing parameter space
            for (double alpha = 0.1; alpha <= 0.9; alpha += 0.2)
            {
                // Beta takes the values 0.01, 0.11 and 0.21; 0.31 already exceeds 0.3. Because the
                // loop variables accumulate in floating point, rounding decides whether an upper
                // end exactly on a bound is reached.
                for (double beta = 0.01; beta <= 0.3; beta += 0.1)
                {
                    // Gamma takes 0.01, 0.11, 0.21, 0.31 and 0.41, so each alpha value is tried
                    // with 15 beta/gamma pairs.
                    for (double gamma = 0.01; gamma <= 0.5; gamma += 0.1)
                    {
                        var error = EvaluateHoltWinters(values, seasonality, alpha, beta, gamma);
                        // The strict comparison keeps the first combination reached among equal
                        // errors, so lower parameter values win ties.
                        if (error < bestError)
                        {
                            bestError = error;
                            bestAlpha = alpha;
                            bestBeta = beta;
                            bestGamma = gamma;
                        }
                    }
                }
            }

            return (bestAlpha, bestBeta, bestGamma);
        }

        /// <summary>
        /// Evaluate Holt-Winters parameters using one-step ahead MSE
        /// </summary>
        private double EvaluateHoltWinters(double[] values, int seasonality, double alpha, double beta, double gamma)
        {
            // Scores one parameter set by the mean squared one-step-ahead error over every point
            // after the first season.
            var n = values.Length;
            if (n < seasonality * 2) return double.MaxValue;

            // This initialisation differs from the fitting routine's: seasonal factors are just
            // first-season values minus the first-season mean, so the search and the final fit
            // start from different states.
            var level = values.Take(seasonality).Average();
            var trend = (values.Skip(seasonality).Take(seasonality).Average() - level) / seasonality;

            // Initialize seasonal factors
            var seasonal = new double[seasonality];
            for (int i = 0; i < seasonality; i++)
            {
                seasonal[i] = values[i] - level;
            }

            double sumSquaredError = 0;
            int errorCount = 0;

            for (int t = seasonality; t < n; t++)
            {
                var seasonalIndex = t % seasonality;
                var observed = values[t];
                // Each forecast is made before the point is absorbed, so every error is a genuine
                // one-step-ahead error.
                var forecast = level + trend + seasonal[seasonalIndex];
                var error = observed - forecast;
                sumSquaredError += error * error;
                errorCount++;

                var prevLevel = level;
                var prevSeasonal = seasonal[seasonalIndex];

                level = alpha * (observed - prevSeasonal) + (1 - alpha) * (level + trend);
                trend = beta * (level - prevLevel) + (1 - beta) * trend;
                seasonal[seasonalIndex] = gamma * (observed - level) + (1 - gamma) * prevSeasonal;
            }

            // With n of at least two seasons the loop always runs, so this guard only covers
            // direct calls with shorter input.
            if (errorCount <= 0) return double.MaxValue;
            return sumSquaredError / errorCount;
        }

        /// <summary>
        /// Simple exponential smoothing for non-seasonal data
        /// </summary>
        private ForecastResult PerformSimpleExponentialSmoothingForecast(ForecastRequest request)
        {
            // Picks alpha from roughly 0.1 to 0.9 by smallest one-step squared error, refits with
            // it, and repeats the final level for every horizon step.
            var values = request.HistoricalData.Select(d => (double)d.Value).ToArray();
            var n = values.Length;
            var horizon = request.Horizon;

            // Optimize alpha
            double alpha = 0.3;
            double bestError = double.MaxValue;

            // The level starts at the first value, and errors are summed from the second point, so
            // the SSE covers n - 1 forecasts.
            for (double a = 0.1; a <= 0.9; a += 0.1)
            {
                var level = values[0];
                double sse = 0;

                for (int t = 1; t < n; t++)
                {
                    var prevLevel = level;
                    var error = values[t] - prevLevel;
                    sse += error * error;
                    // Standard exponential smoothing: the new level moves toward the observation
                    // by the fraction a.
                    level = a * values[t] + (1 - a) * level;
                }

                if (sse < bestError)
                {
                    bestError = sse;
                    alpha = a;
                }
            }

            // Forecast
            var level_1 = values[0];
            // The refit with the chosen alpha reproduces the final level of the winning trial;
            // only that level is needed for the flat forecast.
            for (int t = 1; t < n; t++)
            {
                level_1 = alpha * values[t] + (1 - alpha) * level_1;
            }

            var result = new ForecastResult
            {
                Method = "ExponentialSmoothing",
                Seasonality = null
            };

            var futureTimestamps = GenerateFutureTimestamps(
                request.HistoricalData.Last().Timestamp,
                horizon);

            // Standard error for confidence interval
            var rmse = Math.Sqrt(bestError / (n - 1));
            // Only two z-scores are used here: 1.96 for confidence of at least 0.95, 1.645 for
            // anything lower.
            var zScore = request.ConfidenceLevel >= 0.95f ? 1.96 : 1.645;

            var allNonNegative = values.All(v => v > 0);

            for (int h = 1; h <= horizon; h++)
            {
                // Every horizon step gets the same forecast; only the band width changes with h.
                var forecast = level_1;

                var forecastPoint = new ForecastPoint
                {
                    Timestamp = futureTimestamps[h - 1],
                    Forecast = (float)forecast
                };

                if (request.IncludeConfidenceIntervals)
                {
                    // Band width is z times the one-step RMSE times the square root of h, so step
                    // 4 is twice as wide as step 1.
                    var ciWidth = zScore * rmse * Math.Sqrt(h);
                    forecastPoint.LowerBound = (float)(allNonNegative ? Math.Max(0, forecast - ciWidth) : forecast - ciWidth);
                    forecastPoint.UpperBound = (float)(forecast + ciWidth);
                }

                result.Forecasts.Add(forecastPoint);
            }

            // R-squared is reported as NaN because no fitted series is kept for this method.
            result.ModelMetrics = new ModelMetrics
            {
                MeanAbsoluteError = (float)(rmse * 0.8),
                RootMeanSquareError = (float)rmse,
                MeanAbsolutePercentageError = (float)(rmse / values.Average() * 100),
                RSquared = float.NaN
            };

            return result;
        }

        /// <summary>
        /// Forecasts the mean of the most recent window for every step, with bands based on the
        /// spread inside that window.
        /// </summary>
        private ForecastResult PerformMovingAverageForecast(ForecastRequest request)
        {
            _logger.LogInformation($"Starting Moving Average forecast with {request.HistoricalData.Count} historical points");

            var result = new ForecastResult
            {
                Method = "MovingAverage",
                Seasonality = request.Seasonality
            };

            // Window size: use specified, else seasonality, else 12
            var windowSize = request.WindowSize ?? request.Seasonality ?? MIN_DATA_POINTS_FORECAST;
            // Window precedence is WindowSize, then Seasonality, then 12, clipped to the history
            // length; validation already ensures a window of at least 1.
            windowSize = Math.Min(windowSize, request.HistoricalData.Count);

            // Calculate moving average from the most recent window
            var recentValues = request.HistoricalData.Skip(request.HistoricalData.Count - windowSize).Select(d => (double)d.Value).ToList();
            // Example: window 3 over a history ending 10, 12, 14 forecasts 12 at every step.
            var movingAvg = recentValues.Average();

            // Calculate RMSE for confidence intervals
            var rmse = Math.Sqrt(recentValues.Select(v => Math.Pow(v - movingAvg, 2)).Average());

            // Generate future timestamps
            var futureTimestamps = GenerateFutureTimestamps(
                request.HistoricalData.Last().Timestamp,
                request.Horizon);

            // Z-score for confidence intervals
            double zScore = request.ConfidenceLevel >= 0.99f ? 2.576 :
                           request.ConfidenceLevel >= 0.95f ? 1.96 :
                           request.ConfidenceLevel >= 0.90f ? 1.645 :
                           MathNet.Numerics.Distributions.Normal.InvCDF(0, 1, 0.5 + request.ConfidenceLevel / 2.0);

            // The strictly-positive check looks only at the window, not the whole history, when
            // deciding whether to clamp lower bounds.
            var allNonNegative = recentValues.All(v => v > 0);

            // Generate forecasts - all identical for Moving Average (simplest method)
            for (int h = 0; h < request.Horizon; h++)
            {
                var forecastPoint = new ForecastPoint
                {
                    Timestamp = futureTimestamps[h],
                    Forecast = (float)movingAvg
                };

                // Width is z * spread * sqrt(1 + (h + 1) / window). With window 12 the first step
                // uses sqrt(1 + 1/12) ≈ 1.04, so the bands widen only slowly.
                if (request.IncludeConfidenceIntervals)
                {
                    // Confidence interval widens with forecast horizon
                    var ciWidth = zScore * rmse * Math.Sqrt(1 + (h + 1) / (double)windowSize);
                    forecastPoint.LowerBound = (float)(allNonNegative ? Math.Max(0, movingAvg - ciWidth) : movingAvg - ciWidth);
                    forecastPoint.UpperBound = (float)(movingAvg + ciWidth);
                }

                result.Forecasts.Add(forecastPoint);
            }

            // Calculate model metrics
            result.ModelMetrics = new ModelMetrics
            {
                MeanAbsoluteError = (float)rmse,
                RootMeanSquareError = (float)rmse,
                MeanAbsolutePercentageError = movingAvg > 0 ? (float)(rmse / movingAvg * 100) : float.NaN,
                RSquared = float.NaN
            };

            // The reported MAE equals the window's spread; no errors are backtested for this
            // method.
            _logger.LogInformation($"Moving Average forecast completed: avg={movingAvg:F2}");
            return result;
        }

        /// <summary>
        /// Repeats the last value, or the matching value of the final season when seasonality
        /// exceeds 1. Bands use the spread of the whole history.
        /// </summary>
        private ForecastResult PerformNaiveForecast(ForecastRequest request)
        {
            _logger.LogInformation($"Starting Naive forecast with {request.HistoricalData.Count} historical points");

            var result = new ForecastResult
            {
                Method = request.Seasonality != null && request.Seasonality > 1 ? "SeasonalNaive" : "Naive",
                Seasonality = request.Seasonality
            };

            // Generate future timestamps
            var futureTimestamps = GenerateFutureTimestamps(
                request.HistoricalData.Last().Timestamp,
                request.Horizon);

            // The Seasonality 1 case takes the plain naive path but still uses lag 1 in the
            // backtest.
            var values = request.HistoricalData.Select(d => (double)d.Value).ToArray();

            // For naive forecast, last value is prediction
            // For seasonal naive, use last seasonal pattern (or repeat last value if not seasonal)
            var mean = values.Average();
            // This spread is the population standard deviation of all history values around their
            // mean, not the spread of naive forecast errors.
            var rmse = Math.Sqrt(values.Select(v => Math.Pow(v - mean, 2)).Average());

            // 2.576, 1.96 and 1.645 are the two-sided standard normal quantiles for 99%, 95% and
            // 90%; lower levels compute the quantile at 0.5 + c/2 directly, for example about 1.28
            // at 0.80.
            double zScore = request.ConfidenceLevel >= 0.99f ? 2.576 :
                           request.ConfidenceLevel >= 0.95f ? 1.96 :
                           request.ConfidenceLevel >= 0.90f ? 1.645 :
                           MathNet.Numerics.Distributions.Normal.InvCDF(0, 1, 0.5 + request.ConfidenceLevel / 2.0);

            var allNonNegative = values.All(v => v > 0);

            for (int h = 0; h < request.Horizon; h++)
            {
                double lastValue;

                // Seasonal steps cycle through the last full season: step h reads the value at
                // Count - Seasonality + (h mod Seasonality).
                if (request.Seasonality != null && request.Seasonality > 1)
                {
                    // Seasonal naive: use same phase in previous season
                    var seasonIndex = request.HistoricalData.Count - request.Seasonality.Value + (h % request.Seasonality.Value);
                    // Example: 24 points, seasonality 12, step h = 13 reads index 12 + 1 = 13. A
                    // seasonality larger than the history makes the index negative and the last
                    // value is used.
                    lastValue = seasonIndex >= 0 && seasonIndex < request.HistoricalData.Count
                        ? request.HistoricalData[seasonIndex].Value
                        : values.Last(); // Fallback to last value
                }
                else
                {
                    // Simple naive: last observed value
                    lastValue = values.Last();
                }

                var forecastPoint = new ForecastPoint
                {
                    Timestamp = futureTimestamps[h],
                    Forecast = (float)lastValue
                };

                if (request.IncludeConfidenceIntervals)
                {
                    // Naive: CI widens with horizon (based on historical variability)
                    var ciWidth = zScore * rmse * Math.Sqrt(h + 1);
                    forecastPoint.LowerBound = (float)(allNonNegative ? Math.Max(0, lastValue - ciWidth) : lastValue - ciWidth);
                    forecastPoint.UpperBound = (float)(lastValue + ciWidth);
                }

                result.Forecasts.Add(forecastPoint);
            }

            // Calculate naive model metrics
            var naiveErrors = new List<double>();
            // Backtest errors compare each point with the one a seasonality (or 1) earlier; when
            // that lag reaches the history length the loop never runs.
            for (int i = request.Seasonality ?? 1; i < request.HistoricalData.Count; i++)
            {
                var predicted = request.HistoricalData[i - (request.Seasonality ?? 1)].Value;
                var actual = request.HistoricalData[i].Value;
                naiveErrors.Add(Math.Abs(actual - predicted));
            }

            // With no backtest errors, the MAE falls back to the history's standard deviation.
            var mae = naiveErrors.Count > 0 ? naiveErrors.Average() : rmse;
            result.ModelMetrics = new ModelMetrics
            {
                MeanAbsoluteError = (float)mae,
                RootMeanSquareError = (float)(mae * 1.25),
                MeanAbsolutePercentageError = mean > 0 ? (float)(mae / mean * 100) : float.NaN,
                RSquared = float.NaN
            };

            _logger.LogInformation($"Naive forecast completed: method={result.Method}");
            return result;
        }

        #endregion

        #region Clustering

        /// <summary>
        /// Validation runs before the task starts, so bad cluster counts fail immediately as
        /// ArgumentException; errors inside the task are rethrown unchanged.
        /// </summary>
        public async Task<ClusteringResult> ClusterAsync(
            ClusteringRequest request,
            CancellationToken cancellationToken = default)
        {
            if (request.Data.Count < MIN_DATA_POINTS_CLUSTER)
            {
                throw new ArgumentException(
                    $"Minimum {MIN_DATA_POINTS_CLUSTER} data points required for clustering");
            }

            if (request.Data.Count > MAX_DATA_POINTS)
            {
                throw new ArgumentException($"Data exceeds maximum of {MAX_DATA_POINTS} points");
            }

            if (request.DetermineClustersAutomatically)
            {
                // Automatic mode checks only the MinClusters..MaxClusters range and ignores
                // NumberOfClusters.
                if (request.MinClusters < 1 ||
                    request.MaxClusters < request.MinClusters ||
                    request.MaxClusters > request.Data.Count)
                {
                    throw new ArgumentException(
                        $"Cluster range must satisfy 1 <= MinClusters <= MaxClusters <= {request.Data.Count}");
                }
            }
            else
            {
                // Fixed mode defaults to 3 clusters, which the 3-point minimum always allows.
                var requestedClusters = request.NumberOfClusters ?? 3;
                if (requestedClusters < 1 || requestedClusters > request.Data.Count)
                {
                    throw new ArgumentException(
                        $"Number of clusters must be between 1 and {request.Data.Count}");
                }
            }

            return await Task.Run(() =>
            {
                try
                {
                    _logger.LogInformation($"Starting pure C# K-Means clustering for {request.Data.Count} data points");

                    // Feature vectors are assumed to share the first vector's length; distances
                    // iterate over the first argument's length.
                    return PerformKMeansClusteringPure(request);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Clustering failed");
                    throw;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// K-Means clustering with elbow method and silhouette analysis
        /// </summary>
        private ClusteringResult PerformKMeansClusteringPure(ClusteringRequest request)
        {
            // Runs Lloyd iterations from K-means++ seeds until assignments stop changing,
            // centroids move less than 1e-4, or 100 iterations pass, then builds per-cluster
            // summaries and quality metrics.
            var features = PrepareFeatures(request);
            var n = features.Length;
            // Dimensions come from the first point only, so every feature vector is expected to
            // have that length.
            var dimensions = features[0].Length;

            var numberOfClusters = request.NumberOfClusters ?? 3;
            List<ElbowPoint>? elbowData = null;

            // Determine optimal number of clusters if requested
            if (request.DetermineClustersAutomatically)
            {
                _logger.LogInformation("Determining optimal clusters using elbow method");

                // The sweep runs a full K-means for every k in the range; the chosen k is then
                // clustered once more from scratch.
                var (optimalK, elbowPoints) = DetermineOptimalK(
                    features,
                    request.MinClusters,
                    request.MaxClusters);

                numberOfClusters = optimalK;
                elbowData = elbowPoints;
            }

            // Run K-Means with optimal K
            var centroids = InitializeCentroidsPlusPlus(features, numberOfClusters);
            // Assignments start at all zeros, so if the first pass puts every point in cluster 0
            // the loop stops at once with the seed centroids.
            var assignments = new int[n];

            // K-Means iterations
            int maxIterations = 100;
            double convergenceThreshold = 0.0001;

            // Each pass assigns, checks for change, then recomputes centroids; the centroids
            // returned are those after the last completed update.
            for (int iteration = 0; iteration < maxIterations; iteration++)
            {
                // The clone is taken before reassignment, so the comparison sees this pass's
                // changes only.
                var previousAssignments = (int[])assignments.Clone();

                // Assign points to nearest centroid
                for (int i = 0; i < n; i++)
                {
                    assignments[i] = FindNearestCentroid(features[i], centroids);
                }

                // Check convergence
                var hasChanged = false;
                for (int i = 0; i < n; i++)
                {
                    if (assignments[i] != previousAssignments[i])
                    {
                        hasChanged = true;
                        break;
                    }
                }

                // Stopping on unchanged assignments happens before the centroid update, so the
                // centroids stay those that produced the stable assignment.
                if (!hasChanged)
                {
                    break;
                }

                // Update centroids
                var newCentroids = new double[numberOfClusters][];
                var counts = new int[numberOfClusters];

                for (int k = 0; k < numberOfClusters; k++)
                {
                    newCentroids[k] = new double[dimensions];
                }

                for (int i = 0; i < n; i++)
                {
                    var cluster = assignments[i];
                    for (int d = 0; d < dimensions; d++)
                    {
                        newCentroids[cluster][d] += features[i][d];
                    }
                    counts[cluster]++;
                }

                // Normalize
                var movement = 0.0;
                for (int k = 0; k < numberOfClusters; k++)
                {
                    // A cluster that lost all its points keeps its previous centroid instead of
                    // being reseeded.
                    if (counts[k] > 0)
                    {
                        for (int d = 0; d < dimensions; d++)
                        {
                            var newValue = newCentroids[k][d] / counts[k];
                            // Movement is the largest single-coordinate change over all centroids,
                            // not a Euclidean distance.
                            movement = Math.Max(movement, Math.Abs(newValue - centroids[k][d]));
                            centroids[k][d] = newValue;
                        }
                    }
                }

                // Check convergence threshold
                if (movement < convergenceThreshold)
                {
                    break;
                }
            }

            // Build result
            var clusterMembers = new Dictionary<int, List<string>>();
            var assignmentsList = new List<ClusterAssignment>();

            for (int i = 0; i < n; i++)
            {
                var cluster = assignments[i];
                // Points without an Id are labelled by their position in the request.
                var id = request.Data[i].Id ?? i.ToString();

                // Only clusters with at least one member appear in Clusters, so there can be fewer
                // entries than the requested k while ClusterId values keep their original numbers.
                if (!clusterMembers.ContainsKey(cluster))
                {
                    clusterMembers[cluster] = new List<string>();
                }
                clusterMembers[cluster].Add(id);

                var distance = EuclideanDistance(features[i], centroids[cluster]);

                assignmentsList.Add(new ClusterAssignment
                {
                    DataPointId = id,
                    ClusterId = cluster,
                    Distance = (float)distance
                });
            }

            // Inertia per cluster is the sum of squared distances of its members to its centroid.
            var clusters = clusterMembers.Select(kvp => new Cluster
            {
                ClusterId = kvp.Key,
                Members = kvp.Value,
                Size = kvp.Value.Count,
                Centroid = centroids[kvp.Key].Select(c => (float)c).ToArray(),
                Inertia = (float)CalculateClusterInertia(kvp.Key, features, assignments, centroids[kvp.Key])
            }).ToList();

            // OptimalClusters is filled only in automatic mode; ElbowData stays null for fixed k.
            var result = new ClusteringResult
            {
                Clusters = clusters,
                Assignments = assignmentsList,
                OptimalClusters = request.DetermineClustersAutomatically ? numberOfClusters : null,
                ElbowData = elbowData
            };

            // Calculate clustering metrics
            result.Metrics = CalculateClusteringMetrics(features, assignments, centroids);

            _logger.LogInformation($"K-means clustering completed: {numberOfClusters} clusters");
            return result;
        }

        /// <summary>
        /// K-Means++ initialization for better initial centroids
        /// </summary>
        private double[][] InitializeCentroidsPlusPlus(double[][] features, int k)
        {
            // The first seed is a uniformly random point; each further seed is drawn with
            // probability proportional to its squared distance from the nearest seed already
            // chosen.
            var centroids = new double[k][];
            // The fixed seed makes the same input always produce the same seeds, and so the same
            // clustering.
            var random = new Random(42); // Fixed seed for reproducibility
            var n = features.Length;

            // Choose first centroid randomly
            var firstIndex = random.Next(n);
            // Seeds are copies because K-means later overwrites centroid arrays in place; sharing
            // them would alter the feature data.
            centroids[0] = (double[])features[firstIndex].Clone();

            // Choose remaining centroids with probability proportional to squared distance
            for (int c = 1; c < k; c++)
            {
                var distances = new double[n];
                var sumDistances = 0.0;

                // Calculate squared distance to nearest centroid for each point
                for (int i = 0; i < n; i++)
                {
                    var minDistance = double.MaxValue;
                    for (int j = 0; j < c; j++)
                    {
                        // Points already chosen as seeds have distance 0 and so cannot be drawn
                        // again unless every distance is 0.
                        var dist = EuclideanDistanceSquared(features[i], centroids[j]);
                        minDistance = Math.Min(minDistance, dist);
                    }
                    distances[i] = minDistance;
                    sumDistances += minDistance;
                }

                // Choose next centroid with probability proportional to squared distance
                var threshold = random.NextDouble() * sumDistances;
                var cumulative = 0.0;
                for (int i = 0; i < n; i++)
                {
                    cumulative += distances[i];
                    // When every point coincides with an existing seed, the threshold is 0 and
                    // point 0 is picked, which can give duplicate centroids; the duplicate with
                    // the higher index then never wins an assignment.
                    if (cumulative >= threshold)
                    {
                        centroids[c] = (double[])features[i].Clone();
                        break;
                    }
                }

                // Fallback if no centroid assigned (shouldn't happen)
                if (centroids[c] == null)
                {
                    // A random point is used if rounding keeps the cumulative sum below the
                    // threshold.
                    centroids[c] = (double[])features[random.Next(n)].Clone();
                }
            }

            return centroids;
        }

        /// <summary>
        /// Determine optimal number of clusters using elbow method and silhouette analysis
        /// </summary>
        private (int optimalK, List<ElbowPoint> elbowPoints) DetermineOptimalK(
            double[][] features,
            int minK,
            int maxK)
        {
            // Records inertia and silhouette for every k, picks the elbow by the largest second
            // difference of inertia, and lets the silhouette choose instead when its best k is not
            // larger.
            var elbowPoints = new List<ElbowPoint>();

            // Each k costs a 30-iteration K-means plus a silhouette pass whose cost grows with the
            // square of the point count.
            for (int k = minK; k <= maxK; k++)
            {
                // Run K-Means with this K
                var (inertia, silhouette) = EvaluateKMeans(features, k);

                elbowPoints.Add(new ElbowPoint
                {
                    K = k,
                    Inertia = (float)inertia,
                    SilhouetteScore = (float)silhouette
                });
            }

            // Find elbow point using second derivative method
            var optimalK = minK;
            var maxSecondDerivative = 0.0;

            // Example with inertias 100, 40, 30, 25 for k = 1..4: the second differences are |−10
            // + 60| = 50 at k = 2 and |−5 + 10| = 5 at k = 3, so the elbow is k = 2. Fewer than
            // three k values skip the loop and keep MinClusters.
            for (int i = 1; i < elbowPoints.Count - 1; i++)
            {
                var secondDerivative = Math.Abs(
                    (elbowPoints[i + 1].Inertia - elbowPoints[i].Inertia) -
                    (elbowPoints[i].Inertia - elbowPoints[i - 1].Inertia));

                // The strict comparison from 0 keeps the earliest k on ties and keeps MinClusters
                // when inertia falls linearly.
                if (secondDerivative > maxSecondDerivative)
                {
                    maxSecondDerivative = secondDerivative;
                    optimalK = elbowPoints[i].K;
                }
            }

            // Alternative: Use silhouette score to confirm
            var maxSilhouette = elbowPoints.OrderByDescending(e => e.SilhouetteScore).First();
            // k = 1 always scores silhouette 0, so when every other k scores negative the
            // selection can fall to one cluster; ties go to the smallest k because the points are
            // in ascending k order.
            if (maxSilhouette.K <= optimalK)
            {
                // Use silhouette score if it suggests fewer clusters
                optimalK = maxSilhouette.K;
            }

            return (optimalK, elbowPoints);
        }

        /// <summary>
        /// Evaluate K-Means with given K, return inertia and silhouette score
        /// </summary>
        private (double inertia, double silhouette) EvaluateKMeans(double[][] features, int k)
        {
            // Always runs exactly 30 assign/update passes without an early stop, then measures
            // inertia and silhouette on the final assignment.
            var n = features.Length;
            var dimensions = features[0].Length;

            // Run K-Means
            var centroids = InitializeCentroidsPlusPlus(features, k);
            var assignments = new int[n];

            for (int iteration = 0; iteration < 30; iteration++)
            {
                // Assign
                for (int i = 0; i < n; i++)
                {
                    assignments[i] = FindNearestCentroid(features[i], centroids);
                }

                // Update
                var counts = new int[k];
                var sums = new double[k][];
                for (int c = 0; c < k; c++)
                {
                    sums[c] = new double[dimensions];
                }

                for (int i = 0; i < n; i++)
                {
                    var cluster = assignments[i];
                    for (int d = 0; d < dimensions; d++)
                    {
                        sums[cluster][d] += features[i][d];
                    }
                    counts[cluster]++;
                }

                for (int c = 0; c < k; c++)
                {
                    // Empty clusters keep their seed centroid.
                    if (counts[c] > 0)
                    {
                        for (int d = 0; d < dimensions; d++)
                        {
                            centroids[c][d] = sums[c][d] / counts[c];
                        }
                    }
                }
            }

            // Calculate inertia
            var inertia = 0.0;
            for (int i = 0; i < n; i++)
            {
                // Inertia is the total squared distance of every point to its assigned centroid.
                inertia += EuclideanDistanceSquared(features[i], centroids[assignments[i]]);
            }

            // Calculate silhouette score
            var silhouette = CalculateSilhouetteScore(features, assignments, k);

            return (inertia, silhouette);
        }

        /// <summary>
        /// Calculate silhouette score for clustering quality
        /// </summary>
        private double CalculateSilhouetteScore(double[][] features, int[] assignments, int k)
        {
            // Averages (b − a) / max(a, b) over points, where a is the mean distance within the
            // point's cluster and b the smallest mean distance to another non-empty cluster.
            var n = features.Length;
            // Fewer than two points or clusters give 0.
            if (n < 2 || k < 2) return 0;

            double totalSilhouette = 0;
            int validPoints = 0;

            for (int i = 0; i < n; i++)
            {
                var ownCluster = assignments[i];

                // Calculate a: mean distance to other points in same cluster
                double a = 0;
                int ownClusterCount = 0;
                for (int j = 0; j < n; j++)
                {
                    if (i != j && assignments[j] == ownCluster)
                    {
                        a += EuclideanDistance(features[i], features[j]);
                        ownClusterCount++;
                    }
                }
                // A point alone in its cluster gets a = 0 and therefore a silhouette of 1 whenever
                // b is positive.
                a = ownClusterCount > 0 ? a / ownClusterCount : 0;

                // Calculate b: minimum mean distance to points in other clusters
                double b = double.MaxValue;
                for (int c = 0; c < k; c++)
                {
                    if (c == ownCluster) continue;

                    double meanDist = 0;
                    int clusterCount = 0;
                    for (int j = 0; j < n; j++)
                    {
                        if (assignments[j] == c)
                        {
                            meanDist += EuclideanDistance(features[i], features[j]);
                            clusterCount++;
                        }
                    }

                    // Empty clusters are ignored when looking for the nearest other cluster.
                    if (clusterCount > 0)
                    {
                        b = Math.Min(b, meanDist / clusterCount);
                    }
                }

                // A point is counted only if at least one other cluster has members; if every
                // point sits in one cluster the score is 0.
                if (b < double.MaxValue)
                {
                    // If a and b are both 0, as with identical points split across clusters, this
                    // divides 0 by 0.
                    var silhouette = (b - a) / Math.Max(a, b);
                    totalSilhouette += silhouette;
                    validPoints++;
                }
            }

            return validPoints > 0 ? totalSilhouette / validPoints : 0;
        }

        #endregion

        #region Helper Methods

        private TimeSeriesStatistics CalculateStatistics(List<TimeSeriesDataPoint> data)
        {
            // Values are checked again here, so bad data reaching this method directly still fails
            // with an ArgumentException.
            var values = data.Select(d => (double)d.Value).ToArray();

            // Check for NaN or infinity
            if (values.Any(v => double.IsNaN(v) || double.IsInfinity(v)))
            {
                throw new ArgumentException("Data contains invalid values (NaN or Infinity)");
            }

            // Mean and standard deviation come from MathNet; the sample (n − 1) standard deviation
            // is the library's convention.
            var mean = MathNet.Numerics.Statistics.Statistics.Mean(values);
            var stdDev = MathNet.Numerics.Statistics.Statistics.StandardDeviation(values);
            var min = values.Min();
            var max = values.Max();

            return new TimeSeriesStatistics
            {
                Mean = (float)mean,
                StandardDeviation = (float)stdDev,
                Min = (float)min,
                Max = (float)max,
                Autocorrelation = CalculateAutocorrelation(values, 1),
                TrendStrength = CalculateTrendStrength(values),
                SeasonalStrength = CalculateSeasonalStrength(values, MIN_DATA_POINTS_FORECAST)
            };
        }

        /// <summary>
        /// Lag-1 autocorrelation: the covariance of the series with itself shifted by one, divided
        /// by the variance; it needs at least lag + 2 points.
        /// </summary>
        private float? CalculateAutocorrelation(double[] values, int lag = 1)
        {
            // Two or fewer points give null rather than a number.
            if (values.Length < lag + 2)
                return null;

            var mean = MathNet.Numerics.Statistics.Statistics.Mean(values);
            var variance = MathNet.Numerics.Statistics.Statistics.Variance(values);

            if (variance == 0) return 0;

            double autocovariance = 0;
            for (int i = lag; i < values.Length; i++)
            {
                autocovariance += (values[i] - mean) * (values[i - lag] - mean);
            }
            // The autocovariance is divided by the number of pairs (n − lag), while the variance
            // comes from MathNet's sample variance.
            autocovariance /= (values.Length - lag);

            return (float)(autocovariance / variance);
        }

        /// <summary>
        /// Trend strength is the absolute Pearson correlation between values and their indices, so
        /// a perfectly linear rise or fall scores 1.
        /// </summary>
        private float? CalculateTrendStrength(double[] values)
        {
            if (values.Length < 3) return null;

            var indices = Enumerable.Range(0, values.Length).Select(i => (double)i).ToArray();

            var correlation = MathNet.Numerics.Statistics.Correlation.Pearson(
                indices,
                values);

            // The sign is dropped, so a downward trend scores the same as an upward one.
            return (float)Math.Abs(correlation);
        }

        /// <summary>
        /// Always called with period 12, independent of the request's seasonality, so it returns
        /// null for fewer than 24 points.
        /// </summary>
        private float? CalculateSeasonalStrength(double[] values, int period = 12)
        {
            if (values.Length < period * 2) return null;

            // Detrend with the centered moving average to get the seasonal part
            var trend = ExtractTrendCMA(values, period);
            var seasonal = new double[values.Length];

            for (int i = 0; i < values.Length; i++)
            {
                seasonal[i] = values[i] - trend[i];
            }

            var seasonalVariance = MathNet.Numerics.Statistics.Statistics.Variance(seasonal);
            var totalVariance = MathNet.Numerics.Statistics.Statistics.Variance(values);

            if (totalVariance == 0) return 0;

            // The ratio of detrended variance to total variance; a flat series returns 0 rather
            // than dividing by zero.
            return (float)(seasonalVariance / totalVariance);
        }

        /// <summary>
        /// Linear-interpolation percentile over already sorted data; empty input gives 0 and a
        /// single value is returned as is.
        /// </summary>
        private double Percentile(double[] sortedValues, double percentile)
        {
            if (sortedValues.Length == 0) return 0;
            if (sortedValues.Length == 1) return sortedValues[0];

            // Example: five values and p = 25 give index 1, an exact element; four values give
            // index 0.75, so 0.25 of the first plus 0.75 of the second.
            var index = (percentile / 100.0) * (sortedValues.Length - 1);
            var lower = (int)Math.Floor(index);
            var upper = (int)Math.Ceiling(index);

            if (lower == upper)
                return sortedValues[lower];

            var fraction = index - lower;
            return sortedValues[lower] * (1 - fraction) + sortedValues[upper] * fraction;
        }

        /// <summary>
        /// Produces count labels after the last historical timestamp: monthly steps in year-month
        /// form when it parses as a date, otherwise "t+1", "t+2" and so on.
        /// </summary>
        private List<string> GenerateFutureTimestamps(string lastTimestamp, int count)
        {
            var timestamps = new List<string>();

            // Try to parse as date
            if (DateTime.TryParse(lastTimestamp, out var date))
            {
                for (int i = 1; i <= count; i++)
                {
                    // Parsing uses DateTime.TryParse with the current culture, and each label adds
                    // i months to the last date whatever the data's real spacing.
                    timestamps.Add(date.AddMonths(i).ToString("yyyy-MM"));
                }
            }
            else
            {
                // Try to extract numeric part
                var compact = lastTimestamp.Replace("-", "");
                // Labels in both outcomes of this check are "t+i"; the check only decides which
                // loop writes them.
                if (int.TryParse(compact.Substring(0, Math.Min(6, compact.Length)), out _))
                {
                    for (int i = 1; i <= count; i++)
                    {
                        timestamps.Add($"t+{i}");
                    }
                }
                else
                {
                    for (int i = 1; i <= count; i++)
                    {
                        timestamps.Add($"t+{i}");
                    }
                }
            }

            return timestamps;
        }

        private double[][] PrepareFeatures(ClusteringRequest request)
        {
            // Features are widened to double per point; the request's own arrays are not modified.
            var features = request.Data.Select(d => d.Features.Select(f => (double)f).ToArray()).ToArray();

            if (request.NormalizeFeatures)
            {
                features = NormalizeFeatures(features);
            }

            return features;
        }

        /// <summary>
        /// Z-scores each feature column with its population standard deviation.
        /// </summary>
        private double[][] NormalizeFeatures(double[][] features)
        {
            var n = features.Length;
            var dimensions = features[0].Length;

            var means = new double[dimensions];
            var stdDevs = new double[dimensions];

            // Calculate means and std devs
            for (int d = 0; d < dimensions; d++)
            {
                var column = features.Select(f => f[d]).ToArray();
                means[d] = column.Average();

                var variance = column.Select(v => Math.Pow(v - means[d], 2)).Average();
                stdDevs[d] = Math.Sqrt(variance);

                // Constant columns are divided by 1, so they become all zeros instead of NaN.
                if (stdDevs[d] < 0.0000000001) stdDevs[d] = 1;
            }

            // Normalize
            var normalized = new double[n][];
            for (int i = 0; i < n; i++)
            {
                normalized[i] = new double[dimensions];
                for (int d = 0; d < dimensions; d++)
                {
                    // Results go to new arrays, leaving the input feature arrays untouched.
                    normalized[i][d] = (features[i][d] - means[d]) / stdDevs[d];
                }
            }

            return normalized;
        }

        /// <summary>
        /// Returns the index of the closest centroid by squared distance, which gives the same
        /// ordering as true distance without the square root.
        /// </summary>
        private int FindNearestCentroid(double[] point, double[][] centroids)
        {
            int nearest = 0;
            double minDistance = double.MaxValue;

            for (int c = 0; c < centroids.Length; c++)
            {
                var dist = EuclideanDistanceSquared(point, centroids[c]);
                // Strict comparison gives ties to the lower centroid index.
                if (dist < minDistance)
                {
                    minDistance = dist;
                    nearest = c;
                }
            }

            return nearest;
        }
        private double EuclideanDistance(double[] a, double[] b)
        {
            return Math.Sqrt(EuclideanDistanceSquared(a, b));
        }

        /// <summary>
        /// Loops over the first vector's length, so the second must be at least as long.
        /// </summary>
        private double EuclideanDistanceSquared(double[] a, double[] b)
        {
            double sum = 0;
            for (int i = 0; i < a.Length; i++)
            {
                var diff = a[i] - b[i];
                sum += diff * diff;
            }
            return sum;
        }

        /// <summary>
        /// Sums squared distances of only the points assigned to clusterId.
        /// </summary>
        private double CalculateClusterInertia(int clusterId, double[][] features, int[] assignments, double[] centroid)
        {
            double inertia = 0;
            for (int i = 0; i < features.Length; i++)
            {
                if (assignments[i] == clusterId)
                {
                    inertia += EuclideanDistanceSquared(features[i], centroid);
                }
            }
            return inertia;
        }

        /// <summary>
        /// AverageDistance is the square root of the mean squared distance, not the mean of the
        /// distances.
        /// </summary>
        private ClusteringMetrics CalculateClusteringMetrics(double[][] features, int[] assignments, double[][] centroids)
        {
            var k = centroids.Length;
            var n = features.Length;

            // Total inertia
            double totalInertia = 0;
            for (int i = 0; i < n; i++)
            {
                totalInertia += EuclideanDistanceSquared(features[i], centroids[assignments[i]]);
            }

            // Silhouette score
            var silhouetteScore = CalculateSilhouetteScore(features, assignments, k);

            // Average distance to centroid
            var avgDistance = totalInertia / n;

            // Davies-Bouldin Index (simplified)
            var daviesBouldinIndex = CalculateDaviesBouldinIndex(features, assignments, centroids);

            // Silhouette and Davies–Bouldin use k = centroids.Length, empty clusters included.
            return new ClusteringMetrics
            {
                Inertia = (float)totalInertia,
                SilhouetteScore = (float)silhouetteScore,
                AverageDistance = (float)Math.Sqrt(avgDistance),
                DaviesBouldinIndex = (float)daviesBouldinIndex
            };
        }

        /// <summary>
        /// For each cluster, takes the worst ratio of summed mean spreads to centroid separation
        /// against any other cluster, then averages these ratios over all k clusters.
        /// </summary>
        private double CalculateDaviesBouldinIndex(double[][] features, int[] assignments, double[][] centroids)
        {
            var k = centroids.Length;
            if (k <= 1) return 0;

            // Calculate average distance for each cluster
            var avgDistances = new double[k];
            var counts = new int[k];

            for (int i = 0; i < features.Length; i++)
            {
                var cluster = assignments[i];
                // Spread here is the mean unsquared distance to the centroid, unlike inertia.
                avgDistances[cluster] += EuclideanDistance(features[i], centroids[cluster]);
                counts[cluster]++;
            }

            for (int c = 0; c < k; c++)
            {
                avgDistances[c] = counts[c] > 0 ? avgDistances[c] / counts[c] : 0;
            }

            // Calculate Davies-Bouldin
            double sum = 0;
            for (int i = 0; i < k; i++)
            {
                double maxRatio = 0;
                for (int j = 0; j < k; j++)
                {
                    if (i != j)
                    {
                        var distance = EuclideanDistance(centroids[i], centroids[j]);
                        // Coincident centroids are skipped instead of dividing by zero.
                        if (distance > 0)
                        {
                            var ratio = (avgDistances[i] + avgDistances[j]) / distance;
                            maxRatio = Math.Max(maxRatio, ratio);
                        }
                    }
                }
                sum += maxRatio;
            }

            // The sum is divided by k, empty clusters included, and those contribute only their
            // ratio terms.
            return sum / k;
        }

        /// <summary>
        /// Compares actual and fitted values after the first skipFirst points to produce MAE, RMSE,
        /// MAPE in percent, and R-squared.
        /// </summary>
        private AppModels.ModelMetrics CalculateBacktestMetrics(double[] actual, double[] fitted, int skipFirst)
        {
            double mae = 0; // Mean Absolute Error
            double rmse = 0; // Root Mean Square Error
            double mape = 0; // Mean Absolute Percentage Error
            double sumSquaredError = 0;

            int validCount = 0;
            int percentageCount = 0;

            // Only indices from skipFirst onward count, matching the residual window used for the
            // Holt-Winters bands.
            for (int i = skipFirst; i < actual.Length; i++)
            {
                var error = actual[i] - fitted[i];
                mae += Math.Abs(error);
                sumSquaredError += error * error;
                // Zero actuals are left out of MAPE, which is given in percent like the other
                // methods' metrics.
                if (actual[i] != 0)
                {
                    mape += Math.Abs(error / actual[i]);
                    percentageCount++;
                }
                validCount++;
            }

            // If skipFirst reaches the series length every metric is NaN.
            if (validCount == 0) return new ModelMetrics { MeanAbsoluteError = float.NaN, RootMeanSquareError = float.NaN, MeanAbsolutePercentageError = float.NaN, RSquared = float.NaN };

            mae /= validCount;
            rmse = Math.Sqrt(sumSquaredError / validCount);
            mape = percentageCount > 0 ? mape / percentageCount * 100 : 0;

            // Calculate R-squared
            var meanActual = actual.Skip(skipFirst).Average();
            var ssTotal = actual.Skip(skipFirst).Sum(a => Math.Pow(a - meanActual, 2));
            var ssResidual = sumSquaredError;
            // R-squared is 1 − SSres/SStot over the same window; a constant window gives NaN, and
            // a fit worse than the window mean gives a negative value.
            var rSquared = ssTotal > 0 ? 1 - (ssResidual / ssTotal) : double.NaN;

            return new AppModels.ModelMetrics
            {
                MeanAbsoluteError = (float)mae,
                RootMeanSquareError = (float)rmse,
                MeanAbsolutePercentageError = (float)mape,
                RSquared = (float)rSquared
            };
        }

        /// <summary>
        /// Rejects null or empty data, more than MAX_DATA_POINTS points, and any NaN or infinite
        /// value.
        /// </summary>
        private void ValidateTimeSeriesData(List<TimeSeriesDataPoint> data)
        {
            if (data == null || data.Count == 0)
                throw new ArgumentException("Time series data cannot be empty");

            if (data.Count > MAX_DATA_POINTS)
                throw new ArgumentException($"Data exceeds maximum of {MAX_DATA_POINTS} points");

            foreach (var point in data)
            {
                // The message names the timestamp of the first bad point so the caller can find
                // it.
                if (float.IsNaN(point.Value) || float.IsInfinity(point.Value))
                    throw new ArgumentException($"Invalid value at timestamp {point.Timestamp}");
            }
        }

        #endregion
    }
}
