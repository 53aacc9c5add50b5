using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;

namespace EmdsForArcGisPro3
{
    /// <summary>
    /// The dock pane of Config.daml whose content is EmdsMainView.
    /// </summary>
    internal class EmdsMainViewModel : DockPane
    {
        /// <summary>
        /// Must equal the dock pane id declared in Config.daml, or Find returns nothing.
        /// </summary>
        private const string _dockPaneID = "EmdsForArcGisPro3_EmdsMainView";

        internal static void Show()
        {
            DockPane pane = FrameworkApplication.DockPaneManager.Find(_dockPaneID);
            // When the pane is not found, the click does nothing.
            pane?.Activate();
        }
    }

    /// <summary>
    /// The ribbon button that shows the dock pane.
    /// </summary>
    internal class EmdsMainView_ShowButton : Button
    {
        protected override void OnClick()
        {
            EmdsMainViewModel.Show();
        }
    }
}
