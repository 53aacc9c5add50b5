/*
 * Holds a knowledge base's named constants in a case-insensitive sorted map, marks the session
 * dirty when a value really changes, and writes or reads them as a count followed by key and value
 * pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NWEng_dotNET_core.JalveLia.Stream;

namespace NetWeaver2.Engine
{
    /// <summary>
    /// Named constants of a knowledge base (used by K nodes); an unknown value is Double.MaxValue.
    /// </summary>
    public class DConstantList
    {
        /// <summary>
        /// Keys compare ordinally ignoring case, so "Rate" and "RATE" name one constant.
        /// </summary>
        private readonly SortedDictionary<string, double> fConstants = new SortedDictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        public void AddConstant(string key)
        {
            // An existing value is kept; a new key starts at Double.MaxValue, the value DNode uses
            // as Invalid.
            if (!fConstants.ContainsKey(key))
                SetConstant(key, Double.MaxValue);
        }

        public int ConstantCount()
        {
            return fConstants.Count;
        }

        public bool GetConstant(string key, out double x)
        {
            // The null check comes first because the dictionary's lookup would throw on a null
            // key.
            if (key != null && fConstants.TryGetValue(key, out x))
                return true;
            x = Double.MaxValue;
            return false;
        }

        public List<string> RetrieveConstantKeys()
        {
            return fConstants.Keys.ToList();
        }

        /// <summary>
        /// Sets (creating if needed) a constant; false if nothing needed to change.
        /// </summary>
        public bool SetConstant(string key, double x)
        {
            // Equals treats NaN as equal to NaN, so setting NaN over NaN counts as no change.
            if (fConstants.TryGetValue(key, out double old) && old.Equals(x))
                return false;
            fConstants[key] = x;
            DSession.MarkDirty();
            return true;
        }

        public void ReadFromStream(Stream stream)
        {
            // Loading fills the map directly, so it never marks the session dirty; a repeated key
            // keeps its last value.
            fConstants.Clear();
            int n = stream.ReadInt();
            for (int i = 0; i < n; i++)
            {
                string key = stream.ReadString();
                fConstants[key] = stream.ReadDouble();
            }
        }

        public void SaveToStream(Stream stream)
        {
            stream.WriteInt(fConstants.Count);
            foreach (KeyValuePair<string, double> c in fConstants)
            {
                stream.WriteString(c.Key);
                stream.WriteDouble(c.Value);
            }
        }
    }
}
