/*
 * Provides general-purpose collection helpers and small enums. TLannenoImageList reads and writes
 * named byte arrays in a length-prefixed stream format. TLannenoObjectList adds index-based
 * helpers to List<T>, and the pair and triplet lists build on it to sort by a double field.
 * TSortableList carries an in-place quicksort that works only through a subclass's index
 * comparison. An extension class round-trips a SortedDictionary through a UTF-8 JSON file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using System.Text;
using JalveLia.RuntimeDatabase;
using System.IO;
using System.Numerics;
using JalveLia.Lists;
using System.Runtime.Serialization;
using System.Text.Json;
using NWEng_dotNET_core.JalveLia.Stream;

namespace JalveLia.Lists
{
    #region Delegates and Integer Constants

    public delegate int TListSortCompare(object o1, object o2);

    public delegate int TStringListSortCompare(Dictionary<string, object> List, int Index1, int Index2);

    public enum TDuplicates : int
    {
        /// <summary>
        /// Numbered explicitly from 0, so default(TDuplicates) is dupIgnore.
        /// </summary>
        dupIgnore = 0,
        dupAccept = 1,
        dupError = 2,
    }

    #endregion Delegates and Integer Constants

    #region TLannenoImageList
    
    public class TLannenoImageList : Dictionary<string, object>
    {
        /// <summary>
        /// Stream layout is an int count followed, per entry, by a name string, an int byte length
        /// and that many bytes. It is the same layout SaveToStream writes.
        /// </summary>
        public void LoadFromStream(System.IO.Stream stream)
        {
            int i;
            // A count of zero or less skips the loop, leaving the dictionary unchanged.
            var count = stream.ReadInt();
            for (i = 0; i <= count - 1; i++)
            {
                string nam = stream.ReadString();
                int len = stream.ReadInt();
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(stream.ReadTBytes(len));
                    // Assigning through the indexer instead of Add means a repeated name replaces
                    // the earlier bytes rather than throwing, so the last occurrence wins.
                    this[nam] = ms.ToArray();
                    ms.Close();
                }
            }
        }

        /// <summary>
        /// Every value must be a byte[], because the cast in the loop throws InvalidCastException
        /// for anything else. Entries are written in the dictionary's enumeration order.
        /// </summary>
        public void SaveToStream(System.IO.Stream stream)
        {
            int i;
            stream.WriteInt(this.Count);
            for (i = 0; i <= this.Count - 1; i++)
            {
                KeyValuePair<string, object> t = this.ElementAt(i);
                stream.WriteString(t.Key);
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write((byte[])t.Value);
                    // The length prefix is the MemoryStream length, which equals the byte array's
                    // length, so LoadFromStream reads back exactly these bytes.
                    stream.WriteInt((int)ms.Length);
                    stream.Write(ms.ToArray());
                    ms.Close();
                }
            }
        }
    }
    #endregion TLannenoImageList

    #region TLannenoObjectList

    /// <summary>
    /// Slightly augmented object list.
    /// </summary>
    public class TLannenoObjectList<T> : List<T>
    {
        public TLannenoObjectList(IEnumerable<T> collection) : base(collection)
        {
        }

        public TLannenoObjectList(int capacity) : base(capacity)
        {
        }

        public TLannenoObjectList()
        {
        }

        public bool OwnsObjects { get; set; }

        /// <summary>
        /// Delete object at index.
        /// </summary>
        /// <param name="anIndex">Object index.</param>
        public void Delete(int anIndex)
        {
            // Throws ArgumentOutOfRangeException for an index outside 0..Count-1, as
            // List<T>.RemoveAt does.
            RemoveAt(anIndex);
        }

        /// <summary>
        /// Exchange two objects.
        /// </summary>
        /// <param name="idx1">Index to first object to exchange.</param>
        /// <param name="idx2">Index to second object to exchange.</param>
        public void Exchange(int idx1, int idx2)
        {
            var otemp = this[idx1];
            this[idx1] = this[idx2];
            this[idx2] = otemp;
        }

        public void Free()
        {
        }

        /// <summary>
        /// Object is in this list?.
        /// </summary>
        /// <param name="obj">Object to lookup.</param>
        /// <returns> True or false.</returns>
        public bool Includes(T obj)
        {
            // IndexOf uses the type's default equality, so for reference types without an Equals
            // override this is an identity check.
            return IndexOf(obj) > -1;
        }

        /// <summary>
        /// List includes at least one of these objects?.
        /// </summary>
        /// <param name="aLannenoList">List of objects to lookup.</param>
        /// <returns></returns>
        public bool Intersects(TLannenoObjectList<T> aLannenoList)
        {
            // A null argument yields false. Otherwise the scan stops at the first shared item.
            if (aLannenoList != null)
            {
                foreach (T o in aLannenoList)
                    if (Includes(o))
                        return true;
            }
            return false;
        }

        /// <summary>
        /// Move object from and to index.
        /// </summary>
        /// <param name="iFrom">Origin index.</param>
        /// <param name="iTo">Destination index.</param>
        public void Move(int iFrom, int iTo)
        {
            // Removal happens before insertion, so iTo indexes the shortened list. For example, in
            // [A,B,C], Move(0,2) removes A to give [B,C] and then inserts at 2, giving [B,C,A].
            // Likewise Move(2,0) gives [C,A,B].
            var obj = this[iFrom];
            RemoveAt(iFrom);
            this.Insert(iTo, obj);
        }

        /// <summary>
        /// Remove list of objects from this list.
        /// </summary>
        /// <param name="aLannenoList">List of objects to remove.</param>
        public void RemoveThese(TLannenoObjectList<T> aLannenoList)
        {
            // Each Remove drops only the first matching occurrence. An item listed twice in the
            // argument therefore removes two occurrences here.
            if (aLannenoList != null)
            {
                foreach (var o in aLannenoList)
                    Remove(o);
            }
        }
    }

    #endregion TLannenoObjectList

    /// <summary>
    /// Key-Value TPair class.
    /// </summary>
    /// <typeparam name="T0">Key type.</typeparam>
    /// <typeparam name="T1">Value type.</typeparam>
    public class TPair<T0,T1>
    {
        public T0 Key;
        public T1 Value;

        /// <summary>
        /// Factory that sets both public fields; the class has no constructor of its own, so new
        /// TPair plus field assignment is equivalent.
        /// </summary>
        public static TPair<T0,T1> Create(T0 aKey, T1 aValue)
        {
            TPair<T0,T1> o = new TPair<T0,T1>();
            o.Key = aKey;
            o.Value = aValue;
            return o;
        }
    }

    /// <summary>
    /// TTriplet class.
    /// </summary>
    /// <typeparam name="T0">Key type.</typeparam>
    /// <typeparam name="T1">First value type.</typeparam>
    /// <typeparam name="T2">Second value type.</typeparam>
    public class TTriplet<T0, T1, T2>
    {
        public T0 Key;
        public T1 X;
        public T2 Y;

        /// <summary>
        /// Factory that fills all three public fields.
        /// </summary>
        public static TTriplet<T0, T1, T2> Create(T0 aKey, T1 aX, T2 aY)
        {
            TTriplet<T0, T1, T2> o = new TTriplet<T0, T1, T2>();
            o.Key = aKey;
            o.X = aX;
            o.Y = aY;
            return o;
        }
    }

    public class TLannenoPairList<T> : TLannenoObjectList<TPair<T, double>>
    {
        public TLannenoPairList(int capacity) : base(capacity)
        {
        }

        public TLannenoPairList(IEnumerable<TPair<T, double>> collection) : base(collection)
        {
        }

        public TLannenoPairList()
        {
        }

        /// <summary>
        /// Sort on ascending value.
        /// </summary>
        public void SortOnValueAscending()
        {
            // List<T>.Sort is not stable, so pairs with equal values may change relative order.
            // double.CompareTo places NaN before every number.
            Sort((L, R) => L.Value.CompareTo(R.Value));
        }

        /// <summary>
        /// Sort on descending value.
        /// </summary>
        public void SortOnValueDescending()
        {
            Sort((L, R) => R.Value.CompareTo(L.Value));
        }
    }

    public class TLannenoTripletList<T> : TLannenoObjectList<TTriplet<T, double, double>>
    {
        public TLannenoTripletList(int capacity) : base(capacity)
        {
        }

        public TLannenoTripletList(IEnumerable<TTriplet<T, double, double>> collection) : base(collection)
        {
        }

        public TLannenoTripletList()
        {
        }

        /// <summary>
        /// Sort on ascending value.
        /// </summary>
        public void SortOnValueAscending()
        {
            // Orders by X only; Y plays no part, so items with equal X keep no guaranteed order.
            Sort((L, R) => L.X.CompareTo(R.X));
        }

        /// <summary>
        /// Sort on descending value.
        /// </summary>
        public void SortOnValueDescending()
        {
            // Reversing the operands of CompareTo gives descending order without a separate
            // reverse step.
            Sort((L, R) => R.X.CompareTo(L.X));
        }
    }

    internal class TStringListException : Exception
    {
        public TStringListException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public TStringListException(string message) : base(message)
        {
        }

        public TStringListException(SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }

        public TStringListException()
        {
        }
    }

    internal class TStringItem
    {
        public string s { get; set; }
        public Object obj { get; set; }
    }

    public class TLannenoStringListList : TLannenoObjectList<List<string>>
    {
        public TLannenoStringListList(int capacity) : base(capacity)
        {
        }

        public TLannenoStringListList(IEnumerable<List<string>> collection) : base(collection)
        {
        }

        public TLannenoStringListList()
        {
        }

        /// <summary>
        /// Returns a new empty list.
        /// </summary>
        public static TLannenoStringListList Create(bool AOwnsObjects = false)
        {
            return new TLannenoStringListList();
        }
    }

    #region TSortableList

    /// <summary>
    /// Array list class that includes sorting.
    /// </summary>
    public abstract class TSortableList : ArrayList
    {
        protected TSortableList(int capacity) : base(capacity)
        {
        }

        protected TSortableList(ICollection c) : base(c)
        {
        }

        protected TSortableList()
        {
        }

        /// <summary>
        /// Subclasses compare the items at two indexes, returning negative, zero or positive.
        /// QuickSort relies on this alone and never reads items directly.
        /// </summary>
        protected abstract int CompareItems(int i, int j);

        /// <summary>
        /// Sorts items iBegin..iEnd inclusive in place. The range must hold at least one item,
        /// because indexes are compared before any bounds check. The pivot is tracked by index p,
        /// not by value. The left part is sorted by recursion, and the outer loop then continues
        /// with the right part.
        /// </summary>
        protected void QuickSort(int iBegin, int iEnd)
        {
            int i;
            int j;
            int p;
            do
            {
                i = iBegin;
                j = iEnd;
                // Midpoint by shifting right one bit; for example, iBegin 0 and iEnd 9 give p = 4.
                p = (iBegin + iEnd) >> 1;
                do
                {
                    while (CompareItems(i, p) < 0) ++i;
                    while (CompareItems(j, p) > 0) --j;
                    if (i > j)
                        break;
                    SwapItems(i, j);
                    // The swap may have moved the pivot item, so p follows it to its new index.
                    // Without this, later comparisons would use whichever item now sits at the old
                    // index.
                    if (p == i)
                        p = j;
                    else if (p == j)
                        p = i;
                    ++i;
                    --j;
                } while (i <= j);
                // Only the left part recurses. Setting iBegin to i makes the outer do-while handle
                // the right part, until i reaches iEnd.
                if (iBegin < j)
                    QuickSort(iBegin, j);
                iBegin = i;
            } while (i < iEnd);
        }

        protected void SwapItems(int i, int j)
        {
            object o1 = this[i];
            this[i] = this[j];
            this[j] = o1;
        }
    }
    #endregion TSortableList

    #region Dictionary Extension
    public static class DictionaryExtensionClass
    {
        /// <summary>
        /// Reads the whole file, decodes it as UTF-8 and deserializes a JSON object. With
        /// System.Text.Json, object values come back as JsonElement rather than as the original
        /// types.
        /// </summary>
        public static void LoadFromFile(this SortedDictionary<string, object> dictionary, string fn)
        {
            FileInfo fi = new FileInfo(fn);
            using (System.IO.FileStream s = fi.OpenRead())
            {
                byte[] b = new byte[s.Length];
                s.Read(b, 0, b.Length);
                s.Close();
                var loaded = JsonSerializer.Deserialize<SortedDictionary<string, object>>(Encoding.UTF8.GetString(b, 0, b.Length));
                // A JSON null literal deserializes to null, and then the target keeps its old
                // contents. Otherwise the target is cleared and refilled, so it ends up matching
                // the file exactly.
                if (dictionary != null && loaded != null)
                {
                    dictionary.Clear();
                    foreach (var entry in loaded)
                        dictionary.Add(entry.Key, entry.Value);
                }
            }
        }

        public static void SaveToFile(this SortedDictionary<string, object> dictionary, string fn)
        {
            FileInfo fi = new FileInfo(fn);
            // FileInfo.Create overwrites an existing file. Keys are written in the
            // SortedDictionary's sorted order.
            using (System.IO.FileStream s = fi.Create())
            {
                string resultJson = JsonSerializer.Serialize(dictionary);
                // Encoding.UTF8.GetBytes emits no byte-order mark, and LoadFromFile decodes
                // without expecting one.
                s.Write(Encoding.UTF8.GetBytes(resultJson));
                s.Flush();
            }
        }
    }
    #endregion
}

namespace JalveLia.Types
{
    /// <summary>
    /// Message dialog result.
    /// </summary>
    public enum TLannenoMsgResultType
    {
        /// <summary>
        /// Starts at 1, so default(TLannenoMsgResultType), which is 0, matches no named member.
        /// </summary>
        msgOK = 1,
        msgCancel = 2,
        msgYes = 3,
        msgNo = 4
    }

    /// <summary>
    /// Database type.
    /// </summary>
    public enum TDbType
    {
        /// <summary>
        /// Members take implicit values 0 upward in declared order, with dbtUnknown last at 15.
        /// </summary>
        dbtDBase,
        dbtParadox,
        dbtAccess,
        dbtSql,
        dbtXml,
        dbtExcel,
        dbtDokuWiki,
        dbtXHTML,
        dbtInMemory,
        dbtMSSql,
        dbtPostgres,
        dbtSqlite,
        dbtFireBird,
        dbtInterbase,
        dbtMySql,
        dbtUnknown
    }

    /// <summary>
    /// JSON value types.
    /// </summary>
    internal enum TJsonValueTypes
    {
        /// <summary>
        /// Implicit values 0 to 5 in declared order.
        /// </summary>
        jvString,
        jvNumber,
        jvObject,
        jvArray,
        jvBoolean,
        jvNull
    }
}
