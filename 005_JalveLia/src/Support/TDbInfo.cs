using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using JalveLia.DbUtils;
using JalveLia.Lists;
using JalveLia.Types;

namespace NetWeaver2.Engine
{
    /// <summary>
    /// A database the knowledge base takes data from: a file name or a connection string.
    /// </summary>
    public class TDbInfo
    {
        public TDbInfo(string fileName, bool suppressLogin)
        {
            FileName = fileName ?? "";
            Dirty = true;
        }

        public string FileName { get; }
        public bool Dirty { get; set; }

        public bool IsSameDB(string fileName)
        {
            return string.Equals(FileName, fileName, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsValid()
        {
            return File.Exists(FileName) || FileName.Contains('=');
        }
    }

    /// <summary>
    /// A table of a database, walked record by record.
    /// </summary>
    public class TDbTableInfo
    {
        private readonly List<TDbTableJoinInfo> fJoins = new List<TDbTableJoinInfo>();

        public TDbTableInfo(TDbInfo db, string aTableName, DataTable aDataTable)
        {
            DB = db;
            tableName = aTableName;
            dataset = aDataTable;
            Dirty = true;
            RecNumber = -1;
        }

        public TDbInfo DB { get; }
        public string tableName { get; }
        public DataTable dataset { get; }
        public string Alias { get; set; }
        public bool Dirty { get; set; }
        public int RecNumber { get; private set; }

        public DataRow CurrentRow
        {
            get { return OnRecord() ? dataset.Rows[RecNumber] : null; }
        }

        public bool IsValid()
        {
            return dataset != null;
        }

        public bool OnRecord()
        {
            return dataset != null && RecNumber >= 0 && RecNumber < dataset.Rows.Count;
        }

        public void MoveTo(int recNumber)
        {
            RecNumber = recNumber;
        }

        public string MakeAlias(List<string> usedNames)
        {
            Alias = TDbUtils.ConvertToFieldname(TDbType.dbtDBase, tableName, usedNames, false);
            Dirty = true;
            return Alias;
        }

        public bool AddJoin(TDbTableJoinInfo aJoin)
        {
            if (fJoins.Contains(aJoin))
                return false;
            fJoins.Add(aJoin);
            return true;
        }

        public void RemoveJoin(TDbTableJoinInfo aJoin)
        {
            fJoins.Remove(aJoin);
        }

        /// <summary>
        /// Replaces this table's rows by copies of the source table's rows.
        /// </summary>
        public void CopyFrom(TDbTableInfo source)
        {
            dataset.Rows.Clear();
            foreach (DataRow row in source.dataset.Rows)
                dataset.ImportRow(row);
            Dirty = true;
        }
    }

    /// <summary>
    /// A join between a master table and a slave table on one field of each.
    /// </summary>
    public class TDbTableJoinInfo
    {
        public string masterTableName;
        public string slaveTableName;
        public TDbTableInfo masterTable;
        public TDbTableInfo slaveTable;

        public bool Dirty { get; set; } = true;

        public void Init(DKnowledgeBase kb)
        {
            masterTable ??= kb.GetDbTable(masterTableName);
            slaveTable ??= kb.GetDbTable(slaveTableName);
        }
    }

    public class TDbTableJoinInfoList : TLannenoObjectList<TDbTableJoinInfo>
    {
    }

    /// <summary>
    /// The link of a topic to a field of a database table; applying it sets the topic's data from the current record.
    /// </summary>
    public class TDbLinkInfo
    {
        private readonly DBossNode fOwner;

        public TDbLinkInfo(DBossNode owner)
        {
            fOwner = owner;
        }

        public string alias;
        public TDbTableInfo table;
        public DataColumn field;

        public bool Dirty { get; set; }

        public void Clear()
        {
            table = null;
            field = null;
            Dirty = true;
        }

        public void ApplyValue()
        {
            DataRow row = table?.CurrentRow;
            SetNodeValue(fOwner, row == null || field == null ? null : row[field]);
        }

        /// <summary>
        /// Sets a topic's data from a database value: missing (null or DBNull) clears it, a text is a choice, else a number.
        /// </summary>
        public static void SetNodeValue(DBossNode node, object v)
        {
            if (v == null || v == DBNull.Value)
                node.ClearValue();
            else if (!(node is DVarNode var))
                node.ForceValue(Convert.ToDouble(v, CultureInfo.InvariantCulture));
            else if (v is string s)
                var.SetValue(new DChoiceItem(s, "", "", false, NW_ArgumentOperators.EQ, false));
            else
                var.SetValue(new DChoiceItem(Convert.ToDouble(v, CultureInfo.InvariantCulture), "", "", NW_ArgumentOperators.EQ));
        }
    }
}
