// Part of the DevExpress stand-ins: the rows of a data source (a DataTable or other IListSource, a DataRowCollection or a list)
// and the value of a field of a row, as the grid, tree view and chart stand-ins read them.
using System.Collections;
using System.ComponentModel;
using System.Data;

namespace DevExpress.Data;

internal static class DataRows
{
    internal static IEnumerable Of(object source) => source is IListSource list ? list.GetList() : source as IEnumerable;

    // A DataRowView's column (null where it has none), a DataRow's column, or an object's property (null where it has none).
    internal static object Field(object row, string name) => row switch
    {
        null => null,
        DataRowView view => view.Row.Table.Columns.Contains(name) ? view[name] : null,
        DataRow dataRow => dataRow[name],
        _ => TypeDescriptor.GetProperties(row)[name]?.GetValue(row)
    };
}
