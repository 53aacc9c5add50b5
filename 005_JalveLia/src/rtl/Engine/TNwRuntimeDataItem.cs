/*
 * Defines the two item kinds that carry a topic: a data item, which asks the user for one topic's
 * value and records whether it was answered or skipped, and a summary item, which names a topic
 * for a summary or report page. Answers come in as text through TryValue, which checks them
 * against the topic's choices before setting the topic's value. Both kinds append their own
 * properties to the stream after the base fields and end with a version mark written as 0. Data
 * items also keep their answer state per topic in session ini data.
 */
using System.IO;

using JalveLia.DotNetHelpers;
using JalveLia.IniFiles;
using JalveLia.Lists;
using JalveLia.Math;
using NWEng_dotNET_core.JalveLia.Stream;

namespace NetWeaver2.Engine
{
    /// <summary>
    /// A question of the interview: one data topic (simple variable) of the knowledge base and its answer state.
    /// </summary>
    public class TNwRuntimeDataItem : TNwRuntimeItem
    {
        public TNwRuntimeDataItem(TNwRuntimeModule aModule, DBossNode aNode)
            : base(aModule)
        {
            fModule = aModule;
            fPropTopic = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnTopic, TNwRuntimeValueType.rvtTopic);
            propRequired = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnRequired, TNwRuntimeValueType.rvtBoolean);
            propHidden = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnHidden, TNwRuntimeValueType.rvtBoolean);
            fProperties.Add(fPropTopic);
            fProperties.Add(propRequired);
            fProperties.Add(propHidden);

            fPropTopic.AsTopic = aNode;
            propTitle.AsWideString = aNode == null ? "Data Item Title" : aNode.GetName();
            // Required starts from the topic's own flag, and the title falls back to a placeholder
            // when no topic is given.
            propRequired.AsBoolean = aNode != null && aNode.Required;
            propHidden.AsBoolean = false;
        }

        public TNwRuntimeProperty propRequired { get; }

        public TNwRuntimeProperty propHidden { get; }

        // The answer was given in this session.
        public bool Accepted { get; private set; }

        public bool Skipped { get; private set; }

        public void ClearValue()
        {
            // Clears the topic's value and the accepted mark but leaves Skipped as it was.
            propTopic.AsTopic?.ClearValue();
            Accepted = false;
        }

        public override bool MeetsCriteria()
        {
            return !fExcluded && !propHidden.AsBoolean && propTopic.AsTopic != null;
        }

        /// <summary>
        /// A data item matches only its own topic.
        /// </summary>
        public override bool NodeMeetsCriteria(DBossNode node)
        {
            return node != null && node == propTopic.AsTopic;
        }

        public void Skip()
        {
            Skipped = true;
        }

        public void UnSkip()
        {
            Skipped = false;
        }

        /// <summary>
        /// Answers the question with s: one of the topic's choices when it has choices, else a number or a text.
        /// </summary>
        public bool TryValue(string s)
        {
            DVarNode node = propTopic.AsTopic as DVarNode;
            if (node == null || s == null)
                return false;

            s = s.Trim();
            // With no choices any text is taken; otherwise s must match some choice's text by
            // SameText, e.g. choices Yes and No accept " yes " once trimmed but reject maybe.
            bool isChoice = node.ChoicesCount() == 0;
            for (int ix = 0; !isChoice && ix < node.ChoicesCount(); ix++)
                isChoice = SysUtils.SameText(node.GetChoice(ix).AsString(), s);
            if (!isChoice)
                return false;

            double x = 0;
            // Text that reads as a number becomes a numeric choice, e.g. "3.5" sets 3.5; anything
            // else is stored as a text choice.
            if (TLannenoMathUtils.LannenoVal(s, ref x))
                node.SetValue(new DChoiceItem(x, "", "", NW_ArgumentOperators.EQ));
            else
                node.SetValue(new DChoiceItem(s, "", "", false, NW_ArgumentOperators.EQ, false));

            // An accepted answer also undoes a skip.
            Accepted = true;
            Skipped = false;
            return true;
        }

        public override void LoadFromStream(Stream stream)
        {
            base.LoadFromStream(stream);
            fPropTopic.LoadFromStream(stream);
            propRequired.LoadFromStream(stream);
            propHidden.LoadFromStream(stream);
            stream.ReadVersion(0, "TNwRuntimeDataItem.LoadFromStream");
        }

        public override void SaveToStream(ref Stream stream)
        {
            base.SaveToStream(ref stream);
            fPropTopic.SaveToStream(ref stream);
            propRequired.SaveToStream(ref stream);
            propHidden.SaveToStream(ref stream);
            stream.WriteInt(0);
        }

        // One ini section per topic: id, value, ignore, skipped, accepted.
        public override void LoadSessionData(TLannenoMemIniFile ini)
        {
            DBossNode topic = propTopic.AsTopic;
            // The section name is the topic name; a missing or negative id marks a topic with no
            // saved data, and the stored id is not compared with the topic's ID.
            if (topic == null || ini.ReadInteger(topic.GetName(), "id", -1) < 0)
                return;

            string section = topic.GetName();
            string value = ini.ReadString(section, "value", "");
            // An empty or rejected value clears the answer, which also resets Accepted.
            if (value.Length == 0 || !TryValue(value))
                ClearValue();
            topic.Ignore = ini.ReadBool(section, "ignore", false);
            Skipped = ini.ReadBool(section, "skipped", false);
            // These run after TryValue, so the stored skipped and accepted flags override the ones
            // TryValue set; a missing accepted key keeps the current value.
            Accepted = ini.ReadBool(section, "accepted", Accepted);
        }

        public override void SaveSessionData(TLannenoMemIniFile ini)
        {
            DBossNode topic = propTopic.AsTopic;
            if (topic == null)
                return;

            string section = topic.GetName();
            DChoiceItem choice = (topic as DVarNode)?.GetValue();
            ini.WriteInteger(section, "id", topic.ID);
            // Only a simple variable has a choice to save; any other topic saves an empty value.
            ini.WriteString(section, "value", choice == null ? "" : choice.AsString());
            ini.WriteBool(section, "ignore", topic.Ignore);
            ini.WriteBool(section, "skipped", Skipped);
            ini.WriteBool(section, "accepted", Accepted);
        }
    }

    public class TNwRuntimeDataItemList : TLannenoObjectList<TNwRuntimeDataItem>
    {
    }

    /// <summary>
    /// A topic shown on a summary or report page.
    /// </summary>
    public class TNwRuntimeSummaryItem : TNwRuntimeItem
    {
        public TNwRuntimeSummaryItem(TNwRuntimeSection AOwner)
            : base(AOwner)
        {
            fPropTopic = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnTopic, TNwRuntimeValueType.rvtTopic);
            fProperties.Add(propDescription);
            fProperties.Add(fPropTopic);
            propTitle.AsWideString = "Summary Item Title";
            fHintTextType = TNwRuntimeHintTextType.htSummaryItemDescription;
        }

        public override bool MeetsCriteria()
        {
            // Unlike a data item, a summary item has no hidden flag to check.
            return !fExcluded && propTopic.AsTopic != null;
        }

        public override bool NodeMeetsCriteria(DBossNode node)
        {
            // Any topic passes, not just the item's own.
            return node != null;
        }

        public override void LoadFromStream(Stream stream)
        {
            base.LoadFromStream(stream);
            fPropTopic.LoadFromStream(stream);
            stream.ReadVersion(0, "TNwRuntimeSummaryItem.LoadFromStream");
        }

        public override void SaveToStream(ref Stream stream)
        {
            base.SaveToStream(ref stream);
            fPropTopic.SaveToStream(ref stream);
            stream.WriteInt(0);
        }
    }
}
