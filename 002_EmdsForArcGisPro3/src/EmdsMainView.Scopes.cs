/*
 * Holds the state that the NetWeaver level steps share, as a chain of scopes: each scope points to
 * the one before it, so a layer or renderer step reaches the level, task, node and item through
 * that chain.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Mapping;

namespace EmdsForArcGisPro3
{
    /// <summary>
    /// The fields of the closure scopes of EmdsMainView.MapScopes.cs: a NetWeaver level, its task, node, topic item and layer.
    /// </summary>
    public partial class EmdsMainView : UserControl
    {
        private sealed class LevelScope
        {
            public int levelID;
        }

        private sealed class TaskScope
        {
            public LevelScope levelScope;
        }

        private sealed class NodeScope
        {
            public TaskScope taskScope;
        }

        private sealed class ItemScope
        {
            public string item;
            public NodeScope nodeScope;
        }

        private sealed class LevelLayerScope
        {
            public FeatureLayer newLayer;
            public ItemScope itemScope;
        }

        private sealed partial class LevelRendererScope
        {
            /// <summary>
            /// The renderer reads the class breaks from here and reaches its layer through aia.
            /// </summary>
            public List<CIMClassBreak> listClassBreaks;
            public LevelLayerScope aia;
        }
    }
}
