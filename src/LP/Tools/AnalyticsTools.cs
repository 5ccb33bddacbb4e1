/*
 * Exposes analytics operations as MCP server tools. Each service-backed tool packs its parameters
 * into a request object, awaits the injected IAnalyticsService, and turns the result into indented
 * JSON through a private formatter for that operation. Two tools build seeded sample series and
 * cluster data locally, without the service, and describe them as text. A further tool writes a
 * decomposition to a CSV file. Every tool catches any exception and returns a one-line error
 * message, so failures reach the caller as a string. The formatters leave out empty or missing
 * result parts, and the forecast and clustering formatters drop non-finite numbers before
 * serialization.
 */
using ModelContextProtocol.Server;
using LP.Models;
using LP.Services;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;

namespace LP.Tools;

/// <summary>
/// MCP tools for analytics operations: time series analysis, forecasting, and clustering
/// </summary>
[McpServerToolType]
public static class AnalyticsTools
{
    /// <summary>
    /// A cancelled token surfaces as an exception, which the catch also turns into the single error
    /// line.
    /// </summary>
    [McpServerTool]
    [Description("Analyze time series data with decomposition, trend analysis, and anomaly detection")]
    public static async Task<string> AnalyzeTimeSeries(
        IAnalyticsService analyticsService,
        [Description("Time series data points with timestamps and values")]
        List<TimeSeriesDataPoint> data,
        [Description("Type of analysis to perform")]
        TimeSeriesAnalysisType analysisType = TimeSeriesAnalysisType.Full,
        [Description("Seasonality period (e.g., 12 for monthly data)")]
        int? seasonality = 12,
        [Description("Confidence level for anomaly detection")]
        float confidenceLevel = 0.95f,
        [Description("Whether to detect anomalies")]
        bool detectAnomalies = true,
        [Description("Whether to decompose into trend/seasonal/residual")]
        bool decomposeComponents = true,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // When the caller omits options, this request carries the declared defaults: full
            // analysis, seasonality 12, confidence 0.95, and both anomaly detection and
            // decomposition on.
            var request = new TimeSeriesAnalysisRequest
            {
                Data = data,
                AnalysisType = analysisType,
                Seasonality = seasonality,
                ConfidenceLevel = confidenceLevel,
                DetectAnomalies = detectAnomalies,
                DecomposeComponents = decomposeComponents
            };

            var result = await analyticsService.AnalyzeTimeSeriesAsync(request, cancellationToken);
            // Formatting runs inside the try, so an exception while building or serializing the
            // JSON is reported through the same error message as a service failure.
            return FormatTimeSeriesResult(result);
        }
        catch (Exception ex)
        {
            return $"❌ Time Series Analysis Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Seasonality defaults to null here, unlike the 12 used by the analysis tools, and windowSize
    /// and seriesLength pass through as given, including null.
    /// </summary>
    [McpServerTool]
    [Description("Forecast future values using various methods (SSA, ARIMA-like)")]
    public static async Task<string> Forecast(
        IAnalyticsService analyticsService,
        [Description("Historical time series data")]
        List<TimeSeriesDataPoint> historicalData,
        [Description("Number of periods to forecast")]
        int horizon = 6,
        [Description("Forecasting method to use")]
        ForecastMethod method = ForecastMethod.SSA,
        [Description("Seasonality period")]
        int? seasonality = null,
        [Description("Confidence level for intervals")]
        float confidenceLevel = 0.95f,
        [Description("Include confidence intervals")]
        bool includeConfidenceIntervals = true,
        [Description("Window size for SSA")]
        int? windowSize = null,
        [Description("Series length for SSA")]
        int? seriesLength = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // No argument is checked here, so any limits on horizon, window size or series length
            // rest with the service.
            var request = new ForecastRequest
            {
                HistoricalData = historicalData,
                Horizon = horizon,
                Method = method,
                Seasonality = seasonality,
                ConfidenceLevel = confidenceLevel,
                IncludeConfidenceIntervals = includeConfidenceIntervals,
                WindowSize = windowSize,
                SeriesLength = seriesLength
            };

            var result = await analyticsService.ForecastAsync(request, cancellationToken);
            return FormatForecastResult(result);
        }
        catch (Exception ex)
        {
            return $"❌ Forecasting Error: {ex.Message}";
        }
    }

    /// <summary>
    /// The chosen ClusteringMethod is forwarded as is. The automatic range minClusters to
    /// maxClusters and the PCA options reach the service without any check in this method.
    /// </summary>
    [McpServerTool]
    [Description("Perform K-means clustering with automatic k-selection via elbow method")]
    public static async Task<string> ClusterKMeans(
        IAnalyticsService analyticsService,
        [Description("Data points to cluster")]
        List<DataPoint> data,
        [Description("Number of clusters (if not auto-determining)")]
        int? numberOfClusters = null,
        [Description("Clustering method")]
        ClusteringMethod method = ClusteringMethod.KMeans,
        [Description("Maximum iterations")]
        int maxIterations = 100,
        [Description("Normalize features before clustering")]
        bool normalizeFeatures = true,
        [Description("Automatically determine optimal K using elbow method")]
        bool determineClustersAutomatically = false,
        [Description("Minimum clusters to test")]
        int minClusters = 2,
        [Description("Maximum clusters to test")]
        int maxClusters = 10,
        [Description("Apply PCA preprocessing")]
        bool usePCA = false,
        [Description("Number of PCA components")]
        int? pcaComponents = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new ClusteringRequest
            {
                Data = data,
                NumberOfClusters = numberOfClusters,
                Method = method,
                MaxIterations = maxIterations,
                NormalizeFeatures = normalizeFeatures,
                DetermineClustersAutomatically = determineClustersAutomatically,
                MinClusters = minClusters,
                MaxClusters = maxClusters,
                UsePCA = usePCA,
                PcaComponents = pcaComponents
            };

            var result = await analyticsService.ClusterAsync(request, cancellationToken);
            return FormatClusteringResult(result);
        }
        catch (Exception ex)
        {
            return $"❌ Clustering Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Builds a monthly synthetic series locally and returns only a text summary with at most ten
    /// values. The fixed seed makes the noise, and so every value, identical on each call with the
    /// same arguments.
    /// </summary>
    [McpServerTool]
    [Description("Create sample time series data for testing analytics functions")]
    public static string CreateSampleTimeSeries(
        [Description("Number of data points to generate")]
        int dataPoints = 36,
        [Description("Include seasonal pattern")]
        bool includeSeasonal = true,
        [Description("Include trend")]
        bool includeTrend = true,
        [Description("Include noise")]
        bool includeNoise = true,
        [Description("Starting year")]
        int startYear = 2022)
    {
        try
        {
            var random = new Random(42);
            var data = new List<TimeSeriesDataPoint>();

            for (int i = 0; i < dataPoints; i++)
            {
                // Index i counts months from January of startYear. For example, i = 13 gives year
                // startYear + 1 and month 2, so Timestamp is the four-digit year followed by 02.
                var year = startYear + (i / 12);
                var month = (i % 12) + 1;
                
                float value = 100.0f; // Base value
                
                if (includeTrend)
                {
                    value += i * 2.0f; // Upward trend
                }
                
                if (includeSeasonal)
                {
                    // The sine repeats every 12 points. At i = 3 with trend on, the value before
                    // noise is 100 + 3·2 + 20·sin(π/2) = 126.
                    value += 20 * (float)Math.Sin(2 * Math.PI * i / 12); // Seasonal pattern
                }
                
                if (includeNoise)
                {
                    // NextDouble lies in [0, 1), so the noise falls in [-5, 5).
                    value += (float)(random.NextDouble() - 0.5) * 10; // Random noise
                }

                data.Add(new TimeSeriesDataPoint
                {
                    Timestamp = $"{year:D4}{month:D2}",
                    Value = value,
                    Label = $"Sample-{year}-{month:D2}"
                });
            }

            var result = new System.Text.StringBuilder();
            result.AppendLine("=== 📊 Sample Time Series Data Generated ===");
            result.AppendLine($"Data Points: {data.Count}");
            // The end year uses integer division. 36 points give 35 / 12 = 2, so the range is
            // startYear to startYear + 2. Zero points give -1 / 12 = 0 in C#, so the range
            // collapses to startYear.
            result.AppendLine($"Period: {startYear} - {startYear + ((dataPoints - 1) / 12)}");
            result.AppendLine($"Features: Trend={includeTrend}, Seasonal={includeSeasonal}, Noise={includeNoise}");
            result.AppendLine("\n📈 **Sample Data (first 10 points):**");
            // These values print with F2 in the current culture, whereas the CSV export uses
            // invariant formatting.
            foreach (var point in data.Take(10))
            {
                result.AppendLine($"  {point.Timestamp}: {point.Value:F2}");
            }
            if (data.Count > 10)
                result.AppendLine($"  ... and {data.Count - 10} more points");
            result.AppendLine("\n💡 **Next Steps:**");
            result.AppendLine("  Use this data with:");
            result.AppendLine("  - `AnalyzeTimeSeries` for decomposition");
            result.AppendLine("  - `Forecast` for predictions");

            return result.ToString();
        }
        catch (Exception ex)
        {
            return $"❌ Sample Data Generation Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Runs a full analysis with decomposition forced on and anomaly detection off, then writes one
    /// CSV row per input point. The rows pair each input value with whatever component lists the
    /// service returned.
    /// </summary>
    [McpServerTool]
    [Description("Export time series decomposition results to CSV file")]
    public static async Task<string> ExportDecompositionToCsv(
        IAnalyticsService analyticsService,
        [Description("Time series data points with timestamps and values")]
        List<TimeSeriesDataPoint> data,
        [Description("Output file path")]
        string outputPath = "decomposition_export.csv",
        [Description("Seasonality period (e.g., 12 for monthly data)")]
        int? seasonality = 12,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new TimeSeriesAnalysisRequest
            {
                Data = data,
                AnalysisType = TimeSeriesAnalysisType.Full,
                Seasonality = seasonality,
                DecomposeComponents = true,
                DetectAnomalies = false
            };

            // ConfidenceLevel is not set on this request, so the request type's own default
            // applies.
            var result = await analyticsService.AnalyzeTimeSeriesAsync(request, cancellationToken);

            // Ensure directory exists
            var fullPath = OutputPaths.InWorkingFolder(outputPath);
            // GetDirectoryName returns an empty string for a bare file name, so creation runs only
            // for a non-empty directory. CreateDirectory also builds any missing parent folders.
            var directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Write CSV file
            using var writer = new StreamWriter(fullPath);
            
            // Header
            await writer.WriteLineAsync("Timestamp,Original,Trend,Seasonal,Residual");
            
            // Data rows
            for (int i = 0; i < data.Count; i++)
            {
                // Each component is read by row index. A null list, or one shorter than the data,
                // yields N/A in that cell, so the file always has data.Count rows after the
                // header.
                var trend = result.Trend != null && i < result.Trend.Count 
                    ? result.Trend[i].ToString("F4", CultureInfo.InvariantCulture) : "N/A";
                var seasonal = result.Seasonal != null && i < result.Seasonal.Count 
                    ? result.Seasonal[i].ToString("F4", CultureInfo.InvariantCulture) : "N/A";
                var residual = result.Residual != null && i < result.Residual.Count 
                    ? result.Residual[i].ToString("F4", CultureInfo.InvariantCulture) : "N/A";
                
                // Invariant culture keeps the decimal separator a period. Otherwise, cultures that
                // write decimals with a comma would split values across the comma delimiter. The
                // timestamp is written unquoted.
                await writer.WriteLineAsync(string.Create(CultureInfo.InvariantCulture, $"{data[i].Timestamp},{data[i].Value:F4},{trend},{seasonal},{residual}"));
            }

            // The writer declared with using var is disposed only when the method exits, after
            // this message is built, and that is when the file is flushed and closed. Opening
            // StreamWriter on a path overwrites any existing file.
            return $"✅ **Decomposition exported successfully!**\n" +
                   $"📁 File: `{fullPath}`\n" +
                   $"📊 Records: {data.Count}\n" +
                   $"📈 Components: Original, Trend, Seasonal, Residual\n\n" +
                   $"💡 **Next Steps:**\n" +
                   $"  - Open in Excel or your preferred data analysis tool\n" +
                   $"  - Use for visualization and further analysis\n" +
                   $"  - Verify decomposition quality by checking if Trend + Seasonal + Residual ≈ Original";
        }
        catch (Exception ex)
        {
            return $"❌ CSV Export Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Builds labelled synthetic clusters with a fixed seed, so the same arguments always produce
    /// the same points. Like the series generator, it returns only a text preview of up to ten
    /// points.
    /// </summary>
    [McpServerTool]
    [Description("Create sample clustering data for testing K-means functionality")]
    public static string CreateSampleClusterData(
        [Description("Number of data points to generate")]
        int dataPoints = 50,
        [Description("Number of features per data point")]
        int features = 2,
        [Description("Number of natural clusters to create")]
        int naturalClusters = 3)
    {
        try
        {
            var random = new Random(42);
            var data = new List<DataPoint>();
            
            // Create cluster centers
            var clusterCenters = new List<float[]>();
            for (int i = 0; i < naturalClusters; i++)
            {
                var center = new float[features];
                for (int j = 0; j < features; j++)
                {
                    // Each center coordinate is uniform in [-10, 10), with one array per natural
                    // cluster.
                    center[j] = (float)(random.NextDouble() * 20 - 10);
                }
                clusterCenters.Add(center);
            }
            
            // Generate data points around cluster centers
            for (int i = 0; i < dataPoints; i++)
            {
                // Pick a cluster center
                int clusterIndex = i % naturalClusters;
                // Points are dealt round-robin: with three clusters, point 4 goes to cluster 1, so
                // cluster sizes differ by at most one. naturalClusters = 0 makes the modulo throw
                // DivideByZeroException, which the catch reports as an error message.
                var center = clusterCenters[clusterIndex];
                
                // Add Gaussian noise around the center
                var featuresData = new float[features];
                for (int j = 0; j < features; j++)
                {
                    // NextGaussian returns a standard normal value, and multiplying it by 2.0
                    // gives a spread with standard deviation 2 around each center coordinate.
                    featuresData[j] = center[j] + (float)(NextGaussian(random) * 2.0);
                }
                
                // Label keeps the generating cluster so clustering output can be compared against
                // it. Id pads the index to three digits, for example Point_007.
                data.Add(new DataPoint
                {
                    Id = $"Point_{i:D3}",
                    Features = featuresData,
                    Label = $"Cluster_{clusterIndex}"
                });
            }

            var result = new System.Text.StringBuilder();
            result.AppendLine("=== 🎯 Sample Clustering Data Generated ===");
            result.AppendLine($"Data Points: {data.Count}");
            result.AppendLine($"Features: {features}");
            result.AppendLine($"Natural Clusters: {naturalClusters}");
            result.AppendLine("\n🎯 **Sample Data (first 10 points):**");
            foreach (var point in data.Take(10))
            {
                // Features print with F2 in the current culture.
                var featureString = string.Join(", ", point.Features.Select(f => f.ToString("F2")));
                result.AppendLine($"  {point.Id}: [{featureString}]");
            }
            if (data.Count > 10)
                result.AppendLine($"  ... and {data.Count - 10} more points");
            result.AppendLine("\n💡 **Next Steps:**");
            result.AppendLine("  Use this data with:");
            result.AppendLine("  - `ClusterKMeans` for clustering");
            result.AppendLine("  - Try auto K-selection to find optimal clusters");

            return result.ToString();
        }
        catch (Exception ex)
        {
            return $"❌ Sample Clustering Data Generation Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Box-Muller transform: sqrt(-2 ln u1) gives a radius and sin(2π·u2) an angle component, and
    /// their product is one standard normal sample. The sample is then scaled by stdDev and shifted
    /// by mean. Only the sine half is used, so each sample consumes two uniform draws.
    /// </summary>
    private static double NextGaussian(Random random, double mean = 0, double stdDev = 1)
    {
        // Box-Muller transform
        double u1 = random.NextDouble();
        double u2 = random.NextDouble();
        double randStdNormal = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Sin(2.0 * Math.PI * u2);
        return mean + stdDev * randStdNormal;
    }

    /// <summary>
    /// Turns the analysis result into nested dictionaries serialized as indented JSON, so the key
    /// names here form the output schema. Statistics are always emitted; every other section
    /// appears only when its data is present and non-empty.
    /// </summary>
    private static string FormatTimeSeriesResult(TimeSeriesAnalysisResult result)
    {
        var formatted = new Dictionary<string, object>
        {
            ["statistics"] = new Dictionary<string, object>
            {
                ["mean"] = Math.Round(result.Statistics.Mean, 2),
                ["standard_deviation"] = Math.Round(result.Statistics.StandardDeviation, 2),
                ["min"] = Math.Round(result.Statistics.Min, 2),
                ["max"] = Math.Round(result.Statistics.Max, 2)
            }
        };

        // The cast fetches the same dictionary instance created above, so optional statistics
        // added through statsDict appear in the serialized output.
        var statsDict = (Dictionary<string, object>)formatted["statistics"];
        
        // Strength and autocorrelation values keep three decimals; the basic statistics keep two.
        if (result.Statistics.TrendStrength.HasValue)
            statsDict["trend_strength"] = Math.Round(result.Statistics.TrendStrength.Value, 3);

        if (result.Statistics.SeasonalStrength.HasValue)
            statsDict["seasonal_strength"] = Math.Round(result.Statistics.SeasonalStrength.Value, 3);
        
        if (result.Statistics.Autocorrelation.HasValue)
            statsDict["autocorrelation"] = Math.Round(result.Statistics.Autocorrelation.Value, 3);

        // With ?. a null list compares as false, so a null list and an empty one both omit the
        // key.
        if (result.Anomalies?.Count > 0)
        {
            formatted["anomalies"] = result.Anomalies.Select(a => new Dictionary<string, object>
            {
                ["timestamp"] = a.Timestamp,
                ["value"] = Math.Round(a.Value, 2),
                ["anomaly_score"] = Math.Round(a.AnomalyScore, 3),
                ["expected_value"] = Math.Round(a.ExpectedValue, 2),
                ["is_anomaly"] = a.IsAnomaly
            }).ToList();
        }

        if (result.ChangePoints?.Count > 0)
        {
            formatted["change_points"] = result.ChangePoints.Select(cp => new Dictionary<string, object>
            {
                ["timestamp"] = cp.Timestamp,
                ["confidence"] = Math.Round(cp.Confidence, 3),
                ["change_score"] = Math.Round(cp.ChangeScore, 2)
            }).ToList();
        }

        // The whole decomposition section depends on a non-empty trend. Seasonal or residual data
        // without a trend is not emitted.
        if (result.Trend?.Count > 0)
        {
            var decomposition = new Dictionary<string, object>
            {
                ["trend"] = result.Trend.Select(v => Math.Round(v, 2)).ToList(),
                ["trend_statistics"] = new Dictionary<string, object>
                {
                    ["min"] = Math.Round(result.Trend.Min(), 2),
                    ["max"] = Math.Round(result.Trend.Max(), 2),
                    ["mean"] = Math.Round(result.Trend.Average(), 2)
                }
            };

            if (result.Seasonal?.Count > 0)
            {
                decomposition["seasonal"] = result.Seasonal.Select(v => Math.Round(v, 2)).ToList();
                decomposition["seasonal_statistics"] = new Dictionary<string, object>
                {
                    ["min"] = Math.Round(result.Seasonal.Min(), 2),
                    ["max"] = Math.Round(result.Seasonal.Max(), 2),
                    ["mean"] = Math.Round(result.Seasonal.Average(), 2)
                };
            }

            if (result.Residual?.Count > 0)
            {
                decomposition["residual"] = result.Residual.Select(v => Math.Round(v, 2)).ToList();
                // The residual standard deviation divides by the count through Average, which is
                // the population form. For example, residuals 1, -1, 1, -1 give mean 0 and
                // deviation 1.
                decomposition["residual_statistics"] = new Dictionary<string, object>
                {
                    ["min"] = Math.Round(result.Residual.Min(), 2),
                    ["max"] = Math.Round(result.Residual.Max(), 2),
                    ["mean"] = Math.Round(result.Residual.Average(), 2),
                    ["standard_deviation"] = Math.Round(Math.Sqrt(result.Residual.Select(r => Math.Pow(r - result.Residual.Average(), 2)).Average()), 4)
                };
            }

            // Calculate quality metrics
            if (result.Trend?.Count > 0 && result.Seasonal?.Count > 0 && result.Residual?.Count > 0)
            {
                // Components may differ in length, so reconstruction uses the shortest one.
                // Lengths 36, 36 and 30 give 30 summed points.
                var minLength = Math.Min(result.Trend.Count, Math.Min(result.Seasonal.Count, result.Residual.Count));
                var reconstituted = new List<float>();
                for (int ri = 0; ri < minLength; ri++)
                {
                    reconstituted.Add(result.Trend[ri] + result.Seasonal[ri] + result.Residual[ri]);
                }

                if (reconstituted.Count > 0)
                {
                    // These are sums of squared deviations, not averages, so their ratios equal
                    // ratios of variances. A trend sum of 80 against a reconstituted sum of 100
                    // gives 0.8. The two ratios need not add to 1 and can exceed it when the
                    // components move together or against each other.
                    var variance_reconstituted = reconstituted.Select(r => Math.Pow(r - reconstituted.Average(), 2)).Sum();
                    var variance_trend = result.Trend.Take(minLength).Select(t => Math.Pow(t - result.Trend.Take(minLength).Average(), 2)).Sum();
                    var variance_seasonal = result.Seasonal.Take(minLength).Select(s => Math.Pow(s - result.Seasonal.Take(minLength).Average(), 2)).Sum();

                    // A reconstituted series with no spread reports 0.0 for both ratios instead of
                    // dividing by zero.
                    decomposition["quality_metrics"] = new Dictionary<string, object>
                    {
                        ["mean_reconstituted_value"] = Math.Round(reconstituted.Average(), 2),
                        ["variance_explained"] = new Dictionary<string, object>
                        {
                            ["trend"] = variance_reconstituted > 0 ? Math.Round(variance_trend / variance_reconstituted, 3) : 0.0,
                            ["seasonal"] = variance_reconstituted > 0 ? Math.Round(variance_seasonal / variance_reconstituted, 3) : 0.0
                        }
                    };
                }
            }

            formatted["decomposition"] = decomposition;
        }

        // System.Text.Json writes each object value by its runtime type and by default throws on
        // NaN or infinity, which the calling tool reports as an error message.
        return JsonSerializer.Serialize(formatted, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Produces indented JSON with the method and one entry per forecast point, in the order the
    /// service returned them. Bounds appear only on points where the service supplied them.
    /// </summary>
    private static string FormatForecastResult(ForecastResult result)
    {
        var formatted = new Dictionary<string, object>
        {
            ["method"] = result.Method,
            ["forecasts"] = result.Forecasts.Select(f =>
            {
                var point = new Dictionary<string, object>
                {
                    ["timestamp"] = f.Timestamp,
                    ["forecast"] = Math.Round(f.Forecast, 2)
                };
                if (f.LowerBound.HasValue)
                    point["lower_bound"] = Math.Round(f.LowerBound.Value, 2);
                if (f.UpperBound.HasValue)
                    point["upper_bound"] = Math.Round(f.UpperBound.Value, 2);
                return point;
            }).ToList()
        };

        if (result.Seasonality.HasValue)
            formatted["seasonality"] = result.Seasonality.Value;

        if (result.ModelMetrics != null)
        {
            var metrics = new Dictionary<string, object>();
            // System.Text.Json rejects NaN and infinity by default, so each metric is kept only
            // when it is finite.
            if (!float.IsNaN(result.ModelMetrics.MeanAbsoluteError) && !float.IsInfinity(result.ModelMetrics.MeanAbsoluteError))
                metrics["mean_absolute_error"] = Math.Round(result.ModelMetrics.MeanAbsoluteError, 4);
            if (!float.IsNaN(result.ModelMetrics.RootMeanSquareError) && !float.IsInfinity(result.ModelMetrics.RootMeanSquareError))
                metrics["root_mean_square_error"] = Math.Round(result.ModelMetrics.RootMeanSquareError, 4);
            if (!float.IsNaN(result.ModelMetrics.MeanAbsolutePercentageError) && !float.IsInfinity(result.ModelMetrics.MeanAbsolutePercentageError))
                metrics["mean_absolute_percentage_error"] = Math.Round(result.ModelMetrics.MeanAbsolutePercentageError, 4);
            if (!float.IsNaN(result.ModelMetrics.RSquared) && !float.IsInfinity(result.ModelMetrics.RSquared))
                metrics["r_squared"] = Math.Round(result.ModelMetrics.RSquared, 4);
            
            // If every metric is non-finite, the model_metrics key is left out rather than emitted
            // empty.
            if (metrics.Count > 0)
                formatted["model_metrics"] = metrics;
        }

        return JsonSerializer.Serialize(formatted, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Produces indented JSON for a clustering result: clusters sorted by ClusterId, then optional
    /// optimal k, quality metrics, elbow curve and per-point assignments. Each number in these
    /// sections passes a finiteness check before it reaches the serializer.
    /// </summary>
    private static string FormatClusteringResult(ClusteringResult result)
    {
        // number_of_clusters counts the cluster entries returned, not the k that was requested.
        var formatted = new Dictionary<string, object>
        {
            ["number_of_clusters"] = result.Clusters.Count,
            ["clusters"] = result.Clusters.OrderBy(c => c.ClusterId).Select(cluster =>
            {
                var clusterDict = new Dictionary<string, object>
                {
                    ["cluster_id"] = cluster.ClusterId,
                    ["size"] = cluster.Size,
                    ["members"] = cluster.Members
                };
                if (!float.IsNaN(cluster.Inertia) && !float.IsInfinity(cluster.Inertia))
                    clusterDict["inertia"] = Math.Round(cluster.Inertia, 2);
                
                // Non-finite centroid coordinates are removed rather than replaced. A partly
                // invalid centroid therefore comes out shorter than the feature count, with
                // positions no longer matching features, and a fully invalid one omits the key.
                var validCentroid = cluster.Centroid.Where(c => !float.IsNaN(c) && !float.IsInfinity(c)).Select(c => Math.Round(c, 2)).ToList();
                if (validCentroid.Count > 0)
                    clusterDict["centroid"] = validCentroid;
                
                return clusterDict;
            }).ToList()
        };

        if (result.OptimalClusters.HasValue)
            formatted["optimal_clusters"] = result.OptimalClusters.Value;

        // Metrics go through the same finiteness filter, and the metrics key appears only if at
        // least one value survives.
        if (result.Metrics != null)
        {
            var metrics = new Dictionary<string, object>();
            if (!float.IsNaN(result.Metrics.SilhouetteScore) && !float.IsInfinity(result.Metrics.SilhouetteScore))
                metrics["silhouette_score"] = Math.Round(result.Metrics.SilhouetteScore, 4);
            if (!float.IsNaN(result.Metrics.DaviesBouldinIndex) && !float.IsInfinity(result.Metrics.DaviesBouldinIndex))
                metrics["davies_bouldin_index"] = Math.Round(result.Metrics.DaviesBouldinIndex, 4);
            if (!float.IsNaN(result.Metrics.Inertia) && !float.IsInfinity(result.Metrics.Inertia))
                metrics["total_inertia"] = Math.Round(result.Metrics.Inertia, 2);
            if (!float.IsNaN(result.Metrics.AverageDistance) && !float.IsInfinity(result.Metrics.AverageDistance))
                metrics["average_distance"] = Math.Round(result.Metrics.AverageDistance, 4);
            
            if (metrics.Count > 0)
                formatted["metrics"] = metrics;
        }

        if (result.ElbowData?.Count > 0)
        {
            formatted["elbow_data"] = result.ElbowData.Select(point =>
            {
                var pointDict = new Dictionary<string, object> { ["k"] = point.K };
                // Each elbow point always carries k, with inertia and silhouette score added only
                // when finite.
                if (!float.IsNaN(point.Inertia) && !float.IsInfinity(point.Inertia))
                    pointDict["inertia"] = Math.Round(point.Inertia, 2);
                if (!float.IsNaN(point.SilhouetteScore) && !float.IsInfinity(point.SilhouetteScore))
                    pointDict["silhouette_score"] = Math.Round(point.SilhouetteScore, 4);
                return pointDict;
            }).ToList();
        }

        if (result.Assignments?.Count > 0)
        {
            // The count is written alongside the full list and equals its length.
            formatted["assignments_count"] = result.Assignments.Count;
            formatted["assignments"] = result.Assignments.Select(a =>
            {
                var assignDict = new Dictionary<string, object>
                {
                    ["data_point_id"] = a.DataPointId,
                    ["cluster_id"] = a.ClusterId
                };
                // An assignment with a non-finite distance still lists its point and cluster, just
                // without the distance key.
                if (!float.IsNaN(a.Distance) && !float.IsInfinity(a.Distance))
                    assignDict["distance"] = Math.Round(a.Distance, 4);
                return assignDict;
            }).ToList();
        }

        return JsonSerializer.Serialize(formatted, new JsonSerializerOptions { WriteIndented = true });
    }
}
