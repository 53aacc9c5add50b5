// Stands in for ArcGIS.Core.Data.Dataset, Table, FeatureClass, their definitions, Field, FieldType,
// QueryFilter, RowCursor, Row and Feature (ArcGIS Pro SDK). Rows are read from the SQLite file of the
// Geodatabase stand-in.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcGIS.Core.Data
{
    public enum FieldType
    {
        SmallInteger, Integer, Single, Double, String, Date, OID, Geometry, Blob, Raster, GUID, GlobalID, XML, BigInteger
    }

    public class Field
    {
        public Field(string name, FieldType fieldType)
        {
            Name = name;
            // The alias is always the field name here, whereas Pro returns the alias stored in the
            // geodatabase schema.
            AliasName = name;
            FieldType = fieldType;
        }

        public string Name { get; }

        public string AliasName { get; }

        public FieldType FieldType { get; }

        internal static FieldType FromSqlType(string name, string type, bool primaryKey)
        {
            string t = type.ToUpperInvariant();
            if (primaryKey && t.Contains("INT")) return FieldType.OID;
            if (name.Equals("shape", StringComparison.OrdinalIgnoreCase) || t.Contains("GEOMETRY") || t.Contains("POLYGON") || t.Contains("POINT") || t.Contains("LINESTRING")) return FieldType.Geometry;
            if (t.Contains("INT")) return FieldType.Integer;
            if (t.Contains("REAL") || t.Contains("DOUB") || t.Contains("FLOA") || t.Contains("NUMERIC")) return FieldType.Double;
            if (t.Contains("DATE") || t.Contains("TIME")) return FieldType.Date;
            if (t.Contains("BLOB")) return FieldType.Blob;
            if (t.Contains("UUID") || t.Contains("GUID")) return FieldType.GUID;
            return FieldType.String;
        }
    }

    public abstract class Definition
    {
        private readonly string _name;
        private readonly IReadOnlyList<Field> _fields;

        protected Definition(string name, IReadOnlyList<Field> fields)
        {
            _name = name;
            _fields = fields;
        }

        public string GetName() => _name;

        public IReadOnlyList<Field> GetFields() => _fields;
    }

    public class TableDefinition : Definition
    {
        public TableDefinition(string name, IReadOnlyList<Field> fields) : base(name, fields)
        {
        }
    }

    public partial class FeatureClassDefinition : TableDefinition
    {
        public FeatureClassDefinition(string name, IReadOnlyList<Field> fields) : base(name, fields)
        {
        }
    }

    public class QueryFilter
    {
        public string WhereClause { get; set; }

        public string PrefixClause { get; set; }

        public string SubFields { get; set; }
    }

    public abstract class Dataset : IDisposable
    {
        private protected readonly Geodatabase _geodatabase;
        private protected readonly string _name;

        private protected Dataset(Geodatabase geodatabase, string name)
        {
            _geodatabase = geodatabase;
            _name = name;
        }

        public string GetName() => _name;

        public Uri GetPath() => new Uri(_geodatabase.GetPath().AbsoluteUri + "/" + _name);

        public Geodatabase GetDatastore() => _geodatabase;

        /// <summary>
        /// Empty because each read opens and closes its own SQLite connection; Pro's Dispose
        /// releases the dataset's native handle.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public partial class Table : Dataset
    {
        private protected readonly List<Field> _fields;

        internal Table(Geodatabase geodatabase, string name, List<Field> fields) : base(geodatabase, name)
        {
            _fields = fields;
        }

        internal void Store(Dictionary<string, object> values)
        {
            var oid = _fields.First(f => f.FieldType == FieldType.OID).Name;
            // Geometry values and the OID are left out of the UPDATE, so an edited shape is not
            // saved, unlike Pro, where Store also writes a changed shape.
            var columns = values.Keys.Where(k => !k.Equals(oid, StringComparison.OrdinalIgnoreCase) && !(values[k] is ArcGIS.Core.Geometry.Geometry)).ToList();
            using var connection = _geodatabase.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE " + Geodatabase.Quote(_name) + " SET " +
                string.Join(", ", columns.Select((c, i) => Geodatabase.Quote(c) + " = $p" + i)) + " WHERE " + Geodatabase.Quote(oid) + " = $oid";
            for (int i = 0; i < columns.Count; i++)
                command.Parameters.AddWithValue("$p" + i, values[columns[i]] ?? DBNull.Value);
            command.Parameters.AddWithValue("$oid", values[oid]);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// useRecyclingCursor is ignored: all rows are read at once and each gets its own Row
        /// object, whereas Pro's recycling cursor reuses one Row on every MoveNext.
        /// </summary>
        public RowCursor Search(QueryFilter queryFilter = null, bool useRecyclingCursor = true)
        {
            string columns = string.IsNullOrEmpty(queryFilter?.SubFields) || queryFilter.SubFields == "*" ? "*" : queryFilter.SubFields;
            string sql = "SELECT " + (queryFilter?.PrefixClause ?? string.Empty) + " " + columns + " FROM " + Geodatabase.Quote(_name);
            if (!string.IsNullOrEmpty(queryFilter?.WhereClause)) sql += " WHERE " + queryFilter.WhereClause;
            var rows = new List<Row>();
            using (var connection = _geodatabase.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        if (value is string text && _fields.Any(f => f.FieldType == FieldType.Geometry && f.Name.Equals(reader.GetName(i), StringComparison.OrdinalIgnoreCase)))
                            value = new ArcGIS.Core.Geometry.Geometry(text);
                        values[reader.GetName(i)] = value;
                    }
                    rows.Add(this is FeatureClass ? new Feature(this, values) : new Row(this, values));
                }
            }
            return new RowCursor(rows);
        }
    }

    public class FeatureClass : Table
    {
        internal FeatureClass(Geodatabase geodatabase, string name, List<Field> fields) : base(geodatabase, name, fields)
        {
        }

        public new FeatureClassDefinition GetDefinition() => new FeatureClassDefinition(GetName(), _fields) { Owner = this };

        /// <summary>The shapes in the shape field, row by row (the definition's shape type and the layer's extent read them).</summary>
        internal IEnumerable<ArcGIS.Core.Geometry.Geometry> Shapes()
        {
            string shapeField = GetDefinition().GetShapeField();
            using RowCursor cursor = Search(null, false);
            while (cursor.MoveNext())
                if (cursor.Current[shapeField] is ArcGIS.Core.Geometry.Geometry shape)
                    yield return shape;
        }
    }

    public class Row : IDisposable
    {
        private readonly Table _table;
        private readonly Dictionary<string, object> _values;

        internal Row(Table table, Dictionary<string, object> values)
        {
            _table = table;
            _values = values;
        }

        public object this[string fieldName]
        {
            get => _values.TryGetValue(fieldName, out var value) ? value : null;
            set => _values[fieldName] = value;
        }

        /// <summary>Writes the row's values back to its table.</summary>
        public void Store() => _table.Store(_values);

        public void Dispose()
        {
        }
    }

    public class Feature : Row
    {
        internal Feature(Table table, Dictionary<string, object> values) : base(table, values)
        {
        }
    }

    public class RowCursor : IDisposable
    {
        private readonly List<Row> _rows;
        private int _position = -1;

        internal RowCursor(List<Row> rows)
        {
            _rows = rows;
        }

        public Row Current => _position >= 0 && _position < _rows.Count ? _rows[_position] : null;

        public bool MoveNext() => ++_position < _rows.Count;

        public void Dispose()
        {
        }
    }
}
