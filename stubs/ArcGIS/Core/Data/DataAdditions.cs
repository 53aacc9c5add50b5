// Stands in for more of ArcGIS.Core.Data (ArcGIS Pro SDK): a table's count, definition and data connection;
// a feature class definition's shape and object-id fields and shape type; Geodatabase.GetDefinition; RasterDataset and Raster.
// All read from the SQLite file of the Geodatabase stand-in.
using System;
using System.Linq;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Geometry;

namespace ArcGIS.Core.Data
{
    public partial class Geodatabase
    {
        public T GetDefinition<T>(string name) where T : Definition
        {
            var fields = ReadFields(name);
            if (fields.Count == 0) throw new Exceptions.GeodatabaseTableException("No table named " + name + " in " + _path.LocalPath);
            Definition definition = typeof(T) == typeof(FeatureClassDefinition) ? new FeatureClassDefinition("main." + Unqualify(name), fields) : new TableDefinition("main." + Unqualify(name), fields);
            return (T)definition;
        }
    }

    public partial class Table
    {
        public long GetCount()
        {
            long count = 0;
            using (RowCursor cursor = Search(null, false))
                while (cursor.MoveNext()) count++;
            return count;
        }

        public TableDefinition GetDefinition() => new TableDefinition(_name, _fields);

        public CIMDataConnection GetDataConnection() =>
            new CIMStandardDataConnection { WorkspaceConnectionString = "DATABASE=" + _geodatabase.GetPath().LocalPath, Dataset = _name };
    }

    public partial class FeatureClassDefinition
    {
        internal FeatureClass Owner { get; set; }

        public string GetShapeField() => GetFields().FirstOrDefault(f => f.FieldType == FieldType.Geometry)?.Name;

        public string GetObjectIDField() => GetFields().FirstOrDefault(f => f.FieldType == FieldType.OID)?.Name;

        /// <summary>The type of the first shape stored (Unknown for an empty feature class or one not opened as a dataset).</summary>
        public GeometryType GetShapeType()
        {
            string shapeField = GetShapeField();
            if (Owner == null || shapeField == null) return GeometryType.Unknown;
            return Owner.Shapes().FirstOrDefault()?.GeometryType ?? GeometryType.Unknown;
        }

        /// <summary>The SQLite file keeps no spatial reference that this stand-in reads: null (unknown).</summary>
        public SpatialReference GetSpatialReference() => null;
    }

    public class RasterDataset : Dataset
    {
        internal RasterDataset(Geodatabase geodatabase, string name) : base(geodatabase, name)
        {
        }
    }

    public class Raster
    {
        private readonly RasterDataset _dataset;

        public Raster(RasterDataset dataset)
        {
            _dataset = dataset;
        }

        public RasterDataset GetRasterDataset() => _dataset;
    }
}
