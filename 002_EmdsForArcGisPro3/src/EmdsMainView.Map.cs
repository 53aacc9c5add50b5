/*
 * Supplies the map and geodatabase work behind the view's prioritization, NetWeaver, task-tree and
 * new-project jobs. Table names come from the EMDS services, keyed by the project and offset
 * GUIDs. Layers are then found in the active map by case-insensitive name, falling back to an
 * "<assessment>__Overlay" name. Datasets are opened from the shared static MasterWorkspace and
 * read with cursors into DataTables or min/max statistics, then shown as layers either in a group
 * layer named after the task or at the map's top level. Geoprocessing tools copy features and
 * rasters into the workspace and apply symbology, and results are recorded in tree nodes and the
 * project database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Xml;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using EmdsForArcGisPro3.DatabaseServices;
using EmdsForArcGisPro3.Models;
using EmdsForArcGisPro3.Services.Lpa;
using EmdsForArcGisPro3.Wizards;
using Path = System.IO.Path;
using Layer = ArcGIS.Desktop.Mapping.Layer;

namespace EmdsForArcGisPro3
{
    /// <summary>
    /// The map and geodatabase steps of EmdsMainView's jobs (each runs on ArcGIS Pro's QueuedTask thread where its callers put it).
    /// </summary>
    public partial class EmdsMainView : UserControl
    {
        #region Tables and layers

        /// <summary>
        /// Asks the EMDS services for the table recorded for the current ProjectOid and the three
        /// offsets; isInput picks the input table rather than the results table and is passed
        /// through unchanged.
        /// </summary>
        public static string GetTableNameByNumbers(Guid assessmentOffset, Guid analysisOffset, Guid scenarioOffset, bool isInput)
        {
            Dictionary<string, object> response = new Engines.EmdsServices().RetrieveTableNameByNumbers(ProjectOid, assessmentOffset, analysisOffset, scenarioOffset,
                string.Empty, string.Empty, isInput, false);
            // Convert.ToString turns a null entry into an empty string, but a response without a
            // "TableName" key throws KeyNotFoundException from the dictionary indexer.
            return Convert.ToString(response["TableName"]);
        }

        /// <summary>
        /// Must run on ArcGIS Pro's QueuedTask thread, and MapView.Active is null when no map view
        /// is active.
        /// </summary>
        private static (FeatureLayer, RasterLayer) FindLayer(string name)
        {
            Map map = MapView.Active.Map;
            // The flattened list includes layers nested in group layers, and the match ignores
            // case; when several layers share the name, only the first feature layer and the first
            // raster layer are returned.
            List<Layer> layers = map.GetLayersAsFlattenedList().Where(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
            return (layers.OfType<FeatureLayer>().FirstOrDefault(), layers.OfType<RasterLayer>().FirstOrDefault());
        }

        /// <summary>
        /// Only the table-name lookup runs on the calling thread; the map searches run on the
        /// QueuedTask thread, and ConfigureAwait(true) resumes on the caller's context between
        /// them.
        /// </summary>
        public static async Task<(FeatureLayer, RasterLayer, bool)> GetFeatureOrRasterLayerAsync(string assessmentName, Guid scenarioOffset, Guid assessmentOffset, Guid analysisOffset)
        {
            string tableName = GetTableNameByNumbers(assessmentOffset, analysisOffset, scenarioOffset, true);
            (FeatureLayer featureLayer, RasterLayer rasterLayer) = await QueuedTask.Run(() => FindLayer(tableName)).ConfigureAwait(true);
            if (featureLayer == null && rasterLayer == null)
                (featureLayer, rasterLayer) = await QueuedTask.Run(() => FindLayer(assessmentName.Replace(" ", "_") + "__Overlay")).ConfigureAwait(true);
            // The flag is true only when a raster layer was found and no feature layer was; a
            // found feature layer always makes it false.
            return (featureLayer, rasterLayer, featureLayer == null && rasterLayer != null);
        }

        /// <summary>
        /// Copies every row of a geodatabase table into a DataTable named after it, keeping each
        /// field as an object-typed column except geometry, blob and raster fields. Must run on the
        /// QueuedTask thread. An empty table yields the columns and no rows.
        /// </summary>
        private static DataTable ToDataTable(Table table)
        {
            DataTable dataTable = new DataTable(table.GetName());
            IReadOnlyList<Field> fields = table.GetDefinition().GetFields();
            foreach (Field field in fields)
                if (field.FieldType != FieldType.Geometry && field.FieldType != FieldType.Blob && field.FieldType != FieldType.Raster)
                    dataTable.Columns.Add(field.Name, typeof(object));
            // A null filter reads every row; with the non-recycling cursor (false) each Row is its
            // own object, disposed once its values are copied.
            using (RowCursor cursor = table.Search(null, false))
                while (cursor.MoveNext())
                    using (Row row = cursor.Current)
                    {
                        DataRow dataRow = dataTable.NewRow();
                        foreach (DataColumn column in dataTable.Columns)
                            dataRow[column.ColumnName] = row[column.ColumnName] ?? DBNull.Value;
                        dataTable.Rows.Add(dataRow);
                    }
            return dataTable;
        }

        public static Task<DataTable> ConvertRasterTableToDataTable(string tableName) =>
            QueuedTask.Run(() =>
            {
                // The table is disposed after conversion; the DataTable keeps only the copied
                // values and outlives it.
                using (Table table = MasterWorkspace.OpenDataset<Table>(tableName))
                    return ToDataTable(table);
            });

        public static Task<DataTable> ConvertTableToDataTable(FeatureClass featureClass) => EmdsLpaProcessor.ConvertTableToDataTable(featureClass);

        public static Task<(double min, double max)> GetTableStatistics(Table table, string fieldName) =>
            QueuedTask.Run(() =>
            {
                // The starting values are the opposite extremes, so the first real value replaces
                // both.
                double min = double.MaxValue, max = double.MinValue;
                using (RowCursor cursor = table.Search(null, false))
                    while (cursor.MoveNext())
                        using (Row row = cursor.Current)
                        {
                            if (row[fieldName] == null || row[fieldName] is DBNull)
                                continue;
                            double value = Convert.ToDouble(row[fieldName]);
                            min = Math.Min(min, value);
                            max = Math.Max(max, value);
                        }
                // When no row had a value, min is still double.MaxValue and max double.MinValue,
                // so min > max and (0, 0) is returned instead of the extremes.
                return min > max ? (0d, 0d) : (min, max);
            });

        /// <summary>
        /// Reads the table's definition from MasterWorkspace on the QueuedTask thread and resumes
        /// on the caller's context.
        /// </summary>
        private async Task<IReadOnlyList<Field>> RetrieveFieldList(string tableName) =>
            await QueuedTask.Run(() => MasterWorkspace.GetDefinition<TableDefinition>(tableName).GetFields()).ConfigureAwait(true);

        /// <summary>
        /// Picks the container for a task's new layers. Without a "taskName" entry in parts it
        /// returns the map itself. Otherwise it returns the first group layer anywhere in the map
        /// with exactly that name (case-sensitive). When none exists, it creates one at index 0,
        /// the top of the map, so repeated calls with one task name reuse a single group. Must run
        /// on the QueuedTask thread.
        /// </summary>
        private static ILayerContainerEdit TaskGroup(Dictionary<string, string> parts)
        {
            Map map = MapView.Active.Map;
            if (!parts.TryGetValue("taskName", out string taskName))
                return map;
            return map.GetLayersAsFlattenedList().OfType<GroupLayer>().FirstOrDefault(x => x.Name == taskName)
                ?? LayerFactory.Instance.CreateGroupLayer(map, 0, taskName);
        }

        /// <summary>
        /// Replaces the layer's renderer with a manual graduated-colour class-breaks renderer on
        /// field, with minimumBreak as the lower bound of the first class. Callers pass 0 for
        /// priority scores and -1.1 for NetWeaver topic fields.
        /// </summary>
        private static void SetClassBreaks(FeatureLayer layer, string field, List<CIMClassBreak> breaks, double minimumBreak)
        {
            layer.SetRenderer(new CIMClassBreaksRenderer
            {
                ClassBreakType = ClassBreakType.GraduatedColor,
                ClassificationMethod = ClassificationMethod.Manual,
                Field = field,
                MinimumBreak = minimumBreak,
                Breaks = breaks.ToArray()
            });
        }

        #endregion

        #region CDP prioritization (EmdsMainView.Prioritization.cs)

        /// <summary>
        /// Creates a prioritization wizard set up for a new run: the level id as a string, the
        /// given table and key names, and the view's static project, workspace, symbology, border
        /// and large-dataset settings.
        /// </summary>
        private CreateNewPrioritization CreatePaWizard(int levelID, string inputTableName, string resultsTableName, string primaryKeyName)
        {
            return new CreateNewPrioritization
            {
                LevelId = Convert.ToString(levelID),
                InputTableName = inputTableName,
                OutputResults = resultsTableName,
                PrimaryKey = primaryKeyName,
                ProjectOid = ProjectOid,
                MasterWorkspace = MasterWorkspace,
                MasterGeodatabaseFileName = MasterGeodatabaseFileName,
                CurrentSymbology = CurrentSymbology,
                UseBorders = UseBorders,
                IsLargeDataSet = IsLargeDataSet,
                IsNew = true
            };
        }

        /// <summary>
        /// Clears the cached definition and starts a fresh name list; GetFeatureClassNames appends
        /// to this list, so calling it without this reset would add every name a second time.
        /// </summary>
        private static void LoadFeatureClassList(PrioritizationContext context)
        {
            context.fcd = null;
            context.featureclassList = new List<string>();
        }

        private static void GetFeatureClassNames(PrioritizationContext context) =>
            context.featureclassList.AddRange(MasterWorkspace.GetDefinitions<FeatureClassDefinition>().Select(x => x.GetName()));

        /// <summary>
        /// Caches the definition in fcd, which ReadShapeType and MethodDef read, so this must run
        /// before them.
        /// </summary>
        private static void OpenSelectedFeatureClass(PrioritizationContext context)
        {
            context.selectedFeatureClass = MasterWorkspace.OpenDataset<FeatureClass>(context.featureclass);
            context.fcd = context.selectedFeatureClass.GetDefinition();
        }

        private static void ReadShapeType(PrioritizationContext context) => context.dsType = context.fcd.GetShapeType();

        /// <summary>
        /// The shape field name and the object-ID field are kept; the object-ID field serves as the
        /// primary key name.
        /// </summary>
        private static void MethodDef(PrioritizationContext context)
        {
            context.tableShapeName = context.fcd.GetShapeField();
            context.PrimaryKeyName = context.fcd.GetObjectIDField();
        }

        /// <summary>
        /// Lists the names of every layer in the active map, including layers inside group layers.
        /// </summary>
        private static IReadOnlyList<string> GetResultLayerNames(PrioritizationContext context) =>
            MapView.Active.Map.GetLayersAsFlattenedList().Select(x => x.Name).ToList();

        private static void CollectInputColumns(PrioritizationContext context)
        {
            // Workspace feature class names carry a "main." prefix, so the bare layer name is
            // compared with that prefix added and with case ignored; when no match exists,
            // inputColumns is left as it was.
            if (!MasterWorkspace.GetDefinitions<FeatureClassDefinition>().Any(x => x.GetName().Equals("main." + context.layerNameToFind, StringComparison.OrdinalIgnoreCase)))
                return;
            context.PrioritizationFC = MasterWorkspace.OpenDataset<FeatureClass>(context.newOutTableName);
            foreach (Field field in context.PrioritizationFC.GetDefinition().GetFields())
                context.inputColumns.Add(field.Name.ToLower());
        }

        /// <summary>
        /// Opens the result raster, adds it to container as "CDP Results - &lt;analysis name&gt;",
        /// and copies symbology onto it from pa.lyr in TempDirectory. Wait() blocks until the tool
        /// finishes, so the layer is already symbolized when this returns.
        /// </summary>
        private static void AddRasterResult(PrioritizationContext context, ILayerContainerEdit container)
        {
            RasterDataset raster = MasterWorkspace.OpenDataset<RasterDataset>(context.newOutTableName);
            context.newRasterLayer = LayerFactory.Instance.CreateLayer<RasterLayer>(new RasterLayerCreationParams(raster) { Name = "CDP Results - " + context.analysisName }, container);
            IReadOnlyList<string> parameters = Geoprocessing.MakeValueArray(context.newRasterLayer, TempDirectory + "pa.lyr");
            Geoprocessing.ExecuteToolAsync("ApplySymbologyFromLayer_management", parameters, null, null, null, GPExecuteToolFlags.AddToHistory).Wait();
        }

        /// <summary>
        /// The two wrappers differ only in the container: the task's group layer or the map's top
        /// level.
        /// </summary>
        private static void AddRasterResultToTaskGroup(PrioritizationContext context) => AddRasterResult(context, TaskGroup(context.parts));

        private static void AddRasterResultToMap(PrioritizationContext context) => AddRasterResult(context, MapView.Active.Map);

        /// <summary>
        /// Opens the result feature class and adds it as a visible layer named "CDP Results -
        /// &lt;task name&gt;" to container. The layer is stored in context.newLayer, where the
        /// Apply...ClassBreaks methods pick it up, so those must run after this.
        /// </summary>
        private static async Task AddFeatureResult(PrioritizationContext context, ILayerContainerEdit container)
        {
            context.PrioritizationFC = MasterWorkspace.OpenDataset<FeatureClass>(context.newOutTableName);
            await GetTableStatistics(context.PrioritizationFC, "PriorityScores").ConfigureAwait(true);
            context.newLayer = LayerFactory.Instance.CreateLayer<FeatureLayer>(new FeatureLayerCreationParams(context.PrioritizationFC)
            {
                Name = "CDP Results - " + context.resultsTaskName,
                IsVisible = true
            }, container);
        }

        /// <summary>
        /// Puts the result in the task's group layer; the next method puts it at the map's top
        /// level.
        /// </summary>
        private static Task AddFeatureResultToTaskGroup(PrioritizationContext context) => AddFeatureResult(context, TaskGroup(context.parts));

        private static Task AddFeatureResultToMapAsync(PrioritizationContext context) => AddFeatureResult(context, MapView.Active.Map);

        /// <summary>
        /// The line, point and polygon variants all render the PriorityScores field with
        /// context.listClassBreaks and a zero minimum break.
        /// </summary>
        private static void ApplyLineClassBreaks(PrioritizationContext context) => SetClassBreaks(context.newLayer, "PriorityScores", context.listClassBreaks, 0d);

        private static void ApplyPointClassBreaks(PrioritizationContext context) => SetClassBreaks(context.newLayer, "PriorityScores", context.listClassBreaks, 0d);

        private static void ApplyPolygonClassBreaks(PrioritizationContext context) => SetClassBreaks(context.newLayer, "PriorityScores", context.listClassBreaks, 0d);

        #endregion

        #region Tasks in the tree

        // The callers give the task's output tables, then its input tables (the overlay last), the model, the times, the database,
        // the input and results tables, the node list, comments, steps and engine; raster tables are the same tables when the assessment is a raster.
        private Dictionary<string, object> SaveNewTaskMetadata(Guid projectOid, Guid assessmentOffset, Guid analysisOffset, Guid scenarioOffset, string taskName, WindowsIdentity id,
            string modelFileName, string finalOutputTableNames, string originalOutputTableNames, string outputTable3, string outputTable4, string inputTable1,
            string inputTable2, string inputTable3, string overlayTableName, string model, DateTime startDateTime, DateTime endDateTime,
            string databaseConnectionString, string inputTableName, string resultsTables, string misc, string comments, string taskStepsPerformed, string engineType,
            Dictionary<string, object> info)
        {
            // An explicit inputTableName takes precedence; otherwise the first input table is
            // recorded, so ("", "Stands") records "Stands".
            string inputTables = string.IsNullOrEmpty(inputTableName) ? inputTable1 : inputTableName;
            // The raster input and results slots repeat the table names only for raster
            // assessments and are empty otherwise.
            string rasterInput = IsAssessmentRaster ? inputTables : string.Empty;
            string rasterResults = IsAssessmentRaster ? resultsTables : string.Empty;
            // The current user's name is passed both as creator and as modifier, and the start and
            // end times are passed twice.
            Dictionary<string, object> response = Services.SaveNewTask(projectOid, assessmentOffset, analysisOffset, taskName, id.Name, startDateTime, id.Name, endDateTime,
                modelFileName, finalOutputTableNames, originalOutputTableNames, model, startDateTime, endDateTime, databaseConnectionString,
                inputTables, rasterInput, rasterInput, resultsTables, rasterResults, rasterResults, misc, comments, taskStepsPerformed, engineType, scenarioOffset);
            // The services' reply is merged into the caller's info dictionary, overwriting any
            // same-named keys; info is changed in place and also returned.
            foreach (KeyValuePair<string, object> pair in response)
                info[pair.Key] = pair.Value;
            info["ModelFileName"] = modelFileName;
            // The input table name is stored as the caller passed it, even when empty, not the
            // fallback chosen above.
            info["InputTableName"] = inputTableName;
            return info;
        }

        /// <summary>
        /// First throws when no project item has parentId. The new "results" node starts from a
        /// copy of the parent's tag, so the parent's keys carry over unless a task key below
        /// overwrites them. info must hold "ProvenanceID" and "WorkflowTaskID", or the indexer
        /// throws. Topics are joined with "---", so ["Soil", "Water"] becomes "Soil---Water".
        /// </summary>
        private void AddTaskToNodeTree(bool isAnalysis, Guid assessmentOffset, int parentId, string taskName, int levelId, Dictionary<string, object> info, string engine,
            string tableName, string aliasName, string layers, List<string> topics)
        {
            EmdsTreeViewItem parent = projectItems.First(x => x.ID == parentId);
            AddTreeNode(parentId, taskName, "results", new Dictionary<string, string>(parent.Tag)
            {
                ["taskName"] = taskName,
                ["engine"] = engine,
                ["assessmentOid"] = Convert.ToString(assessmentOffset),
                ["analysisOid"] = Convert.ToString(info["ProvenanceID"]),
                ["workflowTaskOid"] = Convert.ToString(info["WorkflowTaskID"]),
                ["modelFileName"] = Convert.ToString(info.TryGetValue("ModelFileName", out object model) ? model : string.Empty),
                ["inputTableName"] = Convert.ToString(info.TryGetValue("InputTableName", out object input) ? input : string.Empty),
                ["tableName"] = tableName,
                ["aliasName"] = aliasName,
                ["layers"] = layers,
                ["topics"] = string.Join("---", topics),
                ["levelId"] = Convert.ToString(levelId),
                ["isAnalysis"] = Convert.ToString(isAnalysis)
            });
            // The items source is assigned again and refreshed so that the tree shows the added
            // node.
            ProjectTree.ItemsSource = projectItems;
            ProjectTree.RefreshData();
        }

        #endregion

        #region NetWeaver analysis (EmdsMainView.NetWeaver.cs)

        /// <summary>
        /// The name searched for is returned with the layers, so callers know which overlay name
        /// was tried.
        /// </summary>
        private static (string, FeatureLayer, RasterLayer) FindLayersByTableName(string tableName)
        {
            (FeatureLayer featureLayer, RasterLayer rasterLayer) = FindLayer(tableName);
            return (tableName, featureLayer, rasterLayer);
        }

        /// <summary>
        /// Guid.Empty as the scenario offset asks the services for the analysis-level input table
        /// instead of a scenario's.
        /// </summary>
        private static (string, FeatureLayer, RasterLayer) FindAnalysisOverlayLayers(Guid assessmentOffset, Guid analysisOffset) =>
            FindLayersByTableName(GetTableNameByNumbers(assessmentOffset, analysisOffset, Guid.Empty, true));

        private static (string, FeatureLayer, RasterLayer) FindScenarioOverlayLayers(Guid assessmentOffset, Guid analysisOffset, Guid scenarioOffset) =>
            FindLayersByTableName(GetTableNameByNumbers(assessmentOffset, analysisOffset, scenarioOffset, true));

        /// <summary>
        /// The tag's "overlayName" entry is used when present; otherwise the name comes from the
        /// assessment as "&lt;name with underscores&gt;__Overlay".
        /// </summary>
        private static (string, FeatureLayer, RasterLayer) FindAnalysisLayersByName(string assessmentName, Dictionary<string, string> parts) =>
            FindLayersByTableName(parts.TryGetValue("overlayName", out string overlay) ? overlay : assessmentName.Replace(" ", "_") + "__Overlay");

        private static (string, FeatureLayer, RasterLayer) FindScenarioLayersByName(string assessmentName, Dictionary<string, string> parts, Guid scenarioOffset) =>
            FindAnalysisLayersByName(assessmentName, parts);

        /// <summary>
        /// The static FeatureCount gets the row count of the feature layer's table, or 0 when there
        /// is only a raster layer or none. The overlay name is set only when some layer was found;
        /// otherwise the wizard keeps its previous OverlayName.
        /// </summary>
        private static void LoadOverlayFeatureCount(CreateNewNetWeaverAnalysis wizard, FeatureLayer selectedFeature, RasterLayer selectedRasterLayer, string tableName)
        {
            FeatureCount = selectedFeature?.GetTable().GetCount() ?? 0;
            wizard.LargestFeatureCount = FeatureCount;
            if (selectedFeature != null || selectedRasterLayer != null)
                wizard.OverlayName = tableName;
        }

        // The topics chosen, as <Topics><TreeViewItem Header="..."/>...</Topics>.
        private static string SaveToXml(TreeView topics)
        {
            StringBuilder xml = new StringBuilder();
            // The writer is disposed before the builder is read, because disposing flushes its
            // pending output into the builder.
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("Topics");
                // Only TreeViewItem entries are written, nested ones recursively. A topic "Soil"
                // with child "pH" gives <Topics><TreeViewItem Header="Soil"><TreeViewItem
                // Header="pH" /></TreeViewItem></Topics>.
                foreach (TreeViewItem item in topics.Items.OfType<TreeViewItem>())
                    WriteTreeViewItem(writer, item);
                writer.WriteEndElement();
            }
            return xml.ToString();
        }

        private static void WriteTreeViewItem(XmlWriter writer, TreeViewItem item)
        {
            writer.WriteStartElement("TreeViewItem");
            // Convert.ToString writes a null header as an empty attribute value.
            writer.WriteAttributeString("Header", Convert.ToString(item.Header));
            foreach (TreeViewItem child in item.Items.OfType<TreeViewItem>())
                WriteTreeViewItem(writer, child);
            writer.WriteEndElement();
        }

        // The results table holds no shapes of its own: the overlay's features are copied under its name when no feature class has it yet.
        private static void CopyOverlayToOutputTable(CreateNewNetWeaverAnalysis wizard, FeatureLayer selectedFeature, RasterLayer selectedRasterLayer, string tableName)
        {
            // Nothing is copied when there is no feature layer (a raster-only overlay) or when the
            // output feature class already exists; as elsewhere, workspace names are compared with
            // the "main." prefix and without case.
            if (selectedFeature == null || MasterWorkspace.GetDefinitions<FeatureClassDefinition>().Any(x => x.GetName().Equals("main." + wizard.OutputTable, StringComparison.OrdinalIgnoreCase)))
                return;
            // The target is the output table name inside the master geodatabase's folder; Wait()
            // blocks until the copy finishes.
            IReadOnlyList<string> parameters = Geoprocessing.MakeValueArray(selectedFeature, Path.Combine(MasterWorkspace.GetPath().LocalPath, wizard.OutputTable));
            Geoprocessing.ExecuteToolAsync("CopyFeatures_management", parameters, null, null, null, GPExecuteToolFlags.AddToHistory).Wait();
        }

        /// <summary>
        /// Appends the name of every feature class in MasterWorkspace and returns the first
        /// definition, or null when the workspace has none.
        /// </summary>
        private static FeatureClassDefinition CollectFeatureClasses(List<string> featureclassList)
        {
            IReadOnlyList<FeatureClassDefinition> definitions = MasterWorkspace.GetDefinitions<FeatureClassDefinition>();
            featureclassList.AddRange(definitions.Select(x => x.GetName()));
            return definitions.FirstOrDefault();
        }

        // The map's layers drawn from the listed feature classes.
        private static void RetrieveFeatureClassNames(List<string> featureclassList, FeatureClassDefinition fcd, List<string> featuresAddedToMap)
        {
            // Each feature layer whose feature class name is in the list (case ignored) adds its
            // layer name, not its class name, and a layer name already in featuresAddedToMap is
            // not added twice.
            foreach (FeatureLayer layer in MapView.Active.Map.GetLayersAsFlattenedList().OfType<FeatureLayer>())
                if (featureclassList.Contains(layer.GetFeatureClass().GetName(), StringComparer.OrdinalIgnoreCase) && !featuresAddedToMap.Contains(layer.Name))
                    featuresAddedToMap.Add(layer.Name);
        }

        private static FeatureClass OpenFeatureClass(string featureclass) => MasterWorkspace.OpenDataset<FeatureClass>(featureclass);

        private static GeometryType RetrieveShapeType(FeatureClass featureClass) => featureClass.GetDefinition().GetShapeType();

        // NetWeaver writes a topic's values to the column nw<level>__<topic>.
        private static string TopicFieldName(FeatureClass featureClass, string topic)
        {
            // Spaces in the topic become underscores, so "Soil Quality" matches a field such as
            // "nw2__Soil_Quality" with case ignored. The first matching field in definition order
            // wins, and null means the topic has no column.
            string suffix = "__" + topic.Replace(" ", "_");
            return featureClass.GetDefinition().GetFields().Select(x => x.Name)
                .FirstOrDefault(x => x.StartsWith("nw", StringComparison.OrdinalIgnoreCase) && x.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// When the topic has no column, no layer is added and (null, 0, 0, false) is returned.
        /// Otherwise the field's min and max are computed, and a visible layer "&lt;topic&gt; -
        /// &lt;analysis name&gt;" is added to container and recorded in featuresAddedToMap. The
        /// returned tuple carries the layer, min, max and true.
        /// </summary>
        private static async Task<(FeatureLayer, double, double, bool)> AddTopicLayerAsync(string item, string featureClassName, string analysisName, ILayerContainerEdit container, List<string> featuresAddedToMap)
        {
            FeatureClass featureClass = MasterWorkspace.OpenDataset<FeatureClass>(featureClassName);
            string field = TopicFieldName(featureClass, item);
            if (field == null)
                return (null, 0d, 0d, false);
            (double min, double max) = await GetTableStatistics(featureClass, field).ConfigureAwait(true);
            string layerName = item + " - " + analysisName;
            FeatureLayer layer = LayerFactory.Instance.CreateLayer<FeatureLayer>(new FeatureLayerCreationParams(featureClass) { Name = layerName, IsVisible = true }, container);
            featuresAddedToMap.Add(layerName);
            return (layer, min, max, true);
        }

        /// <summary>
        /// Adds the topic layer to the task's group layer; the next method adds it at the map's top
        /// level.
        /// </summary>
        private static Task<(FeatureLayer, double, double, bool)> AddTopicLayerForTaskAsync(string item, string featureClassName, string analysisName, Dictionary<string, string> parts,
            FeatureClass prioritizationFC, List<string> featuresAddedToMap) =>
            AddTopicLayerAsync(item, featureClassName, analysisName, TaskGroup(parts), featuresAddedToMap);

        private static Task<(FeatureLayer, double, double, bool)> AddTopicLayerForAnalysisAsync(string item, string featureClassName, string analysisName, Dictionary<string, string> parts,
            FeatureClass prioritizationFC, List<string> featuresAddedToMap) =>
            AddTopicLayerAsync(item, featureClassName, analysisName, MapView.Active.Map, featuresAddedToMap);

        /// <summary>
        /// The topic's column is looked up again from the layer's own feature class, and the
        /// renderer uses a minimum break of -1.1.
        /// </summary>
        private static void ApplyClassBreakRenderer(FeatureLayer newLayer, string item, List<CIMClassBreak> listClassBreaks) =>
            SetClassBreaks(newLayer, TopicFieldName(newLayer.GetFeatureClass(), item), listClassBreaks, -1.1);

        #endregion

        #region New project (EmdsMainView.EventHandlers.Ribbon.cs)

        /// <summary>
        /// On the QueuedTask thread, appends a LayerInfo to the static BaseLayerArray for each
        /// feature or raster layer in the list; other layer kinds, such as group layers, are
        /// skipped, and the array is never cleared here.
        /// </summary>
        private static async Task DetermineLayerTypes(IReadOnlyList<Layer> layers)
        {
            await QueuedTask.Run(() =>
            {
                foreach (Layer layer in layers)
                {
                    if (layer is FeatureLayer featureLayer)
                    {
                        FeatureClass featureClass = featureLayer.GetFeatureClass();
                        BaseLayerArray.Add(new LayerInfo
                        {
                            FriendlyName = layer.Name,
                            DataSetName = featureClass.GetName(),
                            DataSetPath = Path.Combine(featureClass.GetDatastore().GetPath().LocalPath, featureClass.GetName()),
                            IsRasterLayer = false
                        });
                        // Set only by feature layers; raster layers leave HasVectorLayers
                        // unchanged.
                        HasVectorLayers = true;
                    }
                    else if (layer is RasterLayer rasterLayer)
                    {
                        Raster raster = rasterLayer.GetRaster();
                        BaseLayerArray.Add(new LayerInfo
                        {
                            FriendlyName = layer.Name,
                            DataSetName = raster.GetRasterDataset().GetName(),
                            DataSetPath = "raster***" + raster.GetRasterDataset().GetPath().LocalPath,
                            IsRasterLayer = true
                        });
                    }
                }
            }).ConfigureAwait(true);
        }

        private static async Task CopyRasterLayer(List<string> rasterLayerNames, LayerInfo li)
        {
            // Spaces and dots become underscores, so "elev 10m.tif" is copied as "elev_10m_tif".
            string name = li.DataSetName.Replace(" ", "_").Replace(".", "_");
            IReadOnlyList<string> parameters = Geoprocessing.MakeValueArray(li.DataSetPath.Replace("raster***", string.Empty), Path.Combine(MasterWorkspace.GetPath().LocalPath, name));
            IGPResult result = await Geoprocessing.ExecuteToolAsync("CopyRaster_management", parameters, null, null, null, GPExecuteToolFlags.AddToHistory).ConfigureAwait(true);
            // Only rasters whose copy did not fail are added, so the list names only datasets now
            // in the master geodatabase.
            if (!result.IsFailed)
                rasterLayerNames.Add(name);
        }

        private static async Task CopyVectorLayers(LayerInfo li, CreateNewProject createProject, List<string> vectorLayerNames)
        {
            // Uses the same name rule as rasters, so "roads.shp" becomes "roads_shp"; only
            // successful copies reach vectorLayerNames.
            string name = li.DataSetName.Replace(" ", "_").Replace(".", "_");
            IReadOnlyList<string> parameters = Geoprocessing.MakeValueArray(li.DataSetPath, Path.Combine(MasterWorkspace.GetPath().LocalPath, name));
            IGPResult result = await Geoprocessing.ExecuteToolAsync("CopyFeatures_management", parameters, null, null, null, GPExecuteToolFlags.AddToHistory).ConfigureAwait(true);
            if (!result.IsFailed)
                vectorLayerNames.Add(name);
        }

        private async Task<Geodatabase> CreateFileGdbWorkspace(string projectPath, string gdbName)
        {
            // The geodatabase is created in the folder holding projectPath; CreateDirectory does
            // nothing when the folder already exists.
            string folder = Path.GetDirectoryName(projectPath);
            Directory.CreateDirectory(folder);
            IReadOnlyList<string> parameters = Geoprocessing.MakeValueArray(folder, gdbName);
            await Geoprocessing.ExecuteToolAsync("CreateFileGDB_management", parameters, null, null, null, GPExecuteToolFlags.None).ConfigureAwait(true);
            // The connection is opened on the QueuedTask thread, since Geodatabase objects must be
            // created there.
            return await QueuedTask.Run(() => new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(Path.Combine(folder, gdbName))))).ConfigureAwait(true);
        }

        /// <summary>
        /// Resets the static project state for a new project: the current assessment, analysis,
        /// scenario and overlay are cleared.
        /// </summary>
        private Task SetupMasterMetadataVariablesForNewProject(string projectName)
        {
            ProjectName = projectName;
            _masterEmdsDataName = MasterGeodatabaseFileName;
            MasterOverlayName = string.Empty;
            CurrentAssessment = string.Empty;
            CurrentAnalysis = string.Empty;
            CurrentScenario = string.Empty;
            // Spaces in the project name become underscores, and the path ends in a separator
            // because other code appends file names directly, as with TempDirectory + "pa.lyr".
            TempDirectory = Path.Combine(EmdsProjectsDirectory, projectName.Replace(" ", "_"), "temp") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(TempDirectory);
            return Task.CompletedTask;
        }

        private static async Task ApplySymbologyToNewLayers(List<string> vectorLayerNames, Map map, GroupLayer destLayer, IEnumerable<FeatureLayer> layersAdded)
        {
            // The cast requires the caller to pass a List<FeatureLayer>, and any other sequence
            // throws InvalidCastException; new layers are added to that same list, so the caller
            // sees them.
            List<FeatureLayer> added = (List<FeatureLayer>)layersAdded;
            await QueuedTask.Run(() =>
            {
                foreach (string name in vectorLayerNames)
                {
                    FeatureClass featureClass = MasterWorkspace.OpenDataset<FeatureClass>(name);
                    // Each copied feature class becomes a visible layer named after it inside the
                    // destination group layer.
                    added.Add(LayerFactory.Instance.CreateLayer<FeatureLayer>(new FeatureLayerCreationParams(featureClass) { Name = name, IsVisible = true }, destLayer));
                }
            }).ConfigureAwait(true);
        }

        private void SaveProjectMetadataForNewProject(DatabaseServices.Project project, string rtfText, CreateNewProject createProject, List<string> vectorLayerNames, EMDSDataContext dbContext)
        {
            // The current Windows user is recorded both as creator and as last modifier.
            string userName = WindowsIdentity.GetCurrent().Name;
            project.Id = Guid.NewGuid();
            project.ProjectName = createProject.TxtProjectName.Text;
            project.Comments = rtfText;
            project.CreationUserNames = userName;
            project.CreationDateTime = DateTime.Now;
            project.ModificationUserName = userName;
            project.ModificationDate = DateTime.Now;
            // The copied vector layer names are stored comma-separated, e.g. "roads_shp,streams".
            project.BaseLayerNames = string.Join(",", vectorLayerNames);
            project.EMDSDatabaseName = MasterGeodatabaseFileName;
            // ExportProjectAsync finds the project's directory from it (the directory of emds.gdb).
            project.GeoDatabaseName = MasterGeodatabaseFileName.Replace("geodatabase", "gdb");
            project.GeoDatabaseConnectionString = MasterGeodatabaseFileName;
            project.MapDocumentName = ProjectPath;
            // The project row is added and saved at once, so it exists in the database when this
            // returns.
            dbContext.Projects.Add(project);
            dbContext.SaveChanges();
        }

        private void RunInfo(IEnumerable<FeatureLayer> layersAdded)
        {
            // Count() enumerates layersAdded to log how many layers the new project received.
            Log.Information("New project {ProjectName} with {Count} layers", ProjectName, layersAdded.Count());
            ProjectTree.ItemsSource = projectItems;
            ProjectTree.RefreshData();
        }

        private static Task ZoomToBottomLayerAsync() =>
            QueuedTask.Run(() =>
            {
                // Map.Layers holds only top-level layers, and the last one is the bottom of the
                // table of contents. Nothing happens when no map view is active or the map has no
                // layers.
                Layer bottom = MapView.Active?.Map.Layers.LastOrDefault();
                if (bottom != null)
                    MapView.Active.ZoomTo(bottom);
            });

        #endregion
    }
}
