// Stands in for ArcGIS.Desktop.Mapping (ArcGIS Pro SDK): maps, their layers and group layers, the active map view,
// the layer, map, symbol and colour factories. A map is a plain list of layers; a feature layer reads its feature
// class; a renderer or symbol is kept as given, for Pro would draw it.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;

namespace ArcGIS.Desktop.Mapping
{
    public enum MapType { Map, Scene }

    public enum MapViewingMode { Map, SceneGlobal, SceneLocal }

    public enum SimpleFillStyle { Solid, Null, Horizontal, Vertical, ForwardDiagonal, BackwardDiagonal, Cross, DiagonalCross }

    public enum SimpleLineStyle { Solid, Dash, Dot, DashDot, DashDotDot, Null }

    public enum SimpleMarkerStyle { Circle, Square, Cross, X, Diamond, Triangle, Star, Hexagon, Pentagon, Octagon }

    public interface ILayerContainer
    {
        IReadOnlyList<Layer> Layers { get; }
    }

    public interface ILayerContainerEdit : ILayerContainer
    {
    }

    public abstract class Layer
    {
        public string Name { get; set; }

        public bool IsVisible { get; set; } = true;

        public virtual CIMDataConnection GetDataConnection() => null;
    }

    public class FeatureLayer : Layer
    {
        private readonly FeatureClass _featureClass;
        private CIMRenderer _renderer;

        internal FeatureLayer(FeatureClass featureClass)
        {
            _featureClass = featureClass;
        }

        public FeatureClass GetFeatureClass() => _featureClass;

        public Table GetTable() => _featureClass;

        public override CIMDataConnection GetDataConnection() => _featureClass.GetDataConnection();

        public void SetRenderer(CIMRenderer renderer) => _renderer = renderer;

        /// <summary>The extent of the layer's shapes.</summary>
        public Envelope QueryExtent(bool bSelectionOnly = false) => Envelope.Of(_featureClass.Shapes());
    }

    public class RasterLayer : Layer
    {
        private readonly Raster _raster;

        internal RasterLayer(Raster raster)
        {
            _raster = raster;
        }

        public Raster GetRaster() => _raster;

        /// <summary>
        /// The workspace string here is the bare folder path, while Pro writes a geodatabase
        /// workspace as DATABASE=path. Open in LayerFactory strips that prefix, so both forms are
        /// read.
        /// </summary>
        public override CIMDataConnection GetDataConnection() =>
            new CIMStandardDataConnection { WorkspaceConnectionString = _raster.GetRasterDataset().GetPath().LocalPath, Dataset = _raster.GetRasterDataset().GetName() };
    }

    public class GroupLayer : Layer, ILayerContainerEdit
    {
        internal List<Layer> Children { get; } = new List<Layer>();

        public IReadOnlyList<Layer> Layers => Children;
    }

    public class Map : ILayerContainerEdit
    {
        internal List<Layer> Children { get; } = new List<Layer>();

        public string Name { get; internal set; }

        public IReadOnlyList<Layer> Layers => Children;

        public IReadOnlyList<Layer> GetLayersAsFlattenedList()
        {
            var all = new List<Layer>();
            void Add(IEnumerable<Layer> layers)
            {
                foreach (Layer layer in layers)
                {
                    all.Add(layer);
                    if (layer is GroupLayer group) Add(group.Layers);
                }
            }
            Add(Children);
            return all;
        }
    }

    public class MapView
    {
        private Envelope _extent;

        internal MapView(Map map)
        {
            Map = map;
        }

        /// <summary>The view of the map opened last (FrameworkApplication.Panes.CreateMapPaneAsync), or of the project's first map.</summary>
        public static MapView Active { get; internal set; }

        public Map Map { get; }

        public bool DrawingPaused { get; set; }

        /// <summary>
        /// Only a feature layer moves the extent here, and nothing is redrawn. A raster or group
        /// layer keeps the last extent, and the duration is ignored, unlike Pro, which zooms to any
        /// layer's extent.
        /// </summary>
        public bool ZoomTo(Layer layer, TimeSpan? duration = null)
        {
            _extent = (layer as FeatureLayer)?.QueryExtent() ?? _extent;
            return _extent != null;
        }
    }

    public class Camera
    {
    }

    public class MapProjectItem : Item
    {
        private readonly Map _map;

        internal MapProjectItem(Map map) : base(map.Name)
        {
            _map = map;
        }

        public Map GetMap() => _map;
    }

    public class MapFactory
    {
        public static MapFactory Instance { get; } = new MapFactory();

        /// <summary>
        /// The map type and viewing mode are ignored, so a plain map comes back even when a scene
        /// is asked for, unlike Pro.
        /// </summary>
        public Map CreateMap(string name, MapType mapType = MapType.Map, MapViewingMode defaultViewingMode = MapViewingMode.Map)
        {
            var map = new Map { Name = name };
            Project.Current?.AddItem(new MapProjectItem(map));
            return map;
        }
    }

    public class LayerCreationParams
    {
        public string Name { get; set; }

        public bool IsVisible { get; set; } = true;

        internal object Source { get; set; }
    }

    public class FeatureLayerCreationParams : LayerCreationParams
    {
        public FeatureLayerCreationParams(FeatureClass featureClass)
        {
            Source = featureClass;
            Name = featureClass.GetName();
        }

        public FeatureLayerCreationParams(CIMDataConnection dataConnection)
        {
            Source = dataConnection;
        }

        public FeatureLayerCreationParams(Uri featureClassPath)
        {
            string path = featureClassPath.LocalPath;
            int cut = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            Source = new CIMStandardDataConnection { WorkspaceConnectionString = path.Substring(0, cut), Dataset = path.Substring(cut + 1) };
            Name = path.Substring(cut + 1);
        }
    }

    public class RasterLayerCreationParams : LayerCreationParams
    {
        public RasterLayerCreationParams(RasterDataset rasterDataset)
        {
            Source = rasterDataset;
            Name = rasterDataset.GetName();
        }

        public RasterLayerCreationParams(CIMDataConnection dataConnection)
        {
            Source = dataConnection;
        }
    }

    public class LayerFactory
    {
        public static LayerFactory Instance { get; } = new LayerFactory();

        private static Geodatabase Open(CIMStandardDataConnection connection) =>
            new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(connection.WorkspaceConnectionString.Replace("DATABASE=", string.Empty))));

        public T CreateLayer<T>(LayerCreationParams layerParams, ILayerContainerEdit container) where T : Layer
        {
            object source = layerParams.Source;
            if (source is CIMStandardDataConnection connection)
                source = typeof(T) == typeof(RasterLayer) ? Open(connection).OpenDataset<RasterDataset>(connection.Dataset) : Open(connection).OpenDataset<FeatureClass>(connection.Dataset);
            Layer layer = source switch
            {
                FeatureClass featureClass => new FeatureLayer(featureClass),
                RasterDataset raster => new RasterLayer(new Raster(raster)),
                _ => throw new ArgumentException("A layer needs a feature class or a raster dataset.")
            };
            layer.Name = layerParams.Name ?? (source as Dataset)?.ToString();
            layer.IsVisible = layerParams.IsVisible;
            Add(container, layer, int.MaxValue);
            return (T)layer;
        }

        public GroupLayer CreateGroupLayer(ILayerContainerEdit container, int index, string name)
        {
            var group = new GroupLayer { Name = name };
            Add(container, group, index);
            return group;
        }

        private static void Add(ILayerContainerEdit container, Layer layer, int index)
        {
            List<Layer> children = container is Map map ? map.Children : ((GroupLayer)container).Children;
            children.Insert(Math.Min(index, children.Count), layer);
        }
    }

    public static class SymbolExtensionMethods
    {
        public static CIMSymbolReference MakeSymbolReference(this CIMSymbol symbol) => new CIMSymbolReference { Symbol = symbol };
    }

    public class SymbolFactory
    {
        public static SymbolFactory Instance { get; } = new SymbolFactory();

        public CIMStroke ConstructStroke(CIMColor color, double width, SimpleLineStyle lineStyle) =>
            new CIMStroke { Color = color, Width = width, LineStyle = lineStyle.ToString() };

        public CIMLineSymbol ConstructLineSymbol(CIMColor color, double width = 1, SimpleLineStyle lineStyle = SimpleLineStyle.Solid) =>
            new CIMLineSymbol { Stroke = ConstructStroke(color, width, lineStyle) };

        public CIMPointSymbol ConstructPointSymbol(CIMColor color, double size, SimpleMarkerStyle markerStyle) =>
            new CIMPointSymbol { Color = color, Size = size, MarkerStyle = markerStyle.ToString() };

        public CIMPolygonSymbol ConstructPolygonSymbol(CIMColor color, SimpleFillStyle fillStyle, CIMStroke outline) =>
            new CIMPolygonSymbol { FillColor = color, FillStyle = fillStyle.ToString(), Outline = outline };
    }

    public class ColorFactory
    {
        public static ColorFactory Instance { get; } = new ColorFactory();

        public CIMColor BlackRGB => CreateRGBColor(0, 0, 0);

        public CIMColor CreateRGBColor(double red, double green, double blue, double alpha = 100) =>
            new CIMRGBColor { R = red, G = green, B = blue, Alpha = alpha, Values = new[] { red, green, blue, alpha } };
    }
}
