/*
 * Exposes revenue-growth pricing analysis as MCP tools that return indented JSON strings. Each
 * simulation tool configures the injected IRGMMonteCarloEngine first and then runs it, so
 * configuration and run share engine state and must happen in that order. The sample-data tool
 * builds a portfolio, a strategy and market assumptions from one industry parameter table, and its
 * output can be fed straight back into the simulation and validation tools. Every tool catches
 * exceptions and returns them as a JSON error object instead of throwing, so callers must check
 * for an "error" field.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using LP.Services.MonteCarlo;
using LP.Models;

namespace LP.Tools;

/// <summary>
/// MCP tools for revenue growth management using Monte Carlo simulation
/// </summary>
[McpServerToolType]
public static class RGMMonteCarloTools
{
    /// <summary>
    /// Simulate RGM strategy with Monte Carlo analysis
    /// </summary>
    [McpServerTool]
    [Description("Simulate RGM pricing strategy using Monte Carlo to handle demand uncertainty and competitive responses")]
    public static async Task<string> SimulateRGMStrategy(
        IRGMMonteCarloEngine rgmEngine,
        [Description("Portfolio of products with pricing and elasticity data")]
        List<RGMProduct> portfolio,
        [Description("Proposed pricing strategy with price changes and promotions")]
        RGMStrategy strategy,
        [Description("Market assumptions including growth rates and volatility")]
        RGMMarketAssumptions assumptions,
        [Description("Number of Monte Carlo scenarios to run")]
        int numberOfScenarios = 10000,
        [Description("Time horizon for analysis in weeks")]
        int timeHorizon = 52,
        [Description("Use quasi-random numbers for better convergence")]
        bool useQuasiRandom = true,
        CancellationToken cancellationToken = default)
    {
        // Failures from ConfigureSimulation or SimulateRGMStrategyAsync are caught below and
        // turned into a JSON payload, so the tool always completes with a string.
        try
        {
            // Configure the engine
            rgmEngine.ConfigureSimulation(numberOfScenarios, timeHorizon, useQuasiRandom);

            // Run the simulation
            var result = await rgmEngine.SimulateRGMStrategyAsync(portfolio, strategy, assumptions);

            // Format the response
            return FormatRGMSimulationResult(result);
        }
        catch (Exception ex)
        {
            // The error payload carries the exception message and stack trace, with error set to
            // true as the marker callers can test.
            return JsonSerializer.Serialize(new
            {
                error = true,
                message = $"RGM simulation failed: {ex.Message}",
                stackTrace = ex.StackTrace
            }, new JsonSerializerOptions { WriteIndented = true });
        }
    }

    /// <summary>
    /// Validate RGM strategy against business constraints using Monte Carlo
    /// </summary>
    [McpServerTool]
    [Description("Validate RGM strategy against risk constraints and business rules")]
    public static async Task<string> ValidateRGMStrategy(
        IRGMMonteCarloEngine rgmEngine,
        [Description("Portfolio of products")]
        List<RGMProduct> portfolio,
        [Description("Proposed pricing strategy")]
        RGMStrategy strategy,
        [Description("Market assumptions")]
        RGMMarketAssumptions assumptions,
        [Description("Number of Monte Carlo scenarios for validation")]
        int numberOfScenarios = 5000,
        CancellationToken cancellationToken = default)
    {
        // Validation fixes the horizon at 52 and turns quasi-random sampling on, so only the
        // scenario count can be tuned by the caller.
        try
        {
            // Configure for validation (faster than full simulation)
            rgmEngine.ConfigureSimulation(numberOfScenarios, 52, true);

            // Validate the strategy
            var validation = await rgmEngine.ValidateStrategyAsync(portfolio, strategy, assumptions);

            // Format validation results
            return FormatValidationResult(validation);
        }
        catch (Exception ex)
        {
            // Same error shape as the simulation tool, so clients can share one error check.
            return JsonSerializer.Serialize(new
            {
                error = true,
                message = $"RGM validation failed: {ex.Message}",
                stackTrace = ex.StackTrace
            }, new JsonSerializerOptions { WriteIndented = true });
        }
    }

    /// <summary>
    /// Create sample RGM portfolio for testing
    /// </summary>
    [McpServerTool]
    [Description("Create sample RGM portfolio for testing and demonstration")]
    public static Task<string> CreateSampleRGMPortfolio(
        [Description("Number of products in portfolio")]
        int numberOfProducts = 3,
        [Description("Industry type for realistic parameters")]
        string industry = "retail",
        CancellationToken cancellationToken = default)
    {
        // Exceptions from the generators, such as a null industry reaching ToLower, are returned
        // as an error object without a stack trace.
        try
        {
            // The portfolio must be built before the strategy, because the strategy's proposed
            // prices are derived from each product's CurrentPrice.
            var portfolio = GenerateSamplePortfolio(numberOfProducts, industry);
            var strategy = GenerateSampleStrategy(portfolio);
            var assumptions = GenerateSampleAssumptions(industry);

            // No asynchronous work happens here, so the JSON is wrapped in a completed Task to
            // match the async tool signature.
            return Task.FromResult(JsonSerializer.Serialize(new
            {
                portfolio,
                strategy,
                assumptions,
                note = $"Sample {industry} portfolio with {numberOfProducts} products for RGM analysis",
                usage = "Use this data with SimulateRGMStrategy or ValidateRGMStrategy tools"
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            return Task.FromResult(JsonSerializer.Serialize(new
            {
                error = true,
                message = $"Sample portfolio creation failed: {ex.Message}"
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// Analyze price sensitivity using Monte Carlo
    /// </summary>
    [McpServerTool]
    [Description("Analyze price sensitivity and optimal pricing for a single product")]
    public static async Task<string> AnalyzePriceSensitivity(
        IRGMMonteCarloEngine rgmEngine,
        [Description("Product to analyze")]
        RGMProduct product,
        [Description("Price range to test (e.g., 0.8 to 1.2 for ±20%)")]
        double[] priceMultipliers,
        [Description("Market conditions")]
        RGMMarketAssumptions assumptions,
        [Description("Number of scenarios per price point")]
        int scenariosPerPrice = 1000,
        CancellationToken cancellationToken = default)
    {
        // One simulation runs per multiplier, so total work grows linearly: 1000 scenarios times 5
        // multipliers is 5000 scenarios.
        try
        {
            var results = new List<object>();
            // Configured once before the loop; every price point reuses the same scenario count, a
            // 52 horizon and quasi-random sampling.
            rgmEngine.ConfigureSimulation(scenariosPerPrice, 52, true);

            foreach (var multiplier in priceMultipliers)
            {
                // Multipliers scale the current price, so a 20.00 product with multiplier 1.1 is
                // tested at 22.00.
                var testPrice = product.CurrentPrice * multiplier;
                // The initializer adds one SKU entry to the strategy's existing ProposedPrices
                // dictionary instead of assigning a new one; no promotions are set, so only the
                // price varies between runs.
                var testStrategy = new RGMStrategy
                {
                    ProposedPrices = { [product.SKU] = testPrice },
                    DiscountRate = 0.08,
                    TimeHorizon = 52,
                    RiskTolerance = 0.95
                };

                // Each run sees a one-product portfolio, so revenue and profit reflect this SKU
                // alone, with no cross-product effects from the rest of a portfolio.
                var simulation = await rgmEngine.SimulateRGMStrategyAsync(
                    new List<RGMProduct> { product }, testStrategy, assumptions);

                // price_change_pct turns the multiplier into a percentage, for example 0.85 gives
                // -15 and 1.2 gives 20.
                results.Add(new
                {
                    price = testPrice,
                    price_change_pct = (multiplier - 1) * 100,
                    expected_demand = simulation.ExpectedDemands[product.SKU],
                    expected_revenue = simulation.ExpectedRevenue,
                    expected_profit = simulation.ExpectedProfit,
                    profit_volatility = simulation.ProfitVolatility,
                    downside_gap_95 = simulation.DownsideGap_95
                });
            }

            // Find optimal price
            var optimalResult = results.Cast<dynamic>().OrderByDescending(r => r.expected_profit).FirstOrDefault();

            // optimal_price is the result with the highest expected_profit, chosen through a
            // dynamic cast; with an empty multiplier array it is null and the analysis list is
            // empty.
            return JsonSerializer.Serialize(new
            {
                product = new
                {
                    name = product.Name,
                    current_price = product.CurrentPrice,
                    elasticity = product.PriceElasticity
                },
                price_analysis = results,
                optimal_price = optimalResult,
                simulation_details = new
                {
                    scenarios_per_price = scenariosPerPrice,
                    price_points_tested = priceMultipliers.Length,
                    total_scenarios = scenariosPerPrice * priceMultipliers.Length
                }
            }, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            // Unlike the simulation tool, this error payload leaves out the stack trace.
            return JsonSerializer.Serialize(new
            {
                error = true,
                message = $"Price sensitivity analysis failed: {ex.Message}"
            }, new JsonSerializerOptions { WriteIndented = true });
        }
    }

    #region Private Helper Methods

    /// <summary>
    /// Rounds money figures to two decimals and demand to whole units. expected_npv and
    /// npv_volatility carry ExpectedProfit and ProfitVolatility, while NPV_Mean and NPV_StdDev
    /// appear separately under risk_metrics.
    /// </summary>
    internal static string FormatRGMSimulationResult(RGMMonteCarloResult result)
    {
        // demand_forecast looks up DemandVolatility with every key of ExpectedDemands, so both
        // dictionaries need the same SKUs or the lookup throws. Market shares are shown as
        // percentage strings, for example 0.2346 becomes 23.46 and then "23.5%".
        return JsonSerializer.Serialize(new
        {
            simulation_summary = new
            {
                scenarios = result.NumberOfScenarios,
                computation_time_ms = result.ComputationTime.TotalMilliseconds
            },
            financial_outcomes = new
            {
                expected_revenue = Math.Round(result.ExpectedRevenue, 2),
                revenue_volatility = Math.Round(result.RevenueVolatility, 2),
                expected_npv = Math.Round(result.ExpectedProfit, 2),
                npv_volatility = Math.Round(result.ProfitVolatility, 2)
            },
            risk_metrics = new
            {
                npv_mean = Math.Round(result.NPV_Mean, 2),
                npv_std_dev = Math.Round(result.NPV_StdDev, 2),
                downside_gap_95 = Math.Round(result.DownsideGap_95, 2),
                downside_gap_99 = Math.Round(result.DownsideGap_99, 2),
                var_95 = Math.Round(result.VaR_95, 2),
                var_99 = Math.Round(result.VaR_99, 2),
                cvar_95 = Math.Round(result.CVaR_95, 2),
                cvar_99 = Math.Round(result.CVaR_99, 2),
                npv_5th_percentile = Math.Round(result.NPV_5thPercentile, 2),
                npv_95th_percentile = Math.Round(result.NPV_95thPercentile, 2)
            },
            demand_forecast = result.ExpectedDemands.ToDictionary(
                kvp => kvp.Key,
                kvp => new
                {
                    expected_demand = Math.Round(kvp.Value, 0),
                    volatility = Math.Round(result.DemandVolatility[kvp.Key], 0)
                }),
            optimal_prices = result.OptimalPrices.ToDictionary(kvp => kvp.Key, kvp => Math.Round(kvp.Value, 2)),
            competitive_equilibrium = new
            {
                competitor_prices = result.CompetitiveEquilibrium,
                projected_market_shares = result.MarketShareProjections.ToDictionary(
                    kvp => kvp.Key, kvp => Math.Round(kvp.Value * 100, 1).ToString() + "%")
            }
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Flattens a validation result into status, issues and risk sections; the confidence score
    /// keeps three decimals and only the counts of warnings and errors are shown in the status.
    /// </summary>
    internal static string FormatValidationResult(RGMValidationResult result)
    {
        // The risk section reads MonteCarloAnalysis directly, so a validation result without that
        // analysis cannot be formatted.
        return JsonSerializer.Serialize(new
        {
            validation_status = new
            {
                is_valid = result.IsValid,
                confidence_score = Math.Round(result.ConfidenceScore, 3),
                warnings_count = result.Warnings.Count,
                errors_count = result.Errors.Count
            },
            issues = new
            {
                warnings = result.Warnings,
                errors = result.Errors,
                recommended_actions = result.RecommendedActions
            },
            risk_analysis = new
            {
                expected_profit = Math.Round(result.MonteCarloAnalysis.ExpectedProfit, 2),
                profit_volatility = Math.Round(result.MonteCarloAnalysis.ProfitVolatility, 2),
                downside_gap_95 = Math.Round(result.MonteCarloAnalysis.DownsideGap_95, 2),
                var_95 = Math.Round(result.MonteCarloAnalysis.VaR_95, 2),
                simulation_scenarios = result.MonteCarloAnalysis.NumberOfScenarios
            }
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Builds products from the industry's base figures, drawing each value from a band around its
    /// base so products differ but stay realistic.
    /// </summary>
    internal static List<RGMProduct> GenerateSamplePortfolio(int numberOfProducts, string industry)
    {
        var portfolio = new List<RGMProduct>();
        // A fixed seed makes repeated calls produce the same portfolio for the same count and
        // industry.
        var random = new Random(42);

        // Growth and volatility are discarded here; they are used only by
        // GenerateSampleAssumptions.
        var (namePrefix, basePrice, baseVolume, elasticity, crossElast, margin, _, _) =
            GetIndustryParameters(industry);

        // A count of zero or less skips the loop and returns an empty portfolio.
        for (int i = 0; i < numberOfProducts; i++)
        {
            // SKUs are padded to three digits (SKU_001, SKU_002). Price is 0.8 to 1.2 times base,
            // so retail's 25 gives 20 to 30. Volume and baseline demand are 0.5 to 1.5 times base,
            // and elasticity is 0.8 to 1.2 times base.
            var product = new RGMProduct
            {
                SKU = $"SKU_{i + 1:D3}",
                Name = $"{namePrefix} {i + 1}",
                CurrentPrice = basePrice * (0.8 + 0.4 * random.NextDouble()),
                UnitCost = 0, // Will be calculated
                CurrentVolume = baseVolume * (0.5 + random.NextDouble()),
                BaselineDemand = baseVolume * (0.5 + random.NextDouble()),
                PriceElasticity = elasticity * (0.8 + 0.4 * random.NextDouble()),
                ElasticityUncertainty = 0.1,
                SeasonalityFactor = 0.9 + 0.2 * random.NextDouble(),
                CompetitiveResponseProbability = 0.2 + 0.3 * random.NextDouble()
            };

            // Unit cost is derived from the drawn price so the industry margin holds: a price of
            // 25 with a 0.4 margin gives a cost of 15.
            product.UnitCost = product.CurrentPrice * (1 - margin);

            // Add cross-elasticities
            for (int j = 0; j < numberOfProducts; j++)
            {
                // A product gets no cross-elasticity with itself; every other SKU in the portfolio
                // gets one entry.
                if (i != j)
                {
                    // The SKU text is rebuilt with the same format as above, so keys match the
                    // SKUs of products created in other iterations.
                    var otherSKU = $"SKU_{j + 1:D3}";
                    // Scales a uniform draw centred on zero by the industry figure, giving a value
                    // of either sign up to its size: retail's -0.3 with a draw of 0.75 gives -0.3
                    // × 0.25 × 2 = -0.15.
                    var crossElasticity = crossElast * (random.NextDouble() - 0.5) * 2;
                    product.CrossElasticities[otherSKU] = crossElasticity;
                }
            }

            // Add competitor prices
            product.CompetitorPrices["Competitor_A"] = product.CurrentPrice * (0.95 + 0.1 * random.NextDouble());
            // Competitor_A sits within ±5% of the product's price and Competitor_B within ±10%.
            product.CompetitorPrices["Competitor_B"] = product.CurrentPrice * (0.9 + 0.2 * random.NextDouble());

            portfolio.Add(product);
        }

        return portfolio;
    }

    /// <summary>
    /// Proposes one new price for each product and, for some products, a promotion. Strategy-level
    /// settings are fixed at a 0.08 discount rate, 52 horizon and 0.95 risk tolerance.
    /// </summary>
    internal static RGMStrategy GenerateSampleStrategy(List<RGMProduct> portfolio)
    {
        // This generator has its own seeded Random, so its draws start from the beginning of the
        // sequence again and do not follow on from the portfolio's draws.
        var random = new Random(42);
        var strategy = new RGMStrategy
        {
            DiscountRate = 0.08,
            TimeHorizon = 52,
            RiskTolerance = 0.95
        };

        foreach (var product in portfolio)
        {
            // Generate modest price changes (±10%)
            var priceChangePercent = -0.1 + 0.2 * random.NextDouble();
            // The change is drawn from -10% up to +10%, so a 20.00 product lands between 18.00 and
            // 22.00.
            strategy.ProposedPrices[product.SKU] = product.CurrentPrice * (1 + priceChangePercent);

            // Some products get promotions
            if (random.NextDouble() < 0.3)
            {
                // Roughly three in ten products get a discount of 5% to 20%. The duration of 2 to
                // 7 comes from Next(6), which returns 0 to 5.
                strategy.PromotionDiscounts[product.SKU] = 0.05 + 0.15 * random.NextDouble();
                strategy.PromotionDurations[product.SKU] = 2 + random.Next(6);
            }
        }

        return strategy;
    }

    /// <summary>
    /// Only the growth and volatility come from the industry table; inflation, competitor delay,
    /// effect flags and quarterly factors are the same for every industry.
    /// </summary>
    internal static RGMMarketAssumptions GenerateSampleAssumptions(string industry)
    {
        var (_, _, _, _, _, _, growth, volatility) = GetIndustryParameters(industry);

        // Seasonal factors rise from 0.9 in Q1 to 1.2 in Q4.
        return new RGMMarketAssumptions
        {
            MarketGrowthRate = growth,
            MarketVolatility = volatility,
            InflationRate = 0.03,
            CompetitorResponseDelay = 4,
            IncludeCanibalization = true,
            IncludeHaloEffects = true,
            SeasonalFactors = new Dictionary<string, double>
            {
                ["Q1"] = 0.9,
                ["Q2"] = 1.0,
                ["Q3"] = 1.1,
                ["Q4"] = 1.2
            }
        };
    }

    /// <summary>
    /// Tuple order matters: both callers deconstruct by position, so reordering fields here
    /// silently swaps values in the generated samples.
    /// </summary>
    internal static (string name, double price, double volume, double elasticity, double crossElasticity,
        double margin, double growth, double volatility) GetIndustryParameters(string industry)
    {
        // Matching ignores case, and any unknown industry falls back to the retail figures.
        // Pharmaceutical is the only entry with a positive cross-elasticity base.
        return industry.ToLower() switch
        {
            "retail" => ("Product", 25.0, 1000, -1.2, -0.3, 0.4, 0.02, 0.15),
            "fmcg" => ("Brand", 8.0, 5000, -0.8, -0.5, 0.5, 0.03, 0.12),
            "technology" => ("Device", 150.0, 500, -1.8, -0.2, 0.35, 0.05, 0.25),
            "automotive" => ("Model", 25000.0, 100, -1.1, -0.4, 0.2, 0.01, 0.18),
            "pharmaceutical" => ("Drug", 50.0, 2000, -0.6, 0.1, 0.8, 0.02, 0.08),
            _ => ("Product", 25.0, 1000, -1.2, -0.3, 0.4, 0.02, 0.15)
        };
    }

    #endregion
}
