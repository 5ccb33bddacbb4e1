/*
 * Writes a portfolio analysis to four CSV files and returns a status message. It also holds
 * private helpers for quadratic-programming and revenue-growth pricing problems: converting
 * matrices between jagged and rectangular form, validating problems, choosing a solver by size,
 * turning a pricing problem into a QP, and building text summaries. Problem checks return an empty
 * string when they pass and an emoji-prefixed message when they fail. ExportToCSV shares no state
 * with the helpers, and none of the helpers needs to be called in a particular order.
 */
using System.Linq;
using LP.Models;

namespace LP.Tools;

public static class PortfolioExporter
{
    /// <summary>
    /// Rows and columns of covarianceMatrix are matched to assetNames by position, so the matrix
    /// must be at least as large as assetNames in both dimensions. Weights and returns are looked
    /// up by name instead. A name missing from either dictionary counts as 0.
    /// </summary>
    public static string ExportToCSV(
        Dictionary<string, double> portfolioWeights,
        double[,] covarianceMatrix,
        Dictionary<string, double> expectedReturns,
        string[] assetNames,
        string exportPath)
    {
        // Any exception is turned into a "❌ Export failed" string rather than rethrown, for
        // example a bad path or a matrix smaller than assetNames. Files written before the failure
        // stay on disk.
        try
        {
            // This creates the directory if it is missing and does nothing if it already exists.
            // Existing CSV files with the same names are overwritten.
            Directory.CreateDirectory(exportPath);

            // 1. Export portfolio weights
            using (var writer = new StreamWriter(Path.Combine(exportPath, "portfolio_weights.csv")))
            {
                writer.WriteLine("Asset,Weight,ExpectedReturn,WeightedReturn");
                foreach (var asset in assetNames)
                {
                    double weight = portfolioWeights.GetValueOrDefault(asset, 0);
                    double expReturn = expectedReturns.GetValueOrDefault(asset, 0);
                    double weightedReturn = weight * expReturn;
                    // FormattableString.Invariant always writes a dot as the decimal separator, so
                    // a comma-decimal culture cannot add extra CSV columns.
                    writer.WriteLine(FormattableString.Invariant($"{asset},{weight:F6},{expReturn:F6},{weightedReturn:F6}"));
                }
            }

            // 2. Export covariance matrix
            using (var writer = new StreamWriter(Path.Combine(exportPath, "covariance_matrix.csv")))
            {
                writer.Write("Asset");
                // Asset names are written without quoting, so a name that contains a comma shifts
                // the columns.
                foreach (var asset in assetNames) writer.Write("," + asset);
                writer.WriteLine();

                for (int i = 0; i < assetNames.Length; i++)
                {
                    writer.Write(assetNames[i]);
                    for (int j = 0; j < assetNames.Length; j++)
                    {
                        writer.Write(FormattableString.Invariant($",{covarianceMatrix[i, j]:F8}"));
                    }
                    writer.WriteLine();
                }
            }

            // 3. Export correlation matrix
            using (var writer = new StreamWriter(Path.Combine(exportPath, "correlation_matrix.csv")))
            {
                writer.Write("Asset");
                foreach (var asset in assetNames) writer.Write("," + asset);
                writer.WriteLine();

                for (int i = 0; i < assetNames.Length; i++)
                {
                    writer.Write(assetNames[i]);
                    for (int j = 0; j < assetNames.Length; j++)
                    {
                        // Correlation is covariance divided by the square root of the product of
                        // both variances. For example, covariance 0.01 with variances 0.04 and
                        // 0.09 gives 0.01/0.06 ≈ 0.166667. A zero or negative variance produces
                        // NaN or infinity in the file; it does not throw.
                        double correlation = covarianceMatrix[i, j] / Math.Sqrt(covarianceMatrix[i, i] * covarianceMatrix[j, j]);
                        writer.Write(FormattableString.Invariant($",{correlation:F6}"));
                    }
                    writer.WriteLine();
                }
            }

            // 4. Export portfolio statistics
            using (var writer = new StreamWriter(Path.Combine(exportPath, "portfolio_statistics.csv")))
            {
                writer.WriteLine("Metric,Value");

                // Calculate portfolio metrics
                double expectedReturn = 0;
                // Expected return is the weighted sum of asset returns. With weights 0.6 and 0.4
                // and returns 0.10 and 0.05, it is 0.06 + 0.02 = 0.08.
                foreach (var asset in assetNames)
                {
                    double weight = portfolioWeights.GetValueOrDefault(asset, 0);
                    double expReturn = expectedReturns.GetValueOrDefault(asset, 0);
                    expectedReturn += weight * expReturn;
                }

                // Portfolio variance
                double portfolioVariance = 0;
                // Variance is the double sum w_i·w_j·cov[i,j], so each off-diagonal pair is
                // counted twice. With the weights above and cov [[0.04,0.01],[0.01,0.09]], the
                // total is 0.0144 + 0.0048 + 0.0144 = 0.0336.
                for (int i = 0; i < assetNames.Length; i++)
                {
                    for (int j = 0; j < assetNames.Length; j++)
                    {
                        double weightI = portfolioWeights.GetValueOrDefault(assetNames[i], 0);
                        double weightJ = portfolioWeights.GetValueOrDefault(assetNames[j], 0);
                        portfolioVariance += weightI * weightJ * covarianceMatrix[i, j];
                    }
                }

                double portfolioRisk = Math.Sqrt(portfolioVariance);
                // The ratio is expected return over risk and is forced to 0 when risk is zero. The
                // example above gives 0.08 / √0.0336 ≈ 0.08 / 0.1833 ≈ 0.4364.
                double sharpeRatio = portfolioRisk > 0 ? expectedReturn / portfolioRisk : 0;

                writer.WriteLine(FormattableString.Invariant($"Expected Return,{expectedReturn:F6}"));
                writer.WriteLine(FormattableString.Invariant($"Portfolio Risk,{portfolioRisk:F6}"));
                writer.WriteLine(FormattableString.Invariant($"Portfolio Variance,{portfolioVariance:F6}"));
                writer.WriteLine(FormattableString.Invariant($"Sharpe Ratio,{sharpeRatio:F6}"));
                // An integer has no decimal separator, so this line does not need invariant
                // formatting.
                writer.WriteLine($"Number of Assets,{assetNames.Length}");
                // This sums every value in the dictionary, including assets that are not in
                // assetNames. It can therefore differ from the weights used in the rows above.
                writer.WriteLine(FormattableString.Invariant($"Total Weight,{portfolioWeights.Values.Sum():F6}"));
            }

            return $"✅ Portfolio analysis exported successfully to: {exportPath}\n" +
                   $"Files created:\n" +
                   $"  • portfolio_weights.csv\n" +
                   $"  • covariance_matrix.csv\n" +
                   $"  • correlation_matrix.csv\n" +
                   $"  • portfolio_statistics.csv";
        }
        catch (Exception ex)
        {
            return $"❌ Export failed: {ex.Message}";
        }
    }

    /// <summary>
    /// The first row sets the column count, and every other row must match it. An empty outer array
    /// is rejected. A null row throws when its length is read.
    /// </summary>
    private static double[,] ConvertJaggedTo2DArray(double[][] jaggedArray)
    {
        if (jaggedArray == null || jaggedArray.Length == 0)
            throw new ArgumentException("Jagged array cannot be null or empty");

        int rows = jaggedArray.Length;
        int cols = jaggedArray[0].Length;

        // Verify all rows have same length
        for (int i = 1; i < rows; i++)
        {
            if (jaggedArray[i].Length != cols)
                throw new ArgumentException($"All rows must have the same length. Row 0 has {cols} columns, but row {i} has {jaggedArray[i].Length}");
        }

        var matrix = new double[rows, cols];
        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < cols; j++)
            {
                matrix[i, j] = jaggedArray[i][j];
            }
        }

        return matrix;
    }

    /// <summary>
    /// This is the reverse conversion. Each row gets a fresh array of the same width, so the result
    /// has no shared rows.
    /// </summary>
    private static double[][] Convert2DToJaggedArray(double[,] array2D)
    {
        int rows = array2D.GetLength(0);
        int cols = array2D.GetLength(1);

        var jaggedArray = new double[rows][];
        for (int i = 0; i < rows; i++)
        {
            jaggedArray[i] = new double[cols];
            for (int j = 0; j < cols; j++)
            {
                jaggedArray[i][j] = array2D[i, j];
            }
        }

        return jaggedArray;
    }

    /// <summary>
    /// An empty return string means the problem passed. The dimensions are compared only when the
    /// rectangular matrix is set, so a jagged-only covariance passes after the null check. Once the
    /// second check passes, Objective is known to be non-null.
    /// </summary>
    private static string ValidateFullMatrixQP(FullMatrixQpProblem problem)
    {
        if (problem.Variables == null || problem.Variables.Length == 0)
            return "❌ No variables defined for QP problem";

        if (problem.Objective?.CovarianceMatrix == null && problem.Objective?.CovarianceMatrixJagged == null)
            return "❌ No covariance matrix defined in objective";

        int variableCount = problem.Variables.Length;

        // Check 2D matrix dimensions if available
        if (problem.Objective.CovarianceMatrix != null)
        {
            var dimensions = GetMatrixDimensions(problem.Objective.CovarianceMatrix);
            if (dimensions.Rows != variableCount || dimensions.Columns != variableCount)
                return $"❌ Covariance matrix ({dimensions.Rows}x{dimensions.Columns}) doesn't match variable count ({variableCount})";
        }

        return string.Empty;
    }

    /// <summary>
    /// The analytical path is taken only with no constraints and an ExpectedReturns that exists but
    /// is empty; a null ExpectedReturns skips it. Otherwise the size decides. For example, 800
    /// variables and 200 constraints select OSQP, while 1001 variables or 501 constraints select
    /// PDQP.
    /// </summary>
    private static QuadraticSolver SelectOptimalSolver(FullMatrixQpProblem problem)
    {
        int constraintCount = problem.Constraints?.Length ?? 0;
        int variableCount = problem.Variables?.Length ?? 0;

        // For very small problems, use analytical Markowitz
        if (constraintCount == 0 && problem.Objective?.ExpectedReturns?.Count == 0)
            return QuadraticSolver.Analytical;

        // For small to medium problems, OSQP is fastest
        if (variableCount <= 1000 && constraintCount <= 500)
            return QuadraticSolver.OSQP;

        // For large problems, PDQP is memory efficient
        return QuadraticSolver.PDQP;
    }

    /// <summary>
    /// A null matrix reports as 0×0, so any non-empty variable list fails the comparison.
    /// </summary>
    private static (int Rows, int Columns) GetMatrixDimensions(double[,]? matrix)
    {
        if (matrix == null)
            return (0, 0);

        return (matrix.GetLength(0), matrix.GetLength(1));
    }

    /// <summary>
    /// Every variable gets 1/n, for example 0.25 each for four variables. Duplicate names overwrite
    /// one another, so the stored weights can then sum to less than 1. An empty list gives an empty
    /// dictionary.
    /// </summary>
    private static Dictionary<string, double> SolveAnalyticalMarkowitz(FullMatrixQpProblem problem)
    {
        var solution = new Dictionary<string, double>();
        var variables = problem.Variables;

        // Equal weights
        double equalWeight = 1.0 / variables.Length;
        foreach (var variable in variables)
        {
            solution[variable.Name] = equalWeight;
        }

        return solution;
    }

    /// <summary>
    /// This waits briefly and then gives every variable the value 0.5, keyed by name.
    /// </summary>
    private static async Task<Dictionary<string, double>> SolveWithOSQP(FullMatrixQpProblem problem)
    {
        await Task.Delay(100); // Simulate computation

        var solution = new Dictionary<string, double>();
        foreach (var variable in problem.Variables)
        {
            solution[variable.Name] = 0.5;
        }

        return solution;
    }

    /// <summary>
    /// The same pattern applies here with a shorter wait: every variable is set to 0.5.
    /// </summary>
    private static async Task<Dictionary<string, double>> SolveWithPDQP(FullMatrixQpProblem problem)
    {
        await Task.Delay(50); // Simulate computation

        var solution = new Dictionary<string, double>();
        foreach (var variable in problem.Variables)
        {
            solution[variable.Name] = 0.5;
        }

        return solution;
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, so a problem with several defects reports
    /// only the first one. A cannibalization matrix is optional, but when present it must be square
    /// with one row per product.
    /// </summary>
    private static string ValidateRGMProblem(RGMProblem problem)
    {
        // 1. Check if products exist
        if (problem.Products == null || problem.Products.Count == 0)
            return "❌ No products provided for RGM optimization\n💡 Fix: Add products with SKU, current price, margin, and price elasticity";

        // 2. Check for valid elasticities
        if (problem.Products.Any(p => p.PriceElasticity == 0))
            return "❌ All products must have non-zero price elasticity for optimization\n💡 Fix: Set PriceElasticity to negative values (e.g., -1.5 means 1% price increase reduces demand by 1.5%)";

        // 3. Check prices are positive
        if (problem.Products.Any(p => p.CurrentPrice <= 0))
            return "❌ All products must have positive current prices\n💡 Fix: Set CurrentPrice to positive values for all products";

        // 4. Check cannibalization matrix dimensions if provided
        if (problem.CannibalizationMatrix != null)
        {
            int productCount = problem.Products.Count;
            if (problem.CannibalizationMatrix.GetLength(0) != productCount ||
                problem.CannibalizationMatrix.GetLength(1) != productCount)
                return $"❌ Cannibalization matrix dimensions ({problem.CannibalizationMatrix.GetLength(0)}x{problem.CannibalizationMatrix.GetLength(1)}) " +
                       $"don't match number of products ({productCount})\n" +
                       $"💡 Fix: Provide {productCount}x{productCount} cannibalization matrix or set to null to skip cross-product effects";
        }

        return string.Empty; // No validation errors
    }

    /// <summary>
    /// Each product becomes a variable bounded to a price change between -0.2 and 0.3. The variable
    /// name is "price_change_" plus the SKU, so duplicate SKUs make the dictionary built below
    /// throw.
    /// </summary>
    private static FullMatrixQpProblem ConvertRGMToQP(RGMProblem problem)
    {
        var qpProblem = new FullMatrixQpProblem();

        // Convert products to variables
        qpProblem.Variables = problem.Products.Select(p => new Variable
        {
            Name = "price_change_" + p.SKU,
            LowerBound = -0.2, // Max 20% price decrease
            UpperBound = 0.3   // Max 30% price increase
        }).ToArray();

        // Build covariance matrix from elasticity and cannibalization
        int productCount = problem.Products.Count;
        var covarianceMatrix = new double[productCount, productCount];

        for (int i = 0; i < productCount; i++)
        {
            for (int j = 0; j < productCount; j++)
            {
                if (i == j)
                {
                    // Own-price impact (diagonal)
                    double elasticity = problem.Products[i].PriceElasticity;
                    // The diagonal holds |elasticity| × price. For example, elasticity -1.5 at
                    // price 10 gives 15.
                    covarianceMatrix[i, j] = Math.Abs(elasticity) * problem.Products[i].CurrentPrice;
                }
                else
                {
                    // Cross-price impact (off-diagonal)
                    double cannibalization = 0;
                    if (problem.CannibalizationMatrix != null &&
                        i < problem.CannibalizationMatrix.GetLength(0) &&
                        j < problem.CannibalizationMatrix.GetLength(1))
                    {
                        cannibalization = problem.CannibalizationMatrix[i, j];
                    }

                    // Off-diagonal entries use the row product's price, so [i,j] and [j,i] differ
                    // when prices differ. For example, cannibalization 0.2 with row price 10 gives
                    // 0.2 × 10 × 0.5 = 1.0.
                    covarianceMatrix[i, j] = Math.Abs(cannibalization) * problem.Products[i].CurrentPrice * 0.5;
                }
            }
        }

        // Set objective
        qpProblem.Objective = new FullQuadraticObjective
        {
            CovarianceMatrix = covarianceMatrix,
            ExpectedReturns = problem.Products.ToDictionary(
                p => "price_change_" + p.SKU,
                p => p.CurrentPrice * p.Margin
            ),
            Type = ObjectiveType.Maximize
        };

        // Expected returns are keyed by the same names as the variables, each set to price ×
        // margin.
        return qpProblem;
    }

    private static string GenerateRGMInsights(RGMProblem problem, string qpResult)
    {
        var insights = new System.Text.StringBuilder();

        insights.AppendLine("💡 RGM BUSINESS INSIGHTS:");

        // The match is a case-sensitive substring test on the solver's text. The "NEXT STEPS"
        // block below is appended whether or not it matches.
        if (qpResult.Contains("Optimal"))
        {
            insights.AppendLine("  ✅ Optimization converged to optimal solution");
            insights.AppendLine("  📈 Price changes will maximize profit while respecting elasticity constraints");

            // Length on a two-dimensional array counts all elements, so any non-empty matrix turns
            // these lines on.
            if (problem.CannibalizationMatrix?.Length > 0)
            {
                insights.AppendLine("  🔄 Cannibalization effects included in optimization");
                insights.AppendLine("  💰 Portfolio-level profit optimization (not individual product)");
            }

            if (problem.CompetitorPrices != null && problem.CompetitorPrices.Any())
            {
                insights.AppendLine("  🏪 Competitive positioning considered");
                insights.AppendLine("  🎯 Price gaps vs competitors optimized");
            }
        }

        insights.AppendLine();
        insights.AppendLine("📊 NEXT STEPS:");
        insights.AppendLine("  1. Validate price changes with market research");
        insights.AppendLine("  2. Test price changes in limited markets first");
        insights.AppendLine("  3. Monitor actual elasticity vs predicted");
        insights.AppendLine("  4. Adjust model based on market response");

        return insights.ToString();
    }

    /// <summary>
    /// The argument is not read. Each metric is drawn from a fixed range, for example profit
    /// between 100000 and 150000 and market share between 0.15 and 0.25.
    /// </summary>
    private static Dictionary<string, double> ExtractMetrics(string optimizationResult)
    {
        return new Dictionary<string, double>
        {
            ["profit"] = 100000 + Random.Shared.NextDouble() * 50000,
            ["revenue"] = 500000 + Random.Shared.NextDouble() * 100000,
            ["volume"] = 10000 + Random.Shared.NextDouble() * 5000,
            ["market_share"] = 0.15 + Random.Shared.NextDouble() * 0.10
        };
    }

    /// <summary>
    /// Currency and number formats follow the current culture. P1 multiplies by 100, so a share of
    /// 0.183 prints as about 18.3%.
    /// </summary>
    private static string FormatScenarioSummary(Dictionary<string, double> metrics)
    {
    return $"Profit: {metrics.GetValueOrDefault("profit", 0):C0}, " +
           $"Revenue: {metrics.GetValueOrDefault("revenue", 0):C0}, " +
           $"Volume: {metrics.GetValueOrDefault("volume", 0):N0}, " +
           $"Share: {metrics.GetValueOrDefault("market_share", 0):P1}";
    }
}
