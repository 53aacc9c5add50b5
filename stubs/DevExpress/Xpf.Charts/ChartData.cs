// Part of the DevExpress charts stand-in: the rows of a chart data source (DataTable, DataView, DataRowCollection or list) and their fields.
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Collections.Generic;

namespace DevExpress.Xpf.Charts;

internal static class ChartData
{
    internal static IEnumerable<object> Rows(object source)
    {
        return source is IListSource list ? list.GetList().Cast<object>() : ((IEnumerable)source).Cast<object>();
    }

    internal static IEnumerable<string> Fields(object source)
    {
        var first = Rows(source).FirstOrDefault();
        return first is DataRow row ? row.Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)
            : first == null ? [] : TypeDescriptor.GetProperties(first).Cast<PropertyDescriptor>().Select(p => p.Name);
    }

    internal static object Field(object row, string name)
    {
        return row is DataRow dataRow ? dataRow[name] : TypeDescriptor.GetProperties(row)[name]?.GetValue(row);
    }
}
