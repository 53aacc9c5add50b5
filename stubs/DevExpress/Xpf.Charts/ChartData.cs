// Part of the DevExpress charts stand-in: the rows of a chart data source (DataTable, DataView, DataRowCollection or list) and their field names.
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using DevExpress.Data;

namespace DevExpress.Xpf.Charts;

internal static class ChartData
{
    internal static IEnumerable<object> Rows(object source)
    {
        return DataRows.Of(source).Cast<object>();
    }

    internal static IEnumerable<string> Fields(object source)
    {
        var first = Rows(source).FirstOrDefault();
        return first is DataRow row ? row.Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)
            : first == null ? [] : TypeDescriptor.GetProperties(first).Cast<PropertyDescriptor>().Select(p => p.Name);
    }
}
