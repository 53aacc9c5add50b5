// Stand-in for DevExpress.Xpf.Grid.GridControl: the rows of its ItemsSource (a list or a DataTable) and their columns, shown by its TableView.
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Controls;
using DevExpress.Data;

namespace DevExpress.Xpf.Grid;

public class GridControl : ContentControl
{
    private object _itemsSource;
    private TableView _view;
    private AutoGenerateColumnsMode _autoGenerateColumns;

    public GridControl()
    {
        Columns.CollectionChanged += (s, e) => _view?.ShowColumns(Columns);
        View = new TableView();
    }

    public ObservableCollection<GridColumn> Columns { get; } = [];

    public TableView View
    {
        get => _view;
        set
        {
            _view = value;
            _view.Grid = this;
            Content = _view;
            _view.ShowColumns(Columns);
            _view.ItemsSource = Rows;
        }
    }

    public object ItemsSource
    {
        get => _itemsSource;
        set
        {
            _itemsSource = value;
            if (AutoGenerateColumns == AutoGenerateColumnsMode.AddNew) AddNewColumns();
            _view.ItemsSource = Rows;
        }
    }

    public AutoGenerateColumnsMode AutoGenerateColumns
    {
        get => _autoGenerateColumns;
        set
        {
            _autoGenerateColumns = value;
            if (value == AutoGenerateColumnsMode.AddNew) AddNewColumns();
        }
    }

    public int VisibleRowCount => _view.Items.Count;

    private IEnumerable Rows => DataRows.Of(_itemsSource);

    /// <summary>
    /// The handle is the visible index itself here, since there is no grouping or sorting. In
    /// DevExpress the two can differ, with group rows taking negative handles.
    /// </summary>
    public int GetRowHandleByVisibleIndex(int visibleIndex)
    {
        return visibleIndex;
    }

    public object GetRow(int rowHandle)
    {
        return rowHandle >= 0 && rowHandle < _view.Items.Count ? _view.Items[rowHandle] : null;
    }

    public object GetCellValue(int rowHandle, GridColumn column)
    {
        return DataRows.Field(GetRow(rowHandle), column.FieldName);
    }

    public object GetFocusedRowCellValue(string fieldName)
    {
        return DataRows.Field(GetRow(_view.FocusedRowHandle), fieldName);
    }

    public void SetFocusedRowCellValue(string fieldName, object value)
    {
        var row = GetRow(_view.FocusedRowHandle);
        if (row is DataRowView dataRow)
            dataRow[fieldName] = value;
        else if (row != null)
            TypeDescriptor.GetProperties(row)[fieldName]?.SetValue(row, value);
    }

    /// <summary>
    /// This opens the print dialog and prints the view directly, where DevExpress first shows a
    /// preview window.
    /// </summary>
    public void PrintPreview()
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() == true)
            dialog.PrintVisual(_view, Name);
    }

    // AddNew: a column for each field of the rows that no column shows yet.
    private void AddNewColumns()
    {
        var rows = Rows;
        if (rows == null) return;
        var first = rows.Cast<object>().FirstOrDefault();
        var fields = rows is ITypedList typed ? typed.GetItemProperties(null)
            : first != null ? TypeDescriptor.GetProperties(first) : PropertyDescriptorCollection.Empty;
        foreach (PropertyDescriptor field in fields)
            if (!Columns.Any(c => c.FieldName == field.Name))
                Columns.Add(new GridColumn { FieldName = field.Name, ReadOnly = field.IsReadOnly });
    }
}
