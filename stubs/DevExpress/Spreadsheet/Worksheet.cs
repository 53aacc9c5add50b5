// Stand-in for DevExpress.Spreadsheet.Worksheet, its Range provider and CellRange: cells by row and column, each with an optional number format.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace DevExpress.Spreadsheet;

/// <summary>
/// Cells are kept in two dictionaries keyed by zero-based (row, column), one for values and one for
/// number formats, and either may hold a cell the other lacks. Each change raises Changed. A
/// CellRange holds only its A1-style text, which is parsed back into bounds when used.
/// </summary>
public class Worksheet
{
    private readonly Dictionary<(int Row, int Column), object> _values = [];
    private readonly Dictionary<(int Row, int Column), string> _formats = [];

    public Worksheet()
    {
        Range = new RangeProvider(this);
    }

    internal event Action Changed;

    public RangeProvider Range { get; }

    /// <summary>
    /// Only cells holding a value count here. A cell with only a format does not.
    /// </summary>
    internal int RowCount => _values.Count == 0 ? 0 : _values.Keys.Max(k => k.Row) + 1;

    internal int ColumnCount => _values.Count == 0 ? 0 : _values.Keys.Max(k => k.Column) + 1;

    // Puts the table at (firstRow, firstColumn), its column names first when asked.
    public void Import(DataTable table, bool addHeader, int firstRow, int firstColumn)
    {
        var row = firstRow;
        if (addHeader)
        {
            for (var c = 0; c < table.Columns.Count; c++)
                _values[(row, firstColumn + c)] = table.Columns[c].ColumnName;
            row++;
        }
        foreach (DataRow dataRow in table.Rows)
        {
            for (var c = 0; c < table.Columns.Count; c++)
                _values[(row, firstColumn + c)] = dataRow[c];
            row++;
        }
        Changed?.Invoke();
    }

    // The cells from A1 to the last row and column that hold a value.
    public CellRange GetUsedRange() => new CellRange(this, "A1:" + ColumnName(Math.Max(ColumnCount - 1, 0)) + Math.Max(RowCount, 1));

    // Empties the range's cells: their values and their formats.
    public void Clear(CellRange range)
    {
        var (top, left, bottom, right) = Bounds(range.Reference);
        foreach (var cell in _values.Keys.Concat(_formats.Keys).Where(k => k.Row >= top && k.Row <= bottom && k.Column >= left && k.Column <= right).ToList())
        {
            _values.Remove(cell);
            _formats.Remove(cell);
        }
        Changed?.Invoke();
    }

    internal string DisplayText(int row, int column)
    {
        if (!_values.TryGetValue((row, column), out var value)) return string.Empty;
        return value is IFormattable formattable && _formats.TryGetValue((row, column), out var format)
            ? formattable.ToString(format, CultureInfo.CurrentCulture)
            : Convert.ToString(value, CultureInfo.CurrentCulture);
    }

    internal static string ColumnName(int column)
    {
        var name = string.Empty;
        // Bijective base 26: column 27 becomes 28, gives 'B', then 1 gives 'A', so the name is AB.
        for (column++; column > 0; column = (column - 1) / 26)
            name = (char)('A' + (column - 1) % 26) + name;
        return name;
    }

    internal void SetFormat(string reference, string format)
    {
        var (top, left, bottom, right) = Bounds(reference);
        for (var r = top; r <= bottom; r++)
            for (var c = left; c <= right; c++)
                _formats[(r, c)] = format;
        Changed?.Invoke();
    }

    private static (int Top, int Left, int Bottom, int Right) Bounds(string reference)
    {
        var corners = reference.Split(':');
        var (top, left) = ParseCell(corners[0]);
        var (bottom, right) = ParseCell(corners[^1]);
        return (top, left, bottom, right);
    }

    // "B12" -> row 11, column 1.
    private static (int Row, int Column) ParseCell(string cell)
    {
        var letters = new string(cell.TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
        var column = letters.Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1) - 1;
        return (int.Parse(cell[letters.Length..], CultureInfo.InvariantCulture) - 1, column);
    }
}

public class RangeProvider
{
    private readonly Worksheet _sheet;

    internal RangeProvider(Worksheet sheet)
    {
        _sheet = sheet;
    }

    public CellRange this[string reference] => new CellRange(_sheet, reference);
}

public class CellRange
{
    private readonly Worksheet _sheet;
    internal CellRange(Worksheet sheet, string reference)
    {
        _sheet = sheet;
        Reference = reference;
    }

    internal string Reference { get; }

    public string NumberFormat
    {
        set => _sheet.SetFormat(Reference, value);
    }
}
