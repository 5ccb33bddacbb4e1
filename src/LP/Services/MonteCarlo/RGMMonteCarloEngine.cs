using LP.Models;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Random;

namespace LP.Services.MonteCarlo;

/// <summary>
/// Monte Carlo simulation of revenue growth management strategies. Each scenario runs week by
/// week over the horizon: weekly demand is the baseline times the own-price effect (constant
/// elasticity, itself uncertain), competitor reactions, cross effects between SKUs, seasonality
/// and a market level that grows with random shocks. Profit uses unit costs that rise with
/// inflation, and the NPV discounts it weekly. Settings change with every ConfigureSimulation
/// call, so one engine serves one call at a time.
/// </summary>
public class RGMMonteCarloEngine : IRGMMonteCarloEngine
{
    /// <summary>
    /// Share of the own-price response that is relative to competitors: a competitor that follows
    /// a price change wins back this share of the demand effect (in log terms).
    /// </summary>
    private const double CompetitorPriceWeight = 0.5;

    private int _numberOfScenarios;
    private int _timeHorizon;
    private Random _randomGenerator = null!;

    public RGMMonteCarloEngine(int numberOfScenarios = 10000, int timeHorizon = 52, bool useQuasiRandom = true)
    {
        ConfigureSimulation(numberOfScenarios, timeHorizon, useQuasiRandom);
    }

    public void ConfigureSimulation(int numberOfScenarios, int timeHorizon, bool useQuasiRandom)
    {
        _numberOfScenarios = numberOfScenarios;
        _timeHorizon = timeHorizon;
        // Seeded with 42 like MonteCarloEngine, so a configuration repeats the same draws.
        _randomGenerator = useQuasiRandom ? new MersenneTwister(42) : new SystemRandomSource(42);
    }

    public Task<RGMMonteCarloResult> SimulateRGMStrategyAsync(List<RGMProduct> portfolio, RGMStrategy strategy, RGMMarketAssumptions assumptions)
    {
        return Task.Run(() =>
        {
            var unpriced = UnpricedSkus(portfolio, strategy);
            if (unpriced.Count > 0)
                throw new ArgumentException($"Prices must be positive and promotion discounts between 0 and 1; not so for {string.Join(", ", unpriced)}");
            return Simulate(portfolio, strategy, assumptions).Summary;
        });
    }

    /// <summary>
    /// SKUs whose price is not positive or whose running promotion has a discount outside
    /// [0, 1): their demand has no value, so they are not simulated.
    /// </summary>
    private static List<string> UnpricedSkus(List<RGMProduct> portfolio, RGMStrategy strategy) =>
        portfolio.Where(p => PriceOf(p, strategy) <= 0 ||
                (strategy.PromotionDurations.GetValueOrDefault(p.SKU) > 0 && strategy.PromotionDiscounts.GetValueOrDefault(p.SKU) is < 0 or >= 1))
            .Select(p => p.SKU).ToList();

    public Task<RGMValidationResult> ValidateStrategyAsync(List<RGMProduct> portfolio, RGMStrategy strategy, RGMMarketAssumptions assumptions)
    {
        return Task.Run(() =>
        {
            var validation = new RGMValidationResult();
            var skus = portfolio.Select(p => p.SKU).ToHashSet();

            foreach (var sku in strategy.ProposedPrices.Keys.Concat(strategy.PromotionDiscounts.Keys).Where(sku => !skus.Contains(sku)).Distinct())
                validation.Errors.Add($"Strategy refers to unknown SKU '{sku}'");

            foreach (var product in portfolio)
            {
                var price = PriceOf(product, strategy);
                var cost = UnitCostOf(product);
                if (price <= 0)
                    validation.Errors.Add($"{product.SKU}: price {price:F2} must be positive");
                else if (price <= cost)
                    validation.Errors.Add($"{product.SKU}: price {price:F2} does not cover the unit cost {cost:F2}");
                else if (product.CurrentPrice > 0 && Math.Abs(price / product.CurrentPrice - 1) > 0.2)
                    validation.Warnings.Add($"{product.SKU}: price change of {(price / product.CurrentPrice - 1):P0} is larger than 20%");

                if (strategy.PromotionDiscounts.TryGetValue(product.SKU, out var discount))
                {
                    if (discount < 0 || discount >= 1)
                        validation.Errors.Add($"{product.SKU}: promotion discount {discount} must be between 0 and 1");
                    else if (price * (1 - discount) <= cost)
                        validation.Warnings.Add($"{product.SKU}: promotion price {price * (1 - discount):F2} is below the unit cost {cost:F2}");
                }

                if (product.PriceElasticity >= 0)
                    validation.Warnings.Add($"{product.SKU}: price elasticity {product.PriceElasticity} is not negative; demand would not fall with price");
            }

            double profitProbability = 0;
            if (UnpricedSkus(portfolio, strategy).Count == 0)
            {
                var (result, npvs) = Simulate(portfolio, strategy, assumptions);
                validation.MonteCarloAnalysis = result;
                profitProbability = npvs.Count(npv => npv > 0) / (double)npvs.Length;
                if (1 - profitProbability > 1 - strategy.RiskTolerance)
                    validation.Warnings.Add($"Chance of a negative NPV is {1 - profitProbability:P1}, above the accepted {1 - strategy.RiskTolerance:P1}");
            }

            if (validation.Errors.Count > 0)
                validation.RecommendedActions.Add("Fix the errors: every price must be positive and above unit cost, and the strategy may only name SKUs of the portfolio");
            if (validation.Warnings.Any(w => w.Contains("larger than 20%")))
                validation.RecommendedActions.Add("Phase large price changes in steps and watch the volume response");
            if (validation.Warnings.Any(w => w.Contains("negative NPV")))
                validation.RecommendedActions.Add("Reduce the downside: smaller price moves, shorter promotions, or a lower risk tolerance");
            if (validation.RecommendedActions.Count == 0)
                validation.RecommendedActions.Add("Strategy is within the checked limits; proceed and track the expected demand");

            validation.IsValid = validation.Errors.Count == 0;
            validation.ConfidenceScore = Math.Clamp(profitProbability * Math.Pow(0.9, validation.Warnings.Count) * (validation.IsValid ? 1 : 0.5), 0, 1);
            return validation;
        });
    }

    private (RGMMonteCarloResult Summary, double[] Npvs) Simulate(List<RGMProduct> portfolio, RGMStrategy strategy, RGMMarketAssumptions assumptions)
    {
        var startTime = DateTime.Now;
        int n = portfolio.Count, scenarios = _numberOfScenarios, weeks = _timeHorizon;
        var normal = new Normal(0, 1, _randomGenerator);

        var price = portfolio.Select(p => PriceOf(p, strategy)).ToArray();
        var baseDemand = portfolio.Select(p => p.BaselineDemand > 0 ? p.BaselineDemand : p.CurrentVolume).ToArray();
        var cost = portfolio.Select(UnitCostOf).ToArray();
        var discount = portfolio.Select(p => strategy.PromotionDiscounts.GetValueOrDefault(p.SKU)).ToArray();
        var promotionWeeks = portfolio.Select(p => strategy.PromotionDurations.GetValueOrDefault(p.SKU)).ToArray();
        var weeklyDiscount = Math.Pow(1 + strategy.DiscountRate, 1.0 / 52) - 1;
        var weeklyGrowth = Math.Pow(1 + assumptions.MarketGrowthRate, 1.0 / 52);
        var weeklyVolatility = assumptions.MarketVolatility / Math.Sqrt(52);
        // Cross effects by index into the portfolio, found once rather than every week.
        var crossTerms = portfolio.Select((product, i) => product.CrossElasticities
            .Select(cross => (J: portfolio.FindIndex(p => p.SKU == cross.Key), Elasticity: cross.Value))
            .Where(cross => cross.J >= 0 && cross.J != i && portfolio[cross.J].CurrentPrice > 0)
            .ToArray()).ToArray();

        var revenues = new double[scenarios];
        var profits = new double[scenarios];
        var npvs = new double[scenarios];
        var demands = new double[n, scenarios];
        var finalCompetitorPrices = portfolio.Select(p => p.CompetitorPrices.ToDictionary(c => c.Key, _ => 0.0)).ToArray();

        for (int s = 0; s < scenarios; s++)
        {
            var elasticity = portfolio.Select(p => p.PriceElasticity * (1 + p.ElasticityUncertainty * normal.Sample())).ToArray();
            // Each competitor follows this scenario's price change or not, after the delay.
            var follows = portfolio.Select(p => p.CompetitorPrices.Keys.ToDictionary(c => c, _ => _randomGenerator.NextDouble() < p.CompetitiveResponseProbability)).ToArray();
            var followingShare = follows.Select(f => f.Count == 0 ? 0 : f.Count(follow => follow.Value) / (double)f.Count).ToArray();
            double market = 1;

            for (int week = 0; week < weeks; week++)
            {
                market *= weeklyGrowth * Math.Exp(weeklyVolatility * normal.Sample() - weeklyVolatility * weeklyVolatility / 2);
                var weekPrice = Enumerable.Range(0, n).Select(i => week < promotionWeeks[i] ? price[i] * (1 - discount[i]) : price[i]).ToArray();
                var quarter = $"Q{Math.Min(4, week % 52 / 13 + 1)}";
                double weekProfit = 0;

                for (int i = 0; i < n; i++)
                {
                    var product = portfolio[i];
                    var relativePrice = product.CurrentPrice > 0 ? weekPrice[i] / product.CurrentPrice : 1;
                    var demand = baseDemand[i] * Math.Pow(relativePrice, elasticity[i]);

                    // Competitors that follow move their price by the same ratio, which wins back part of the demand effect.
                    if (product.CompetitorPrices.Count > 0 && week >= assumptions.CompetitorResponseDelay)
                    {
                        demand *= Math.Pow(1 + followingShare[i] * (relativePrice - 1), -elasticity[i] * CompetitorPriceWeight);
                    }

                    foreach (var (j, crossElasticity) in crossTerms[i])
                    {
                        var effect = Math.Pow(weekPrice[j] / portfolio[j].CurrentPrice, crossElasticity);
                        // A loss to a sibling SKU is cannibalisation; a gain is a halo effect.
                        if ((effect < 1 && assumptions.IncludeCanibalization) || (effect > 1 && assumptions.IncludeHaloEffects))
                            demand *= effect;
                    }

                    demand *= product.SeasonalityFactor * assumptions.SeasonalFactors.GetValueOrDefault(quarter, 1.0) * market;
                    var unitCost = cost[i] * Math.Pow(1 + assumptions.InflationRate, week / 52.0);

                    demands[i, s] += demand;
                    revenues[s] += weekPrice[i] * demand;
                    weekProfit += (weekPrice[i] - unitCost) * demand;
                }

                profits[s] += weekProfit;
                npvs[s] += weekProfit / Math.Pow(1 + weeklyDiscount, week + 1);
            }

            for (int i = 0; i < n; i++)
                foreach (var (competitor, competitorPrice) in portfolio[i].CompetitorPrices)
                {
                    var followed = follows[i][competitor] && weeks > assumptions.CompetitorResponseDelay;
                    var ratio = followed && portfolio[i].CurrentPrice > 0 ? price[i] / portfolio[i].CurrentPrice : 1;
                    finalCompetitorPrices[i][competitor] += competitorPrice * ratio / scenarios;
                }
        }

        var sortedNpvs = npvs.Order().ToArray();
        var npvMean = npvs.Average();
        double Quantile(double q) => sortedNpvs[Math.Min(scenarios - 1, (int)(q * scenarios))];
        // Tails hold at least one scenario, so runs of fewer than 100 scenarios still have a 1% tail.
        double TailMean(double q) => sortedNpvs.Take(Math.Max(1, (int)(q * scenarios))).Average();

        var result = new RGMMonteCarloResult
        {
            NumberOfScenarios = scenarios,
            ExpectedRevenue = revenues.Average(),
            RevenueVolatility = StdDev(revenues),
            ExpectedProfit = profits.Average(),
            ProfitVolatility = StdDev(profits),
            NPV_Mean = npvMean,
            NPV_StdDev = StdDev(npvs),
            NPV_5thPercentile = Quantile(0.05),
            NPV_95thPercentile = Quantile(0.95),
            DownsideGap_95 = npvMean - Quantile(0.05),
            DownsideGap_99 = npvMean - Quantile(0.01),
            VaR_95 = -Quantile(0.05),
            VaR_99 = -Quantile(0.01),
            CVaR_95 = -TailMean(0.05),
            CVaR_99 = -TailMean(0.01)
        };

        for (int i = 0; i < n; i++)
        {
            var product = portfolio[i];
            var productDemands = Enumerable.Range(0, scenarios).Select(s => demands[i, s]).ToArray();
            result.ExpectedDemands[product.SKU] = productDemands.Average();
            result.DemandVolatility[product.SKU] = StdDev(productDemands);
            result.OptimalPrices[product.SKU] = OptimalPrice(product, cost[i]);
            foreach (var (competitor, competitorPrice) in finalCompetitorPrices[i])
                result.CompetitiveEquilibrium[$"{product.SKU}/{competitor}"] = competitorPrice;

            // Attraction model: each seller's pull is its price to the power of the elasticity.
            var pull = Math.Pow(price[i], product.PriceElasticity);
            var competitorPull = finalCompetitorPrices[i].Values.Sum(p => Math.Pow(p, product.PriceElasticity));
            result.MarketShareProjections[product.SKU] = pull / (pull + competitorPull);
        }

        result.ComputationTime = DateTime.Now - startTime;
        return (result, npvs);
    }

    private static double PriceOf(RGMProduct product, RGMStrategy strategy) =>
        strategy.ProposedPrices.TryGetValue(product.SKU, out var price) ? price : product.CurrentPrice;

    private static double UnitCostOf(RGMProduct product) =>
        product.UnitCost > 0 ? product.UnitCost : product.CurrentPrice * (1 - product.Margin);

    /// <summary>
    /// Profit-maximising price under constant elasticity e &lt; -1: cost × e / (1 + e), kept within
    /// the product's price range (MinPrice/MaxPrice, else ±20% of the current price). Demand that
    /// is not elastic enough gains profit with every rise, so the top of the range is best.
    /// </summary>
    private static double OptimalPrice(RGMProduct product, double unitCost)
    {
        var low = product.MinPrice > 0 ? product.MinPrice : product.CurrentPrice * 0.8;
        var high = product.MaxPrice > 0 ? product.MaxPrice : product.CurrentPrice * 1.2;
        var e = product.PriceElasticity;
        return e < -1 ? Math.Clamp(unitCost * e / (1 + e), low, high) : high;
    }

    private static double StdDev(double[] values)
    {
        var mean = values.Average();
        return Math.Sqrt(values.Average(v => (v - mean) * (v - mean)));
    }
}
