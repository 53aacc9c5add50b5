/*
 * Holds what every part of a runtime module shares: an ID made at construction, the excluded flag,
 * title and description properties and the text and image tag databases. Subclasses extend
 * LoadFromStream and SaveToStream by calling these first, so the base fields lead each object's
 * stream record in the order written here. The module is found through fModule or, for an item,
 * through its section, and SetDirty and property topic lookups go through it.
 */
using System;
using System.Collections.Generic;
using System.IO;

using JalveLia.IniFiles;
using JalveLia.Lists;
using JalveLia.RuntimeDatabase;
using NWEng_dotNET_core.JalveLia.Stream;

namespace NetWeaver2.Engine
{
    /// <summary>
    /// A part of a runtime module (the module, a section or an item): an ID, a title, a description,
    /// its text and image tags and the properties it shows.
    /// </summary>
    public abstract class TNwRuntimeBossObject : TNwRuntimeObject
    {
        private string fID;
        protected TNwRuntimeModule fModule;
        protected List<TNwRuntimeProperty> fProperties;
        protected bool fExcluded;
        protected TNwRuntimeHintTextType fHintTextType;

        protected TNwRuntimeBossObject()
        {
            // A fresh GUID in the braced "B" form; LoadFromStream replaces it with the stored ID.
            fID = Guid.NewGuid().ToString("B");
            fProperties = new List<TNwRuntimeProperty>();
            fHintTextType = TNwRuntimeHintTextType.htNone;
            textTags = new TLannenoTextTagDatabase();
            imageTags = new TLannenoImageTagDatabase();
            propTitle = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnTitle, TNwRuntimeValueType.rvtString);
            propDescription = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnDescription, TNwRuntimeValueType.rvtString);
            // Only the title joins fProperties here; the description is made but left for
            // subclasses to add, as the sections and summary items do.
            fProperties.Add(propTitle);
        }

        public TNwRuntimeProperty propTitle { get; }

        public TNwRuntimeProperty propDescription { get; }

        public TLannenoTextTagDatabase textTags { get; }

        public TLannenoImageTagDatabase imageTags { get; }

        /// <summary>
        /// The module this object belongs to; an item finds it through its section.
        /// </summary>
        public TNwRuntimeModule Module => fModule ?? (this as TNwRuntimeItem)?.itsSection?.itsModule;

        public virtual TNwRuntimeBossObject FindBossObjectByID(string anID)
        {
            // IDs compare ignoring case; subclasses with children extend the search to them.
            return string.Equals(fID, anID, StringComparison.OrdinalIgnoreCase) ? this : null;
        }

        public virtual int ImageIndex()
        {
            return -1;
        }

        public virtual void LoadFromStream(Stream stream)
        {
            // Fields are read in exactly the order SaveToStream writes them, starting with the
            // version mark written as 0.
            stream.ReadVersion(0, "TNwRuntimeBossObject.LoadFromStream");
            fID = stream.ReadString();
            fExcluded = stream.ReadInt() != 0;
            propTitle.LoadFromStream(stream);
            propDescription.LoadFromStream(stream);
            textTags.LoadFromStream(stream);
            imageTags.LoadFromStream(stream);
        }

        public virtual void SaveToStream(ref Stream stream)
        {
            stream.WriteInt(0);
            stream.WriteString(fID);
            stream.WriteInt(fExcluded ? 1 : 0);
            propTitle.SaveToStream(ref stream);
            propDescription.SaveToStream(ref stream);
            textTags.SaveToStream(ref stream);
            imageTags.SaveToStream(ref stream);
        }

        public virtual void LoadSessionData(TLannenoMemIniFile ini)
        {
        }

        public virtual void SaveSessionData(TLannenoMemIniFile ini)
        {
        }

        /// <summary>
        /// Does nothing when no module can be reached.
        /// </summary>
        public virtual void SetDirty()
        {
            Module?.SetDirty();
        }
    }

    public class TNwRuntimeBossObjectList : TLannenoObjectList<TNwRuntimeBossObject>
    {
    }
}
