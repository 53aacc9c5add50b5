/*
 * Holds the settings that every part of EmdsMainView shares and builds the view itself. The static
 * properties hold the database kind, the master geodatabase, the project and log paths, the
 * current selections, the symbology and the log, so every instance of the view sees the same
 * values. The constructor loads the project tree from the app settings into ProjectTree and
 * subscribes the view to project deletions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ArcGIS.Core.Data;
using EmdsForArcGisPro3.Engines;
using EmdsForArcGisPro3.Models;
using Serilog;

namespace EmdsForArcGisPro3
{
    /// <summary>
    /// The state of EmdsMainView that its other pieces read and write.
    /// </summary>
    public partial class EmdsMainView : UserControl
    {
        public static Guid ProjectOid { get; set; }
        public static bool IsSpatialLite { get; set; } = true;
        public static bool IsAssessmentRaster { get; set; }
        public static bool UseBorders { get; set; } = true;
        public static bool IsSqlExpress { get; set; }
        public static bool IsSqlServer { get; set; }
        public static bool IsSqlLocalDb { get; set; }
        public static bool IsLargeDataSet { get; set; }
        public static bool HasVectorLayers { get; set; }
        public static long FeatureCount { get; set; }
        public static Geodatabase MasterWorkspace { get; set; }
        public static string MasterGeodatabaseFileName { get; set; } = string.Empty;
        public static string MasterGeodatabaseSdeFile { get; set; } = string.Empty;
        public static string MasterGeodatabaseWorkspacePath { get; set; } = string.Empty;
        public static string MasterOverlayName { get; set; } = string.Empty;
        public static string ForcedDatabaseTypeName { get; set; } = string.Empty;
        public static string ProjectName { get; set; } = string.Empty;
        public static string ProjectPath { get; set; } = string.Empty;
        public static string CurrentAssessment { get; set; } = string.Empty;
        public static string CurrentAnalysis { get; set; } = string.Empty;
        public static string CurrentScenario { get; set; } = string.Empty;
        /// <summary>
        /// Fifteen comma-separated numbers that the portfolio step reads as red, green and blue
        /// triples, taking items 0 to 2 and 12 to 14; LoadProjectTree replaces this value only with
        /// a list of at least 15 items.
        /// </summary>
        public static string CurrentSymbology { get; set; } = "215,25,28,253,174,97,255,255,191,166,217,106,26,150,65";
        public static string PreviousMessage { get; set; } = string.Empty;
        /// <summary>
        /// Keys here are matched without regard to case, while the two tag dictionaries below use
        /// the default case-sensitive comparer.
        /// </summary>
        public static Dictionary<string, string> PreviousResults { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static Dictionary<string, string> CurrentProjectTag { get; set; } = new Dictionary<string, string>();
        public static Dictionary<string, string> CurrentAssessmentTag { get; set; } = new Dictionary<string, string>();
        public static DatabaseServices.Project CurrentProject { get; set; }
        public static List<LayerInfo> BaseLayerArray { get; set; } = new List<LayerInfo>();
        /// <summary>
        /// Ends with a separator, so a file name can be appended directly.
        /// </summary>
        public static string EmdsProjectsDirectory { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Emds9_Projects") + Path.DirectorySeparatorChar;
        public static string TempDirectory { get; set; } = Path.GetTempPath();
        /// <summary>
        /// Built by string concatenation with backslashes, so it always ends with one.
        /// </summary>
        public static string LogDirectory { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"\Emds9_Projects\logs\";
        // Written where ViewLogsButton reads the logs (declared after LogDirectory, whose value it takes).
        public static ILogger Log { get; } = new LoggerConfiguration()
            .WriteTo.File(LogDirectory + "trackingAPro.txt", rollingInterval: RollingInterval.Day)
            .CreateLogger();

        private string _masterEmdsDataName = string.Empty;
        private List<EmdsTreeViewItem> projectItems = new List<EmdsTreeViewItem>();

        private Random Random { get; } = new Random();

        public EmdsServices Services { get; } = new EmdsServices();

        /// <summary>
        /// Shows or hides the ProjectProgress control directly.
        /// </summary>
        public Visibility ProgressVisibility
        {
            get => ProjectProgress.Visibility;
            set => ProjectProgress.Visibility = value;
        }

        // Raised by the window that deletes projects (SampleWindow), so that the tree drops them.
        internal static event Action<Guid> ProjectDeleted;

        /// <summary>
        /// With no subscribers this does nothing; each view constructed subscribes in its
        /// constructor, so every live view gets the id.
        /// </summary>
        internal static void OnProjectDeleted(Guid projectId) => ProjectDeleted?.Invoke(projectId);

        public EmdsMainView()
        {
            // The named controls exist only after InitializeComponent, and LoadProjectTree sets
            // ProjectTree.ItemsSource.
            InitializeComponent();
            LoadProjectTree();
            ProjectDeleted += RemoveProjectNode;
        }

        // The app settings keep the tree of every project as JSON (Services.UpdateProjectTree; its root is the "mainProject" node),
        // the projects' directory and the symbology colours.
        private void LoadProjectTree()
        {
            // Any failure is logged with its message only; whatever was read before the failure is
            // kept.
            try
            {
                Dictionary<string, string> settings = Services.RetrieveAppSettings();
                if (settings.TryGetValue("EmdsProjectTree", out string tree) && !string.IsNullOrEmpty(tree))
                    projectItems = JsonSerializer.Deserialize<List<EmdsTreeViewItem>>(tree);
                if (settings.TryGetValue("DefaultDataProjectDirectory", out string directory) && !string.IsNullOrEmpty(directory))
                    EmdsProjectsDirectory = directory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                // A null value or one with fewer than 15 items keeps the current symbology.
                if (settings.TryGetValue("GeneralSymbology", out string symbology) && symbology?.Split(',').Length >= 15)
                    CurrentSymbology = symbology;
            }
            catch (Exception ex)
            {
                Log.Error("Error reading the project tree: " + ex.Message);
            }
            // When no tree was read, the tree starts with a single root node "EMDS Projects" with
            // treeId 1 and node type mainProject.
            if (projectItems.Count == 0)
                projectItems.Add(new EmdsTreeViewItem(1, 0, "EMDS Projects", new Dictionary<string, string> { { "treeId", "1" }, { "nodeType", "mainProject" } }, "mainProject"));
            ProjectTree.ItemsSource = projectItems;
        }
    }
}
