using System;

namespace NetWeaver2.Engine
{
    /// <summary>
    /// Reading and writing of nodes in the NetWeaver 1 text script.
    /// </summary>
    internal static class DLegacyIO
    {
        public static void ReadNode(DNode node, DLegacyStream stream)
        {
            throw new NotSupportedException("NetWeaver 1 scripts are not read yet");
        }

        public static void WriteNode(DNode node, DLegacyStream stream)
        {
            throw new NotSupportedException("NetWeaver 1 scripts are not written yet");
        }
    }
}
