/*
 * Loads a spec file as a JSON object and turns the columnar numeric form into a PackedNumbers
 * table. Packed returns null for any value without a columns field, so callers fall back to
 * reading rows. A columnar object is checked in full before any value is handed out: no other
 * fields, equal column lengths and finite numbers only. Count gives the row count for either form,
 * and PackedNumbers serves values by row and column.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// Reads spec files, and the columnar form of a numeric table:
/// {"columns": [[column 0 values...], [column 1 values...], ...]}.
static class SpecJson
{
    // DateParseHandling.None keeps date-like strings as strings.
    public static JObject Load(string path)
    {
        using var reader = new JsonTextReader(File.OpenText(path)) { DateParseHandling = DateParseHandling.None };
        var token = JToken.ReadFrom(reader, new JsonLoadSettings()); // comments ignored
        while (reader.Read()) { } // trailing comments only; other text throws JsonReaderException
        // A top-level array or scalar is rejected with its token type in the message.
        return token as JObject ?? throw new InvalidDataException(path + ": the spec must be a JSON object, not " + token.Type);
    }

    // The packed table of a columnar object; null for anything else (the caller reads rows).
    public static PackedNumbers Packed(JToken token)
    {
        // A non-object, or an object without columns, gives null so the caller reads rows instead.
        if (!(token is JObject o) || o["columns"] == null)
            return null;
        if (o.Properties().FirstOrDefault(p => p.Name != "columns") is JProperty extra)
            throw new InvalidDataException($"columnar numbers: unexpected field \"{extra.Name}\" (only \"columns\")");
        if (!(o["columns"] is JArray cols) || cols.Any(c => !(c is JArray)))
            throw new InvalidDataException("columnar numbers: \"columns\" must be an array of arrays (one per column)");
        var columns = new double[cols.Count][];
        for (int c = 0; c < cols.Count; c++)
        {
            var col = (JArray)cols[c];
            // Every column must have column 0's length, so [[1,2],[3]] fails at column 1.
            if (col.Count != ((JArray)cols[0]).Count)
                throw new InvalidDataException($"columnar numbers: column {c} has {col.Count} values, column 0 has {((JArray)cols[0]).Count}");
            columns[c] = new double[col.Count];
            for (int r = 0; r < col.Count; r++)
            {
                var v = col[r];
                // Only integer and float tokens are accepted, so the string "1" is rejected, and
                // so are NaN and Infinity floats.
                if ((v.Type != JTokenType.Integer && v.Type != JTokenType.Float) || !double.IsFinite((double)v))
                    throw new InvalidDataException($"columnar numbers: column {c} row {r}: {v.ToString(Formatting.None)} is not a finite number");
                columns[c][r] = (double)v;
            }
        }
        return new PackedNumbers(columns);
    }

    /// <summary>
    /// The packed row count is used when there is one, otherwise the array length.
    /// {"columns":[[1,2,3],[4,5,6]]} counts 3.
    /// </summary>
    public static int Count(JToken token)
        => Packed(token)?.Rows ?? (token is JArray a ? a.Count : throw new InvalidDataException("expected an array or {\"columns\": [...]}"));
}

/// A validated columnar table: every column the same length, all finite numbers.
sealed class PackedNumbers
{
    readonly double[][] columns;
    internal PackedNumbers(double[][] columns) => this.columns = columns;

    /// <summary>
    /// {"columns":[]} is a valid table with 0 rows.
    /// </summary>
    public int Rows => columns.Length == 0 ? 0 : columns[0].Length;

    public double Value(int row, int col)
    {
        // Only the column is range-checked. A bad row raises the array's IndexOutOfRangeException.
        if (col < 0 || col >= columns.Length)
            throw new InvalidDataException($"columnar numbers: column {col} is missing (row {row}; {columns.Length} columns)");
        return columns[col][row];
    }

    public float Float(int row, int col) => (float)Value(row, col);

    public int Int(int row, int col)
    {
        var v = Value(row, col);
        // 2.0 passes, while 2.5 and 3e9 are rejected.
        if (Math.Floor(v) != v || v < int.MinValue || v > int.MaxValue)
            throw new InvalidDataException($"columnar numbers: column {col} row {row}: {v.ToString("R", CultureInfo.InvariantCulture)} is not a whole number in int range");
        return (int)v;
    }

    // "[v0, v1, ...]", invariant culture, shortest round-trip form.
    public string RowText(int row)
        => "[" + string.Join(", ", columns.Select(c => c[row].ToString("R", CultureInfo.InvariantCulture))) + "]";
}
