/*
 * These nested classes each hold the state for one ArcGIS Pro step and link to the scope whose
 * result they read, so one step's output (an opened feature class, a created layer) becomes the
 * next step's input. Feature-class scopes load workspace definitions, open a named dataset into a
 * shared FeatureClass field, then read its shape type or field names. Prioritization and portfolio
 * scopes open output tables from MasterWorkspace and add them as layers to the active map.
 * Renderer scopes then set a manual graduated-color class-breaks renderer from a prepared break
 * list on those layers, so the layer must exist before the renderer is applied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using EmdsForArcGisPro3.Wizards;
using FeatureClass = ArcGIS.Core.Data.FeatureClass;

namespace EmdsForArcGisPro3
{
    /// <summary>
    /// Interaction logic for EmdsMainView.xaml
    /// </summary>
    public partial class EmdsMainView : UserControl
    {
        private sealed partial class LevelRendererScope
        {
            /// <summary>
            /// Builds a manual class-breaks renderer whose field name comes from the level ID and
            /// item, with only spaces replaced: level 3 and item "Soil Quality" give
            /// "nw3__Soil_Quality". The break list is copied to an array here, so later changes to
            /// listClassBreaks do not reach this renderer.
            /// </summary>
            internal void ApplyLevelRenderer()
            {
                var renderer = new CIMClassBreaksRenderer
                {
                    ClassBreakType = ClassBreakType.GraduatedColor,
                    ClassificationMethod = ClassificationMethod.Manual,
                    Field = "nw" + aia.itemScope.nodeScope.taskScope.levelScope.levelID.ToString() + "__" + aia.itemScope.item.Replace(" ", "_"),
                    MinimumBreak = 0d,
                    Breaks = listClassBreaks.ToArray()
                };
                // The layer must already be created; a null aia.newLayer throws here and no
                // renderer is set.
                aia.newLayer.SetRenderer(renderer);
            }
        }

        /// <summary>
        /// Same renderer as the level renderer above, but it reaches the level ID, item and target
        /// layer through levelLayerScope instead.
        /// </summary>
        private sealed class SecondLevelRendererScope
        {
            public List<CIMClassBreak> listClassBreaks;
            public LevelLayerScope levelLayerScope;

            /// <summary>
            /// MinimumBreak 0 makes the first class start at 0, so values below 0 fall outside
            /// every class.
            /// </summary>
            internal void ApplyLevelRenderer()
            {
                var renderer = new CIMClassBreaksRenderer
                {
                    ClassBreakType = ClassBreakType.GraduatedColor,
                    ClassificationMethod = ClassificationMethod.Manual,
                    Field = "nw" + levelLayerScope.itemScope.nodeScope.taskScope.levelScope.levelID.ToString() + "__" + levelLayerScope.itemScope.item.Replace(" ", "_"),
                    MinimumBreak = 0d,
                    Breaks = listClassBreaks.ToArray()
                };
                levelLayerScope.newLayer.SetRenderer(renderer);
            }
        }

        /// <summary>
        /// Shared holder for the currently opened feature class;
        /// FeatureClassOpenScope.OpenFeatureClass fills selectedFeatureClass, and the shape-type
        /// and info readers use it afterwards.
        /// </summary>
        private sealed class FeatureClassScope
        {
            public FeatureClass selectedFeatureClass;
            public string tableShapeName;
            public string PrimaryKeyName;
            public Dictionary<string, string> parts;
            public Action readInfoAction;

            /// <summary>
            /// Needs selectedFeatureClass to be opened first; it stores the shape field and object
            /// ID field names read from the definition.
            /// </summary>
            internal void ReadFeatureClassInfo()
            {
                tableShapeName = selectedFeatureClass.GetDefinition().GetShapeField();
                selectedFeatureClass.GetCount();
                PrimaryKeyName = selectedFeatureClass.GetDefinition().GetObjectIDField();
                // A failure reading the spatial reference is only written to debug output, so the
                // two names above stay set and the method still returns normally.
                try
                {
                    selectedFeatureClass.GetDefinition().GetSpatialReference();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }
            }
        }

        private sealed class FeatureClassListScope
        {
            public IReadOnlyList<FeatureClassDefinition> fcd;
            public List<string> featureclassList;
            public FeatureClassScope featureClassScope;

            /// <summary>
            /// If reading definitions fails, fcd keeps its previous value (null on a first call),
            /// and ListFeatureClassNames would then throw from Select on null.
            /// </summary>
            internal void LoadDefinitions()
            {
                try
                {
                    fcd = MasterWorkspace.GetDefinitions<FeatureClassDefinition>();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }
            }

            /// <summary>
            /// Replaces featureclassList with a new list of names each call, in the order the
            /// workspace returned the definitions.
            /// </summary>
            internal List<string> ListFeatureClassNames() => featureclassList = fcd.Select(x => x.GetName()).ToList();
        }

        private sealed class PriorityRendererScope
        {
            public List<CIMClassBreak> listClassBreaks;
            public PrioritizationScope prioritizationScope;

            /// <summary>
            /// Renders the PriorityScores field with the first class starting at 0.
            /// </summary>
            internal void ApplyPriorityRenderer()
            {
                var renderer = new CIMClassBreaksRenderer
                {
                    ClassBreakType = ClassBreakType.GraduatedColor,
                    ClassificationMethod = ClassificationMethod.Manual,
                    Field = "PriorityScores",
                    MinimumBreak = 0d,
                    Breaks = listClassBreaks.ToArray()
                };
                prioritizationScope.newLayer.SetRenderer(renderer);
            }
        }

        private sealed class SignedPriorityRendererScope
        {
            public List<CIMClassBreak> listClassBreaks;
            public PrioritizationScope prioritizationScope;

            /// <summary>
            /// MinimumBreak -10 makes the first class start at -10, so negative priority scores
            /// down to -10 fall inside the break range.
            /// </summary>
            internal void ApplyPriorityRenderer()
            {
                var renderer = new CIMClassBreaksRenderer
                {
                    ClassBreakType = ClassBreakType.GraduatedColor,
                    ClassificationMethod = ClassificationMethod.Manual,
                    Field = "PriorityScores",
                    MinimumBreak = -10d,
                    Breaks = listClassBreaks.ToArray()
                };
                prioritizationScope.newLayer.SetRenderer(renderer);
            }
        }

        private sealed class FeatureClassOpenScope
        {
            public string featureclass;
            public FeatureClassListScope listScope;

            /// <summary>
            /// Stores the opened dataset in the shared FeatureClassScope as well as returning it;
            /// listScope and its featureClassScope must be non-null.
            /// </summary>
            internal FeatureClass OpenFeatureClass() => listScope.featureClassScope.selectedFeatureClass = MasterWorkspace.OpenDataset<FeatureClass>(featureclass);
        }

        private sealed class ShapeTypeScope
        {
            public GeometryType dsType;
            public FeatureClassOpenScope openScope;

            /// <summary>
            /// Reads from the feature class stored by OpenFeatureClass, so call that first or this
            /// throws on a null reference.
            /// </summary>
            internal GeometryType ReadShapeType() => dsType = openScope.listScope.featureClassScope.selectedFeatureClass.GetDefinition().GetShapeType();
        }

        private sealed class OutputTableScope
        {
            public string newOutTableName;
            public string resultsTaskName;
            public FeatureClassScope featureClassScope;

            /// <summary>
            /// Returns the selected feature class, the workspace folder and the output name as a
            /// geoprocessing value array in that order; the combined path is only printed to the
            /// console.
            /// </summary>
            internal IReadOnlyList<string> MakeExportParameters()
            {
                string outputPath = Path.Combine(MasterWorkspace.GetPath().LocalPath, newOutTableName);
                Console.WriteLine(outputPath);
                return ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.MakeValueArray(featureClassScope.selectedFeatureClass, MasterWorkspace.GetPath().LocalPath, newOutTableName);
            }
        }

        private sealed class PrioritizationScope
        {
            public FeatureClass PrioritizationFC;
            public RasterLayer PrioritizationRasterLayer;
            public RasterLayer newRasterLayer;
            public FeatureLayer newLayer;
            public string analysisName;
            public OutputTableScope outputScope;

            /// <summary>
            /// Creates a second layer on the same data as PrioritizationRasterLayer by reusing its
            /// data connection, then copies symbology from pa.lyr.
            /// </summary>
            internal void AddRasterLayer()
            {
                CIMDataConnection dataConnection = PrioritizationRasterLayer.GetDataConnection();
                var creationParams = new RasterLayerCreationParams(dataConnection);
                newRasterLayer = LayerFactory.Instance.CreateLayer<RasterLayer>(creationParams, MapView.Active.Map);
                // Plain concatenation, so TempDirectory must end with a path separator for the
                // file name to land inside it.
                string symbologyLayerFile = TempDirectory + "pa.lyr";
                IReadOnlyList<string> parameters = ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.MakeValueArray(newRasterLayer, symbologyLayerFile);
                // Result blocks the calling thread until the tool finishes; the flags add the
                // tool's outputs to the map and record the run in history.
                IGPResult result = ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.ExecuteToolAsync("ApplySymbologyFromLayer_management", parameters, null, CancelableProgressor.None, GPExecuteToolFlags.AddOutputsToMap | GPExecuteToolFlags.AddToHistory).Result;
                // When the tool reports warnings, only the message at index 1 is logged.
                if (result.HasWarnings)
                    Debug.WriteLine(result.Messages.ToList()[1].Text);
            }

            internal void AddRasterLayerToActiveMap() => AddRasterLayer();

            /// <summary>
            /// Opens the table named by outputScope.newOutTableName and adds it to the active map
            /// under the default layer name.
            /// </summary>
            internal void AddPrioritizationLayer()
            {
                PrioritizationFC = MasterWorkspace.OpenDataset<FeatureClass>(outputScope.newOutTableName);
                CIMDataConnection dataConnection = PrioritizationFC.GetDataConnection();
                var creationParams = new FeatureLayerCreationParams(dataConnection);
                newLayer = LayerFactory.Instance.CreateLayer<FeatureLayer>(creationParams, MapView.Active.Map);
            }

            /// <summary>
            /// Table statistics for PriorityScores are awaited before the layer is created;
            /// ConfigureAwait(true) resumes on the captured context.
            /// </summary>
            internal async Task AddPrioritizationResultLayerAsync()
            {
                PrioritizationFC = MasterWorkspace.OpenDataset<FeatureClass>(outputScope.newOutTableName);
                CIMDataConnection itemConnection = PrioritizationFC.GetDataConnection();
                await GetTableStatistics(PrioritizationFC, "PriorityScores").ConfigureAwait(true);
                // The layer name adds the task name: resultsTaskName "Run A" gives "CDP Results -
                // Run A".
                var featureLayerParams = new FeatureLayerCreationParams(itemConnection)
                {
                    Name = "CDP Results - " + outputScope.resultsTaskName,
                    IsVisible = true
                };
                newLayer = LayerFactory.Instance.CreateLayer<FeatureLayer>(featureLayerParams, MapView.Active.Map);
            }
        }

        private sealed class ColumnListScope
        {
            public string layerNameToFind;
            public List<string> inputColumns;
            public PrioritizationScope prioritizationScope;

            /// <summary>
            /// Looks for a feature class named "main." plus layerNameToFind, ignoring case:
            /// "Parcels" matches "MAIN.parcels". On a match it opens outputScope.newOutTableName,
            /// not the matched name, and appends its lower-cased field names to inputColumns, which
            /// must already exist. Only the first match is used; with no match inputColumns is left
            /// unchanged.
            /// </summary>
            internal void CollectInputColumns()
            {
                IReadOnlyList<FeatureClassDefinition> definitions = MasterWorkspace.GetDefinitions<FeatureClassDefinition>();
                List<string> featureClassNames = definitions.Select(x => x.GetName()).ToList();
                foreach (string name in featureClassNames)
                {
                    if (name.ToLower() == "main." + layerNameToFind.ToLower())
                    {
                        prioritizationScope.PrioritizationFC = MasterWorkspace.OpenDataset<FeatureClass>(prioritizationScope.outputScope.newOutTableName);
                        FeatureClassDefinition definition = prioritizationScope.PrioritizationFC.GetDefinition();
                        foreach (Field field in definition.GetFields())
                            inputColumns.Add(field.Name.ToLower());
                        break;
                    }
                }
            }
        }

        private sealed class ResultPriorityRendererScope
        {
            public List<CIMClassBreak> listClassBreaks;
            public PrioritizationScope prioritizationScope;

            /// <summary>
            /// Same settings as PriorityRendererScope: PriorityScores field, first class starting
            /// at 0.
            /// </summary>
            internal void ApplyPriorityRenderer()
            {
                var renderer = new CIMClassBreaksRenderer
                {
                    ClassBreakType = ClassBreakType.GraduatedColor,
                    ClassificationMethod = ClassificationMethod.Manual,
                    Field = "PriorityScores",
                    MinimumBreak = 0d,
                    Breaks = listClassBreaks.ToArray()
                };
                prioritizationScope.newLayer.SetRenderer(renderer);
            }
        }

        /// <summary>
        /// Holds the state for building a portfolio: assessment name and IDs, the matching map
        /// layer and its extent, and the opened feature class.
        /// </summary>
        private sealed class PortfolioScope
        {
            public string InputTableName;
            public string assessmentName;
            public FeatureLayer selectedFeature;
            public Envelope currentEnvelope;
            public EmdsMainView view;
            public Guid assessmentOffset;
            public Guid analysisOffset;
            public Guid scenarioOffset;
            public FeatureClass selectedFeatureClass;
            public string tableShapeName;
            public Dictionary<string, string> parts;
            public CreateNewPortfolio pf;
            public Action readShapeFieldAction;

            /// <summary>
            /// InputTableName is set to assessmentName + "__overlay" even when no layer matches; in
            /// that case selectedFeature and currentEnvelope keep their earlier values.
            /// </summary>
            internal void FindOverlayLayer()
            {
                // The flattened list also includes layers nested in group layers, and the first
                // name match, ignoring case, wins.
                IEnumerable<FeatureLayer> featureLayers = MapView.Active.Map.GetLayersAsFlattenedList().OfType<FeatureLayer>();
                InputTableName = assessmentName + "__overlay";
                foreach (FeatureLayer layer in featureLayers)
                {
                    if (layer.Name.ToLower() == assessmentName.ToLower() + "__overlay")
                    {
                        selectedFeature = layer;
                        // false asks for the whole layer's extent, not only its selection.
                        currentEnvelope = selectedFeature.QueryExtent(false);
                        break;
                    }
                }
            }

            internal void FindInputTableLayer()
            {
                // The service result must contain a "TableName" key or the lookup throws; a null
                // value converts to an empty string.
                Dictionary<string, object> tableInfo = view.Services.RetrieveTableNameByNumbers(ProjectOid, assessmentOffset, analysisOffset, scenarioOffset, string.Empty, string.Empty, false, false);
                string tableName = Convert.ToString(tableInfo["TableName"]);
                InputTableName = tableName;
                IEnumerable<FeatureLayer> featureLayers = MapView.Active.Map.GetLayersAsFlattenedList().OfType<FeatureLayer>();
                foreach (FeatureLayer layer in featureLayers)
                {
                    if (layer.Name.ToLower() == tableName.ToLower())
                    {
                        selectedFeature = layer;
                        currentEnvelope = selectedFeature.QueryExtent(false);
                        break;
                    }
                }
            }

            /// <summary>
            /// Needs selectedFeatureClass, which PortfolioFeatureClassOpenScope.OpenFeatureClass
            /// sets through the shared portfolioScope.
            /// </summary>
            internal void ReadShapeFieldName()
            {
                tableShapeName = selectedFeatureClass.GetDefinition().GetShapeField();
                selectedFeatureClass.GetCount();
            }
        }

        private sealed class PortfolioFeatureClassListScope
        {
            public IReadOnlyList<FeatureClassDefinition> fcd;
            public List<string> featureclassList;
            public PortfolioScope portfolioScope;

            /// <summary>
            /// Same pattern as FeatureClassListScope: a failure leaves fcd unchanged and is only
            /// written to debug output.
            /// </summary>
            internal void LoadDefinitions()
            {
                try
                {
                    fcd = MasterWorkspace.GetDefinitions<FeatureClassDefinition>();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }
            }

            internal List<string> ListFeatureClassNames() => featureclassList = fcd.Select(x => x.GetName()).ToList();
        }

        private sealed class PortfolioFeatureClassOpenScope
        {
            public string featureclass;
            public PortfolioFeatureClassListScope listScope;

            /// <summary>
            /// Stores the opened dataset in portfolioScope.selectedFeatureClass so ReadShapeType
            /// and ReadShapeFieldName can use it.
            /// </summary>
            internal FeatureClass OpenFeatureClass() => listScope.portfolioScope.selectedFeatureClass = MasterWorkspace.OpenDataset<FeatureClass>(featureclass);
        }

        private sealed class PortfolioShapeTypeScope
        {
            public GeometryType dsType;
            public PortfolioFeatureClassOpenScope openScope;

            /// <summary>
            /// Call after OpenFeatureClass; otherwise the stored feature class is null and this
            /// throws.
            /// </summary>
            internal GeometryType ReadShapeType() => dsType = openScope.listScope.portfolioScope.selectedFeatureClass.GetDefinition().GetShapeType();
        }

        private sealed class PortfolioLayerScope
        {
            public FeatureLayer newLayer;
            public PortfolioScope portfolioScope;

            /// <summary>
            /// Opens the result table named by portfolioScope.pf, so pf must be set, and adds it as
            /// a visible layer to the active map.
            /// </summary>
            internal void AddPortfolioLayer()
            {
                FeatureClass resultFeatureClass = MasterWorkspace.OpenDataset<FeatureClass>(portfolioScope.pf.ResultTableName);
                LayerCreationParams creationParams = new FeatureLayerCreationParams(resultFeatureClass)
                {
                    IsVisible = true
                };
                newLayer = LayerFactory.Instance.CreateLayer<FeatureLayer>(creationParams, MapView.Active.Map);
            }

            internal void AddPortfolioLayerToActiveMap() => AddPortfolioLayer();
        }

        private sealed class PortfolioRendererScope
        {
            public List<CIMClassBreak> listClassBreaks;
            public PortfolioLayerScope portfolioLayerScope;

            /// <summary>
            /// Renders InPortfolioSort with manual breaks starting at 0; AddPortfolioLayer must
            /// have created newLayer first.
            /// </summary>
            internal void ApplyPortfolioRenderer()
            {
                var renderer = new CIMClassBreaksRenderer
                {
                    ClassBreakType = ClassBreakType.GraduatedColor,
                    ClassificationMethod = ClassificationMethod.Manual,
                    Field = "InPortfolioSort",
                    MinimumBreak = 0d,
                    Breaks = listClassBreaks.ToArray()
                };
                portfolioLayerScope.newLayer.SetRenderer(renderer);
            }
        }

        private sealed partial class SecondPortfolioRendererScope
        {
            /// <summary>
            /// Break list and layer link for the second portfolio renderer, which targets the same
            /// layer as PortfolioRendererScope.
            /// </summary>
            public List<CIMClassBreak> listClassBreaks;
            public PortfolioLayerScope portfolioLayerScope;
        }
    }
}
