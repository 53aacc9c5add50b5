/*
 * Runs a portfolio task for an analysis node and records it in the project tree. It finds the
 * input table layer, or the overlay layer when no feature was found, and checks that the input
 * table is a "main."-prefixed feature class of the geodatabase. It then opens that feature class,
 * reads its shape field, geometry type and rows, and shows the portfolio wizard with the table's
 * columns. If the wizard is accepted and names a result table, the result layer is added to the
 * map, drawn in two classes, saved as task metadata and added to the tree. Each map or geodatabase
 * step runs through QueuedTask.Run on a scope object, and each scope carries the fields that later
 * steps read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Controls;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using DevExpress.Xpf.Editors;
using EmdsForArcGisPro3.Models;
using EmdsForArcGisPro3.Wizards;
using MessageBox = System.Windows.MessageBox;

namespace EmdsForArcGisPro3
{
    /// <summary>
    /// The portfolio task, through the Portfolio*Scope steps of EmdsMainView.MapScopes.cs.
    /// </summary>
    public partial class EmdsMainView : UserControl
    {
        private async Task RunNewPortfolio(Guid assessmentOffset, Guid analysisOffset, Guid scenarioOffset, EmdsTreeViewItem assessment, EmdsTreeViewItem analysis, int levelId)
        {
            // The scope holds the names, offsets and the analysis node's Tag that the later steps
            // read through it or through the scopes that point back to it.
            PortfolioScope scope = new PortfolioScope
            {
                view = this,
                assessmentName = assessment.Name,
                assessmentOffset = assessmentOffset,
                analysisOffset = analysisOffset,
                scenarioOffset = scenarioOffset,
                parts = analysis.Tag
            };
            await QueuedTask.Run(scope.FindInputTableLayer).ConfigureAwait(true);
            // The overlay layer is searched only when the input table search left selectedFeature
            // null.
            if (scope.selectedFeature == null)
                await QueuedTask.Run(scope.FindOverlayLayer).ConfigureAwait(true);
            PortfolioFeatureClassListScope listScope = new PortfolioFeatureClassListScope { portfolioScope = scope };
            await QueuedTask.Run(listScope.LoadDefinitions).ConfigureAwait(true);
            List<string> featureClasses = await QueuedTask.Run(listScope.ListFeatureClassNames).ConfigureAwait(true);
            PortfolioFeatureClassOpenScope openScope = new PortfolioFeatureClassOpenScope
            {
                listScope = listScope,
                featureclass = featureClasses.FirstOrDefault(x => x.Equals("main." + scope.InputTableName, StringComparison.OrdinalIgnoreCase))
            };
            // Stops before anything is opened or shown when the table is not listed.
            if (openScope.featureclass == null)
            {
                MessageBox.Show("The task path's input table " + scope.InputTableName + " is not in the project's geodatabase.");
                return;
            }
            await QueuedTask.Run(openScope.OpenFeatureClass).ConfigureAwait(true);
            // Runs after the feature class has been opened by openScope.
            await QueuedTask.Run(scope.ReadShapeFieldName).ConfigureAwait(true);
            PortfolioShapeTypeScope shapeScope = new PortfolioShapeTypeScope { openScope = openScope };
            GeometryType shapeType = await QueuedTask.Run(shapeScope.ReadShapeType).ConfigureAwait(true);
            // The same DataTable is passed below as both InputTable and dtInputTable.
            DataTable input = await ConvertTableToDataTable(scope.selectedFeatureClass).ConfigureAwait(true);

            scope.pf = new CreateNewPortfolio
            {
                ProjectId = ProjectOid,
                AssessmentId = assessmentOffset,
                AnalysisId = analysisOffset,
                ScenarioId = scenarioOffset,
                MasterWorkspace = MasterWorkspace,
                CurrrentDataBase = MasterWorkspace,
                MasterGeoDatabaseFileName = MasterGeodatabaseFileName,
                InputTableName = scope.InputTableName,
                InputTable = input,
                dtInputTable = input,
                selectedFeatureClass = scope.selectedFeatureClass,
                initialExtent = scope.currentEnvelope,
                ShapeType = shapeType.ToString(),
                SymbologyColors = CurrentSymbology.Split(',').ToList(),
                MyUniqueGuid = Guid.NewGuid().ToString()
            };
            List<string> columns = input.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToList();
            // All five field pickers get the same list of the input table's column names.
            foreach (ComboBoxEdit combo in new[] { scope.pf.CmbUniqueFieldName, scope.pf.CmbBenefitsField, scope.pf.CmbCostsField, scope.pf.CmbPrioritizationField, scope.pf.CmbFundingCategory })
                combo.ItemsSource = columns;
            scope.pf.InitMe();
            // ShowDialog returns a nullable bool, so only an explicit true goes on; a cancelled
            // wizard or one with no result table name leaves the map and tree unchanged.
            if (scope.pf.ShowDialog() != true || string.IsNullOrEmpty(scope.pf.ResultTableName))
                return;

            PortfolioLayerScope layerScope = new PortfolioLayerScope { portfolioScope = scope };
            await QueuedTask.Run(layerScope.AddPortfolioLayerToActiveMap).ConfigureAwait(true);
            string[] colors = CurrentSymbology.Split(',');
            CIMColor outside = ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colors[0]), Convert.ToDouble(colors[1]), Convert.ToDouble(colors[2]), 100);
            CIMColor inside = ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colors[12]), Convert.ToDouble(colors[13]), Convert.ToDouble(colors[14]), 100);
            PortfolioRendererScope rendererScope = new PortfolioRendererScope
            {
                portfolioLayerScope = layerScope,
                listClassBreaks = await QueuedTask.Run(() => new List<CIMClassBreak>
                {
                    new CIMClassBreak { Symbol = PortfolioSymbol(shapeType, outside).MakeSymbolReference(), UpperBound = 0, Label = "Not in portfolio" },
                    new CIMClassBreak { Symbol = PortfolioSymbol(shapeType, inside).MakeSymbolReference(), UpperBound = double.MaxValue, Label = "In portfolio" }
                }).ConfigureAwait(true)
            };
            await QueuedTask.Run(rendererScope.ApplyPortfolioRenderer).ConfigureAwait(true);

            // Saves the task with the current Windows user and the current time as both time
            // arguments; the returned dictionary supplies the AliasName used for the tree node.
            Dictionary<string, object> info = SaveNewTaskMetadata(ProjectOid, assessmentOffset, analysisOffset, scenarioOffset, scope.pf.TxtAnalysisName.Text, WindowsIdentity.GetCurrent(),
                string.Empty, scope.pf.ResultTableName, scope.pf.ResultTableName, string.Empty, scope.InputTableName, string.Empty, string.Empty, string.Empty, scope.InputTableName,
                "portfolio", DateTime.Now, DateTime.Now, _masterEmdsDataName, scope.InputTableName, scope.pf.ResultTableName, string.Empty, scope.pf.TxtComments.RtfText,
                "ran portfolio", "Portfolio", new Dictionary<string, object>());
            // With no layer added, the node gets an empty layer name.
            AddTaskToNodeTree(false, assessmentOffset, analysis.ID, scope.pf.TxtAnalysisName.Text, levelId, info, "portfolio", scope.pf.ResultTableName,
                Convert.ToString(info["AliasName"]), layerScope.newLayer?.Name ?? string.Empty, new List<string>());
            // Persists the tree after the new node is added.
            SaveProjectTree();
        }

        /// <summary>
        /// Points and multipoints get a 2-point circle and polylines a 1-point solid line; any
        /// other type is drawn as a solid fill whose black outline is 0.5 wide when UseBorders is
        /// set and 0 wide otherwise.
        /// </summary>
        private static CIMSymbol PortfolioSymbol(GeometryType shapeType, CIMColor color) => shapeType switch
        {
            GeometryType.Point or GeometryType.Multipoint => SymbolFactory.Instance.ConstructPointSymbol(color, 2, SimpleMarkerStyle.Circle),
            GeometryType.Polyline => SymbolFactory.Instance.ConstructLineSymbol(color, 1, SimpleLineStyle.Solid),
            _ => SymbolFactory.Instance.ConstructPolygonSymbol(color, SimpleFillStyle.Solid, SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.BlackRGB, UseBorders ? 0.5 : 0, SimpleLineStyle.Solid))
        };
    }
}
