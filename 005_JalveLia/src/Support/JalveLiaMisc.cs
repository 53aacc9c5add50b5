using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using JalveLia.Types;

namespace JalveLia.Time
{
    public static class TLannenoTime
    {
        /// <summary>
        /// Current UTC time as a date double.
        /// </summary>
        public static double LannenoNowUTC()
        {
            return DateTime.UtcNow.ToOADate();
        }
    }
}

namespace JalveLia.Dialog
{
    public static class TLannenoDialogs
    {
        /// <summary>
        /// Informs the user; a headless engine writes the message to the trace listeners.
        /// </summary>
        public static void Inform(string message)
        {
            Trace.WriteLine(message);
        }
    }
}

namespace JalveLia.Security
{
    /// <summary>
    /// The lock an author puts on a knowledge base: the lock stored is a hash of the key, and only that key opens it.
    /// </summary>
    public static class TSecurityKey
    {
        public static string DecodeSecurityKey(string key)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key ?? "")));
        }

        public static bool TrySecurityKey(string securityLock, string key)
        {
            return !string.IsNullOrEmpty(securityLock) && securityLock == DecodeSecurityKey(key);
        }
    }
}

namespace JalveLia.DbUtils
{
    public static class TDbUtils
    {
        /// <summary>
        /// Turns a topic name into a field name the database type accepts, unique among usedNames.
        /// </summary>
        public static string ConvertToFieldname(TDbType dbType, string name, List<string> usedNames, bool keepCase)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in name ?? "")
                sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            string s = sb.Length == 0 || char.IsDigit(sb[0]) ? "F" + sb : sb.ToString();
            int maxLen = dbType == TDbType.dbtDBase ? 10 : 64;
            if (!keepCase)
                s = s.ToUpperInvariant();
            if (s.Length > maxLen)
                s = s.Substring(0, maxLen);

            string result = s;
            for (int n = 1; usedNames.Exists(u => string.Equals(u, result, StringComparison.OrdinalIgnoreCase)); n++)
            {
                string suffix = n.ToString();
                result = s.Substring(0, System.Math.Min(s.Length, maxLen - suffix.Length)) + suffix;
            }
            return result;
        }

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
}
