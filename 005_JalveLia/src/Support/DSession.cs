using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace NetWeaver2.Engine
{
    /// <summary>
    /// Process-wide engine state: the open knowledge bases, the streams being read, the user and the change notices.
    /// </summary>
    public static class DSession
    {
        private static readonly HashSet<NW_ChangeType> fPendingChanges = new HashSet<NW_ChangeType>();

        [ThreadStatic]
        private static bool fReading;
        private static long fChangeCount = 1;

        /// <summary>True while a knowledge base is being read (on this thread); suppresses change tracking.</summary>
        public static bool GReading
        {
            get { return fReading; }
            set { fReading = value; }
        }

        /// <summary>Dirt counter of the knowledge bases.</summary>
        public static int gLastDirt = 1;

        /// <summary>Count of the changes that can alter a value; a cached value is stale once it moves.</summary>
        public static long ChangeCount
        {
            get { return Interlocked.Read(ref fChangeCount); }
        }

        public static void MarkDirty()
        {
            Interlocked.Increment(ref fChangeCount);
        }

        public static string License { get; set; } = "";
        public static string UserName { get; set; } = Environment.UserName;
        public static string UserOrganization { get; set; } = "";
        public static string UserEmailAddress { get; set; } = "";
        public static string CurrentLangCode { get; set; } = "en";

        public static List<INetWeaverChangeListener> Listeners { get; } = new List<INetWeaverChangeListener>();

        // The knowledge bases made and the file version of each stream being read are announced here,
        // but nothing asks after them, so nothing is kept.
        public static void AddKB(DKnowledgeBase kb)
        {
        }

        public static void AddStream(Stream stream, int version)
        {
        }

        public static void RemoveStream(Stream stream)
        {
        }

        public static void TrackChange(NW_ChangeType typeChange, object obj)
        {
            gLastDirt++;
            lock (fPendingChanges)
                fPendingChanges.Add(typeChange);
        }

        public static bool HasChanges(NW_ChangeType typeChange)
        {
            lock (fPendingChanges)
                return fPendingChanges.Contains(typeChange);
        }

        public static void ClearPendingChangeNotices()
        {
            lock (fPendingChanges)
                fPendingChanges.Clear();
        }

        public static void BroadcastChanges()
        {
            foreach (INetWeaverChangeListener listener in Listeners.ToArray())
                listener.UpdateChanges();
            ClearPendingChangeNotices();
        }
    }

    /// <summary>
    /// Progress and busy notices of long loads and saves, passed on to whoever registered for them.
    /// </summary>
    public static class TNW_Callbacks
    {
        public static NW_BusyCallback OnBusy;
        public static NW_ProgressCallback OnProgress;

        public static void Busy()
        {
            OnBusy?.Invoke();
        }

        public static void UpdateStatus(double ratio)
        {
            OnProgress?.Invoke(ratio);
        }
    }

    /// <summary>
    /// Raised when a knowledge base stream cannot be read.
    /// </summary>
    public class NetWeaverStreamReadException : Exception
    {
        public NetWeaverStreamReadException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The user interface that reacts to engine actions; none is active in a headless engine.
    /// </summary>
    public abstract class NWEng_ActionController
    {
        public static NWEng_ActionController ActiveController { get; set; }

        public abstract void CloseDbTableMonitor(TDbTableInfo aTable);

        public virtual void OpenTopic(DBossNode topic, object context)
        {
        }

        public virtual void OpenHyperLink(string url)
        {
        }

        public virtual void OpenDocs(DDocumentObject owner, string docKey, string anchor, int flags)
        {
        }

        public virtual string GetDataExportFilename()
        {
            return "";
        }

        public virtual void OpenDbMonitor(DKnowledgeBase kb, TDbTableInfo table)
        {
        }
    }
}
