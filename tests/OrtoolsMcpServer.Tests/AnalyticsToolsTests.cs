using System.Globalization;
using System.Text.Json;

namespace OrtoolsMcpServer.Tests;

/// <summary>
/// Tests in the "server" collection share one ServerFixture and run one after another, which the
/// global culture change below relies on.
/// </summary>
[Collection("server")]
public class AnalyticsToolsTests(ServerFixture server)
{
    /// <summary>A monthly series from January 2020, as the tools take it.</summary>
    private static JsonElement Series(int length, Func<int, double> value) => JsonSerializer.SerializeToElement(
        Enumerable.Range(0, length).Select(i => new { timestamp = new DateTime(2020, 1, 1).AddMonths(i).ToString("yyyy-MM-dd"), value = value(i) }));

    /// <summary>
    /// A trend of 2 per month plus a yearly sine of amplitude 10: Seasonal(24) = 100 + 48 + 10 ×
    /// sin(4π) = 148.
    /// </summary>
    private static double Seasonal(int i) => 100 + 2 * i + 10 * Math.Sin(2 * Math.PI * i / 12);

    private static JsonElement Json(string text) => JsonSerializer.Deserialize<JsonElement>(text);

    /// <summary>
    /// Three tight groups of three points near (0, 0), (10, 10) and (20, 0); the ids p0 to p8
    /// follow this order.
    /// </summary>
    private static readonly string Points = JsonSerializer.Serialize(
        new[] { (0, 0), (0, 1), (1, 0), (10, 10), (10, 11), (11, 10), (20, 0), (20, 1), (21, 0) }
            .Select((p, i) => new { id = $"p{i}", features = new[] { p.Item1, p.Item2 } }));

    [Fact]
    public async Task AnalysisFindsThePlantedAnomalyAndDecomposes()
    {
        // Flat around 100 with a spike of 300 in July 2022.
        var data = Series(48, i => i == 30 ? 300 : 100 + 5 * Math.Sin(2 * Math.PI * i / 12));
        var result = Json(await server.CallAsync("analyze_time_series", new() { ["data"] = data }));

        // The ±5 seasonal swing must not be flagged; only the spike is.
        var anomaly = Assert.Single(result.GetProperty("anomalies").EnumerateArray());
        Assert.Equal("2022-07-01", anomaly.GetProperty("timestamp").GetString());
        Assert.Equal(300, anomaly.GetProperty("value").GetDouble());
        var statistics = result.GetProperty("statistics");
        // The tool's mean is compared after rounding to two decimals.
        Assert.Equal(Math.Round(data.EnumerateArray().Average(p => p.GetProperty("value").GetDouble()), 2), statistics.GetProperty("mean").GetDouble());
        Assert.Equal(300, statistics.GetProperty("max").GetDouble());
        Assert.Equal(48, result.GetProperty("decomposition").GetProperty("trend").GetArrayLength());

        // Mostly one value: the median absolute deviation is 0, and the spike is still found.
        var flat = Json(await server.CallAsync("analyze_time_series", new() { ["data"] = Series(24, i => i == 10 ? 300 : 100), ["seasonality"] = null }));
        Assert.Equal("2020-11-01", Assert.Single(flat.GetProperty("anomalies").EnumerateArray()).GetProperty("timestamp").GetString());
    }

    [Fact]
    public async Task AnalysisPutsTheStrongestChangePointAtALevelShift()
    {
        // The level jumps from 50 to 80 at index 20 (September 2021); i % 3 adds a ripple of 0 to
        // 2 so neither half is constant.
        var data = Series(40, i => (i < 20 ? 50 : 80) + i % 3);
        var result = Json(await server.CallAsync("analyze_time_series", new() { ["data"] = data, ["seasonality"] = null, ["decomposeComponents"] = false }));

        var strongest = result.GetProperty("change_points").EnumerateArray().MaxBy(p => p.GetProperty("change_score").GetDouble());
        Assert.Equal("2021-09-01", strongest.GetProperty("timestamp").GetString());
        // With decomposeComponents false the decomposition property is left out entirely, not sent
        // empty.
        Assert.False(result.TryGetProperty("decomposition", out _));
    }

    [Fact]
    public async Task EachForecastMethodProjectsTheSeries()
    {
        // Thirty-six months run to December 2022, so a horizon of 3 covers January to March 2023.
        async Task<JsonElement> Forecast(string method) => Json(await server.CallAsync("forecast", new()
        {
            ["historicalData"] = Series(36, Seasonal), ["horizon"] = 3, ["method"] = method, ["seasonality"] = 12
        }));

        var ssa = await Forecast("SSA");
        // The response names the method actually used, which here differs from the one asked for.
        Assert.Equal("HoltWinters", ssa.GetProperty("method").GetString());
        Assert.Equal(new[] { "2023-01", "2023-02", "2023-03" }, ssa.GetProperty("forecasts").EnumerateArray().Select(f => f.GetProperty("timestamp").GetString()));
        // Seasonal(38) = 100 + 76 + 10 × sin(19π/6) = 171, inside the 160 to 175 band.
        Assert.InRange(ssa.GetProperty("forecasts")[2].GetProperty("forecast").GetDouble(), 160, 175);
        // MAPE in percent: the mean absolute error over values between 100 and 175.
        var metrics = ssa.GetProperty("model_metrics");
        var mae = metrics.GetProperty("mean_absolute_error").GetDouble();
        Assert.InRange(metrics.GetProperty("mean_absolute_percentage_error").GetDouble(), 100 * mae / 175, 100 * mae / 100);

        // The mean of the last twelve months: 100 + 2 × 29.5, the sine cancels over a year.
        var average = await Forecast("MovingAverage");
        Assert.Equal(159, average.GetProperty("forecasts")[0].GetProperty("forecast").GetDouble(), 1);

        // With a season given, naive repeats last year's month: Seasonal(24) for January.
        var naive = await Forecast("Naive");
        Assert.Equal("SeasonalNaive", naive.GetProperty("method").GetString());
        Assert.Equal(Seasonal(24), naive.GetProperty("forecasts")[0].GetProperty("forecast").GetDouble(), 1);
        var first = naive.GetProperty("forecasts")[0];
        // The interval must contain 148, the value the naive forecast repeats.
        Assert.True(first.GetProperty("lower_bound").GetDouble() < 148 && 148 < first.GetProperty("upper_bound").GetDouble());
    }

    [Fact]
    public async Task TooLittleDataGetsTheToolsMessages()
    {
        Assert.Equal("❌ Forecasting Error: Minimum 12 data points required for forecasting",
            await server.CallAsync("forecast", new() { ["historicalData"] = Series(2, i => i) }));
        Assert.Equal("❌ Time Series Analysis Error: Time series data cannot be empty",
            await server.CallAsync("analyze_time_series", new() { ["data"] = Json("[]") }));
        Assert.Equal("❌ Clustering Error: Minimum 3 data points required for clustering",
            await server.CallAsync("cluster_k_means", new() { ["data"] = Json("""[{"features":[1,2]}]"""), ["numberOfClusters"] = 3 }));
    }

    [Fact]
    public async Task KMeansFindsTheThreeGroups()
    {
        var fixedK = Json(await server.CallAsync("cluster_k_means", new() { ["data"] = Json(Points), ["numberOfClusters"] = 3 }));
        // Members are sorted within each cluster and clusters among themselves, so cluster
        // numbering and member order do not matter.
        var groups = fixedK.GetProperty("clusters").EnumerateArray()
            .Select(c => string.Join(",", c.GetProperty("members").EnumerateArray().Select(m => m.GetString()).Order())).Order();
        Assert.Equal(new[] { "p0,p1,p2", "p3,p4,p5", "p6,p7,p8" }, groups);
        // Points within a group lie at most about 1.4 apart against about 10 or more between
        // groups, which puts the silhouette near 1.
        Assert.True(fixedK.GetProperty("metrics").GetProperty("silhouette_score").GetDouble() > 0.9);

        var automatic = Json(await server.CallAsync("cluster_k_means", new()
        {
            ["data"] = Json(Points), ["determineClustersAutomatically"] = true, ["minClusters"] = 2, ["maxClusters"] = 5
        }));
        // The elbow data holds one entry per k from minClusters to maxClusters, both included.
        Assert.Equal(3, automatic.GetProperty("optimal_clusters").GetInt32());
        Assert.Equal(new[] { 2, 3, 4, 5 }, automatic.GetProperty("elbow_data").EnumerateArray().Select(p => p.GetProperty("k").GetInt32()));
    }

    [Fact]
    public async Task SampleDataIsGenerated()
    {
        var series = await server.CallAsync("create_sample_time_series", new() { ["dataPoints"] = 24 });
        Assert.Contains("Data Points: 24", series);
        Assert.Contains("202201: ", series);

        var clusters = await server.CallAsync("create_sample_cluster_data", new() { ["dataPoints"] = 12, ["naturalClusters"] = 3 });
        Assert.Contains("Data Points: 12", clusters);
        Assert.Contains("Natural Clusters: 3", clusters);
    }

    [Fact]
    public async Task DecompositionExportAddsUpToTheOriginal()
    {
        // Written in the invariant form under a culture with decimal commas, and only inside the working folder.
        var path = $"decomposition-{Guid.NewGuid():N}.csv";
        var outside = Path.Combine(Path.GetTempPath(), path);
        // nb-NO writes decimal commas, which would add fields to each CSV line if the export used
        // the current culture.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("nb-NO");
        var result = await server.CallAsync("export_decomposition_to_csv", new() { ["data"] = Series(36, Seasonal), ["outputPath"] = path });
        var refused = await server.CallAsync("export_decomposition_to_csv", new() { ["data"] = Series(36, Seasonal), ["outputPath"] = outside });
        // Restored before any assertion, so a failure cannot leave the culture set for later
        // tests.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;

        Assert.StartsWith("❌ CSV Export Error", refused);
        Assert.False(File.Exists(outside));
        Assert.Contains("Records: 36", result);
        var lines = File.ReadAllLines(path);
        // Deleted before the content checks, so a failing check leaves no file behind.
        File.Delete(path);
        Assert.Equal("Timestamp,Original,Trend,Seasonal,Residual", lines[0]);
        Assert.Equal(37, lines.Length);
        Assert.All(lines.Skip(1), line =>
        {
            var v = line.Split(',').Skip(1).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            // The decomposition is additive: Original = Trend + Seasonal + Residual, to two
            // decimals.
            Assert.Equal(v[0], v[1] + v[2] + v[3], 2);
        });
    }
}
