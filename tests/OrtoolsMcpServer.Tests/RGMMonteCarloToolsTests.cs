/*
 * Drives the revenue-growth-management tools of the MCP server through the shared server fixture,
 * calling each tool by name with JSON arguments and reading fields from the JSON text it returns.
 * One plain product in a market with no randomness makes most expected figures countable by hand:
 * 52 weeks of 100 units at price 10 give 5200 units and 52000 revenue, and a margin of 4 a unit
 * gives 20800. Cross-elasticity switches, validation errors and warnings, and a generated sample
 * portfolio are checked against the same inputs. All tests join the "server" collection, so they
 * share one server instance.
 */
using System.Text.Json;

namespace OrtoolsMcpServer.Tests;

[Collection("server")]
public class RGMMonteCarloToolsTests(ServerFixture server)
{
    // No uncertainty, growth, seasonality, competitors or discounting: 100 units a week at the
    // current price, elasticity -2, unit cost 6.
    private const string Product = """{"sku":"P","name":"Plain","currentPrice":10,"baselineDemand":100,"unitCost":6,"priceElasticity":-2}""";
    /// <summary>
    /// Zero volatility makes every scenario identical, so volatility and downside figures must come
    /// out exactly 0.
    /// </summary>
    private const string Market = """{"marketGrowthRate":0,"marketVolatility":0,"inflationRate":0}""";

    /// <summary>
    /// Tool results arrive as JSON text, and this turns them into a navigable JsonElement.
    /// </summary>
    private static JsonElement Json(string text) => JsonSerializer.Deserialize<JsonElement>(text);

    /// <summary>
    /// The default portfolio is a one-item array holding Product, and every call uses the fixed
    /// Market and 200 scenarios.
    /// </summary>
    private async Task<JsonElement> Simulate(string strategy, string portfolio = $"[{Product}]") =>
        Json(await server.CallAsync("simulate_rgm_strategy", new()
        {
            ["portfolio"] = Json(portfolio), ["strategy"] = Json(strategy), ["assumptions"] = Json(Market), ["numberOfScenarios"] = 200
        }));

    [Fact]
    public async Task SimulationOfAFixedMarketMatchesTheHandCount()
    {
        // A proposed price equal to the current price leaves weekly demand at the baseline of 100.
        var unchanged = await Simulate("""{"proposedPrices":{"P":10}}""");
        var outcomes = unchanged.GetProperty("financial_outcomes");
        Assert.Equal(52000, outcomes.GetProperty("expected_revenue").GetDouble(), 6);
        // 5200 units times the margin of 10 − 6 gives 20800.
        Assert.Equal(20800, unchanged.GetProperty("risk_metrics").GetProperty("npv_mean").GetDouble(), 6);
        Assert.Equal(0, outcomes.GetProperty("revenue_volatility").GetDouble(), 6);
        Assert.Equal(0, unchanged.GetProperty("risk_metrics").GetProperty("downside_gap_95").GetDouble(), 6);
        // This comparison has no tolerance, so the tool must report demand as a whole number.
        Assert.Equal(5200, unchanged.GetProperty("demand_forecast").GetProperty("P").GetProperty("expected_demand").GetDouble());
        // Profit-maximising price under elasticity -2 is cost × 2 = 12, the top of the ±20% range.
        Assert.Equal(12, unchanged.GetProperty("optimal_prices").GetProperty("P").GetDouble());
        // With a single product in the portfolio, that product holds the whole market.
        Assert.Equal("100%", unchanged.GetProperty("competitive_equilibrium").GetProperty("projected_market_shares").GetProperty("P").GetString());

        // At 11 demand is 100 × 1.1^-2 a week; four promotion weeks at 9 sell 100 × 0.9^-2 each.
        var raised = await Simulate("""{"proposedPrices":{"P":11}}""");
        // 100 / 1.21 ≈ 82.64 units a week, times 52 weeks, times a margin of 11 − 6, gives ≈
        // 21487.6, checked to one decimal place.
        Assert.Equal(52 * 100 / 1.21 * 5, raised.GetProperty("financial_outcomes").GetProperty("expected_npv").GetDouble(), 1);
        var promoted = await Simulate("""{"proposedPrices":{"P":10},"promotionDiscounts":{"P":0.1},"promotionDurations":{"P":4}}""");
        // 4800 full-price units plus 4 × 123.46 ≈ 493.8 gives 5293.8, which rounds to 5294.
        Assert.Equal(Math.Round(48 * 100 + 4 * 100 / 0.81), promoted.GetProperty("demand_forecast").GetProperty("P").GetProperty("expected_demand").GetDouble());

        var discounted = await Simulate("""{"proposedPrices":{"P":10},"discountRate":0.08}""");
        // An 8% discount rate must pull the NPV into this window, below the undiscounted 20800.
        Assert.InRange(discounted.GetProperty("risk_metrics").GetProperty("npv_mean").GetDouble(), 19900, 20100);
    }

    [Fact]
    public async Task CrossEffectsFollowTheCannibalisationAndHaloSwitches()
    {
        // Q gains 0.5% per 1% that P's price rises; P rises 10%.
        const string portfolio = $$$"""[{{{Product}}}, {"sku":"Q","currentPrice":10,"baselineDemand":100,"unitCost":6,"priceElasticity":-2,"crossElasticities":{"P":0.5}}]""";
        double DemandOfQ(JsonElement result) => result.GetProperty("demand_forecast").GetProperty("Q").GetProperty("expected_demand").GetDouble();

        var withHalo = await Simulate("""{"proposedPrices":{"P":11}}""", portfolio);
        // 5200 × 1.1^0.5 ≈ 5200 × 1.0488 ≈ 5453.8, which rounds to 5454.
        Assert.Equal(Math.Round(5200 * Math.Pow(1.1, 0.5)), DemandOfQ(withHalo));

        // This call is built inline because its assumptions differ from Market and turn halo
        // effects off.
        var withoutHalo = Json(await server.CallAsync("simulate_rgm_strategy", new()
        {
            ["portfolio"] = Json(portfolio), ["strategy"] = Json("""{"proposedPrices":{"P":11}}"""),
            ["assumptions"] = Json("""{"includeHaloEffects":false}"""), ["numberOfScenarios"] = 200
        }));
        // With halo effects off, P's price rise leaves Q at its baseline year of demand.
        Assert.Equal(5200, DemandOfQ(withoutHalo));
    }

    [Fact]
    public async Task ValidationReportsErrorsAndWarnings()
    {
        // R's positive elasticity is meant to draw a warning.
        const string portfolio = $$"""[{{Product}}, {"sku":"R","currentPrice":10,"baselineDemand":100,"unitCost":6,"priceElasticity":0.3}]""";
        var result = Json(await server.CallAsync("validate_rgm_strategy", new()
        {
            ["portfolio"] = Json(portfolio),
            ["strategy"] = Json("""{"proposedPrices":{"P":2,"R":13,"X":4},"promotionDiscounts":{"R":1.5}}"""),
            ["assumptions"] = Json(Market), ["numberOfScenarios"] = 200
        }));

        var status = result.GetProperty("validation_status");
        Assert.False(status.GetProperty("is_valid").GetBoolean());
        var errors = result.GetProperty("issues").GetProperty("errors").EnumerateArray().Select(e => e.GetString()).ToList();
        var warnings = result.GetProperty("issues").GetProperty("warnings").EnumerateArray().Select(e => e.GetString()).ToList();
        Assert.Contains("Strategy refers to unknown SKU 'X'", errors);
        // A price of 2 falls below the unit cost of 6, which is an error and not a warning.
        Assert.Contains(errors, e => e!.StartsWith("P: price 2.00 does not cover the unit cost 6.00"));
        Assert.Contains(errors, e => e!.StartsWith("R: promotion discount 1.5"));
        // Moving from 10 to 13 is a 30% change, which is reported only as a warning.
        Assert.Contains(warnings, w => w!.StartsWith("R: price change of 30"));
        Assert.Contains(warnings, w => w!.StartsWith("R: price elasticity 0.3 is not negative"));
        // The strategy as a whole is still simulated, and selling P at 2 loses 4 on every unit in
        // every scenario.
        Assert.Contains(warnings, w => w!.StartsWith("Chance of a negative NPV is 100.0"));

        var sound = Json(await server.CallAsync("validate_rgm_strategy", new()
        {
            ["portfolio"] = Json($"[{Product}]"), ["strategy"] = Json("""{"proposedPrices":{"P":10.5}}"""), ["assumptions"] = Json(Market), ["numberOfScenarios"] = 200
        }));
        Assert.True(sound.GetProperty("validation_status").GetProperty("is_valid").GetBoolean());
        // A 5% rise on a valid product yields no issues and full confidence.
        Assert.Equal(1, sound.GetProperty("validation_status").GetProperty("confidence_score").GetDouble());
    }

    [Fact]
    public async Task ValidationReportsANegativePriceWithoutSimulatingIt()
    {
        var result = Json(await server.CallAsync("validate_rgm_strategy", new()
        {
            // A non-integer elasticity: a negative price would simulate to NaN.
            ["portfolio"] = Json("""[{"sku":"P","currentPrice":10,"baselineDemand":100,"unitCost":6,"priceElasticity":-1.5}]"""),
            ["strategy"] = Json("""{"proposedPrices":{"P":-1}}"""), ["assumptions"] = Json(Market), ["numberOfScenarios"] = 200
        }));

        // Only the error list is checked here, because the comment inside the request expects the
        // simulation to be skipped for a negative price.
        Assert.False(result.GetProperty("validation_status").GetProperty("is_valid").GetBoolean());
        Assert.Contains("P: price -1.00 must be positive", result.GetProperty("issues").GetProperty("errors").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public async Task SamplePortfolioRunsThroughSimulationAndPriceSensitivity()
    {
        // The generated portfolio carries its own strategy and assumptions, which are passed
        // straight back into the simulation.
        var sample = Json(await server.CallAsync("create_sample_rgm_portfolio", new() { ["numberOfProducts"] = 3, ["industry"] = "fmcg" }));
        Assert.Equal(3, sample.GetProperty("portfolio").GetArrayLength());

        var simulation = Json(await server.CallAsync("simulate_rgm_strategy", new()
        {
            ["portfolio"] = sample.GetProperty("portfolio"), ["strategy"] = sample.GetProperty("strategy"),
            ["assumptions"] = sample.GetProperty("assumptions"), ["numberOfScenarios"] = 500
        }));
        var risk = simulation.GetProperty("risk_metrics");
        Assert.Equal(500, simulation.GetProperty("simulation_summary").GetProperty("scenarios").GetInt32());
        // The sample assumptions introduce randomness, so the NPV must spread out and its
        // percentiles must bracket the mean.
        Assert.True(risk.GetProperty("npv_std_dev").GetDouble() > 0);
        Assert.True(risk.GetProperty("npv_5th_percentile").GetDouble() < risk.GetProperty("npv_mean").GetDouble());
        Assert.True(risk.GetProperty("npv_mean").GetDouble() < risk.GetProperty("npv_95th_percentile").GetDouble());

        // The multipliers give prices 9, 10 and 12, with weekly profits of about 3 × 123.46 ≈
        // 370.4, 4 × 100 = 400 and 6 × 69.44 ≈ 416.7.
        var sensitivity = Json(await server.CallAsync("analyze_price_sensitivity", new()
        {
            ["product"] = Json(Product), ["priceMultipliers"] = Json("[0.9,1.0,1.2]"), ["assumptions"] = Json(Market), ["scenariosPerPrice"] = 200
        }));
        // Profit (p - 6) × 100 × (p / 10)^-2 a week peaks at 12 of these prices.
        Assert.Equal(12, sensitivity.GetProperty("optimal_price").GetProperty("price").GetDouble(), 6);
        // The analysis holds one entry per multiplier.
        Assert.Equal(3, sensitivity.GetProperty("price_analysis").GetArrayLength());
    }
}
