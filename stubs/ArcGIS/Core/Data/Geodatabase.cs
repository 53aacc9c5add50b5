// Stands in for ArcGIS.Core.Data.Geodatabase and its connection paths (ArcGIS Pro SDK).
// A mobile geodatabase is a SQLite file: this stand-in opens it with Microsoft.Data.Sqlite and
// lists and reads its tables; it knows the path it was opened on.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace ArcGIS.Core.Data
{
    public class FileGeodatabaseConnectionPath
    {
        public FileGeodatabaseConnectionPath(Uri path)
        {
            Path = path;
        }

        public Uri Path { get; }
    }

    public class MobileGeodatabaseConnectionPath : FileGeodatabaseConnectionPath
    {
        public MobileGeodatabaseConnectionPath(Uri path) : base(path)
        {
        }
    }

    public partial class Geodatabase
    {
        private readonly Uri _path;

        /// <summary>
        /// Only the path is kept, and nothing is opened until a method reads; Pro's constructor
        /// opens the geodatabase and throws when it cannot.
        /// </summary>
        public Geodatabase(FileGeodatabaseConnectionPath connectionPath)
        {
            _path = connectionPath.Path;
        }

        public Uri GetPath() => _path;

        internal SqliteConnection Open() => Open(_path.LocalPath);

        /// <summary>An open connection to the SQLite file (also used by the Geoprocessing stand-in's tools).</summary>
        internal static SqliteConnection Open(string file)
        {
            var connection = new SqliteConnection("Data Source=" + file);
            connection.Open();
            return connection;
        }

        /// <summary>A table or column name as a quoted SQLite identifier.</summary>
        internal static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        internal List<Field> ReadFields(string tableName)
        {
            var fields = new List<Field>();
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA table_info(" + Quote(Unqualify(tableName)) + ")";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                string name = reader.GetString(1);
                string type = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                bool pk = reader.GetInt32(5) > 0;
                fields.Add(new Field(name, Field.FromSqlType(name, type, pk)));
            }
            return fields;
        }

        internal static string Unqualify(string name) =>
            name.StartsWith("main.", StringComparison.OrdinalIgnoreCase) ? name.Substring(5) : name;

        public IReadOnlyList<T> GetDefinitions<T>() where T : Definition
        {
            var names = new List<string>();
            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT name FROM sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite_%' ORDER BY name";
                using var reader = command.ExecuteReader();
                while (reader.Read()) names.Add(reader.GetString(0));
            }
            var result = new List<T>();
            foreach (var name in names)
            {
                var fields = ReadFields(name);
                bool spatial = fields.Any(f => f.FieldType == FieldType.Geometry);
                if (typeof(T) == typeof(FeatureClassDefinition) && !spatial) continue;
                Definition definition = spatial ? new FeatureClassDefinition("main." + name, fields) : new TableDefinition("main." + name, fields);
                if (definition is T typed) result.Add(typed);
            }
            return result;
        }

        public T OpenDataset<T>(string name) where T : Dataset
        {
            var fields = ReadFields(name);
            if (fields.Count == 0) throw new Exceptions.GeodatabaseTableException("No table named " + name + " in " + _path.LocalPath);
            Dataset dataset = typeof(T) == typeof(Table) ? new Table(this, Unqualify(name), fields) : typeof(T) == typeof(RasterDataset) ? new RasterDataset(this, Unqualify(name)) : new FeatureClass(this, Unqualify(name), fields);
            return (T)dataset;
        }
    }
}

namespace ArcGIS.Core.Data.Exceptions
{
    public class GeodatabaseTableException : Exception
    {
        public GeodatabaseTableException(string message) : base(message)
        {
        }
    }
}
