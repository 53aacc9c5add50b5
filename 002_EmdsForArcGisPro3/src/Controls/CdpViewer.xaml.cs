/*
 * Builds a horizontal row of white bold labels in MainInfo: a "Root" label, then one "Level n"
 * label for each further hierarchy level, loading the model by ModelName when no CdpManager was
 * assigned.
 */
using EmdsForArcGisPro3.Models;
using System;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml.Serialization;


namespace EmdsForArcGisPro3.Controls
{
    public partial class CdpViewer : UserControl
    {
        public CdpViewer()
        {
            InitializeComponent();
        }

        public string ModelName { get; set; }
        public CdpxFormat CdpManager { get; set; }

        public void InitViewer()
        {
            MainInfo.Orientation = Orientation.Horizontal;

            MainInfo.Children.Clear();

            Label root = new Label();

            root.Content = "Root";
            root.FontSize = 16;
            root.FontWeight = System.Windows.FontWeights.Bold;
            root.Margin = new System.Windows.Thickness(5);
            root.Foreground = System.Windows.Media.Brushes.White;

            MainInfo.Children.Add(root);

            // ModelName must be set before the first call when CdpManager is null, and the loaded
            // model is kept, so later calls reuse it.
            if (CdpManager == null)
                CdpManager = CdpxFormat.LoadFromXml(ModelName);

            if (CdpManager.HLevels.HLevelsCount > 1)
            {
                // Root stands for the first level, so a count of 3 yields Root, Level 1 and Level
                // 2, and a count of 1 yields Root alone.
                for (int i = 1; i < CdpManager.HLevels.HLevelsCount; i++)
                {
                    Label l = new Label();

                    l.Content = "Level " + Convert.ToString(i);
                    l.FontSize = 16;
                    l.FontWeight = System.Windows.FontWeights.Bold;
                    l.Margin = new System.Windows.Thickness(5);
                    l.Foreground = System.Windows.Media.Brushes.White;

                    MainInfo.Children.Add(l);
                }
            }
        }
    }
}
