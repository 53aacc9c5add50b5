// Stands in for ArcGIS.Desktop.Framework (ArcGIS Pro SDK): the add-in's Module, DockPane and Button base classes,
// FrameworkApplication (the dock pane manager, map panes) and Dialogs.MessageBox.
// Pro creates the module, dock panes and buttons from Config.daml and finds them by id; nothing registers them here, so none is found.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;

namespace ArcGIS.Desktop.Framework.Contracts
{
    public abstract class PlugIn
    {
        public string Caption { get; set; }
    }

    public abstract class Module : PlugIn
    {
        protected virtual bool Initialize() => true;

        protected virtual bool CanUnload() => true;
    }

    public abstract class DockPane : PlugIn
    {
        public bool IsVisible { get; private set; }

        public void Activate(bool focus = false)
        {
            IsVisible = true;
        }
    }

    public abstract class Button : PlugIn
    {
        protected virtual void OnClick()
        {
        }
    }
}

namespace ArcGIS.Desktop.Framework
{
    public class DockPaneManager
    {
        private readonly Dictionary<string, DockPane> _panes = new Dictionary<string, DockPane>();

        public IEnumerable<DockPane> DockPanes => _panes.Values;

        public DockPane Find(string id) => _panes.TryGetValue(id, out DockPane pane) ? pane : null;
    }

    public class PaneCollection
    {
        public Task<MapView> CreateMapPaneAsync(Map map)
        {
            MapView.Active = new MapView(map);
            return Task.FromResult(MapView.Active);
        }
    }

    public static class FrameworkApplication
    {
        public static DockPaneManager DockPaneManager { get; } = new DockPaneManager();

        public static PaneCollection Panes { get; } = new PaneCollection();
    }
}

namespace ArcGIS.Desktop.Framework.Dialogs
{
    /// <summary>Shows the message with WPF's MessageBox, loaded by name (Pro is a WPF program), or writes it to the console where WPF is absent.</summary>
    public static class MessageBox
    {
        public static object Show(string messageText, string caption = "", Enum button = null, Enum icon = null)
        {
            Type wpf = Type.GetType("System.Windows.MessageBox, PresentationFramework");
            var show = wpf?.GetMethods().FirstOrDefault(m => m.Name == "Show" && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(string), typeof(string) }));
            if (show != null)
                return show.Invoke(null, new object[] { messageText, caption });
            Console.WriteLine((string.IsNullOrEmpty(caption) ? string.Empty : caption + ": ") + messageText);
            return null;
        }
    }
}

namespace ArcGIS.Desktop.Framework.Threading.Tasks
{
    public class CancelableProgressor
    {
        public static CancelableProgressor None { get; } = new CancelableProgressor();
    }
}

namespace ArcGIS.Desktop.Core.Geoprocessing
{
    public static partial class Geoprocessing
    {
        public static System.Threading.Tasks.Task<IGPResult> ExecuteToolAsync(string toolPath, IEnumerable<string> values, IEnumerable<KeyValuePair<string, string>> environments,
            ArcGIS.Desktop.Framework.Threading.Tasks.CancelableProgressor progressor, GPExecuteToolFlags flags) =>
            ExecuteToolAsync(toolPath, values, environments, null, null, flags);
    }
}
