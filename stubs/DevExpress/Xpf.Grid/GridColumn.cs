// Stand-in for DevExpress.Xpf.Grid.GridColumn: one field of a GridControl's rows, shown as a WPF DataGrid column.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DevExpress.Xpf.Grid;

public class GridColumn
{
    public string FieldName { get; set; }

    public object Header { get; set; }

    public bool ReadOnly { get; set; }

    public bool Visible { get; set; } = true;

    internal DataGridColumn ToDataGridColumn()
    {
        return new DataGridTextColumn
        {
            Header = Header ?? FieldName,
            Binding = new Binding(FieldName),
            SortMemberPath = FieldName,
            IsReadOnly = ReadOnly,
            Visibility = Visible ? Visibility.Visible : Visibility.Collapsed
        };
    }
}
