/*
 * Prices European and Asian options and estimates portfolio value at risk by Monte Carlo
 * simulation under geometric Brownian motion. Each public method runs its whole simulation inside
 * Task.Run and draws standard normals from the one generator seeded at construction. It builds a
 * list of per-scenario outcomes, then summarises them into a MonteCarloResult with a mean, an
 * interval, tail quantiles and tail averages. The portfolio method first factors the correlation
 * matrix with CalculateCholeskyDecomposition, then correlates each vector of independent draws
 * through MultiplyMatrixVector. The generator is shared and never reseeded, so results depend on
 * how many draws earlier calls on the same instance consumed.
 */
using LP.Models;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Random;

namespace LP.Services.MonteCarlo;

/// <summary>
/// Monte Carlo simulation engine
/// </summary>
public class MonteCarloEngine : IMonteCarloEngine
{
    /// <summary>
    /// Every method produces this many outcomes, and all tail indices are fractions of it. It must
    /// be at least 100 for the 1% slices to be non-empty, and zero makes Average throw.
    /// </summary>
    private readonly int _numberOfScenarios;
    private readonly int _timeHorizon;
    private readonly bool _useQuasiRandom;
    private readonly Random _randomGenerator;

    public MonteCarloEngine(int numberOfScenarios = 10000, int timeHorizon = 252, bool useQuasiRandom = true)
    {
        _numberOfScenarios = numberOfScenarios;
        _timeHorizon = timeHorizon;
        _useQuasiRandom = useQuasiRandom;
        // Both branches use seed 42, so two fresh engines with the same settings give identical
        // results for the same sequence of calls.
        _randomGenerator = useQuasiRandom ? new MersenneTwister(42) : new SystemRandomSource(42);
    }

    /// <summary>
    /// Price European option using Monte Carlo simulation
    /// </summary>
    public async Task<MonteCarloResult> PriceEuropeanOptionAsync(
        double spotPrice,
        double strikePrice,
        double riskFreeRate,
        double volatility,
        double timeToMaturity,
        bool isCall = true)
    {
        return await Task.Run(() =>
        {
            var startTime = DateTime.Now;
            var scenarioResults = new List<double>();

            // Wraps the shared generator, so each Sample advances state that later calls on this
            // instance also see.
            var normal = new Normal(0, 1, _randomGenerator);

            // One draw per scenario is enough because the payoff depends only on the terminal
            // price, which the closed-form GBM solution gives directly.
            for (int i = 0; i < _numberOfScenarios; i++)
            {
                // Generate random scenario
                var randomNormal = normal.Sample();

                // Calculate stock price at maturity using geometric Brownian motion
                var stockPriceAtMaturity = spotPrice * Math.Exp(
                    (riskFreeRate - 0.5 * volatility * volatility) * timeToMaturity +
                    volatility * Math.Sqrt(timeToMaturity) * randomNormal
                );

                // Calculate payoff
                double payoff = isCall
                    ? Math.Max(stockPriceAtMaturity - strikePrice, 0)
                    : Math.Max(strikePrice - stockPriceAtMaturity, 0);

                scenarioResults.Add(payoff);
            }

            // Discount expected payoff to present value
            var discountFactor = Math.Exp(-riskFreeRate * timeToMaturity);
            // With riskFreeRate 0.05 and timeToMaturity 1 the factor is exp(-0.05) ≈ 0.9512,
            // applied to every payoff.
            var discountedPayoffs = scenarioResults.Select(p => p * discountFactor).ToList();

            // Calculate price (average of discounted payoffs)
            var price = discountedPayoffs.Average();

            // Calculate standard error
            var standardError = Math.Sqrt(discountedPayoffs.Average(p => Math.Pow(p - price, 2)) / _numberOfScenarios);

            // Calculate confidence interval (95%)
            var confidenceLevel = 0.95;
            // The standard error above divides the population variance of discounted payoffs by N.
            // 1.96 is the two-sided 95% normal quantile, so the bounds are price ± 1.96·SE.
            var zScore = 1.96; // For 95% confidence
            var lowerBound = price - zScore * standardError;
            var upperBound = price + zScore * standardError;

            // Calculate VaR and ES
            var sortedResults = discountedPayoffs.OrderBy(x => x).ToList();
            // With 10000 scenarios, index 500 is the 5th-percentile discounted payoff and index
            // 100 the 1st. Each VaR is the gap between the mean price and that low quantile.
            var var95 = price - sortedResults[(int)(0.05 * _numberOfScenarios)];
            var var99 = price - sortedResults[(int)(0.01 * _numberOfScenarios)];
            // The shortfall figures are the plain average of the lowest 5% or 1% of discounted
            // payoffs, the first 500 or 100 with 10000 scenarios. With fewer than 100 scenarios
            // the 1% slice is empty and Average throws InvalidOperationException.
            var es95 = sortedResults.Take((int)(0.05 * _numberOfScenarios)).Average();
            var es99 = sortedResults.Take((int)(0.01 * _numberOfScenarios)).Average();

            // ComputationTime is wall-clock time from DateTime.Now, and ScenarioResults holds the
            // discounted payoffs in simulation order, not sorted.
            return new MonteCarloResult
            {
                Price = price,
                StandardError = standardError,
                ConfidenceLevel = confidenceLevel,
                LowerBound = lowerBound,
                UpperBound = upperBound,
                NumberOfScenarios = _numberOfScenarios,
                ComputationTime = DateTime.Now - startTime,
                ScenarioResults = discountedPayoffs,
                VaR_95 = var95,
                VaR_99 = var99,
                ExpectedShortfall_95 = es95,
                ExpectedShortfall_99 = es99
            };
        });
    }

    /// <summary>
    /// Price Asian option using path-dependent Monte Carlo simulation
    /// </summary>
    public async Task<MonteCarloResult> PriceAsianOptionAsync(
        double spotPrice,
        double strikePrice,
        double riskFreeRate,
        double volatility,
        double timeToMaturity,
        bool isCall = true,
        int numberOfSteps = 52)
    {
        return await Task.Run(() =>
        {
            var startTime = DateTime.Now;
            var scenarioResults = new List<double>();

            var normal = new Normal(0, 1, _randomGenerator);
            // For timeToMaturity 1 and 52 steps each step is about 0.01923 years, so dt below is
            // about 0.1387.
            var timeStep = timeToMaturity / numberOfSteps;
            // The square root of the step scales each normal draw so that variance grows linearly
            // with time.
            var dt = Math.Sqrt(timeStep);

            for (int i = 0; i < _numberOfScenarios; i++)
            {
                // Each path restarts at spot, and the running total excludes spot itself, so only
                // the numberOfSteps simulated prices enter the average.
                var currentPrice = spotPrice;
                var totalPrice = 0.0;

                // Simulate price path
                for (int j = 0; j < numberOfSteps; j++)
                {
                    var randomNormal = normal.Sample();
                    var drift = (riskFreeRate - 0.5 * volatility * volatility) * timeStep;
                    var diffusion = volatility * dt * randomNormal;
                    
                    currentPrice = currentPrice * Math.Exp(drift + diffusion);
                    // Accumulating after each update gives an arithmetic average of the prices at
                    // the end of every step, including the final one at maturity.
                    totalPrice += currentPrice;
                }

                // Calculate average price
                var averagePrice = totalPrice / numberOfSteps;

                // Calculate payoff
                double payoff = isCall
                    ? Math.Max(averagePrice - strikePrice, 0)
                    : Math.Max(strikePrice - averagePrice, 0);

                scenarioResults.Add(payoff);
            }

            // Discount expected payoff to present value
            var discountFactor = Math.Exp(-riskFreeRate * timeToMaturity);
            // Payoffs are discounted over the full maturity because the average-price payoff is
            // settled only at the end.
            var discountedPayoffs = scenarioResults.Select(p => p * discountFactor).ToList();

            // Calculate price (average of discounted payoffs)
            var price = discountedPayoffs.Average();

            // Calculate standard error
            var standardError = Math.Sqrt(discountedPayoffs.Average(p => Math.Pow(p - price, 2)) / _numberOfScenarios);

            // Calculate confidence interval (95%)
            var confidenceLevel = 0.95;
            var zScore = 1.96;
            var lowerBound = price - zScore * standardError;
            var upperBound = price + zScore * standardError;

            // Calculate VaR and ES
            var sortedResults = discountedPayoffs.OrderBy(x => x).ToList();
            // Tail statistics follow the same index rule and the 100-scenario minimum as the
            // European method.
            var var95 = price - sortedResults[(int)(0.05 * _numberOfScenarios)];
            var var99 = price - sortedResults[(int)(0.01 * _numberOfScenarios)];
            var es95 = sortedResults.Take((int)(0.05 * _numberOfScenarios)).Average();
            var es99 = sortedResults.Take((int)(0.01 * _numberOfScenarios)).Average();

            return new MonteCarloResult
            {
                Price = price,
                StandardError = standardError,
                ConfidenceLevel = confidenceLevel,
                LowerBound = lowerBound,
                UpperBound = upperBound,
                NumberOfScenarios = _numberOfScenarios,
                ComputationTime = DateTime.Now - startTime,
                ScenarioResults = discountedPayoffs,
                VaR_95 = var95,
                VaR_99 = var99,
                ExpectedShortfall_95 = es95,
                ExpectedShortfall_99 = es99
            };
        });
    }

    /// <summary>
    /// Monte Carlo simulation for portfolio VaR
    /// </summary>
    public async Task<MonteCarloResult> CalculatePortfolioVaRAsync(
        Dictionary<string, double> positions,
        Dictionary<string, double> spotPrices,
        Dictionary<string, double> volatilities,
        double[,] correlationMatrix,
        double riskFreeRate,
        double timeHorizon = 1.0 / 252) // 1 day
    {
        return await Task.Run(() =>
        {
            var startTime = DateTime.Now;
            var scenarioResults = new List<double>();
            var numberOfAssets = positions.Count;
            // The key order of positions fixes which row and column of correlationMatrix belong to
            // each asset. spotPrices and volatilities must hold every one of these keys, or the
            // lookups throw KeyNotFoundException.
            var assetNames = positions.Keys.ToArray();

            var normal = new Normal(0, 1, _randomGenerator);
            
            // Cholesky decomposition for correlated random variables
            var choleskyMatrix = CalculateCholeskyDecomposition(correlationMatrix);

            for (int i = 0; i < _numberOfScenarios; i++)
            {
                // Generate independent random variables
                var correlatedRandoms = new double[numberOfAssets];
                for (int j = 0; j < numberOfAssets; j++)
                {
                    // These draws are still independent; they become correlated only after
                    // multiplication by the Cholesky factor.
                    correlatedRandoms[j] = normal.Sample();
                }

                // Apply Cholesky decomposition to get correlated variables
                var correlatedVariables = MultiplyMatrixVector(choleskyMatrix, correlatedRandoms);

                // Calculate future portfolio value
                double portfolioValue = 0;
                for (int j = 0; j < numberOfAssets; j++)
                {
                    var assetName = assetNames[j];
                    var position = positions[assetName];
                    var spotPrice = spotPrices[assetName];
                    var volatility = volatilities[assetName];

                    // Simulate future asset price
                    var drift = (riskFreeRate - 0.5 * volatility * volatility) * timeHorizon;
                    // With the default one-day horizon of 1/252, Math.Sqrt(timeHorizon) is about
                    // 0.063, so a 20% annual volatility moves the log price by about 1.26% per
                    // unit draw.
                    var diffusion = volatility * Math.Sqrt(timeHorizon) * correlatedVariables[j];
                    var futurePrice = spotPrice * Math.Exp(drift + diffusion);

                    // Positions multiply prices directly, so negative positions reduce the
                    // simulated value.
                    portfolioValue += position * futurePrice;
                }

                scenarioResults.Add(portfolioValue);
            }

            // Calculate current portfolio value
            var currentPortfolioValue = 0.0;
            for (int i = 0; i < numberOfAssets; i++)
            {
                // Values the portfolio at today's spot prices, the base for the relative returns
                // below.
                currentPortfolioValue += positions[assetNames[i]] * spotPrices[assetNames[i]];
            }

            // Calculate P&L distribution
            var pnlResults = scenarioResults.Select(pv => (pv - currentPortfolioValue) / currentPortfolioValue).ToList();

            // Calculate statistics
            var sortedPnL = pnlResults.OrderBy(x => x).ToList();
            // Returns are relative to the current value, so a current value of zero makes every
            // return NaN or infinite.
            var meanReturn = pnlResults.Average();
            // Population standard deviation of returns, dividing by N rather than N−1.
            var standardDeviation = Math.Sqrt(pnlResults.Average(r => Math.Pow(r - meanReturn, 2)));

            // Calculate VaR at different confidence levels
            var var95 = -sortedPnL[(int)(0.05 * _numberOfScenarios)] * currentPortfolioValue;
            // Losses are converted back to currency by multiplying by the current value and
            // flipping the sign. For example, a 5th-percentile return of −0.02 on a value of
            // 1,000,000 gives VaR_95 of 20,000.
            var var99 = -sortedPnL[(int)(0.01 * _numberOfScenarios)] * currentPortfolioValue;
            var es95 = -sortedPnL.Take((int)(0.05 * _numberOfScenarios)).Average() * currentPortfolioValue;
            var es99 = -sortedPnL.Take((int)(0.01 * _numberOfScenarios)).Average() * currentPortfolioValue;

            // Price here is the current value, not a simulated mean. The bounds are the 2.5th and
            // 97.5th percentile values (indices 250 and 9750 for 10000 scenarios), and
            // ScenarioResults are raw future values rather than returns.
            return new MonteCarloResult
            {
                Price = currentPortfolioValue,
                StandardError = standardDeviation * currentPortfolioValue / Math.Sqrt(_numberOfScenarios),
                ConfidenceLevel = 0.95,
                LowerBound = currentPortfolioValue + sortedPnL[(int)(0.025 * _numberOfScenarios)] * currentPortfolioValue,
                UpperBound = currentPortfolioValue + sortedPnL[(int)(0.975 * _numberOfScenarios)] * currentPortfolioValue,
                NumberOfScenarios = _numberOfScenarios,
                ComputationTime = DateTime.Now - startTime,
                ScenarioResults = scenarioResults,
                VaR_95 = var95,
                VaR_99 = var99,
                ExpectedShortfall_95 = es95,
                ExpectedShortfall_99 = es99
            };
        });
    }

    /// <summary>
    /// Builds a lower-triangular L, row by row, with L·Lᵀ equal to the input. For unit variances
    /// and correlation 0.5 it gives L00 = 1, L10 = 0.5 and L11 = √0.75 ≈ 0.866. The input must be
    /// symmetric positive definite; otherwise a diagonal becomes NaN or zero and the results spread
    /// NaN or infinity.
    /// </summary>
    private double[,] CalculateCholeskyDecomposition(double[,] matrix)
    {
        var n = matrix.GetLength(0);
        var L = new double[n, n];

        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j <= i; j++)
            {
                if (i == j)
                {
                    double sum = 0;
                    for (int k = 0; k < j; k++)
                    {
                        sum += L[j, k] * L[j, k];
                    }
                    // The diagonal takes what remains of the variance after the squares of this
                    // row's earlier entries.
                    L[j, j] = Math.Sqrt(matrix[j, j] - sum);
                }
                else
                {
                    double sum = 0;
                    for (int k = 0; k < j; k++)
                    {
                        sum += L[i, k] * L[j, k];
                    }
                    // Dividing by L[j, j] works because column j's diagonal was set when row j was
                    // finished, before row i.
                    L[i, j] = (matrix[i, j] - sum) / L[j, j];
                }
            }
        }

        return L;
    }

    /// <summary>
    /// Assumes a square matrix and a vector of length n. Since L's upper triangle is zero, each
    /// output mixes only the current and earlier draws.
    /// </summary>
    private double[] MultiplyMatrixVector(double[,] matrix, double[] vector)
    {
        var n = matrix.GetLength(0);
        var result = new double[n];

        for (int i = 0; i < n; i++)
        {
            result[i] = 0;
            for (int j = 0; j < n; j++)
            {
                result[i] += matrix[i, j] * vector[j];
            }
        }

        return result;
    }
}
