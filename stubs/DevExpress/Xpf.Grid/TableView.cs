// Stand-in for DevExpress.Xpf.Grid.TableView: a WPF DataGrid showing its GridControl's rows, one row focused at a time.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using DevExpress.Data;

namespace DevExpress.Xpf.Grid;

public class TableView : DataGrid
{
    public TableView()
    {
        AutoGenerateColumns = false;
        CanUserAddRows = false;
        SelectionMode = DataGridSelectionMode.Single;
        IsSynchronizedWithCurrentItem = true;
    }

    public GridControl Grid { get; internal set; }

    public bool AllowEditing
    {
        get => !IsReadOnly;
        set => IsReadOnly = !value;
    }

    // The stand-in has no group panel; the flag is only kept.
    public bool ShowGroupPanel { get; set; } = true;

    public bool AutoWidth
    {
        get => ColumnWidth.IsStar;
        set => ColumnWidth = value ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.SizeToHeader;
    }

    /// <summary>
    /// Row handles here are plain row indices, and -1 when no row is selected; in DevExpress,
    /// handles are not visible indices, and no focused row gives GridControl.InvalidRowHandle.
    /// </summary>
    public int FocusedRowHandle
    {
        get => SelectedIndex;
        set => SelectedIndex = value;
    }

    public void MoveNextRow()
    {
        if (SelectedIndex < Items.Count - 1) SelectedIndex++;
    }

    // Writes the visible columns and all rows as the one sheet of an .xlsx workbook.
    public void ExportToXlsx(Stream stream)
    {
        var columns = Columns.Where(c => c.Visibility == Visibility.Visible).ToList();
        XNamespace main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // Only numeric values become number cells here; anything else, dates included, is written
        // as invariant-culture text, whereas the DevExpress export keeps the cell types and
        // display formats of the grid.
        XElement Cell(object value) => value is double or float or decimal or int or long or short
            ? new XElement(main + "c", new XElement(main + "v", System.Convert.ToString(value, CultureInfo.InvariantCulture)))
            : new XElement(main + "c", new XAttribute("t", "inlineStr"), new XElement(main + "is", new XElement(main + "t", System.Convert.ToString(value, CultureInfo.InvariantCulture))));
        var rows = new List<XElement> { new XElement(main + "row", columns.Select(c => Cell(c.Header))) };
        rows.AddRange(Items.Cast<object>().Select(item => new XElement(main + "row", columns.Select(c => Cell(DataRows.Field(item, c.SortMemberPath))))));

        const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        XNamespace pkg = "http://schemas.openxmlformats.org/package/2006/relationships";
        XNamespace types = "http://schemas.openxmlformats.org/package/2006/content-types";
        var parts = new Dictionary<string, XElement>
        {
            ["[Content_Types].xml"] = new XElement(types + "Types",
                new XElement(types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                new XElement(types + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
                new XElement(types + "Override", new XAttribute("PartName", "/xl/worksheets/sheet1.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"))),
            ["_rels/.rels"] = new XElement(pkg + "Relationships",
                new XElement(pkg + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", rel + "/officeDocument"), new XAttribute("Target", "xl/workbook.xml"))),
            ["xl/workbook.xml"] = new XElement(main + "workbook", new XAttribute(XNamespace.Xmlns + "r", rel),
                new XElement(main + "sheets", new XElement(main + "sheet", new XAttribute("name", "Sheet1"), new XAttribute("sheetId", "1"), new XAttribute(XName.Get("id", rel), "rId1")))),
            ["xl/_rels/workbook.xml.rels"] = new XElement(pkg + "Relationships",
                new XElement(pkg + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", rel + "/worksheet"), new XAttribute("Target", "worksheets/sheet1.xml"))),
            ["xl/worksheets/sheet1.xml"] = new XElement(main + "worksheet", new XElement(main + "sheetData", rows))
        };
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create, true);
        foreach (var part in parts)
        {
            using var entry = zip.CreateEntry(part.Key).Open();
            part.Value.Save(entry);
        }
    }

    internal void ShowColumns(IEnumerable<GridColumn> columns)
    {
        Columns.Clear();
        foreach (var column in columns)
            Columns.Add(column.ToDataGridColumn());
    }
}
