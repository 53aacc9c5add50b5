using System;
using System.IO;
using NWEng_dotNET_core.JalveLia.Stream;

namespace NetWeaver2.Engine
{
    /// <summary>
    /// Identity of a knowledge base: a root guid that never changes and a branch guid that changes with each
    /// modified save, so two files can be told apart as the same model, a branch of it, or another model.
    /// </summary>
    public class DGuid
    {
        private Guid fRoot = Guid.Empty;
        private Guid fBranch = Guid.Empty;
        private int fBranchCount;

        public bool IsNull()
        {
            return fRoot == Guid.Empty;
        }

        public void MakeNew()
        {
            fRoot = Guid.NewGuid();
            fBranch = fRoot;
            fBranchCount = 0;
        }

        public void AddBranch()
        {
            fBranch = Guid.NewGuid();
            fBranchCount++;
        }

        public void ReadFromStream(Stream stream)
        {
            fRoot = new Guid(stream.ReadTBytes(16));
            fBranch = new Guid(stream.ReadTBytes(16));
            fBranchCount = stream.ReadInt();
        }

        public void SaveToStream(Stream stream)
        {
            stream.WriteTBytes(fRoot.ToByteArray(), 16);
            stream.WriteTBytes(fBranch.ToByteArray(), 16);
            stream.WriteInt(fBranchCount);
        }

        /// <summary>
        /// Compares two guids: 0 when they are the same branch of the same model, -1 for other models, 1 for other branches.
        /// </summary>
        public static int Compare(DGuid a, DGuid b, out int branchesA, out int branchesB, out int branchDelta)
        {
            branchesA = a.fBranchCount;
            branchesB = b.fBranchCount;
            branchDelta = branchesA - branchesB;
            if (a.fRoot != b.fRoot)
                return -1;
            return a.fBranch == b.fBranch ? 0 : 1;
        }
    }
}
