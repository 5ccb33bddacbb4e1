/*
 * Calls the server's portfolio, PCA, factor-model, export and revenue-growth-management tools and
 * checks their text output against numbers worked out by hand. The covariance matrix, returns and
 * asset names are reused by several tools so their results can be compared. Each test goes through
 * ServerFixture.CallAsync and receives the tool's formatted string. The export tests create files
 * in the working directory and delete them again.
 */
using System.Text.Json;

namespace OrtoolsMcpServer.Tests;

[Collection("server")]
public class LinearProgrammingToolsTests(ServerFixture server)
{
    /// <summary>
    /// Variances 0.04, 0.01 and 0.0225 give standard deviations of 20 %, 10 % and 15 % for Stocks,
    /// Bonds and REITs, in that order. Off-diagonal entries are covariances.
    /// </summary>
    private const string Covariance = "[[0.04,0.006,0.012],[0.006,0.01,0.004],[0.012,0.004,0.0225]]";
    /// <summary>
    /// A 6 % target equals the REITs return and lies strictly between the Bonds return of 3 % and
    /// the Stocks return of 8 %.
    /// </summary>
    private const string Returns = """{"Stocks":0.08,"Bonds":0.03,"REITs":0.06}""";
    private const string Assets = """["Stocks","Bonds","REITs"]""";

    /// <summary>
    /// Two products with maxPriceIncrease 0.1; prices at that cap would be 10 × 1.1 = 11 and 20 ×
    /// 1.1 = 22, the values optimize_rgm is expected to pick.
    /// </summary>
    private const string RgmProblem = """
        {"products":[
          {"sku":"A","name":"Alpha","category":"X","currentPrice":10,"minPrice":8,"maxPrice":12,"currentVolume":1000,"baselineDemand":1000,"margin":0.3,"unitCost":7,"priceElasticity":-1.5},
          {"sku":"B","name":"Beta","category":"X","currentPrice":20,"minPrice":16,"maxPrice":24,"currentVolume":500,"baselineDemand":500,"margin":0.4,"unitCost":12,"priceElasticity":-0.8}],
         "cannibalizationMatrix":[[0,-0.1],[-0.1,0]],"constraints":{"maxPriceIncrease":0.1},"targetKPI":"Profit"}
        """;

    /// <summary>
    /// Turns literal JSON text into a JsonElement, so it is sent as a structured argument rather
    /// than as a string.
    /// </summary>
    private static JsonElement Json(string text) => JsonSerializer.Deserialize<JsonElement>(text);

    [Fact]
    public async Task LpWithIntegerVariablesRoundsTheRightWay()
    {
        // The LP optimum is (3, 1.5) with 21; the best integer point is (4, 0) with 20.
        var result = await server.CallAsync("solve_lp", new() { ["problem"] = Json("""
            {"variables":[{"name":"x","type":"Integer","upperBound":100},{"name":"y","type":"Integer","upperBound":100}],
             "objective":{"type":"Maximize","coefficients":{"x":5,"y":4}},
             "constraints":[{"name":"c1","coefficients":{"x":6,"y":4},"operator":"LessThanOrEqual","rightHandSide":24},{"name":"c2","coefficients":{"x":1,"y":2},"operator":"LessThanOrEqual","rightHandSide":6}]}
            """) });

        // Plain rounding of the LP optimum (3, 1.5) to (3, 1) gives only 19, so 20 shows a true
        // integer search.
        Assert.Contains("Objective Value: 20.000000", result);
        Assert.Contains("x = 4.000000", result);
    }

    [Fact]
    public async Task FullCovariancePortfoliosMeetBudgetAndTargetReturn()
    {
        // Solves the minimum-variance mix for the 6 % target directly from the matrix, the return
        // map and the names.
        var direct = await server.CallAsync("solve_portfolio_with_full_covariance", new()
        {
            ["covarianceMatrix"] = Json(Covariance), ["expectedReturns"] = Json(Returns), ["targetReturn"] = 0.06, ["assetNames"] = Json(Assets)
        });
        Assert.Contains("Actual Return: 6.00 % (target: 6.00 %)", direct);
        Assert.Contains("Stocks: 34.57 %", direct);
        Assert.Contains("Total Weight: 100.00 %", direct);

        // The triple-dollar raw string makes {{{…}}} the interpolation marker, so the JSON's own
        // single and double braces stay literal.
        var fullMatrix = await server.CallAsync("solve_full_matrix_qp", new() { ["problem"] = Json($$$"""
            {"variables":[{"name":"Stocks","upperBound":1},{"name":"Bonds","upperBound":1},{"name":"REITs","upperBound":1}],
             "objective":{"type":"Minimize","covarianceMatrixJagged":{{{Covariance}}},"expectedReturns":{{{Returns}}},"assetNames":{{{Assets}}},"targetReturn":0.06,"problemType":"PortfolioOptimization"}}
            """) });
        // The same inputs wrapped as a full-matrix QP problem must be routed to the analytical
        // solver.
        Assert.Contains("Optimal Solver Selected: Analytical", fullMatrix);
        Assert.Contains("REITs: 42.39 %", fullMatrix);
    }

    [Fact]
    public async Task EfficientFrontierRisesWithReturn()
    {
        var result = await server.CallAsync("generate_efficient_frontier", new()
        {
            ["covarianceMatrix"] = Json(Covariance), ["expectedReturns"] = Json(Returns), ["assetNames"] = Json(Assets), ["numberOfPoints"] = 4
        });

        // The frontier spans from the lowest asset return, 3 % for Bonds, to the highest, 8 % for
        // Stocks.
        Assert.Contains("Return Range: 3.00 % to 8.00 %", result);
        // The end points hold the lowest- and the highest-return asset alone.
        Assert.Contains("3.00 %        | 10.00 %", result);
        Assert.Contains("8.00 %        | 20.00 %", result);
        Assert.DoesNotContain("not monotonic", result);
        // Interior rows are checked at fixed returns. Their risks of 11.00 % and 14.01 % both lie
        // between the end risks of 10 % and 20 %, in line with the monotonicity the tool reports.
        Assert.Contains("5.50 %        | 11.00 %", result);
        Assert.Contains("6.75 %        | 14.01 %", result);
    }

    [Fact]
    public async Task SamplePortfolioProblemsAreServed()
    {
        var markowitz = Json(await server.CallAsync("create_sample_markowitz_problem", new()));
        // The sample Markowitz problem is parsed back as JSON; its covariance matrix has three
        // rows.
        Assert.Equal(3, markowitz.GetProperty("covarianceMatrix").GetArrayLength());
        var factors = Json(await server.CallAsync("create_sample_full_covariance_portfolio_problem", new()));
        Assert.Equal(4, factors.GetProperty("assetNames").GetArrayLength());
        Assert.Contains("Full Matrix QP tools are working", await server.CallAsync("test_full_matrix_qp", new()));
    }

    [Fact]
    public async Task FactorModelAndPcaDecomposeTheVariance()
    {
        var factors = await server.CallAsync("create_factor_model", new() { ["covarianceMatrix"] = Json(Covariance), ["numberOfFactors"] = 2, ["assetNames"] = Json(Assets) });
        Assert.Contains("Factors Extracted: 2", factors);
        // Total variance is the trace of Covariance: 0.04 + 0.01 + 0.0225 = 0.0725.
        Assert.Contains("Total Variance: 0.072500", factors);

        // The third column is nearly 3 × the first, so one component carries almost everything.
        var pca = await server.CallAsync("apply_pca_reduction", new()
        {
            ["dataMatrix"] = Json("[[1,2,3],[2,4,6.5],[3,6,9.2],[4,8,12.1],[5,10,14.8],[6,12,18.3]]"), ["numberOfComponents"] = 2,
            ["exportPath"] = $"pca-{Guid.NewGuid():N}.csv"
        });
        Assert.Contains("Components Extracted: 2", pca);
        // The tool writes a "_components.csv" file next to the given path, and exactly one such
        // file must exist.
        var exported = Directory.GetFiles(".", "pca-*_components.csv");
        Assert.Equal("Variable,PC1,PC2", File.ReadLines(Assert.Single(exported)).First());
        // Every pca-*.csv file is removed before the last assertion, so that assertion failing
        // leaves no files behind.
        Array.ForEach(Directory.GetFiles(".", "pca-*.csv"), File.Delete);
        Assert.Contains("First component explains 100.0 % of variance", pca);
    }

    [Fact]
    public async Task ExportWritesTheWeightsAndStatistics()
    {
        // A fresh folder name per run; the tool writes portfolio_statistics.csv inside it.
        var folder = $"export-{Guid.NewGuid():N}";
        var result = await server.CallAsync("export_portfolio_results", new()
        {
            ["portfolioWeights"] = Json("""{"Stocks":0.5,"Bonds":0.3,"REITs":0.2}"""), ["covarianceMatrix"] = Json(Covariance),
            ["expectedReturns"] = Json(Returns), ["assetNames"] = Json(Assets), ["exportPath"] = folder
        });

        Assert.Contains("exported successfully", result);
        var statistics = File.ReadAllText(Path.Combine(folder, "portfolio_statistics.csv"));
        // The folder is removed before the assertions, so a failed check does not leave it on
        // disk.
        Directory.Delete(folder, true);
        // 0.5×0.08 + 0.3×0.03 + 0.2×0.06, and w'Σw by hand.
        Assert.Contains("Expected Return,0.061000", statistics);
        // Terms: 0.25×0.04 + 0.09×0.01 + 0.04×0.0225 = 0.0118, plus the cross terms
        // 2×0.5×0.3×0.006 + 2×0.5×0.2×0.012 + 2×0.3×0.2×0.004 = 0.00468, giving 0.01648.
        Assert.Contains("Portfolio Variance,0.016480", statistics);
    }

    [Fact]
    public async Task OptimizeRgmPricesWithinThePriceIncreaseLimit()
    {
        var result = await server.CallAsync("optimize_rgm", new() { ["problem"] = Json(RgmProblem) });

        Assert.Contains("Cannibalization Matrix: ✅ Provided", result);
        // Both products end exactly at the 10 % cap from the constraints.
        Assert.Contains("Current: € 10.00 → Optimal: € 11.00 (10.0 %)", result);
        Assert.Contains("Current: € 20.00 → Optimal: € 22.00 (10.0 %)", result);
    }

    [Fact]
    public async Task CompareRgmScenariosRanksByProfit()
    {
        // The only change is Alpha's unit cost falling from 7 to 6, which leaves prices and demand
        // alone and can only raise profit.
        var alternative = RgmProblem.Replace("\"unitCost\":7", "\"unitCost\":6");
        var result = await server.CallAsync("compare_rgm_scenarios", new()
        {
            ["baselineScenario"] = Json(RgmProblem), ["alternativeScenarios"] = Json($"[{alternative}]")
        });

        Assert.Contains("🏆 BEST SCENARIO: Scenario 1", result);
        Assert.Contains("⚠️ LOWEST PERFORMING: Baseline", result);
    }

    [Fact]
    public async Task RgmHelpersBuildConstraintsMatricesAndSamples()
    {
        var elasticity = await server.CallAsync("create_elasticity_constraint", new() { ["productId"] = "A", ["elasticity"] = -1.8 });
        Assert.Contains("Volume(new) ≥ 80 % × Volume(current)", elasticity);

        var matrix = await server.CallAsync("create_cannibalization_matrix", new()
        {
            ["productIds"] = Json("""["A","B","C"]"""), ["productCategories"] = Json("""{"A":"wine","B":"wine","C":"beer"}"""),
            ["productOrigins"] = Json("""{"A":"ES","B":"FR","C":"ES"}""")
        });
        // Row A: 1.000 on itself, -0.300 against B (same category "wine", different origin) and
        // -0.050 against C (different category, same origin "ES").
        Assert.Contains("A        |   1.000 |  -0.300 |  -0.050", matrix);

        Assert.Contains("San Alejandro Spanish Wine", await server.CallAsync("create_rgm_samples", new() { ["sampleType"] = "wine_portfolio" }));
        // An unknown sample type gets an error message as the tool's result rather than a thrown
        // exception.
        Assert.StartsWith("❌ Sample type 'space_travel' not found", await server.CallAsync("create_rgm_samples", new() { ["sampleType"] = "space_travel" }));
    }
}
