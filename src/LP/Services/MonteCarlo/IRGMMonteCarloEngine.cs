/*
 * Declares a synchronous setup call taking scenario count, time horizon and a quasi-random flag,
 * plus asynchronous simulation and validation that take the same portfolio, strategy and market
 * assumptions.
 */
using LP.Models;

namespace LP.Services.MonteCarlo;

/// <summary>
/// Monte Carlo simulation of revenue growth management strategies
/// </summary>
public interface IRGMMonteCarloEngine
{
    void ConfigureSimulation(int numberOfScenarios, int timeHorizon, bool useQuasiRandom);
    Task<RGMMonteCarloResult> SimulateRGMStrategyAsync(List<RGMProduct> portfolio, RGMStrategy strategy, RGMMarketAssumptions assumptions);
    Task<RGMValidationResult> ValidateStrategyAsync(List<RGMProduct> portfolio, RGMStrategy strategy, RGMMarketAssumptions assumptions);
}
