using System;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

using JalveLia.DbUtils;
using JalveLia.DotNetHelpers;

namespace NetWeaver2.Engine
{
    /// <summary>
    /// Members the runtime module calls on engine classes (SysUtils, TDbUtils, TDbTableInfo, DBossNode, DVarNode,
    /// NWEng_ActionController) that the engine does not hold. Extension members: where the engine class itself
    /// gains the member, that one is called and this one can go.
    /// </summary>
    public static class TNwRuntimeEngineNeeds
    {
        extension(SysUtils)
        {
            /// <summary>
            /// Delphi Format: each %[width][.precision]d|e|f|g|n|m|s|x takes the next argument; %% is a percent sign.
            /// </summary>
            public static string Format(string format, double[] args)
            {
                int next = 0;
                return Regex.Replace(format ?? "", @"%(-?)(\d*)(?:\.(\d+))?([defgnmsx%])", m =>
                {
                    char kind = char.ToLowerInvariant(m.Groups[4].Value[0]);
                    if (kind == '%')
                        return "%";
                    double x = next < args.Length ? args[next++] : 0;
                    string prec = m.Groups[3].Value;
                    string s = kind switch
                    {
                        'd' => Math.Round(x).ToString("F0", CultureInfo.CurrentCulture),
                        'x' => ((long)Math.Round(x)).ToString("X", CultureInfo.CurrentCulture),
                        'e' => x.ToString("E" + (prec.Length > 0 ? prec : "15"), CultureInfo.CurrentCulture),
                        'f' => x.ToString("F" + (prec.Length > 0 ? prec : "2"), CultureInfo.CurrentCulture),
                        'n' => x.ToString("N" + (prec.Length > 0 ? prec : "2"), CultureInfo.CurrentCulture),
                        'm' => x.ToString("C" + prec, CultureInfo.CurrentCulture),
                        _ => x.ToString(CultureInfo.CurrentCulture)
                    };
                    int width = m.Groups[2].Value.Length > 0 ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
                    return m.Groups[1].Value == "-" ? s.PadRight(width) : s.PadLeft(width);
                });
            }
        }

        extension(TDbUtils)
        {
            public static bool IsNumericField(DataColumn field)
            {
                if (field == null)
                    return false;
                switch (Type.GetTypeCode(field.DataType))
                {
                    case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16:
                    case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                    case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                        return true;
                    default:
                        return false;
                }
            }
        }

        extension(TDbTableInfo table)
        {
            /// <summary>
            /// Replaces this table's rows by copies of the source table's rows.
            /// </summary>
            public void CopyFrom(TDbTableInfo source)
            {
                table.dataset.Rows.Clear();
                foreach (DataRow row in source.dataset.Rows)
                    table.dataset.ImportRow(row);
                table.Dirty = true;
            }
        }

        extension(DBossNode topic)
        {
            /// <summary>
            /// The topics whose data bear on this one.
            /// </summary>
            public void CollectAntecedentImpact(DBossNodeList list)
            {
                topic.CollectAntecedents(list);
            }
        }

        extension(DVarNode input)
        {
            /// <summary>
            /// What answering this input can still add to the topic: the topic's missing data share when the input
            /// is one of its antecedents, MaxValue when it bears no relation to the topic.
            /// </summary>
            public double GetImpact(DBossNode topic)
            {
                DBossNodeList antecedents = new DBossNodeList();
                topic.CollectAntecedents(antecedents);
                return antecedents.Includes(input) ? Math.Max(topic.DataDissatisfaction(), 0) : double.MaxValue;
            }
        }

        // The user interface that opens topics, documents and links; a headless engine has none (ActiveController null).
        extension(NWEng_ActionController controller)
        {
            public void OpenTopic(DBossNode topic, object context)
            {
            }

            public void OpenHyperLink(string url)
            {
            }

            public void OpenDocs(DDocumentObject owner, string docKey, string anchor, int flags)
            {
            }

            public string GetDataExportFilename()
            {
                return "";
            }

            public void OpenDbMonitor(DKnowledgeBase kb, TDbTableInfo table)
            {
            }
        }
    }
}
