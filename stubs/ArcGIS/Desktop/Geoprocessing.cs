// Stands in for ArcGIS.Desktop.Core.Geoprocessing (ArcGIS Pro SDK). Of the tools, the three that 002 runs on a
// mobile geodatabase are done on its SQLite file: FeatureClassToFeatureClass_conversion (copies a table),
// management.Copy (copies a table with its schema, OBJECTID key included) and AddField_management (adds a column);
// any other tool fails with a message. MakeValueArray gives a dataset as its path, as Pro does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ArcGIS.Core.Data;

namespace ArcGIS.Desktop.Core.Geoprocessing
{
    [Flags]
    public enum GPExecuteToolFlags
    {
        None = 0, AddOutputsToMap = 1, AddToHistory = 2, RefreshProjectItems = 4, GPThread = 8, Default = AddOutputsToMap | AddToHistory | RefreshProjectItems
    }

    public delegate object GPToolExecuteEventHandler(string eventName, object o);

    public interface IGPMessage
    {
        string Text { get; }
    }

    public interface IGPResult
    {
        bool IsFailed { get; }

        bool HasWarnings { get; }

        string ReturnValue { get; }

        IEnumerable<IGPMessage> Messages { get; }
    }

    public static partial class Geoprocessing
    {
        private class Message : IGPMessage
        {
            public string Text { get; set; }
        }

        private class Result : IGPResult
        {
            public bool IsFailed { get; set; }

            public bool HasWarnings { get; set; }

            public string ReturnValue { get; set; }

            public IEnumerable<IGPMessage> Messages { get; set; } = Array.Empty<IGPMessage>();
        }

        public static IReadOnlyList<string> MakeValueArray(params object[] arguments) =>
            arguments.Select(a => a is Dataset dataset ? dataset.GetPath().LocalPath : Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture)).ToList();

        // "C:\x\project.geodatabase\main.table" -> (database file, table name)
        private static (string Database, string Table) SplitPath(string path)
        {
            int cut = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            // the add-in names the geodatabase with Windows separators: on Linux its file is read with '/'
            return (path.Substring(0, cut).Replace('\\', System.IO.Path.DirectorySeparatorChar), Geodatabase.Unqualify(path.Substring(cut + 1)));
        }

        // The source table's own CREATE statement under the target's name, then its rows.
        private static string CopySql(string database, string source, string target)
        {
            using var connection = Geodatabase.Open(database);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = $name";
            command.Parameters.AddWithValue("$name", source);
            string create = (string)command.ExecuteScalar() ?? throw new InvalidOperationException("No table named " + source + " in " + database);
            return Regex.Replace(create, @"^CREATE TABLE\s+(""[^""]*""|[^\s(]+)", "CREATE TABLE " + Geodatabase.Quote(target).Replace("$", "$$")) +
                "; INSERT INTO " + Geodatabase.Quote(target) + " SELECT * FROM " + Geodatabase.Quote(source);
        }

        /// <summary>
        /// Environments, the cancellation token, the callback and the flags are all ignored here,
        /// so nothing is added to a map or to the geoprocessing history. In ArcGIS Pro,
        /// AddOutputsToMap and AddToHistory in the default flags do both of these.
        /// </summary>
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
                        // as in Pro, the copy has an object-id field: it keeps its columns' declarations
                        sql = CopySql(database, input.Table, output);
                        output = args[1] + "\\" + output;
                        break;
                    case "management.Copy":
                        var source = SplitPath(args[0]);
                        database = source.Database;
                        output = args[1];
                        sql = CopySql(database, source.Table, SplitPath(output).Table);
                        break;
                    case "AddField_management":
                        var target = SplitPath(args[0]);
                        database = target.Database;
                        // Any field type outside these six names becomes a TEXT column here, DATE
                        // and GUID included, while Pro adds the field with the type asked for.
                        string type = args[2] switch { "Double" or "Float" => "REAL", "Long Integer" or "Short Integer" or "LONG" or "SHORT" => "INTEGER", _ => "TEXT" };
                        sql = "ALTER TABLE " + Geodatabase.Quote(target.Table) + " ADD COLUMN " + Geodatabase.Quote(args[1]) + " " + type;
                        output = args[0];
                        break;
                    // Pro runs any installed tool path, while here every other path gives a failed
                    // result without running anything.
                    default:
                        return Task.FromResult<IGPResult>(new Result { IsFailed = true, Messages = new[] { new Message { Text = toolPath + " needs ArcGIS Pro." } } });
                }
                using var connection = Geodatabase.Open(database);
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
                return Task.FromResult<IGPResult>(new Result { ReturnValue = output });
            }
            catch (Exception ex)
            {
                return Task.FromResult<IGPResult>(new Result { IsFailed = true, Messages = new[] { new Message { Text = ex.Message } } });
            }
        }
    }
}
