/*
 * Runs a prioritization (CDP) task from start to finish. It finds the assessment's input data and
 * lets the user configure the run in the CreateNewPrioritization wizard. It sends the field
 * mappings to EmdsServices.CalculateCdp, records the result as task metadata and a tree entry, and
 * adds the output to the map with five-class symbology. Each piece of geodatabase or map work runs
 * through QueuedTask.Run as a small helper, and every helper receives the same
 * PrioritizationContext instance, so it can read fields that the main method or an earlier helper
 * filled in. Each QueuedTask and service await uses ConfigureAwait(true), so the code between
 * awaits, which sets the cursor and reads wizard controls, resumes on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using EmdsForArcGisPro3.Engines;
using EmdsForArcGisPro3.Models;
using EmdsForArcGisPro3.Wizards;

namespace EmdsForArcGisPro3
{
	public partial class EmdsMainView : UserControl, IComponentConnector
	{
		/// <summary>
		/// Mutable state passed by reference into each QueuedTask lambda. A helper running on the
		/// ArcGIS Pro worker thread can write a field here, and the main method reads it after the
		/// await returns.
		/// </summary>
		private sealed class PrioritizationContext
		{
			/// <summary>
			/// Starts empty in NewPrioritization and is later passed to CreatePaWizard, so a key
			/// name set by a helper before that call reaches the wizard.
			/// </summary>
			public string PrimaryKeyName;

			/// <summary>
			/// The clicked tree node's Tag dictionary. The keys read from it here are
			/// assessmentName, parentOid, treeId and taskName.
			/// </summary>
			public Dictionary<string, string> parts;

			public string tableShapeName;

			/// <summary>
			/// Set to null before the lookup, then passed to ConvertTableToDataTable to build the
			/// wizard's input table.
			/// </summary>
			public FeatureClass selectedFeatureClass;

			/// <summary>
			/// Filled on the worker thread, then scanned for the entry named main. followed by the
			/// results table name.
			/// </summary>
			public List<string> featureclassList;

			public FeatureClassDefinition fcd;

			/// <summary>
			/// Holds the current candidate name while the loop runs, so OpenSelectedFeatureClass
			/// sees the name that matched.
			/// </summary>
			public string featureclass;

			/// <summary>
			/// Preset to Polygon before ReadShapeType runs. The switch below turns it into the text
			/// shape name that picks the symbol family.
			/// </summary>
			public GeometryType dsType;

			/// <summary>
			/// The tableNames value returned by CalculateCdp, which is reused as the table, alias
			/// and layer name in the metadata call.
			/// </summary>
			public string newOutTableName;

			public string resultsTaskName;

			public FeatureClass PrioritizationFC;

			public RasterLayer PrioritizationRasterLayer;

			/// <summary>
			/// Set to newOutTableName just before CollectInputColumns runs.
			/// </summary>
			public string layerNameToFind;

			/// <summary>
			/// Joined with --- and stored as the output alias.
			/// </summary>
			public List<string> inputColumns;

			public FeatureLayer newLayer;

			public RasterLayer newRasterLayer;

			public string analysisName;

			/// <summary>
			/// Holds five breaks, built for the line, point or polygon case just before the
			/// matching Apply helper runs.
			/// </summary>
			public List<CIMClassBreak> listClassBreaks;
		}

		/// <summary>
		/// isAnalysis chooses which node's Tag supplies the parts dictionary. The method returns
		/// the same completion string whether the wizard is cancelled, the service returns no table
		/// names, or the whole run succeeds.
		/// </summary>
		private async Task<string> NewPrioritization(bool isAnalysis, Guid assessmentOffset, Guid analysisOffset, Guid scenarioOffset, EmdsTreeViewItem SelectedAssessment, EmdsTreeViewItem AnalysisTreeViewItem, int levelID)
		{
			PrioritizationContext context = new PrioritizationContext();
			Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			context.PrimaryKeyName = string.Empty;
			EmdsMainView.IsSpatialLite = true;
			string[] args = new string[] { "\\" };
			int partsLevel = levelID;
			// When isAnalysis is false, the analysis node's Tag replaces the assessment node's.
			// Either dictionary must hold assessmentName, or the indexer throws
			// KeyNotFoundException.
			context.parts = SelectedAssessment.Tag;
			if (!isAnalysis)
			{
				context.parts = AnalysisTreeViewItem.Tag;
			}
			string assessmentName = context.parts["assessmentName"];
			int levelId = partsLevel;
			assessmentName = context.parts["assessmentName"];
			Guid.NewGuid();
			if (context.parts.ContainsKey("parentOid"))
			{
				Guid parentOid = Guid.Parse(context.parts["parentOid"]);
			}
			WindowsIdentity id = WindowsIdentity.GetCurrent();
			(FeatureLayer featureLayer, RasterLayer rasterLayer, bool raster) = await EmdsMainView.GetFeatureOrRasterLayerAsync(assessmentName, scenarioOffset, assessmentOffset, analysisOffset).ConfigureAwait(true);
			FeatureLayer selectedFeature = featureLayer;
			RasterLayer selectedRasterLayer = rasterLayer;
			bool isRaster = raster;
			EmdsMainView.IsAssessmentRaster = isRaster;
			// Default symbol family. Only a matched feature class with a recognised geometry
			// changes it.
			string newShapeType = "Polygon";
			context.tableShapeName = string.Empty;
			string tableName = string.Empty;
			// Both names come from the same three offsets; the final argument picks the input name
			// or the results name.
			string inputTableName = EmdsMainView.GetTableNameByNumbers(assessmentOffset, analysisOffset, scenarioOffset, true);
			string resultsTableName = EmdsMainView.GetTableNameByNumbers(assessmentOffset, analysisOffset, scenarioOffset, false);
			DataTable inputTable = new DataTable();
			context.selectedFeatureClass = null;
			try
			{
				if (EmdsMainView.IsAssessmentRaster)
				{
					inputTable = await EmdsMainView.ConvertRasterTableToDataTable(inputTableName).ConfigureAwait(true);
				}
				else
				{
					context.featureclassList = new List<string>();
					context.fcd = null;
					// The list is loaded first and the names are read second, in two separate
					// worker-thread calls, before the loop reads featureclassList.
					await QueuedTask.Run(() => LoadFeatureClassList(context)).ConfigureAwait(true);
					await QueuedTask.Run(() => GetFeatureClassNames(context)).ConfigureAwait(true);
					// For feature data, the results table also serves as the input, and this
					// reassignment changes the input name handed to the wizard.
					inputTableName = resultsTableName;
					foreach (string featureclass in context.featureclassList)
					{
						context.featureclass = featureclass;
						// This is a case-insensitive match against the main. prefix. For example,
						// a results table Res_7 matches the entry main.res_7. Only the first match
						// is opened, because the loop breaks after it.
						if (featureclass.ToLower() != Convert.ToString(string.Concat("main.", inputTableName.ToLower())))
						{
							continue;
						}
						await QueuedTask.Run(() => OpenSelectedFeatureClass(context)).ConfigureAwait(true);
						// Reset for the matched class, so that if ReadShapeType leaves it
						// unchanged the data is treated as polygons.
						context.dsType = GeometryType.Polygon;
						await QueuedTask.Run(() => ReadShapeType(context)).ConfigureAwait(true);
						// Point and Multipoint give Point, and Polyline gives Line. Unknown keeps
						// the current value, and every other geometry type gives Polygon.
						switch (context.dsType)
						{
							case GeometryType.Point:
							{
								newShapeType = "Point";
								break;
							}
							case GeometryType.Envelope:
							{
								newShapeType = "Polygon";
								break;
							}
							case GeometryType.Multipoint:
							{
								newShapeType = "Point";
								break;
							}
							case GeometryType.Polyline:
							{
								newShapeType = "Line";
								break;
							}
							case GeometryType.Polygon:
							{
								newShapeType = "Polygon";
								break;
							}
							case GeometryType.Multipatch:
							{
								newShapeType = "Polygon";
								break;
							}
							case GeometryType.GeometryBag:
							{
								newShapeType = "Polygon";
								break;
							}
							case GeometryType.Unknown:
							{
								break;
							}
							default:
							{
								newShapeType = "Polygon";
								break;
							}
						}
						await QueuedTask.Run(() => MethodDef(context)).ConfigureAwait(true);
						break;
					}
				}
				string overlayNameLayerToCopy = string.Empty;
				inputTable = await EmdsMainView.ConvertTableToDataTable(context.selectedFeatureClass).ConfigureAwait(true);
			}
			catch (Exception exception)
			{
				// Failures while reading the input are only written to debug output. The wizard
				// still opens with whatever inputTable holds at that point, which may be the empty
				// table created above.
				Exception ex = exception;
				Debug.WriteLine(ex.Message);
			}
			CreateNewPrioritization cpw = this.CreatePaWizard(levelID, inputTableName, resultsTableName, context.PrimaryKeyName);
			cpw.InputDataSet = inputTable;
			bool? dialogResult = cpw.ShowDialog();
			// ShowDialog returns null or false when the dialog is cancelled, and GetValueOrDefault
			// turns both into false, which skips all the work below.
			if (dialogResult.GetValueOrDefault())
			{
				string fieldMappingString = string.Empty;
				StringBuilder fieldBuilder = new StringBuilder();
				// Builds one segment per mapping row in the form
				// DatabaseFieldName---ModelFieldName---ScaleName---MappingID---input----, then
				// appends the display field in lower case and ----PrimaryKey. For example, a row
				// elev, Elevation, s1, 4 with display field Name and key OID gives
				// elev---Elevation---s1---4---input----name----OID.
				foreach (DataRow dr in cpw.DtFieldMappings.Rows)
				{
					fieldBuilder.Append(string.Concat(new object[] { dr["DatabaseFieldName"], "---", dr["ModelFieldName"], "---", Convert.ToString(dr["ScaleName"]), "---", Convert.ToString(dr["MappingID"]), "---input----" }));
				}
				fieldBuilder.Append(cpw.DbFieldNameAsDisplayField.Text.ToLower());
				fieldBuilder.Append(string.Concat("----", cpw.PrimaryKey));
				fieldMappingString = fieldBuilder.ToString();
				// The response must carry both tableNames and outputDataTable, because both are
				// read by indexer and a missing key throws outside any try.
				Dictionary<string, object> response = await EmdsServices.CalculateCdp(EmdsMainView.MasterWorkspace, EmdsMainView.ProjectOid, cpw.TxtAnalysisName.Text, cpw.TxtCdpName.Text, resultsTableName, inputTable, levelID, fieldMappingString, assessmentOffset, new Guid?(analysisOffset), new Guid?(scenarioOffset), false, EmdsMainView.IsAssessmentRaster).ConfigureAwait(true);
				string tablesToImport = Convert.ToString(response["tableNames"]);
				DataTable results = response["outputDataTable"] as DataTable;
				EmdsMainView.UseBorders = cpw.UseBorders;
				// The wait cursor stays until the metadata calls finish. It is reset to Arrow
				// after AddCdpMetadata and again at the end.
				base.Cursor = Cursors.Wait;
				Guid currentAssessmentId = Guid.NewGuid();
				// The selected tree item must be an EmdsTreeViewItem. The new node takes that
				// item's ID as its ParentID and a random int as its own ID.
				EmdsTreeViewItem nodeToAddTo = (EmdsTreeViewItem)this.ProjectTree.SelectedItem;
				EmdsTreeViewItem nodeToAdd = new EmdsTreeViewItem();
				string nodeText = cpw.TxtAnalysisName.Text;
				nodeToAdd.ParentID = nodeToAddTo.ID;
				nodeToAdd.ID = this.Random.Next();
				nodeToAdd.Name = nodeText ?? "";
				context.newOutTableName = tablesToImport;
				Dictionary<string, object> info = new Dictionary<string, object>();
				context.resultsTaskName = cpw.TxtAnalysisName.Text;
				// An empty or null table list skips the metadata, the tree update, the layer
				// creation and the project save.
				if (!string.IsNullOrEmpty(tablesToImport))
				{
					// The returned dictionary supplies TableName, AliasName, ProvenanceID and
					// WorkflowTaskID. The last two are parsed as GUIDs by the alias and metadata
					// calls below.
					info = this.SaveNewTaskMetadata(EmdsMainView.ProjectOid, assessmentOffset, analysisOffset, scenarioOffset, cpw.TxtAnalysisName.Text, id, cpw.TxtCdpName.Text, context.newOutTableName, context.newOutTableName, context.newOutTableName, resultsTableName, resultsTableName, resultsTableName, resultsTableName, resultsTableName, "cdpModel", DateTime.Now, DateTime.Now, this._masterEmdsDataName, resultsTableName, context.newOutTableName, string.Empty, cpw.TxtComments.RtfText, "ran cdp", "CDP", info);
					object newTableName = info["AliasName"];
					EmdsMainView.PreviousMessage = string.Empty;
					EmdsMainView.PreviousResults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					nodeToAdd.Name = nodeText ?? "";
					// The Tag's treeId must parse as an int; it is passed to AddTaskToNodeTree as
					// the parent id.
					int parentId = Convert.ToInt32(context.parts["treeId"]);
					JsonSerializerOptions options = new JsonSerializerOptions()
					{
						WriteIndented = true
					};
					string layerToAdd = string.Concat("Priority Scores for ", cpw.TxtAnalysisName.Text);
					this.AddTaskToNodeTree(isAnalysis, assessmentOffset, parentId, cpw.TxtAnalysisName.Text, levelId, info, "cdp", Convert.ToString(info["TableName"]), Convert.ToString(info["AliasName"]), layerToAdd, new List<string>()
					{
						"cdp"
					});
					// Serialized after AddTaskToNodeTree, so the snapshot includes the new task.
					// It is sent to UpdateProjectTree only at the end, after the layers are added.
					string sTemp = JsonSerializer.Serialize<List<EmdsTreeViewItem>>(this.projectItems, options);
					// The alias and metadata services receive the assessment offset as the
					// assessment ID.
					currentAssessmentId = assessmentOffset;
					context.PrioritizationFC = null;
					context.PrioritizationRasterLayer = null;
					if (!EmdsMainView.IsAssessmentRaster)
					{
						// Errors in this block are only logged, and the metadata and layer steps
						// below still run.
						try
						{
							IReadOnlyList<string> parts2 = await QueuedTask.Run(() => GetResultLayerNames(context)).ConfigureAwait(true);
							context.layerNameToFind = context.newOutTableName;
							context.inputColumns = new List<string>();
							await QueuedTask.Run(() => CollectInputColumns(context)).ConfigureAwait(true);
							// Both aliases use cpw.AliasString. The output alias value is the
							// collected input columns joined by ---, so columns a, b and c become
							// a---b---c.
							this.Services.AddAlias(EmdsMainView.ProjectOid, currentAssessmentId, Guid.Parse(Convert.ToString(info["ProvenanceID"])), Guid.Parse(Convert.ToString(info["WorkflowTaskID"])), cpw.AliasString, "analysis", cpw.AliasString);
							this.Services.AddOutputAlias(EmdsMainView.ProjectOid, currentAssessmentId, Guid.Parse(Convert.ToString(info["ProvenanceID"])), Guid.Parse(Convert.ToString(info["WorkflowTaskID"])), cpw.AliasString, "analysis", string.Join("---", context.inputColumns.ToArray<string>()));
						}
						catch (Exception exception2)
						{
							Exception ex = exception2;
							Debug.WriteLine(ex.Message);
						}
					}
					Debug.WriteLine(layerToAdd);
					// Convert.ToString on the nullable IsChecked gives DrawBorders:True or
					// DrawBorders:False, or DrawBorders: with nothing after it when the box is
					// indeterminate.
					string misc = string.Concat("DrawBorders:", Convert.ToString(cpw.ChkDrawBorders.IsChecked));
					// This call sits outside the try above, so a ProvenanceID or WorkflowTaskID
					// that is not a GUID throws here.
					this.Services.AddCdpMetadata(EmdsMainView.ProjectOid, currentAssessmentId, Guid.Parse(Convert.ToString(info["ProvenanceID"])), Guid.Parse(Convert.ToString(info["WorkflowTaskID"])), resultsTableName, cpw.TxtAnalysisName.Text, cpw.DbFieldNameAsDisplayField.Text, misc);
					base.Cursor = Cursors.Arrow;
					string featureClassNameToUse = context.newOutTableName;
					new Uri(string.Concat(EmdsMainView.MasterGeodatabaseFileName, "\\", featureClassNameToUse.ToLower()));
					context.newLayer = null;
					context.newRasterLayer = null;
					EmdsMainView.CurrentAnalysis = cpw.TxtAnalysisName.Text;
					context.analysisName = cpw.TxtAnalysisName.Text;
					if (EmdsMainView.IsAssessmentRaster)
					{
						// The raster result uses the layer file embedded as
						// EmdsForArcGisPro3.pa.lyr. If that resource is absent, the stream is null
						// and the StreamReader constructor throws.
						Assembly executingAssembly = Assembly.GetExecutingAssembly();
						string lines2 = string.Empty;
						using (StreamReader textReader = new StreamReader(executingAssembly.GetManifestResourceStream("EmdsForArcGisPro3.pa.lyr")))
						{
							lines2 = textReader.ReadToEnd();
						}
						// TempDirectory must end with a path separator, because pa.lyr is appended
						// to it directly. Any copy from an earlier run is removed before the
						// embedded text is written.
						if (File.Exists(string.Concat(EmdsMainView.TempDirectory, "pa.lyr")))
						{
							File.Delete(string.Concat(EmdsMainView.TempDirectory, "pa.lyr"));
						}
						File.WriteAllText(string.Concat(EmdsMainView.TempDirectory, "pa.lyr"), lines2);
						// A taskName key in the Tag selects the task-group helper; without it, the
						// map helper runs.
						if (context.parts.ContainsKey("taskName"))
						{
							await QueuedTask.Run(() => AddRasterResultToTaskGroup(context)).ConfigureAwait(true);
						}
						else
						{
							await QueuedTask.Run(() => AddRasterResultToMap(context)).ConfigureAwait(true);
						}
					}
					else
					{
						if (context.parts.ContainsKey("taskName"))
						{
							await QueuedTask.Run(() => AddFeatureResultToTaskGroup(context)).ConfigureAwait(true);
						}
						else
						{
							await QueuedTask.Run(() => AddFeatureResultToMapAsync(context)).ConfigureAwait(true);
						}
						if (newShapeType == "Line")
						{
							string[] colorsToUse = EmdsMainView.CurrentSymbology.Split(',', StringSplitOptions.None);
							CIMStroke outline = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.BlackRGB, 0.5, SimpleLineStyle.Solid);
							if (!cpw.UseBorders)
							{
								outline = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.BlackRGB, 0, SimpleLineStyle.Solid);
							}
							// Upper bounds 0.2, 0.4, 0.6, 0.8 and 1.1 split scores into five
							// classes. For example, a score of 0.5 is above 0.4 and at most 0.6,
							// so it gets the third colour. The last bound of 1.1 lies above 1.0,
							// so a score of exactly 1.0 stays inside the top class. Line symbols
							// are solid, width 1 and alpha 100.
							context.listClassBreaks = new List<CIMClassBreak>(5)
							{
								new CIMClassBreak()
								{
									Symbol = SymbolFactory.Instance.ConstructLineSymbol(ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colorsToUse[0]), Convert.ToDouble(colorsToUse[1]), Convert.ToDouble(colorsToUse[2]), 100), 1, SimpleLineStyle.Solid).MakeSymbolReference(),
									UpperBound = 0.2,
									Label = "Very Low"
								},
								new CIMClassBreak()
								{
									Symbol = SymbolFactory.Instance.ConstructLineSymbol(ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colorsToUse[3]), Convert.ToDouble(colorsToUse[4]), Convert.ToDouble(colorsToUse[5]), 100), 1, SimpleLineStyle.Solid).MakeSymbolReference(),
									UpperBound = 0.4,
									Label = "Low"
								},
								new CIMClassBreak()
								{
									Symbol = SymbolFactory.Instance.ConstructLineSymbol(ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colorsToUse[6]), Convert.ToDouble(colorsToUse[7]), Convert.ToDouble(colorsToUse[8]), 100), 1, SimpleLineStyle.Solid).MakeSymbolReference(),
									UpperBound = 0.6,
									Label = "Moderate"
								},
								new CIMClassBreak()
								{
									Symbol = SymbolFactory.Instance.ConstructLineSymbol(ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colorsToUse[9]), Convert.ToDouble(colorsToUse[10]), Convert.ToDouble(colorsToUse[11]), 100), 1, SimpleLineStyle.Solid).MakeSymbolReference(),
									UpperBound = 0.8,
									Label = "High"
								},
								new CIMClassBreak()
								{
									Symbol = SymbolFactory.Instance.ConstructLineSymbol(ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colorsToUse[12]), Convert.ToDouble(colorsToUse[13]), Convert.ToDouble(colorsToUse[14]), 100), 1, SimpleLineStyle.Solid).MakeSymbolReference(),
									UpperBound = 1.1,
									Label = "Very High"
								}
							};
							await QueuedTask.Run(() => ApplyLineClassBreaks(context)).ConfigureAwait(true);
						}
						else if (newShapeType == "Point")
						{
							string[] colorsToUse = EmdsMainView.CurrentSymbology.Split(',', StringSplitOptions.None);
							CIMStroke outline = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.BlackRGB, 0.5, SimpleLineStyle.Solid);
							if (!cpw.UseBorders)
							{
								outline = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.BlackRGB, 0, SimpleLineStyle.Solid);
							}
							// Uses the same five bounds and colour triples as the line case, drawn
							// as size-2 cross markers. The middle label here reads Medium.
							context.listClassBreaks = new List<CIMClassBreak>(5)
							{
								new CIMClassBreak()
								{
									Symbol = SymbolFactory.Instance.ConstructPointSymbol(ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colorsToUse[0]), Convert.ToDouble(colorsToUse[1]), Convert.ToDouble(colorsToUse[2]), 100), 2, SimpleMarkerStyle.Cross).MakeSymbolReference(),
									UpperBound = 0.2,
									Label = "Very Low"
								},
								new CIMClassBreak()
								{
									Symbol = SymbolFactory.Instance.ConstructPointSymbol(ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colorsToUse[3]), Convert.ToDouble(colorsToUse[4]), Convert.ToDouble(colorsToUse[5]), 100), 2, SimpleMarkerStyle.Cross).MakeSymbolReference(),
									UpperBound = 0.4,
									Label = "Low"
								},
								new CIMClassBreak()
								{
									Symbol = SymbolFactory.Instance.ConstructPointSymbol(ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colorsToUse[6]), Convert.ToDouble(colorsToUse[7]), Convert.ToDouble(colorsToUse[8]), 100), 2, SimpleMarkerStyle.Cross).MakeSymbolReference(),
									UpperBound = 0.6,
									Label = "Medium"
								},
								new CIMClassBreak()
								{
									Symbol = SymbolFactory.Instance.ConstructPointSymbol(ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colorsToUse[9]), Convert.ToDouble(colorsToUse[10]), Convert.ToDouble(colorsToUse[11]), 100), 2, SimpleMarkerStyle.Cross).MakeSymbolReference(),
									UpperBound = 0.8,
									Label = "High"
								},
								new CIMClassBreak()
								{
									Symbol = SymbolFactory.Instance.ConstructPointSymbol(ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colorsToUse[12]), Convert.ToDouble(colorsToUse[13]), Convert.ToDouble(colorsToUse[14]), 100), 2, SimpleMarkerStyle.Cross).MakeSymbolReference(),
									UpperBound = 1.1,
									Label = "Very High"
								}
							};
							await QueuedTask.Run(() => ApplyPointClassBreaks(context)).ConfigureAwait(true);
						}
						else
						{
							string[] colorsToUse = EmdsMainView.CurrentSymbology.Split(',', StringSplitOptions.None);
							CIMStroke outline = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.BlackRGB, 0.5, SimpleLineStyle.Solid);
							if (!cpw.UseBorders)
							{
								outline = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.BlackRGB, 0, SimpleLineStyle.Solid);
							}
							// Polygons are solid fills that use the outline built above: black 0.5
							// wide, or width 0 when UseBorders is off.
							context.listClassBreaks = new List<CIMClassBreak>(5)
							{
								new CIMClassBreak()
								{
									Symbol = SymbolFactory.Instance.ConstructPolygonSymbol(ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colorsToUse[0]), Convert.ToDouble(colorsToUse[1]), Convert.ToDouble(colorsToUse[2]), 100), SimpleFillStyle.Solid, outline).MakeSymbolReference(),
									UpperBound = 0.2,
									Label = "Very Low"
								},
								new CIMClassBreak()
								{
									Symbol = SymbolFactory.Instance.ConstructPolygonSymbol(ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colorsToUse[3]), Convert.ToDouble(colorsToUse[4]), Convert.ToDouble(colorsToUse[5]), 100), SimpleFillStyle.Solid, outline).MakeSymbolReference(),
									UpperBound = 0.4,
									Label = "Low"
								},
								new CIMClassBreak()
								{
									Symbol = SymbolFactory.Instance.ConstructPolygonSymbol(ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colorsToUse[6]), Convert.ToDouble(colorsToUse[7]), Convert.ToDouble(colorsToUse[8]), 100), SimpleFillStyle.Solid, outline).MakeSymbolReference(),
									UpperBound = 0.6,
									Label = "Medium"
								},
								new CIMClassBreak()
								{
									Symbol = SymbolFactory.Instance.ConstructPolygonSymbol(ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colorsToUse[9]), Convert.ToDouble(colorsToUse[10]), Convert.ToDouble(colorsToUse[11]), 100), SimpleFillStyle.Solid, outline).MakeSymbolReference(),
									UpperBound = 0.8,
									Label = "High"
								},
								new CIMClassBreak()
								{
									Symbol = SymbolFactory.Instance.ConstructPolygonSymbol(ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colorsToUse[12]), Convert.ToDouble(colorsToUse[13]), Convert.ToDouble(colorsToUse[14]), 100), SimpleFillStyle.Solid, outline).MakeSymbolReference(),
									UpperBound = 1.1,
									Label = "Very High"
								}
							};
							await QueuedTask.Run(() => ApplyPolygonClassBreaks(context)).ConfigureAwait(true);
						}
					}
					// The tree snapshot is stored and the ArcGIS Pro project is saved only after
					// the layer work, and only when tables were imported.
					this.Services.UpdateProjectTree(sTemp);
					await Project.Current.SaveAsync().ConfigureAwait(true);
				}
			}
			base.Cursor = Cursors.Arrow;
			// The message box is queued on the dispatcher, and awaiting that operation means the
			// return happens only after the modal box closes.
			await base.Dispatcher.BeginInvoke(new Action(() => MessageBox.Show("Completed CDP Task")), Array.Empty<object>());
			return "Prioritization completed";
		}
	}
}
