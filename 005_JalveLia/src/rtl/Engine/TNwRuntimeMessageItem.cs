/*
 * A runtime item whose page content comes from a tag property, by default "XHTML_DIV_CONTENT". The
 * constructor creates the content property and registers it, with the description, in the item's
 * property list. The item counts as meeting its criteria when the content tag is not empty, and
 * MeetsCriteria also requires the item not to be excluded. Serialization writes the base item
 * data, then the content, ten placeholders and a closing 0.
 */
using System.IO;

using JalveLia.DotNetHelpers;
using NWEng_dotNET_core.JalveLia.Stream;

namespace NetWeaver2.Engine
{
    public class TNwRuntimeMessageItem : TNwRuntimeItem
    {
        /// <summary>
        /// Ten unnamed, untyped properties that are only written and read, in this fixed order,
        /// after propContent.
        /// </summary>
        private readonly TNwRuntimeProperty propMsgItemExtra0;
        private readonly TNwRuntimeProperty propMsgItemExtra1;
        private readonly TNwRuntimeProperty propMsgItemExtra2;
        private readonly TNwRuntimeProperty propMsgItemExtra3;
        private readonly TNwRuntimeProperty propMsgItemExtra4;
        private readonly TNwRuntimeProperty propMsgItemExtra5;
        private readonly TNwRuntimeProperty propMsgItemExtra6;
        private readonly TNwRuntimeProperty propMsgItemExtra7;
        private readonly TNwRuntimeProperty propMsgItemExtra8;
        private readonly TNwRuntimeProperty propMsgItemExtra9;
        public TNwRuntimeMessageItem(TNwRuntimeSection AOwner)
            : base(AOwner)
        {
            // The get-only propContent can be assigned only here. It is created as a content-tag
            // property before it is added to fProperties below.
            propContent = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnContentTag, TNwRuntimeValueType.rvtTag);
            propMsgItemExtra0 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            propMsgItemExtra1 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            propMsgItemExtra2 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            propMsgItemExtra3 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            propMsgItemExtra4 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            propMsgItemExtra5 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            propMsgItemExtra6 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            propMsgItemExtra7 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            propMsgItemExtra8 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            propMsgItemExtra9 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
            // Adds the description and content to the property list, in that order; propTitle is
            // not added here.
            fProperties.Add(propDescription);
            fProperties.Add(propContent);
            propTitle.AsWideString = "Message Item Title";
            propDescription.AsWideString = "Message Item Description";
            propContent.AsWideString = "XHTML_DIV_CONTENT";
            fHintTextType = TNwRuntimeHintTextType.htMessageItemDescription;
        }
        public TNwRuntimeProperty propContent { get; }

        /// <summary>
        /// Reads in the order SaveToStream writes: base item data, content, placeholders, then the
        /// version 0.
        /// </summary>
        public override void LoadFromStream(Stream stream)
        {
            base.LoadFromStream(stream);

            propContent.LoadFromStream(stream);
            propMsgItemExtra0.LoadFromStream(stream);
            propMsgItemExtra1.LoadFromStream(stream);
            propMsgItemExtra2.LoadFromStream(stream);
            propMsgItemExtra3.LoadFromStream(stream);
            propMsgItemExtra4.LoadFromStream(stream);
            propMsgItemExtra5.LoadFromStream(stream);
            propMsgItemExtra6.LoadFromStream(stream);
            propMsgItemExtra7.LoadFromStream(stream);
            propMsgItemExtra8.LoadFromStream(stream);
            propMsgItemExtra9.LoadFromStream(stream);

            stream.ReadVersion(0, "TNwRuntimeMessageItem.LoadFromStream");
        }
        /// <summary>
        /// An excluded item fails at once. Otherwise it passes when the content tag is non-empty,
        /// and null counts as empty.
        /// </summary>
        public override bool MeetsCriteria()
        {
            bool result;

            if (fExcluded)
                return false;

            result = ((propContent.AsWideString ?? "").Length > 0);
            return result;
        }

        //*** Overrides the TNwRuntimeItem method
        public override bool NodeMeetsCriteria(DBossNode node)
        {   bool result;

            // Neither the node argument nor fExcluded is consulted. Any content of length one or
            // more, such as the default tag, gives true; null or empty gives false.
            result = ((propContent.AsWideString ?? "").Length > 0);
            return result;
        }

        //*** Overrides the TNwRuntimeItem method
        public override void SaveToStream(ref Stream stream)
        {
            // The content goes after the base item data, including the base's own closing 0, and
            // before the placeholders, matching LoadFromStream.
            base.SaveToStream(ref stream);

            propContent.SaveToStream(ref stream);
            propMsgItemExtra0.SaveToStream(ref stream);
            propMsgItemExtra1.SaveToStream(ref stream);
            propMsgItemExtra2.SaveToStream(ref stream);
            propMsgItemExtra3.SaveToStream(ref stream);
            propMsgItemExtra4.SaveToStream(ref stream);
            propMsgItemExtra5.SaveToStream(ref stream);
            propMsgItemExtra6.SaveToStream(ref stream);
            propMsgItemExtra7.SaveToStream(ref stream);
            propMsgItemExtra8.SaveToStream(ref stream);
            propMsgItemExtra9.SaveToStream(ref stream);

            stream.WriteInt(0);
        }
    }
}
