/*
 * Runs the NetWeaver analysis wizard for a node in the EMDS project tree. It first collects the
 * node's tag data and overlay layers, then shows the CreateNewNetWeaverAnalysis dialog. Only if
 * the user confirms does it save the task metadata, aliases and NetWeaver settings through
 * Services, copy the overlay into the output table, add the task to the tree, and add one
 * class-break-rendered layer per selected topic. Map and geodatabase work runs inside
 * QueuedTask.Run, and ConfigureAwait(true) brings each await back to the UI thread for the dialog,
 * splash and field updates. Shared fields such as MasterOverlayName, CurrentAnalysis, UseBorders,
 * FeatureCount and IsLargeDataSet are read and written along the way.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using DevExpress.Mvvm;
using DevExpress.Xpf.Core;
using EmdsForArcGisPro3.Controls;
using EmdsForArcGisPro3.Models;
using EmdsForArcGisPro3.Wizards;
using Serilog;
using GeometryType = ArcGIS.Core.Geometry.GeometryType;
using MessageBox = System.Windows.MessageBox;
using SimpleFillStyle = ArcGIS.Desktop.Mapping.SimpleFillStyle;
using SimpleLineStyle = ArcGIS.Desktop.Mapping.SimpleLineStyle;
using SimpleMarkerStyle = ArcGIS.Desktop.Mapping.SimpleMarkerStyle;

namespace EmdsForArcGisPro3
{
    public partial class EmdsMainView : UserControl
    {
        /// <summary>
        /// Returns false when the dialog is cancelled. isAnalysis chooses which tree item's tag
        /// drives the run. A Guid.Empty scenarioOffset looks up analysis-level overlay layers; any
        /// other value looks up scenario-level ones.
        /// </summary>
        private async Task<bool> RunNewNetWeaverWizard(bool isAnalysis, Guid assessmentOffset, Guid analysisOffset, Guid scenarioOffset, EmdsTreeViewItem AssessmentTreeViewItem, EmdsTreeViewItem AnalysisTreeViewItem, int levelID)
        {
            bool finishedOK = false;
            CreateNewNetWeaverAnalysis newStrategicAnalysis = new CreateNewNetWeaverAnalysis();
            // parts is the tag dictionary of the assessment item, or of the analysis item when
            // isAnalysis is false. Later steps read its assessmentName, treeId, parentOid and
            // taskName keys, and treeId must convert to an int.
            var parts = AssessmentTreeViewItem.Tag;
            if (!isAnalysis)
                parts = AnalysisTreeViewItem.Tag;
            int levelId = levelID;
            string assessmentName = parts["assessmentName"];
            if (parts.ContainsKey("parentOid"))
                Guid.Parse(parts["parentOid"]);
            int ParentId = Convert.ToInt32(parts["treeId"]);

            // IsSpatialLite is forced to true before the flags are copied to the dialog, so the
            // dialog's IsSpatialite is true in both branches of the database-type check below.
            IsSpatialLite = true;
            newStrategicAnalysis.ProjectName = ProjectName;
            newStrategicAnalysis.ProjectOid = ProjectOid;
            newStrategicAnalysis.IsSqlExpress = IsSqlExpress;
            newStrategicAnalysis.IsSqlServer = IsSqlServer;
            newStrategicAnalysis.IsSpatialite = IsSpatialLite;
            newStrategicAnalysis.IsSqlLocalDb = IsSqlLocalDb;
            newStrategicAnalysis.Title = "New Classic EMDS Analysis";
            newStrategicAnalysis.IsLargeDataSet = IsLargeDataSet;
            newStrategicAnalysis.AssessmentName = assessmentName;
            // Builds a default overlay name only when none is set yet; for example, an assessment
            // "Forest Health" gives "Forest_Health__Overlay".
            if (string.IsNullOrEmpty(MasterOverlayName))
                MasterOverlayName = CurrentAssessment.Replace(" ", "_") + "__Overlay";
            newStrategicAnalysis.OverlayName = MasterOverlayName;

            string tableName = string.Empty;
            FeatureLayer selectedFeature = null;
            RasterLayer selectedRasterLayer = null;
            // The layer lookups touch the map, so they run on the ArcGIS Pro main thread through
            // QueuedTask.Run; the results come back through the captured tuple variables.
            if (scenarioOffset == Guid.Empty)
                await QueuedTask.Run(() => { (tableName, selectedFeature, selectedRasterLayer) = FindAnalysisOverlayLayers(assessmentOffset, analysisOffset); }).ConfigureAwait(true);
            else
                await QueuedTask.Run(() => { (tableName, selectedFeature, selectedRasterLayer) = FindScenarioOverlayLayers(assessmentOffset, analysisOffset, scenarioOffset); }).ConfigureAwait(true);

            // When the offset-based lookup finds no feature layer, the lookup is repeated by name
            // using the assessment name and the tag dictionary.
            if (selectedFeature is null)
            {
                if (scenarioOffset == Guid.Empty)
                    await QueuedTask.Run(() => { (tableName, selectedFeature, selectedRasterLayer) = FindAnalysisLayersByName(assessmentName, parts); }).ConfigureAwait(true);
                else
                    await QueuedTask.Run(() => { (tableName, selectedFeature, selectedRasterLayer) = FindScenarioLayersByName(assessmentName, parts, scenarioOffset); }).ConfigureAwait(true);
            }

            MasterGeodatabaseWorkspacePath = MasterGeodatabaseSdeFile;
            Dictionary<string, object> response = this.Services.RetrieveTableNameByNumbers(ProjectOid, assessmentOffset, analysisOffset, scenarioOffset, string.Empty, string.Empty, true, true);
            string overlayNameLayerToCopy = Convert.ToString(response["TableName"]);

            // The overlay feature count is loaded before the next two lines copy IsLargeDataSet
            // and FeatureCount into the dialog, so this order must stay.
            await QueuedTask.Run(() => LoadOverlayFeatureCount(newStrategicAnalysis, selectedFeature, selectedRasterLayer, tableName)).ConfigureAwait(true);

            newStrategicAnalysis.IsLargeDataSet = IsLargeDataSet;
            newStrategicAnalysis.LargestFeatureCount = FeatureCount;

            // Both spellings "FileGDB" and "File GDB" count as a file geodatabase; in that case
            // the dialog is told LocalDB rather than SQL Express, while its SpatiaLite flag keeps
            // the value set above.
            bool isFileGeodatabase = ForcedDatabaseTypeName == "FileGDB" || ForcedDatabaseTypeName == "File GDB";
            if (isFileGeodatabase)
            {
                newStrategicAnalysis.IsSqlExpress = false;
                newStrategicAnalysis.IsSqlLocalDb = true;
            }
            else
            {
                newStrategicAnalysis.IsSqlExpress = IsSqlExpress;
                newStrategicAnalysis.IsSqlLocalDb = IsSqlLocalDb;
                newStrategicAnalysis.IsSpatialite = IsSpatialLite;
            }

            // The splash screen is created here but shown only after the dialog returns true, so a
            // cancelled wizard never displays it.
            Func<Window> createSplash = () => new CustomSplashScreen();
            SplashScreenManager manager = SplashScreenManager.Create(createSplash, new DXSplashScreenViewModel
            {
                IsIndeterminate = true,
                Title = "Completing Netweaver Wizard",
                Subtitle = "Step 1 of 3: Saving the metadata"
            });

            // ShowDialog returning false or null skips all saving and returns finishedOK, which is
            // still false.
            if (newStrategicAnalysis.ShowDialog() == true)
            {
                Dictionary<string, object> resultsString = new Dictionary<string, object>();
                manager.Show(null, WindowStartupLocation.CenterScreen, false, InputBlockMode.None, 700);
                manager.ViewModel.Title = "Completing Netweaver Wizard";
                manager.ViewModel.Subtitle = "Step 1 of 3: Saving the metadata";
                // Invoking an empty action at Render priority lets the dispatcher process pending
                // rendering, so the splash text is painted before the long synchronous work
                // continues on the UI thread.
                Dispatcher.Invoke(() => { }, DispatcherPriority.Render);

                List<string> featuresAddedToMap = new List<string>();
                // wizardError stays null on success; it later decides whether the project is saved
                // and which message is shown.
                string wizardError = null;
                try
                {
                    string topicInformation = SaveToXml(newStrategicAnalysis.SelectedTopics);
                    List<string> itemsNode = new List<string>();
                    UseBorders = newStrategicAnalysis.ChkDisplayGridLines.IsChecked.Value;
                    XmlDocument myDoc = new XmlDocument();
                    myDoc.LoadXml(topicInformation);
                    Dispatcher.Invoke(() => { }, DispatcherPriority.Render);

                    // Collects the first attribute's text of every TreeViewItem element in the
                    // serialized topics, keeping first-seen order and dropping duplicates.
                    foreach (XmlNode s in myDoc.SelectNodes("//TreeViewItem"))
                    {
                        string text = s.Attributes[0].InnerText;
                        if (!itemsNode.Contains(text))
                            itemsNode.Add(text);
                    }

                    // The names are joined with a trailing comma that is then removed; for
                    // example, ["A","B"] gives "A,B," and then "A,B". With no names, Remove(-1)
                    // throws, the exception is only written to debug output, and nodeList stays
                    // empty.
                    StringBuilder finalNodeBuilder = new StringBuilder();
                    foreach (string s in itemsNode)
                        finalNodeBuilder.Append($"{s},");
                    string finalNodeList = finalNodeBuilder.ToString();
                    string nodeList = string.Empty;
                    try
                    {
                        nodeList = finalNodeList.Remove(finalNodeList.Length - 1);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }

                    WindowsIdentity id = WindowsIdentity.GetCurrent();
                    // CurrentAssessmentTag must hold a parseable assessmentOid; a FormatException
                    // here falls through to the outer catch and fails the wizard.
                    Guid currentAssessmentId = Guid.Parse(CurrentAssessmentTag["assessmentOid"]);
                    string textComment = newStrategicAnalysis.TxtComments.RtfText;
                    // The NetWeaver file named in the dialog is read in full and hex-encoded into
                    // the metadata. The output table name is passed four times and the overlay
                    // name three times. The returned dictionary supplies ProvenanceID,
                    // WorkflowTaskID, TableName and AliasName to the later steps.
                    resultsString = SaveNewTaskMetadata(ProjectOid, currentAssessmentId, analysisOffset, scenarioOffset,
                        newStrategicAnalysis.TxtAnalysisName.Text, id, newStrategicAnalysis.TxtNetWeaverFileName.Text,
                        newStrategicAnalysis.OutputTable, newStrategicAnalysis.OutputTable, newStrategicAnalysis.OutputTable, newStrategicAnalysis.OutputTable,
                        newStrategicAnalysis.OverlayName, newStrategicAnalysis.OverlayName, newStrategicAnalysis.OverlayName, string.Empty,
                        DatabaseServices.EmdsDataProcessor.ByteArrayToHexString(DatabaseServices.EmdsDataProcessor.FileToByteArray(newStrategicAnalysis.TxtNetWeaverFileName.Text)),
                        DateTime.Now, DateTime.Now, _masterEmdsDataName, newStrategicAnalysis.OverlayName, newStrategicAnalysis.OutputTable,
                        nodeList, textComment, newStrategicAnalysis.IgnoreString, "Netweaver", resultsString);

                    // Spaces in the analysis name become underscores, for example "Fire Risk"
                    // becomes "Fire_Risk", and the current scenario is cleared because the new
                    // task is an analysis.
                    CurrentAnalysis = newStrategicAnalysis.TxtAnalysisName.Text.Replace(' ', '_');
                    CurrentScenario = string.Empty;
                    MasterOverlayName = newStrategicAnalysis.OverlayName;
                    manager.ViewModel.Title = "Completing Netweaver Wizard";
                    manager.ViewModel.Subtitle = "Step 2 of 3: Saving the mapping tables";

                    List<string> columnsToUse = new List<string>();
                    List<string> inputColumns = new List<string>();
                    List<FieldType> outputColumns = new List<FieldType>();
                    Dictionary<string, object> info = resultsString;
                    IReadOnlyList<Field> InputSchemaTable = await RetrieveFieldList(MasterOverlayName).ConfigureAwait(true);
                    IReadOnlyList<Field> outputSchemaTable = await RetrieveFieldList(newStrategicAnalysis.OutputTable).ConfigureAwait(true);
                    bool firstOne = true;
                    string[] args1 = { "----" };
                    string[] args2 = { "---" };
                    // AliasString entries are separated by "----" and their parts by "---", with
                    // the database field name at index 1. For example,
                    // "Elev---ELEVATION---Elevation----" yields dbName "ELEVATION". Names starting
                    // with "**" are skipped. An entry without "---" throws
                    // IndexOutOfRangeException, which the outer catch handles.
                    string[] aliases = newStrategicAnalysis.AliasString.Split(args1, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string alias in aliases)
                    {
                        string dbName = alias.Split(args2, StringSplitOptions.RemoveEmptyEntries)[1];
                        if (dbName.StartsWith("**"))
                            continue;
                        foreach (Field cols in InputSchemaTable)
                        {
                            // The comparison ignores case but keeps the schema's own casing of the
                            // field name.
                            if (cols.Name.ToLower() == dbName.ToLower())
                            {
                                columnsToUse.Add(cols.Name);
                                break;
                            }
                        }
                    }

                    // The firstOne flag skips the first field of the overlay schema; the remaining
                    // names are stored in lower case for the membership test below.
                    foreach (Field cols in InputSchemaTable)
                    {
                        if (!firstOne)
                            inputColumns.Add(cols.Name.ToLower());
                        firstOne = false;
                    }

                    // For the output schema, the first field and any field already in the overlay
                    // are skipped. Names are lower-cased with spaces turned to underscores, and
                    // their field types are kept in the same order in outputColumns.
                    firstOne = true;
                    List<string> outputColumnNames = new List<string>();
                    foreach (Field cols in outputSchemaTable)
                    {
                        if (!firstOne && !inputColumns.Contains(cols.Name.ToLower()))
                        {
                            outputColumnNames.Add(cols.Name.ToLower().Replace(' ', '_'));
                            outputColumns.Add(cols.FieldType);
                        }
                        firstOne = false;
                    }

                    await QueuedTask.Run(() => CopyOverlayToOutputTable(newStrategicAnalysis, selectedFeature, selectedRasterLayer, tableName)).ConfigureAwait(true);

                    List<string> featureclassList = new List<string>();
                    FeatureClassDefinition fcd = null;
                    // CollectFeatureClasses fills featureclassList and returns a definition that
                    // the next call needs, so these two steps must run in this order.
                    await QueuedTask.Run(() => { fcd = CollectFeatureClasses(featureclassList); }).ConfigureAwait(true);
                    await QueuedTask.Run(() => RetrieveFeatureClassNames(featureclassList, fcd, featuresAddedToMap)).ConfigureAwait(true);

                    string newShapeType = string.Empty;
                    FeatureClass selectedFeatureClass = null;
                    manager.ViewModel.Title = "Completing Netweaver Wizard";
                    manager.ViewModel.Subtitle = "Step 3 of 3: Adding to the map";
                    string newAnalysisName = newStrategicAnalysis.TxtAnalysisName.Text;
                    string analysisName = newStrategicAnalysis.OutputTable.ToLower();
                    // Map drawing is paused while layers are added and renderers are set; it is
                    // resumed after the try/catch whatever the outcome.
                    MapView.Active.DrawingPaused = true;

                    // Only the class whose lower-cased name equals "main." plus the lower-cased
                    // output table sets the shape type, and the loop stops at that first match.
                    // With no match, or an Unknown geometry, newShapeType stays empty and the
                    // topics later take the polygon branch.
                    foreach (string featureclass in featureclassList)
                    {
                        if (featureclass.ToLower() != "main." + analysisName)
                            continue;

                        await QueuedTask.Run(() => { selectedFeatureClass = OpenFeatureClass(featureclass); }).ConfigureAwait(true);
                        GeometryType dsType = GeometryType.Polygon;
                        await QueuedTask.Run(() => dsType = RetrieveShapeType(selectedFeatureClass)).ConfigureAwait(true);
                        switch (dsType)
                        {
                            case GeometryType.Unknown:
                                break;
                            case GeometryType.Point:
                            case GeometryType.Multipoint:
                                newShapeType = "Point";
                                break;
                            case GeometryType.Polyline:
                                newShapeType = "Line";
                                break;
                            default:
                                newShapeType = "Polygon";
                                break;
                        }
                        break;
                    }

                    // info refers to the same dictionary as resultsString, so the provenance and
                    // workflow-task IDs come from the metadata just saved.
                    this.Services.AddAlias(ProjectOid, currentAssessmentId, Guid.Parse(Convert.ToString(info["ProvenanceID"])), Guid.Parse(Convert.ToString(info["WorkflowTaskID"])), newStrategicAnalysis.AliasString, "analysis", newStrategicAnalysis.AliasString);

                    string outputAliases = string.Empty;
                    // The output aliases are written back in the same "---"/"----" format, with
                    // the alias name appearing twice and every entry ending in "----"; the field
                    // types are joined with "---" as the last argument.
                    foreach (DbMapping outputAlias in newStrategicAnalysis.OutputAliasTable)
                        outputAliases += $"{outputAlias.ModelFieldName}---{outputAlias.DatabaseFieldName}---{outputAlias.DatabaseFieldAliasName}---{outputAlias.DatabaseFieldAliasName}----";
                    this.Services.AddOutputAlias(ProjectOid, currentAssessmentId, Guid.Parse(Convert.ToString(info["ProvenanceID"])), Guid.Parse(Convert.ToString(info["WorkflowTaskID"])), outputAliases, "analysis", string.Join("---", outputColumns));

                    string misc = "DrawBorders:" + Convert.ToString(newStrategicAnalysis.ChkDisplayGridLines.IsChecked);
                    // The three related table names are derived from the output table; for
                    // example, output "Fire" gives "Fire__IRT", "Fire__IT" and "Fire__IRST".
                    this.Services.AddNwMetadata(ProjectOid, assessmentOffset, Guid.Parse(Convert.ToString(resultsString["ProvenanceID"])), Guid.Parse(Convert.ToString(resultsString["WorkflowTaskID"])), newStrategicAnalysis.OutputTable + "__IRT", newStrategicAnalysis.OutputTable + "__IT", newStrategicAnalysis.OutputTable + "__IRST", misc);

                    FeatureClass PrioritizationFC = null;
                    JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true };
                    newStrategicAnalysis.DsOutput = new DataSet();
                    // The tree is serialized to indented JSON only after AddTaskToNodeTree runs,
                    // and UpdateProjectTree then stores that JSON.
                    AddTaskToNodeTree(isAnalysis, assessmentOffset, ParentId, newStrategicAnalysis.TxtAnalysisName.Text, levelId, resultsString, "NetWeaver", Convert.ToString(resultsString["TableName"]), Convert.ToString(resultsString["AliasName"]), string.Join(",", featuresAddedToMap), newStrategicAnalysis.TopicNames);
                    string sTemp = JsonSerializer.Serialize(projectItems, options);
                    this.Services.UpdateProjectTree(sTemp);

                    // One layer is added per selected topic. The taskName key decides which helper
                    // builds it, and each helper returns the value range and a success flag; a
                    // topic whose flag is false is skipped and does not set finishedOK.
                    foreach (string item in newStrategicAnalysis.TopicNames)
                    {
                        FeatureLayer newLayer = null;
                        string featureClassNameTouse = newStrategicAnalysis.OutputTable;
                        double minValue = 0d;
                        double maxValue = 1d;
                        bool valueWorked = false;
                        if (parts.ContainsKey("taskName"))
                            await QueuedTask.Run(async () => { (newLayer, minValue, maxValue, valueWorked) = await AddTopicLayerForTaskAsync(item, featureClassNameTouse, newAnalysisName, parts, PrioritizationFC, featuresAddedToMap); }).ConfigureAwait(true);
                        else
                            await QueuedTask.Run(async () => { (newLayer, minValue, maxValue, valueWorked) = await AddTopicLayerForAnalysisAsync(item, featureClassNameTouse, newAnalysisName, parts, PrioritizationFC, featuresAddedToMap); }).ConfigureAwait(true);

                        if (!valueWorked)
                            continue;

                        // CurrentSymbology is a comma-separated list of RGB numbers. ColorAt reads
                        // the triple starting at each offset 0, 3, 6, 9 and 12, so at least 15
                        // entries are needed. A class break takes values up to its upper bound, so
                        // a value of -0.4 falls in "Low", whose bound is -0.2.
                        if (newShapeType == "Line")
                        {
                            string[] colorsToUse = CurrentSymbology.Split(',', StringSplitOptions.None);
                            List<CIMClassBreak> listClassBreaks = new List<CIMClassBreak>(6)
                            {
                                MakeBreak(SymbolFactory.Instance.ConstructLineSymbol(NullColor(), 1d, SimpleLineStyle.Solid), -1.1, "Null"),
                                MakeBreak(SymbolFactory.Instance.ConstructLineSymbol(ColorAt(colorsToUse, 0), 1d, SimpleLineStyle.Solid), -0.6, "Very Low"),
                                MakeBreak(SymbolFactory.Instance.ConstructLineSymbol(ColorAt(colorsToUse, 3), 1d, SimpleLineStyle.Solid), -0.2, "Low"),
                                MakeBreak(SymbolFactory.Instance.ConstructLineSymbol(ColorAt(colorsToUse, 6), 1d, SimpleLineStyle.Solid), 0.2, "Moderate"),
                                MakeBreak(SymbolFactory.Instance.ConstructLineSymbol(ColorAt(colorsToUse, 9), 1d, SimpleLineStyle.Solid), 0.6, "High"),
                                MakeBreak(SymbolFactory.Instance.ConstructLineSymbol(ColorAt(colorsToUse, 12), 1d, SimpleLineStyle.Solid), 1.1, "Very High")
                            };
                            await QueuedTask.Run(() => ApplyClassBreakRenderer(newLayer, item, listClassBreaks)).ConfigureAwait(true);
                        }
                        else if (newShapeType == "Point")
                        {
                            string[] colorsToUse = CurrentSymbology.Split(',', StringSplitOptions.None);
                            List<CIMClassBreak> listClassBreaks = new List<CIMClassBreak>(6)
                            {
                                MakeBreak(SymbolFactory.Instance.ConstructPointSymbol(NullColor(), 2d, SimpleMarkerStyle.Cross), -1.1, "Null"),
                                MakeBreak(SymbolFactory.Instance.ConstructPointSymbol(ColorAt(colorsToUse, 0), 2d, SimpleMarkerStyle.Cross), -0.6, "Very Low"),
                                MakeBreak(SymbolFactory.Instance.ConstructPointSymbol(ColorAt(colorsToUse, 3), 2d, SimpleMarkerStyle.Cross), -0.2, "Low"),
                                MakeBreak(SymbolFactory.Instance.ConstructPointSymbol(ColorAt(colorsToUse, 6), 2d, SimpleMarkerStyle.Cross), 0.2, "Medium"),
                                MakeBreak(SymbolFactory.Instance.ConstructPointSymbol(ColorAt(colorsToUse, 9), 2d, SimpleMarkerStyle.Cross), 0.6, "High"),
                                MakeBreak(SymbolFactory.Instance.ConstructPointSymbol(ColorAt(colorsToUse, 12), 2d, SimpleMarkerStyle.Cross), 1.1, "Very High")
                            };
                            await QueuedTask.Run(() => ApplyClassBreakRenderer(newLayer, item, listClassBreaks)).ConfigureAwait(true);
                        }
                        else
                        {
                            try
                            {
                                string[] colorsToUse = CurrentSymbology.Split(',', StringSplitOptions.None);
                                // The outline is 0.5 wide and black when grid lines are checked,
                                // and 0 wide otherwise.
                                CIMStroke outline = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.BlackRGB, 0.5, SimpleLineStyle.Solid);
                                if (newStrategicAnalysis.ChkDisplayGridLines.IsChecked != true)
                                    outline = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.BlackRGB, 0d, SimpleLineStyle.Solid);
                                List<CIMClassBreak> listClassBreaks = new List<CIMClassBreak>();
                                // Below -1 the full six breaks are used, including the gray "Null"
                                // break. Otherwise "Null" is left out, and any break whose bound
                                // is not above minValue is dropped. For example, minValue 0.1
                                // keeps only "Medium", "High" and "Very High", while minValue -0.3
                                // also keeps "Low".
                                if (minValue < -1d)
                                {
                                    try
                                    {
                                        listClassBreaks.Add(PolygonBreak(NullColor(), outline, -1.1, "Null"));
                                        listClassBreaks.Add(PolygonBreak(ColorAt(colorsToUse, 0), outline, -0.6, "Very Low"));
                                        listClassBreaks.Add(PolygonBreak(ColorAt(colorsToUse, 3), outline, -0.2, "Low"));
                                        listClassBreaks.Add(PolygonBreak(ColorAt(colorsToUse, 6), outline, 0.2, "Medium"));
                                        listClassBreaks.Add(PolygonBreak(ColorAt(colorsToUse, 9), outline, 0.6, "High"));
                                        // The polygon "Very High" color takes red and green from
                                        // entries 12 and 13 but fixes blue at 255, unlike the line
                                        // and point branches.
                                        listClassBreaks.Add(PolygonBreak(VeryHighPolygonColor(colorsToUse), outline, 1.1, "Very High"));
                                    }
                                    catch (Exception ex)
                                    {
                                        Debug.WriteLine(ex.Message);
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        if (minValue < -0.6)
                                            listClassBreaks.Add(PolygonBreak(ColorAt(colorsToUse, 0), outline, -0.6, "Very Low"));
                                        if (minValue < -0.2)
                                            listClassBreaks.Add(PolygonBreak(ColorAt(colorsToUse, 3), outline, -0.2, "Low"));
                                        if (minValue < 0.2)
                                            listClassBreaks.Add(PolygonBreak(ColorAt(colorsToUse, 6), outline, 0.2, "Medium"));
                                        listClassBreaks.Add(PolygonBreak(ColorAt(colorsToUse, 9), outline, 0.6, "High"));
                                        listClassBreaks.Add(PolygonBreak(VeryHighPolygonColor(colorsToUse), outline, 1.1, "Very High"));
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Error("Error creating layer: " + ex.Message);
                                    }
                                }

                                // Renderer errors are only logged, so the topic still reaches the
                                // line that sets finishedOK.
                                try
                                {
                                    await QueuedTask.Run(() => ApplyClassBreakRenderer(newLayer, item, listClassBreaks)).ConfigureAwait(true);
                                }
                                catch (Exception ex)
                                {
                                    Log.Error("Error creating layer: " + ex.Message);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Error creating layer: " + ex.Message);
                            }
                        }
                        // finishedOK becomes true once any topic gets this far; an exception
                        // reaching the outer catch sets it back to false.
                        finishedOK = true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error running NetWeaver Wizard: " + ex.Message);
                    wizardError = ex.Message;
                    finishedOK = false;
                }

                // The project is saved only when no error occurred. The await finishes once the
                // dispatcher has run the lambda; the Task returned by SaveAsync is not awaited.
                if (wizardError == null)
                try
                {
                    await Dispatcher.BeginInvoke(new Action(() => Project.Current.SaveAsync()));
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }

                // Drawing is resumed, the cursor reset and the splash closed on both the success
                // and failure paths before the result message is shown.
                MapView.Active.DrawingPaused = false;
                Cursor = Cursors.Arrow;
                manager.Close(false);
                await Dispatcher.BeginInvoke(new Action(() => MessageBox.Show(wizardError == null ? "Finished running NetWeaver Wizard" : "NetWeaver Wizard failed: " + wizardError)));
            }
            return finishedOK;

            // Wraps a symbol as a class break with the given upper bound and label; the other
            // local helpers build on it.
            static CIMClassBreak MakeBreak(CIMSymbol symbol, double upperBound, string label) =>
                new CIMClassBreak { Symbol = symbol.MakeSymbolReference(), UpperBound = upperBound, Label = label };

            static CIMClassBreak PolygonBreak(CIMColor color, CIMStroke outline, double upperBound, string label) =>
                MakeBreak(SymbolFactory.Instance.ConstructPolygonSymbol(color, SimpleFillStyle.Solid, outline), upperBound, label);

            // Light gray, used for the "Null" break below -1.1.
            static CIMColor NullColor() =>
                ColorFactory.Instance.CreateRGBColor(192d, 192d, 192d, 100d);

            // Converts three consecutive entries starting at first into an RGB color, using the
            // current culture; a non-numeric or missing entry throws, which is caught in the
            // polygon branch and otherwise reaches the outer catch.
            static CIMColor ColorAt(string[] colors, int first) =>
                ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colors[first]), Convert.ToDouble(colors[first + 1]), Convert.ToDouble(colors[first + 2]), 100d);

            static CIMColor VeryHighPolygonColor(string[] colors) =>
                ColorFactory.Instance.CreateRGBColor(Convert.ToDouble(colors[12]), Convert.ToDouble(colors[13]), 255d, 100d);
        }
    }
}
