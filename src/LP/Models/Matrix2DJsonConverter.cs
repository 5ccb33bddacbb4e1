/*
 * Converts between a rectangular double[,] and nested JSON arrays by going through double[][] in
 * both directions. Passing the options on lets the serializer's number settings apply to each
 * element.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LP.Models;

/// <summary>
/// Reads and writes a double[,] as an array of equal-length rows, e.g. [[0, 0.1], [0.1, 0]].
/// </summary>
public class Matrix2DJsonConverter : JsonConverter<double[,]>
{
    public override double[,]? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var rows = JsonSerializer.Deserialize<double[][]>(ref reader, options);
        if (rows == null)
        {
            return null;
        }
        // The first row sets the width, and an empty outer array gives a 0×0 matrix.
        var columns = rows.Length == 0 ? 0 : rows[0].Length;
        // Ragged input such as [[1, 2], [3]] is rejected instead of being padded or cut.
        if (rows.Any(row => row.Length != columns))
        {
            throw new JsonException("Every row of a matrix must have the same length.");
        }
        var matrix = new double[rows.Length, columns];
        for (int i = 0; i < rows.Length; i++)
            for (int j = 0; j < columns; j++)
                matrix[i, j] = rows[i][j];
        return matrix;
    }

    public override void Write(Utf8JsonWriter writer, double[,] value, JsonSerializerOptions options)
    {
        // Each row becomes its own double[] so the serializer writes it as an inner array.
        var rows = Enumerable.Range(0, value.GetLength(0))
            .Select(i => Enumerable.Range(0, value.GetLength(1)).Select(j => value[i, j]).ToArray());
        JsonSerializer.Serialize(writer, rows, options);
    }
}
