// Stand-in for DevExpress.Xpf.Spreadsheet.SpreadsheetControl: a read-only WPF DataGrid showing the first worksheet of its document, columns A, B, ... and numbered rows.
using System.Data;
using System.Windows.Controls;
using DevExpress.Spreadsheet;

namespace DevExpress.Xpf.Spreadsheet;

public class SpreadsheetControl : DataGrid
{
    public SpreadsheetControl()
    {
        // Cells are read-only here and only the first worksheet is shown; the DevExpress control
        // edits cells and switches between sheets.
        IsReadOnly = true;
        CanUserAddRows = false;
        Document.Worksheets[0].Changed += Show;
        LoadingRow += (s, e) => e.Row.Header = e.Row.GetIndex() + 1;
    }

    public Workbook Document { get; } = new Workbook();

    private void Show()
    {
        var sheet = Document.Worksheets[0];
        var table = new DataTable();
        for (var c = 0; c < sheet.ColumnCount; c++)
            table.Columns.Add(Worksheet.ColumnName(c));
        for (var r = 0; r < sheet.RowCount; r++)
        {
            var row = table.NewRow();
            for (var c = 0; c < sheet.ColumnCount; c++)
                row[c] = sheet.DisplayText(r, c);
            table.Rows.Add(row);
        }
        ItemsSource = table.DefaultView;
    }
}
