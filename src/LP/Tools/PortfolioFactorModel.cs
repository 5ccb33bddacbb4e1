/*
 * Builds a statistical factor model of a covariance matrix, Σ ≈ F·Fᵀ + D, from its
 * eigen-decomposition. DecomposeCovariance fills the loadings, the residual diagonal and the
 * factor variances, stores them on the instance and returns a text report. ReconstructCovariance
 * and ExportFactorModel read those stored values and throw InvalidOperationException while the
 * ones they need are null, so decomposition has to run first.
 */
using MathNet.Numerics.LinearAlgebra;
using System.Text;

namespace LP.Tools;

/// <summary>
/// Result structure for portfolio factor model extracted from covariance matrix
/// Implements statistical factor model: Σ = FF^T + D
/// </summary>
public class PortfolioFactorModel
{
    /// <summary>
    /// Column f is the f-th ranked eigenvector scaled by the square root of its eigenvalue's
    /// magnitude.
    /// </summary>
    public Matrix<double> FactorLoadings { get; set; } = null!;   // F matrix [numAssets × numFactors]
    /// <summary>
    /// Holds the residual variance of each asset, the diagonal of D, clamped at zero.
    /// </summary>
    public Vector<double> SpecificRisks { get; set; } = null!;    // Diagonal specific risks
    public Vector<double> FactorVariances { get; set; } = null!;  // Variance explained by each factor

    /// <summary>
    /// Reconstruct covariance matrix from factor model: Σ = FF^T + D
    /// </summary>
    public Matrix<double> ReconstructCovariance()
    {
        if (FactorLoadings == null || SpecificRisks == null)
            throw new InvalidOperationException("Factor model not initialized");

        // Assets × factors times its transpose gives an assets × assets matrix. Adding D restores
        // each input variance on the diagonal wherever the residual was not clamped, while the
        // off-diagonal entries stay approximate.
        var fFt = FactorLoadings * FactorLoadings.Transpose();
        var d = Matrix<double>.Build.Diagonal(SpecificRisks.ToArray());
        return fFt + d;
    }

    /// <summary>
    /// Factor decomposition of covariance matrix using eigenvalue decomposition
    /// Simplified statistical factor analysis for portfolio risk modeling
    /// </summary>
    public string DecomposeCovariance(double[,] covarianceMatrix, int numberOfFactors, string[]? assetNames = null)
    {
        var sigma = Matrix<double>.Build.DenseOfArray(covarianceMatrix);
        var numAssets = sigma.RowCount;

        // At most numAssets − 1 factors are kept, so 5 assets with 5 requested give 4, which
        // leaves at least one dimension to the residual.
        if (numberOfFactors >= numAssets)
        {
            numberOfFactors = numAssets - 1; // Ensure we don't extract all factors
        }

        // Perform eigenvalue decomposition
        var evd = sigma.Evd(Symmetricity.Symmetric);
        var eigenValues = evd.EigenValues.Real().ToArray();
        var eigenVectors = evd.EigenVectors;

        // Sort by eigenvalue magnitude (descending)
        var sortedIndices = eigenValues
            .Select((v, i) => (Value: Math.Abs(v), Index: i))
            .OrderByDescending(x => x.Value)
            .Select(x => x.Index)
            .ToArray();

        // Extract factor loadings (first N eigenvectors scaled by sqrt of eigenvalues)
        FactorLoadings = Matrix<double>.Build.Dense(numAssets, numberOfFactors);
        FactorVariances = Vector<double>.Build.Dense(numberOfFactors);

        for (int f = 0; f < numberOfFactors; f++)
        {
            var idx = sortedIndices[f];
            var eigenValue = eigenValues[idx];
            var eigenVector = eigenVectors.Column(idx);

            // Factor loadings = eigenvector × sqrt(eigenvalue)
            var loadings = eigenVector * Math.Sqrt(Math.Abs(eigenValue));
            FactorLoadings.SetColumn(f, loadings);

            FactorVariances[f] = Math.Abs(eigenValue);
        }

        // Calculate specific risk (residual diagonal)
        var reconstructed = FactorLoadings * FactorLoadings.Transpose();
        // Example: a variance of 1.5 minus the 1.44 above leaves 0.06; a negative difference is
        // stored as 0.
        SpecificRisks = Vector<double>.Build.Dense(numAssets, i => 
            Math.Max(0, sigma[i, i] - reconstructed[i, i]));

        // Calculate explained variance
        var totalVariance = eigenValues.Where(v => v > 0).Sum();
        var explainedVariance = FactorVariances.Sum();
        var explainedPercent = (explainedVariance / totalVariance) * 100.0;

        // Format output
        var result = new StringBuilder();
        result.AppendLine("=== Factor Model Decomposition ===");
        result.AppendLine($"Original Matrix: {numAssets}×{numAssets}");
        result.AppendLine($"Factors Extracted: {numberOfFactors}");
        result.AppendLine();
        
        result.AppendLine("📊 Variance Analysis:");
        result.AppendLine($"  Total Variance: {totalVariance:F6}");
        result.AppendLine($"  Explained by Factors: {explainedVariance:F6} ({explainedPercent:F1}%)");
        result.AppendLine($"  Specific Risk: {SpecificRisks.Sum():F6}");
        result.AppendLine();

        result.AppendLine("🔍 Factor Loadings Summary:");
        for (int f = 0; f < numberOfFactors; f++)
        {
            var factorVar = FactorVariances[f];
            var factorVarPct = (factorVar / totalVariance) * 100.0;
            result.AppendLine($"  Factor {f + 1}: Variance = {factorVar:F4} ({factorVarPct:F1}%)");

            // Show top 3 loadings for this factor
            var loadings = FactorLoadings.Column(f).ToArray();
            var topLoadings = loadings
                .Select((v, i) => (Value: Math.Abs(v), Index: i))
                .OrderByDescending(x => x.Value)
                .Take(3)
                .ToArray();

            for (int i = 0; i < topLoadings.Length; i++)
            {
                var assetIdx = topLoadings[i].Index;
                // Default names here are 0-based, so the first asset is Asset_0.
                var assetName = assetNames?[assetIdx] ?? $"Asset_{assetIdx}";
                // The signed loading is read back from the matrix because the ranked tuples kept
                // only absolute values.
                var loading = FactorLoadings[assetIdx, f];
                result.AppendLine($"    {assetName}: {loading:F3}");
            }
        }

        result.AppendLine();
        result.AppendLine("💡 Interpretation:");
        result.AppendLine($"  • Σ = FF^T + D where F is {numAssets}×{numberOfFactors} factor loadings");
        result.AppendLine($"  • Factors capture {explainedPercent:F1}% of total risk");
        // This remainder is taken from the positive-eigenvalue total, not from the stored residual
        // sum printed above.
        result.AppendLine($"  • Remaining {100.0 - explainedPercent:F1}% is asset-specific risk");
        result.AppendLine($"  • Use for dimension reduction and risk attribution");

        return result.ToString();
    }

    /// <summary>
    /// Export factor model components
    /// </summary>
    public void ExportFactorModel(string basePath, string[]? assetNames = null)
    {
        if (FactorLoadings == null || SpecificRisks == null || FactorVariances == null)
            throw new InvalidOperationException("Factor model not initialized");

        // basePath is used as a folder with fixed file names, and that folder must already exist
        // for the writers to open their files.
        var loadingsPath = Path.Combine(basePath, "factor_loadings.csv");
        var specificPath = Path.Combine(basePath, "specific_risks.csv");
        var variancesPath = Path.Combine(basePath, "factor_variances.csv");

        // Export factor loadings (F matrix)
        using (var writer = new StreamWriter(loadingsPath))
        {
            writer.Write("Asset");
            for (int f = 0; f < FactorLoadings.ColumnCount; f++)
            {
                writer.Write($",Factor_{f + 1}");
            }
            writer.WriteLine();

            for (int i = 0; i < FactorLoadings.RowCount; i++)
            {
                // Rows follow the loadings' asset order and use the same 0-based default names as
                // the report.
                var assetName = assetNames?[i] ?? $"Asset_{i}";
                writer.Write(assetName);
                for (int f = 0; f < FactorLoadings.ColumnCount; f++)
                {
                    writer.Write(FormattableString.Invariant($",{FactorLoadings[i, f]:F6}"));
                }
                writer.WriteLine();
            }
        }

        // Export specific risks (D matrix diagonal)
        using (var writer = new StreamWriter(specificPath))
        {
            writer.WriteLine("Asset,SpecificRisk");
            for (int i = 0; i < SpecificRisks.Count; i++)
            {
                var assetName = assetNames?[i] ?? $"Asset_{i}";
                writer.WriteLine(FormattableString.Invariant($"{assetName},{SpecificRisks[i]:F6}"));
            }
        }

        // Export factor variances
        using (var writer = new StreamWriter(variancesPath))
        {
            writer.WriteLine("Factor,Variance");
            for (int f = 0; f < FactorVariances.Count; f++)
            {
                // Each variance is the absolute eigenvalue of a kept factor, in ranked order.
                writer.WriteLine(FormattableString.Invariant($"Factor_{f + 1},{FactorVariances[f]:F6}"));
            }
        }
    }
}
