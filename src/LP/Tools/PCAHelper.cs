/*
 * Runs principal component analysis with MathNet.Numerics on an array whose rows are samples and
 * whose columns are variables, then reports or saves the outcome. PerformPCA centres each column
 * on its mean and builds the sample covariance. It takes a symmetric eigen-decomposition, keeps
 * the eigenvectors with the largest eigenvalues, and packs loadings, variances, ratios, scores and
 * means into a PCAResult. FormatPCAResults turns that result into a text report, and
 * ExportPCAResults writes it to up to three CSV files. Both read only the result object, so
 * PerformPCA must run first, and the two can then be called in any order.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;
using System.Text;

namespace LP.Tools;

/// <summary>
/// Result structure for Principal Component Analysis
/// </summary>
public class PCAResult
{
    /// <summary>
    /// Columns are eigenvectors in descending eigenvalue order and rows follow the input's variable
    /// columns, so the shape is variables × kept components.
    /// </summary>
    public Matrix<double> PrincipalComponents { get; set; } = null!;  // Component loadings
    public Vector<double> ExplainedVariance { get; set; } = null!;    // Variance explained by each PC
    /// <summary>
    /// Each entry is that component's variance divided by the sum of all positive eigenvalues, not
    /// only the kept ones, so the entries can total less than 1.
    /// </summary>
    public Vector<double> ExplainedVarianceRatio { get; set; } = null!; // % of total variance
    /// <summary>
    /// Rows follow the input samples and columns the kept components; each row is a centred sample
    /// projected onto the loadings.
    /// </summary>
    public Matrix<double> TransformedData { get; set; } = null!;      // Data in PC space
    public Vector<double> MeanValues { get; set; } = null!;          // Original means for centering
}

/// <summary>
/// Principal Component Analysis (PCA) algorithm using MathNet.Numerics
/// </summary>
public static class PCAHelper
{
    /// <summary>
    /// Perform PCA on a data matrix
    /// </summary>
    public static PCAResult PerformPCA(
        double[,] dataMatrix, 
        int numberOfComponents,
        string[]? variableNames = null)
    {
        var data = Matrix<double>.Build.DenseOfArray(dataMatrix);
        var numSamples = data.RowCount;
        var numVariables = data.ColumnCount;

        // A request above the smaller of the row and column counts is cut down to it; for example,
        // a 10×4 array asked for 6 components yields 4.
        if (numberOfComponents > Math.Min(numSamples, numVariables))
        {
            numberOfComponents = Math.Min(numSamples, numVariables);
        }

        // Calculate mean for centering
        var meanValues = Vector<double>.Build.Dense(numVariables, j => 
            Statistics.Mean(data.Column(j))
        );

        // Center the data
        var centeredData = Matrix<double>.Build.Dense(numSamples, numVariables);
        for (int i = 0; i < numSamples; i++)
        {
            for (int j = 0; j < numVariables; j++)
            {
                centeredData[i, j] = data[i, j] - meanValues[j];
            }
        }

        // Calculate covariance matrix
        var covarianceMatrix = (centeredData.Transpose() * centeredData) / (numSamples - 1);

        // Perform eigenvalue decomposition
        var evd = covarianceMatrix.Evd(Symmetricity.Symmetric);
        // A symmetric matrix has real eigenvalues, so only the real parts are kept; the solver's
        // order is not relied on, because the indices are sorted next.
        var eigenValues = evd.EigenValues.Real().ToArray();
        var eigenVectors = evd.EigenVectors;

        // Sort by eigenvalues (descending)
        var sortedIndices = eigenValues
            .Select((v, i) => (Value: v, Index: i))
            .OrderByDescending(x => x.Value)
            .Select(x => x.Index)
            .ToArray();

        // Take top N components
        var principalComponents = Matrix<double>.Build.Dense(numVariables, numberOfComponents);
        var explainedVariance = Vector<double>.Build.Dense(numberOfComponents);
        
        for (int c = 0; c < numberOfComponents; c++)
        {
            var idx = sortedIndices[c];
            principalComponents.SetColumn(c, eigenVectors.Column(idx));
            // A covariance matrix has no negative eigenvalues in exact arithmetic, so a small
            // negative value from rounding is reported as 0.
            explainedVariance[c] = Math.Max(0, eigenValues[idx]); // Ensure non-negative
        }

        // Transform data to PC space
        var transformedData = centeredData * principalComponents;

        // Calculate explained variance ratio
        var totalVariance = eigenValues.Where(v => v > 0).Sum();
        var explainedVarianceRatio = explainedVariance.Map(v => v / totalVariance);

        return new PCAResult
        {
            PrincipalComponents = principalComponents,
            ExplainedVariance = explainedVariance,
            ExplainedVarianceRatio = explainedVarianceRatio,
            TransformedData = transformedData,
            MeanValues = meanValues
        };
    }

    /// <summary>
    /// Format PCA results for display
    /// </summary>
    public static string FormatPCAResults(PCAResult result, string[]? variableNames = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== Principal Component Analysis Results ===");
        
        // The header line is already in the builder, but it is dropped here because the method
        // returns only this short message.
        if (result.ExplainedVariance == null || result.ExplainedVarianceRatio == null)
            return "PCA results not available";

        var numComponents = result.ExplainedVariance.Count;
        var totalExplained = result.ExplainedVarianceRatio.Sum();
        // With no loadings matrix the variable count is 0, so any non-empty name array fails the
        // check below and default names are used.
        var numVariables = result.PrincipalComponents?.RowCount ?? 0;
        
        // Validate variableNames matches the actual number of variables
        if (variableNames != null && variableNames.Length != numVariables)
        {
            sb.AppendLine($"⚠️ Note: variableNames has {variableNames.Length} elements but data has {numVariables} variables. Using default names.");
            variableNames = null; // Fall back to default naming
        }
        
        sb.AppendLine($"Components Extracted: {numComponents}");
        sb.AppendLine($"Total Variance Explained: {totalExplained:P1}");
        sb.AppendLine();

        sb.AppendLine("📊 Principal Components Summary:");
        sb.AppendLine("   Component | Variance  | % of Total | Cumulative %");
        sb.AppendLine("   ----------|-----------|------------|-------------");
        
        double cumulative = 0;
        for (int i = 0; i < numComponents; i++)
        {
            var variance = result.ExplainedVariance[i];
            var variancePct = result.ExplainedVarianceRatio[i];
            // Running total of the ratios; for example, ratios 0.6 and 0.25 leave the cumulative
            // value at 0.85 after two components.
            cumulative += variancePct;
            
            // D2 pads the component number to two digits, and the P1 fields show the ratios as
            // percentages with one decimal, formatted in the current culture.
            sb.AppendLine($"   PC {i + 1:D2}      | {variance:F4}    | {variancePct:P1}      | {cumulative:P1}");
        }

        sb.AppendLine();

        // Show loadings for the first components
        if (result.PrincipalComponents != null)
        {
            sb.AppendLine("🔍 Component Loadings (Top 3 per component):");

            for (int c = 0; c < Math.Min(3, numComponents); c++)
            {
                sb.AppendLine($"\n  Principal Component {c + 1} ({result.ExplainedVarianceRatio[c]:P1} of variance):");

                var loadings = result.PrincipalComponents.Column(c).ToArray();
                // Ranks by absolute size but keeps the signed value for printing; for example,
                // loadings 0.2, -0.7 and 0.5 are listed as -0.7, 0.5, 0.2.
                var topLoadings = loadings
                    .Select((v, i) => (AbsValue: Math.Abs(v), Value: v, Index: i))
                    .OrderByDescending(x => x.AbsValue)
                    .Take(3)
                    .ToArray();

                for (int i = 0; i < topLoadings.Length; i++)
                {
                    var varIdx = topLoadings[i].Index;
                    // Default names are 1-based, so index 0 becomes Asset_1, whenever no matching
                    // name array survived the check above.
                    var varName = variableNames?[varIdx] ?? $"Asset_{varIdx + 1}";
                    var loadingValue = topLoadings[i].Value;
                    
                    sb.AppendLine($"    {varName}: {loadingValue:F3}");
                }
            }
        }

        sb.AppendLine("\n💡 Interpretation:");
        sb.AppendLine($"  • First component explains {result.ExplainedVarianceRatio[0]:P1} of variance");
        // Take(3) sums fewer entries when fewer components exist, matching the Math.Min count in
        // the same line.
        sb.AppendLine($"  • Top {Math.Min(3, numComponents)} components explain {result.ExplainedVarianceRatio.Take(3).Sum():P1}");
        sb.AppendLine($"  • Use for dimensionality reduction and risk factor identification");

        return sb.ToString();
    }

    /// <summary>
    /// Export PCA results to CSV
    /// </summary>
    public static void ExportPCAResults(
        PCAResult result, 
        string basePath, 
        string[]? variableNames = null)
    {
        // Ensure directory exists
        var directory = Path.GetDirectoryName(basePath) is { Length: > 0 } folder ? folder : "./";
        // When basePath has no folder part the files go to the current folder; the folder is
        // created if it is absent.
        Directory.CreateDirectory(directory);
        
        // Only the file name without its extension is kept, so a basePath of out/pca.csv writes
        // out/pca_components.csv, out/pca_variance.csv and out/pca_scores.csv.
        var filePrefix = Path.GetFileNameWithoutExtension(basePath);

        // Export principal components
        if (result.PrincipalComponents != null)
        {
            var componentsPath = Path.Combine(directory, $"{filePrefix}_components.csv");
            using (var writer = new StreamWriter(componentsPath))
            {
                writer.Write("Variable");
                for (int c = 0; c < result.PrincipalComponents.ColumnCount; c++)
                {
                    writer.Write($",PC{c + 1}");
                }
                writer.WriteLine();

                for (int i = 0; i < result.PrincipalComponents.RowCount; i++)
                {
                    // As in the formatter, names that do not match the variable count give way
                    // to the generic names.
                    var varName = variableNames?.Length == result.PrincipalComponents.RowCount ? variableNames[i] : $"Asset_{i + 1}";
                    
                    writer.Write(varName);
                    for (int c = 0; c < result.PrincipalComponents.ColumnCount; c++)
                    {
                        // Invariant formatting keeps a dot as the decimal separator, so a culture
                        // that uses comma decimals cannot add extra CSV columns.
                        writer.Write(FormattableString.Invariant($",{result.PrincipalComponents[i, c]:F6}"));
                    }
                    writer.WriteLine();
                }
            }
        }

        // Export explained variance
        if (result.ExplainedVariance != null && result.ExplainedVarianceRatio != null)
        {
            var variancePath = Path.Combine(directory, $"{filePrefix}_variance.csv");
            using (var writer = new StreamWriter(variancePath))
            {
                writer.WriteLine("Component,Variance,VarianceRatio,CumulativeRatio");
                
                double cumulative = 0;
                for (int i = 0; i < result.ExplainedVariance.Count; i++)
                {
                    // Adds each ratio in turn, the same running total the text report prints.
                    cumulative += result.ExplainedVarianceRatio[i];
                    writer.WriteLine(FormattableString.Invariant($"PC{i+1},{result.ExplainedVariance[i]:F6},") +
                                   FormattableString.Invariant($"{result.ExplainedVarianceRatio[i]:F6},{cumulative:F6}"));
                }
            }
        }

        // Export transformed data
        if (result.TransformedData != null)
        {
            var transformedPath = Path.Combine(directory, $"{filePrefix}_scores.csv");
            using (var writer = new StreamWriter(transformedPath))
            {
                writer.Write("Observation");
                for (int c = 0; c < result.TransformedData.ColumnCount; c++)
                {
                    writer.Write($",PC{c + 1}");
                }
                writer.WriteLine();

                for (int i = 0; i < result.TransformedData.RowCount; i++)
                {
                    // Observations are numbered from 1 in input row order, matching the rows of
                    // the scores matrix.
                    writer.Write($"Obs_{i + 1}");
                    for (int c = 0; c < result.TransformedData.ColumnCount; c++)
                    {
                        writer.Write(FormattableString.Invariant($",{result.TransformedData[i, c]:F6}"));
                    }
                    writer.WriteLine();
                }
            }
        }
    }
}
