// Stand-in for the maker's DesktopInterchange tables: CSV read and write by hand, XLSX through ClosedXML.
using System.IO;
using System.Text;
using ClosedXML.Excel;

namespace DesktopInterchange;

/// <summary>Rows of text cells; the first row is the header.</summary>
public sealed class Table
{
    public List<string[]> Rows { get; } = new();
}

public sealed record Sheet(string Name);

public static class Tabular
{
    public static Table ReadCsv(string path)
    {
        var table = new Table(); var text = File.ReadAllText(path, Encoding.UTF8);
        var row = new List<string>(); var cell = new StringBuilder(); var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted) { if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; } else if (c == '"') quoted = false; else cell.Append(c); }
            else if (c == '"') quoted = true;
            else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
            else if (c is '\r' or '\n') { if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; row.Add(cell.ToString()); cell.Clear(); table.Rows.Add(row.ToArray()); row.Clear(); }
            else cell.Append(c);
        }
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); table.Rows.Add(row.ToArray()); }
        return table;
    }

    /// <summary>UTF-8, quoted where needed. spreadsheetSafe prefixes cells that a spreadsheet would run as a formula with an apostrophe; false keeps the exact text.</summary>
    public static void WriteCsv(string path, Table table, bool spreadsheetSafe)
    {
        string Cell(string value)
        {
            if (spreadsheetSafe && value.Length > 0 && "=+-@".Contains(value[0])) value = "'" + value;
            return value.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        }
        File.WriteAllText(path, string.Concat(table.Rows.Select(r => string.Join(",", r.Select(Cell)) + "\r\n")), new UTF8Encoding(true));
    }

    public static List<Sheet> ListSheets(string path)
    {
        using var book = new XLWorkbook(path);
        return book.Worksheets.Select(w => new Sheet(w.Name)).ToList();
    }

    public static Table ReadXlsx(string path, string sheet)
    {
        using var book = new XLWorkbook(path);
        var table = new Table(); var used = book.Worksheet(sheet).RangeUsed();
        if (used == null) return table;
        foreach (var row in used.Rows()) table.Rows.Add(row.Cells(1, used.ColumnCount()).Select(c => c.GetFormattedString()).ToArray());
        return table;
    }

    /// <summary>Every cell is written as text, so values come back exactly as they went in.</summary>
    public static void WriteXlsx(string path, Table table)
    {
        using var book = new XLWorkbook(); var sheet = book.Worksheets.Add("Bookings");
        for (var r = 0; r < table.Rows.Count; r++)
            for (var c = 0; c < table.Rows[r].Length; c++) sheet.Cell(r + 1, c + 1).SetValue(table.Rows[r][c]);
        book.SaveAs(path);
    }
}
