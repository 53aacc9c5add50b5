// Stands in for ArcGIS.Desktop.Core.Geoprocessing (ArcGIS Pro SDK). Of the tools, the two that 002 runs on a
// mobile geodatabase are done on its SQLite file: FeatureClassToFeatureClass_conversion (copies a table) and
// AddField_management (adds a column); any other tool fails with a message.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace ArcGIS.Desktop.Core.Geoprocessing
{
    [Flags]
    public enum GPExecuteToolFlags
    {
        None = 0, AddOutputsToMap = 1, AddToHistory = 2, RefreshProjectItems = 4, GPThread = 8, Default = AddOutputsToMap | AddToHistory | RefreshProjectItems
    }

    public delegate object GPToolExecuteEventHandler(string eventName, object o);

    public interface IGPResult
    {
        bool IsFailed { get; }

        string ReturnValue { get; }

        IEnumerable<string> Messages { get; }
    }

    public static class Geoprocessing
    {
        private class Result : IGPResult
        {
            public bool IsFailed { get; set; }

            public string ReturnValue { get; set; }

            public IEnumerable<string> Messages { get; set; } = Array.Empty<string>();
        }

        public static IReadOnlyList<string> MakeValueArray(params object[] arguments) =>
            arguments.Select(a => Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture)).ToList();

        // "C:\x\project.geodatabase\main.table" -> (database file, table name)
        private static (string Database, string Table) SplitPath(string path)
        {
            int cut = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            string table = path.Substring(cut + 1);
            return (path.Substring(0, cut), table.StartsWith("main.", StringComparison.OrdinalIgnoreCase) ? table.Substring(5) : table);
        }

        private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        public static Task<IGPResult> ExecuteToolAsync(string toolPath, IEnumerable<string> values, IEnumerable<KeyValuePair<string, string>> environments = null,
            CancellationToken? cancellationToken = null, GPToolExecuteEventHandler callback = null, GPExecuteToolFlags flags = GPExecuteToolFlags.Default)
        {
            var args = values.ToList();
            try
            {
                string database, sql, output;
                switch (toolPath)
                {
                    case "FeatureClassToFeatureClass_conversion":
                        var input = SplitPath(args[0]);
                        database = input.Database;
                        output = args[2];
                        sql = "CREATE TABLE " + Quote(output) + " AS SELECT * FROM " + Quote(input.Table);
                        output = args[1] + "\\" + output;
                        break;
                    case "AddField_management":
                        var target = SplitPath(args[0]);
                        database = target.Database;
                        string type = args[2] switch { "Double" or "Float" => "REAL", "Long Integer" or "Short Integer" or "LONG" or "SHORT" => "INTEGER", _ => "TEXT" };
                        sql = "ALTER TABLE " + Quote(target.Table) + " ADD COLUMN " + Quote(args[1]) + " " + type;
                        output = args[0];
                        break;
                    default:
                        return Task.FromResult<IGPResult>(new Result { IsFailed = true, Messages = new[] { toolPath + " needs ArcGIS Pro." } });
                }
                using var connection = new SqliteConnection("Data Source=" + database);
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
                return Task.FromResult<IGPResult>(new Result { ReturnValue = output });
            }
            catch (Exception ex)
            {
                return Task.FromResult<IGPResult>(new Result { IsFailed = true, Messages = new[] { ex.Message } });
            }
        }
    }
}
