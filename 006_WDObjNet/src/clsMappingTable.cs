/*
 * Builds and queries the table that maps model criteria (hierarchy blocks) to source data fields.
 * The parameter constructor finds the key and display field names, turns each mapping-table
 * parameter into a row, and checks that every supplied block has a row carrying its id. That check
 * fills HBlockIdLookUp from lowercased source field names to block ids. The table is marked
 * complete only when all blocks match and there is exactly one key and one display field.
 * GetEmptyTable produces a blank template keyed on ogc_fid, and the two lookup methods search
 * MappingTable by ModelFieldName.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace WDObjNet
{
    public class ClsMappingTable
    {
        /// <summary>
        /// Codes for the DatabaseTypes column. Rows built from parameters store 1, which matches
        /// Varcharmax, and the AltIndex template row stores 2, matching Bigint.
        /// </summary>
        internal enum EmdsDataType
        {
            Unknown = 0,
            Varcharmax = 1,
            Bigint = 2,
            Bit = 3,
            Double = 4,
        }

        /// <summary>
        /// The parameter constructor fills both names from the parameters; the default constructor
        /// sets them to empty strings.
        /// </summary>
        public string DbFieldDisplay;
        public string DbFieldKey;
        public EMDSErrorInfo Error = new EMDSErrorInfo();
        /// <summary>
        /// Only the parameter constructor sets this to true, and only after validation passes.
        /// </summary>
        public bool IsMappingTableComplete;

        public string TagDatabaseTypes = "DatabaseTypes";
        public string TagDataRequirements = "DataRequirements";
        public string TagDataSourcesFieldNames = "DataSourcesFieldNames";
        public string TagDefaultValue = "DefaultValue";
        /// <summary>
        /// Matches the "__" that GetEmptyTable appends to block ids in ModelFieldName.
        /// </summary>
        internal string TagHBlockXSuffix = "__";

        public string TagIsDisplayField = "IsDisplayField";

        public string TagIsKeyField = "IsKeyField";

        public string TagIsNetweaverAlias = "IsNetweaverAlias";

        public string TagMisc = "Misc";
        public string TagModelFieldId = "ModelFieldID";
        public string TagModelFieldName = "ModelFieldName";
        public string TagOid = "ogc_fid";
        public string TagSourceTableName = "SourceTableName";
        public string TagWorkflowTaskDetailOid = "WorkflowTaskDetailOID";

        public ClsMappingTable()
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            MappingTable = new DataTable("MappingTable");
            IsMappingTableComplete = false;
            HBlockIdLookUp = new Dictionary<string, int>();
            DbFieldDisplay = DbFieldKey = "";
        }

        internal ClsMappingTable(List<EMDSParameter_CDP> emdsCdpParameters, List<ClsHBlock> pLChblocks)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);

            int iCountofHBs = pLChblocks.Count;
            int keyFieldCount = 0, displayFieldCount = 0;
            string outMessage = "";

            //obtain keyfield and display field names from EMDS parameter objects
            if (DbFieldKey == null)
                foreach (EMDSParameter_CDP param in emdsCdpParameters) if (param.IsKeyField) DbFieldKey = param.ColumnName;
            // These fields have no initializer, so both checks pass in this constructor. The last
            // parameter flagged as key or display field, of any parameter type, supplies the name,
            // and the key name then becomes the first column's name.
            if (DbFieldDisplay == null)
                foreach (EMDSParameter_CDP param in emdsCdpParameters) if (param.IsDisplayField) DbFieldDisplay = param.ColumnName;

            //Construct the mapping table from teh parameters
            MappingTable = ConvertParametersToMappingTable(emdsCdpParameters, ref keyFieldCount, ref displayFieldCount, ref DbFieldKey, ref DbFieldDisplay);

            // A failure inside ConvertParametersToMappingTable skips validation, leaving
            // IsMappingTableComplete false and HBlockIdLookUp null, since this constructor assigns
            // them nowhere else.
            if (Error.ErrorNumber == 0)
            {
                //do some initial validation
                HBlockIdLookUp = ValidateAgaintHierarchy(MappingTable, pLChblocks, ref outMessage);

                // Messages are appended without separators. For example, one unmatched block plus
                // two key fields gives the incomplete-table text directly followed by the
                // more-than-one-key sentence.
                if (outMessage == "" && keyFieldCount == 1 && displayFieldCount == 1) //There should be exactly one key field and exactly one display name field
                    IsMappingTableComplete = true;
                else //construct relevant message in order, from least to most breaking
                {
                    string sMessage = "";
                    if (outMessage != "") sMessage = "Mapping table is incomplete -- " + outMessage;
                    if (keyFieldCount == 0) sMessage += "Mapping table has no unique Key field specified.";
                    if (keyFieldCount > 1) sMessage += "Mapping table has more than one  unique Key field specified.";
                    if (displayFieldCount == 0) sMessage += "Mapping table has no display field specified.";
                    if (displayFieldCount > 1) sMessage += "Mapping table has more than one display field specified.";

                    // The partly validated table and lookup stay assigned alongside this error.
                    Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNotreadyMappingtableIssueS3, "clsMappingTable constructor", sMessage, "resubmit complete mapping table");
                    IsMappingTableComplete = false;
                }
            }
        }

        public DataTable MappingTable {
            get; set;
        }

        /// <summary>
        /// Maps a lowercased source field name to its block id; e.g. field "Slope_Pct" mapped to
        /// block 12 gives key "slope_pct" with value 12.
        /// </summary>
        public IDictionary<string, int> HBlockIdLookUp {
            get; set;
        }

        /// <summary>
        /// Creates a thirteen-column table and adds one row per parameter of the mapping-table
        /// type. Key and display counts and names go back through the ref arguments so the
        /// constructor can validate them. On an exception, the table built so far is returned and
        /// Error is set.
        /// </summary>
        internal DataTable ConvertParametersToMappingTable(List<EMDSParameter_CDP> emdsCdpParameters, ref int keyFieldCount, ref int displayFieldCount, ref string keyFieldName, ref string displayFieldName)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);

            DataTable retDataTable = new DataTable();

            try
            {
                //setup the table with standard columns
                retDataTable.Columns.Add(new DataColumn(keyFieldName, Type.GetType("System.Int32"))); //this column has the db value, not percent mapped value
                retDataTable.Columns.Add(new DataColumn("SourceTableName", Type.GetType("System.String")));
                retDataTable.Columns.Add(new DataColumn("ModelFieldName", Type.GetType("System.String")));
                retDataTable.Columns.Add(new DataColumn("ModelFieldID", Type.GetType("System.Int32"))); //Hblockid
                retDataTable.Columns.Add(new DataColumn("Misc", Type.GetType("System.String")));
                retDataTable.Columns.Add(new DataColumn("IsNetweaverAlias", Type.GetType("System.Boolean")));
                retDataTable.Columns.Add(new DataColumn("IsKeyField", Type.GetType("System.Boolean")));
                retDataTable.Columns.Add(new DataColumn("IsDisplayField", Type.GetType("System.Boolean")));

                retDataTable.Columns.Add(new DataColumn("DefaultValue", Type.GetType("System.String")));
                retDataTable.Columns.Add(new DataColumn("DatabaseTypes", Type.GetType("System.Int32")));
                retDataTable.Columns.Add(new DataColumn("DataSourcesFieldNames", Type.GetType("System.String")));
                retDataTable.Columns.Add(new DataColumn("DataRequirements", Type.GetType("System.String")));
                retDataTable.Columns.Add(new DataColumn("WorkflowTaskID", Type.GetType("System.Int32")));

                int keyfields = 0;
                int displayfields = 0;
                foreach (EMDSParameter_CDP param in emdsCdpParameters)
                {
                    if (param.ParemType == cdpparamtypes.cdppt_mappingtable) //Only mapping table should go in. 
                    {
                        DataRow newrow = retDataTable.NewRow();
                        // The block id goes both into the first column and into ModelFieldID, and
                        // the column name into both SourceTableName and DataSourcesFieldNames.
                        // ValidateAgaintHierarchy later pairs ModelFieldID with
                        // DataSourcesFieldNames.
                        newrow[0] = param.HBlockID;
                        newrow[1] = param.ColumnName;
                        newrow[2] = param.modelTopicName;
                        newrow[3] = param.HBlockID;
                        newrow[4] = String.Empty;
                        newrow[5] = false;
                        newrow[6] = param.IsKeyField;

                        if (param.IsKeyField)
                        {
                            keyfields++;
                            // When several parameters are flagged, the last name is kept. The
                            // count records how many were flagged, so the constructor can reject
                            // the table.
                            keyFieldName = param.ColumnName;
                        }

                        newrow[7] = param.IsDisplayField;
                        if (param.IsDisplayField)
                        {
                            displayfields++;
                            displayFieldName = param.ColumnName;
                        }

                        newrow[8] = String.Empty;
                        newrow[9] = 1;
                        newrow[10] = param.ColumnName;
                        newrow[11] = String.Empty;
                        newrow[12] = param.WorkflowTaskID;

                        retDataTable.Rows.Add(newrow);
                    }
                }
                // The counts are written back only after the loop finishes; after an exception
                // they keep the caller's values.
                keyFieldCount = keyfields;
                displayFieldCount = displayfields;
            }
            catch (Exception ex)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, ex);
            }

            return retDataTable;
        }//convert parameters to maptable

        /// <summary>
        /// For each block, scans every row and records each row whose ModelFieldID parses to the
        /// block's id, so one block can map several field names. Rows with a non-numeric
        /// ModelFieldID never match. Keys are lowercased with the invariant culture, and
        /// Dictionary.Add throws if two matched rows share a lowercased name. Each unmatched block
        /// adds one line to sErrorMsg, so an empty message means every block matched.
        /// </summary>
        internal IDictionary<string, int> ValidateAgaintHierarchy(DataTable dtMt, List<ClsHBlock> hblocks, ref string sErrorMsg)
        {
            IDictionary<string, int> htRetHblockToDataColumnKey = new Dictionary<string, int>(); //returning an in memory dictionary
            string sReturnMsg = "";
            foreach (ClsHBlock hblock in hblocks)
            {
                bool isMatched = false;
                string hbName = hblock.Name;
                int hbOid = hblock.HbLockId;

                foreach (DataRow dr in dtMt.Rows)
                {
                    string hbDbName = dr[TagDataSourcesFieldNames].ToString();

                    if (int.TryParse(dr[TagModelFieldId].ToString(), out int iHblockId))
                        if (hbOid == iHblockId) //there is a match
                        {
                            isMatched = true;
                            htRetHblockToDataColumnKey.Add(hbDbName.ToLower(CultureInfo.InvariantCulture), hbOid);
                        }
                }

                //constructs the return sting immediately and add the lowest hblock which does not have a match
                //assumes that user enters them correctly
                if (!isMatched) sReturnMsg += "There is no matching column for Lowest criterion " + hbName + " with HBlockID  " + hbOid.ToString() + ".  \n";
            }

            sErrorMsg = sReturnMsg;
            return htRetHblockToDataColumnKey;
        }

        /// <summary>
        /// Builds a template table whose primary key is ogc_fid. When includeLlCs is true, it adds
        /// fixed rows for the alternative name (ogc_fid 0, display field) and the alternative index
        /// (ogc_fid 1, key field), then one row per lowest-level block from ogc_fid 2 on. Error is
        /// not reset at the start.
        /// </summary>
        internal DataTable GetEmptyTable(List<ClsHBlock> llcHblocks, bool includeLlCs = true)
        {
            DataTable xNewCDPMappingTable = new DataTable("CDPMappingTable");
            // Used only for its tag strings, which become the ModelFieldName of the two fixed
            // rows.
            ClsResult xRes = new ClsResult();
            try
            {
                //create for LL 

                //load headers
                DataColumn[] hbBaseDc = {
            new DataColumn(TagOid, typeof(int)),//pk key
            new DataColumn(TagSourceTableName, typeof(string)),
            new DataColumn(TagModelFieldName, typeof(string)),
            new DataColumn(TagModelFieldId, typeof(int)),
            new DataColumn(TagMisc, typeof(string)),
            new DataColumn(TagIsNetweaverAlias, typeof(bool)),
            new DataColumn(TagIsKeyField, typeof(bool)),
            new DataColumn(TagIsDisplayField, typeof(bool)),
            new DataColumn(TagDefaultValue, typeof(string)),
            new DataColumn(TagDatabaseTypes, typeof(string)),
            new DataColumn(TagDataSourcesFieldNames, typeof(string)),
            new DataColumn(TagDataRequirements, typeof(string)),
            new DataColumn(TagWorkflowTaskDetailOid, typeof(int))
        };


                xNewCDPMappingTable.Columns.AddRange(hbBaseDc);
                // ogc_fid values below are assigned in sequence, so the primary key never receives
                // a duplicate.
                xNewCDPMappingTable.PrimaryKey = new DataColumn[] { xNewCDPMappingTable.Columns[0] };
                if (includeLlCs)
                {
                    xNewCDPMappingTable.Rows.Add(new object[] { 0, null, xRes.TagAltName, null, null, null, null, true, null, 1.ToString(), null, null, null });
                    xNewCDPMappingTable.Rows.Add(new object[] { 1, null, xRes.TagAltIndex, null, null, null, true, null, null, 2.ToString(), null, null, null });


                    // Example: the block at position 0 with HbLockId 17 and name " Slope " becomes
                    // row {2, null, "17__", 17, "Slope", ...}, with the trimmed name in Misc.
                    for (int iLoop = 0; iLoop < llcHblocks.Count; iLoop++)
                    {
                        ClsHBlock lc = llcHblocks[iLoop];
                        DataRow rowLc = xNewCDPMappingTable.NewRow();

                        xNewCDPMappingTable.Rows.Add(new object[] {
                iLoop + 2//hblockoid,
                ,null
                ,lc.HbLockId + "__"
                ,lc.HbLockId
                ,lc.Name.Trim()
                ,null
                ,null
                ,null
                ,null
                ,1.ToString()
                ,null
                ,null
                ,null
                });
                    }
                }
                return xNewCDPMappingTable;
            }
            catch (Exception ex)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, ex);
                // If a row fails, for example when a null block name makes Trim throw, a copy of
                // the rows added so far is returned and the error is recorded.
                return xNewCDPMappingTable.Copy();
            }
        }


        /// <summary>
        /// Takes the first row whose ModelFieldName equals lcName and returns its
        /// DataSourcesFieldNames value. With no match, finRes[0] throws and the method returns an
        /// empty string.
        /// </summary>
        public string GetAltXidFieldNameByLcName(string lcName)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            try
            {
                // Single quotes are doubled to escape them in the DataTable filter; e.g. O'Brien
                // becomes ModelFieldName='O''Brien'. A null name yields ModelFieldName=''.
                DataRow[] finRes = MappingTable.Select(TagModelFieldName + "='" + lcName?.Replace("'", "''") + "'");

                DataRow dr = finRes[0];
                return dr[TagDataSourcesFieldNames].ToString();
            }
            catch (Exception ex)
            {
                CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMemberNotfoundS3, "clsMappingTable.GetAltXIDByLCName",
                  "LCName=" + lcName, "Returns the OID for an alternative. Specific Error: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Same lookup as above, but returns the row's ogc_fid value, a column in GetEmptyTable's
        /// layout. If the row or the column is absent, the exception path returns an empty string.
        /// </summary>
        public string GetXDisplayFieldNameDByLcName(string lcName)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            try
            {
                DataRow[] finRes = MappingTable.Select(TagModelFieldName + "='" + lcName?.Replace("'", "''") + "'");

                DataRow dr = finRes[0];
                return dr[TagOid].ToString();
            }
            catch (Exception ex)
            {
                CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMemberNotfoundS3, "clsMappingTable.GetAltXIDByLCName",
                  "LCName=" + lcName, "Returns the OID for an alternative. Specific Error: " + ex.Message);
                return "";
            }
        }
    }
}
