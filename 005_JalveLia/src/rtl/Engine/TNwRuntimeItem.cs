/*
 * Abstract base for runtime items. Each item belongs to an optional section and may carry a topic
 * property that subclasses assign. CollectDataNeeds gathers the __SVAR nodes the topic depends on,
 * or the topic itself if it is one, into a caller's list without duplicates. Serialization appends
 * ten placeholder properties and a closing 0 after the base object data, and LoadFromStream checks
 * that 0. Subclasses supply MeetsCriteria and NodeMeetsCriteria.
 */
using System.IO;

using NWEng_dotNET_core.JalveLia.Stream;


namespace NetWeaver2.Engine
{
    public abstract class TNwRuntimeItem : TNwRuntimeBossObject
    {
        /// <summary>
        /// Ten unnamed, untyped properties that are only written and read, in this fixed order,
        /// during serialization.
        /// </summary>
        private readonly TNwRuntimeProperty propItemExtra0;
        private readonly TNwRuntimeProperty propItemExtra1;
        private readonly TNwRuntimeProperty propItemExtra2;
        private readonly TNwRuntimeProperty propItemExtra3;
        private readonly TNwRuntimeProperty propItemExtra4;
        private readonly TNwRuntimeProperty propItemExtra5;
        private readonly TNwRuntimeProperty propItemExtra6;
        private readonly TNwRuntimeProperty propItemExtra7;
        private readonly TNwRuntimeProperty propItemExtra8;
        private readonly TNwRuntimeProperty propItemExtra9;
        /// <summary>
        /// Stays null unless a subclass assigns it; CollectDataNeeds tolerates null.
        /// </summary>
        protected TNwRuntimeProperty fPropTopic;
        /// <summary>
        /// Chains to the section constructor with null, so an item built this way has no section;
        /// the aModule argument is not stored.
        /// </summary>
        public TNwRuntimeItem(TNwRuntimeModule aModule)
            : this((TNwRuntimeSection)null)
        {   TNwRuntimeSection no = null;
            itsSection = no;
        }
        public TNwRuntimeItem(TNwRuntimeSection aSection)
        {
            itsSection = aSection;
            fPropTopic = null;

            propItemExtra0 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            propItemExtra1 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            propItemExtra2 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            propItemExtra3 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            propItemExtra4 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            propItemExtra5 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            propItemExtra6 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            propItemExtra7 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            propItemExtra8 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            propItemExtra9 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
        }

        /// <summary>
        /// Get-only, so it is set only in the constructors and is null for items made with the
        /// module constructor.
        /// </summary>
        public TNwRuntimeSection itsSection { get; }

        public TNwRuntimeProperty propTopic => fPropTopic;

        /// <summary>
        /// Does nothing when there is no topic property or no topic node. An __SVAR topic is added
        /// directly. Any other topic has its antecedents collected into a temporary list, and only
        /// the __SVAR ones are added. For example, antecedents A (__SVAR, already listed), B (not
        /// __SVAR) and C (__SVAR) add only C.
        /// </summary>
        public void CollectDataNeeds(DBossNodeList list)
        {
            TNwRuntimeProperty topicProperty = propTopic;
            if (topicProperty != null)
            {
                if (topicProperty.AsTopic != null)
                {
                    if (propTopic.AsTopic.ClassID() != NW_NodeCodes.__SVAR)
                    {
                        DBossNodeList ants = new DBossNodeList();
                        try
                        {
                            propTopic.AsTopic.CollectAntecedents(ants);
                            if (ants != null)
                            {
                                foreach (DBossNode item in ants)
                                    if (item.ClassID() == NW_NodeCodes.__SVAR && !list.Includes(item))
                                        list.Add(item);
                            }

                        }
                        finally
                        {
                            // The temporary list is freed even if CollectAntecedents throws; the
                            // caller's list keeps only references to the nodes.
                            ants.Free();
                        }

                    }
                    else
                    {
                        DBossNode topic = propTopic.AsTopic;
                        if (!list.Includes(topic))
                            list.Add(topic);
                    }
                }
            }
        }
        public override int ImageIndex()
        {
            return 147;
        }

        /// <summary>
        /// Virtual default; subclasses may override it to report that they are not a page.
        /// </summary>
        public virtual bool IsPage()
        {
            return true;
        }

        /// <summary>
        /// Must mirror SaveToStream: base data, ten placeholders, then the version 0 written last.
        /// </summary>
        public override void LoadFromStream(Stream stream)
        {
            base.LoadFromStream(stream);

            propItemExtra0.LoadFromStream(stream);
            propItemExtra1.LoadFromStream(stream);
            propItemExtra2.LoadFromStream(stream);
            propItemExtra3.LoadFromStream(stream);
            propItemExtra4.LoadFromStream(stream);
            propItemExtra5.LoadFromStream(stream);
            propItemExtra6.LoadFromStream(stream);
            propItemExtra7.LoadFromStream(stream);
            propItemExtra8.LoadFromStream(stream);
            propItemExtra9.LoadFromStream(stream);

            stream.ReadVersion(0, "TNwRuntimeItem.LoadFromStream");
        }
        public abstract bool MeetsCriteria();

        public abstract bool NodeMeetsCriteria(DBossNode node);

        /// <summary>
        /// Writes the closing 0 that LoadFromStream checks with ReadVersion(0).
        /// </summary>
        public override void SaveToStream(ref Stream stream)
        {
            base.SaveToStream(ref stream);

            propItemExtra0.SaveToStream(ref stream);
            propItemExtra1.SaveToStream(ref stream);
            propItemExtra2.SaveToStream(ref stream);
            propItemExtra3.SaveToStream(ref stream);
            propItemExtra4.SaveToStream(ref stream);
            propItemExtra5.SaveToStream(ref stream);
            propItemExtra6.SaveToStream(ref stream);
            propItemExtra7.SaveToStream(ref stream);
            propItemExtra8.SaveToStream(ref stream);
            propItemExtra9.SaveToStream(ref stream);

            stream.WriteInt(0);
        }
    }
}
