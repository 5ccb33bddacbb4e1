using LP.Models;

namespace LP.Services.MonteCarlo;

/// <summary>
/// Monte Carlo engine for risk and option pricing
/// </summary>
public interface IMonteCarloEngine
{
    /// <summary>
    /// Portfolio Value at Risk (default horizon: one trading day)
    /// </summary>
    Task<MonteCarloResult> CalculatePortfolioVaRAsync(
        Dictionary<string, double> positions,
        Dictionary<string, double> spotPrices,
        Dictionary<string, double> volatilities,
        double[,] correlationMatrix,
        double riskFreeRate,
        double timeHorizon = 1.0 / 252);

    /// <summary>
    /// Returns a Monte Carlo price estimate; isCall set to false prices a put.
    /// </summary>
    Task<MonteCarloResult> PriceEuropeanOptionAsync(
        double spotPrice,
        double strikePrice,
        double riskFreeRate,
        double volatility,
        double timeToMaturity,
        bool isCall = true);

    /// <summary>
    /// Averages the price over numberOfSteps sampling points, by default 52 points across the
    /// option's life.
    /// </summary>
    Task<MonteCarloResult> PriceAsianOptionAsync(
        double spotPrice,
        double strikePrice,
        double riskFreeRate,
        double volatility,
        double timeToMaturity,
        bool isCall = true,
        int numberOfSteps = 52);
}
