/*
 * Defines module sections, each a list of items shown as pages through a page template, in
 * message, summary and report kinds. The module's current item (cItem) decides which message is
 * shown and which status entry is marked selected. A section's stream record holds the base
 * fields, its two template properties, a count of items each loaded through NewItem, and a version
 * mark; each concrete kind writes a leading type code before this, which LoadFromStream does not
 * read. Summary and report pages build HTML from each item's topic value and data completeness.
 */
using System;
using System.IO;
using System.Text;

using JalveLia.DotNetHelpers;
using JalveLia.Lists;
using JalveLia.String;
using NWEng_dotNET_core.JalveLia.Stream;

namespace NetWeaver2.Engine
{
    /// <summary>
    /// A section of a runtime module: a run of pages (messages, data questions, a summary or a report) shown in turn.
    /// </summary>
    public abstract class TNwRuntimeSection : TNwRuntimeBossObject
    {
        protected TNwRuntimeItemList fItems;
        /// <summary>
        /// One status code per item, rebuilt by UpdateStatus; empty until that is first called.
        /// </summary>
        public int[] status;

        protected TNwRuntimeSection(TNwRuntimeModule AOwner)
        {
            fModule = AOwner;
            fItems = new TNwRuntimeItemList();
            // OwnsObjects is set here, and SaveToStream writes the items only while it stays true.
            fItems.OwnsObjects = true;
            status = new int[0];
            propPageTemplate = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnPageTemplate, TNwRuntimeValueType.rvtTag);
            propOnCloseScript = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnOnCloseScript, TNwRuntimeValueType.rvtTag);
            fProperties.Add(propDescription);
            fProperties.Add(propPageTemplate);
            fProperties.Add(propOnCloseScript);
        }

        public TNwRuntimeModule itsModule => fModule;

        public TNwRuntimeItemList Items => fItems;

        public TNwRuntimeProperty propPageTemplate { get; }

        public TNwRuntimeProperty propOnCloseScript { get; }

        public abstract string BuildContent();

        public abstract TNwRuntimeItem NewItem();

        /// <summary>
        /// Gathers the data needs of every item into one list, leaving what each adds to the item.
        /// </summary>
        public void CollectDataNeeds(DBossNodeList list)
        {
            foreach (TNwRuntimeItem item in fItems)
                item.CollectDataNeeds(list);
        }

        public virtual string CurrentPage()
        {
            // The page is the template tag passed through the module's ProcessPageTag.
            return itsModule.ProcessPageTag(propPageTemplate.AsWideString);
        }

        public void DeleteItem(TNwRuntimeItem item)
        {
            fItems.Remove(item);
        }

        public bool Enabled()
        {
            return !fExcluded;
        }

        public override TNwRuntimeBossObject FindBossObjectByID(string anID)
        {
            TNwRuntimeBossObject result = base.FindBossObjectByID(anID);
            // Checks the section itself first, then each item in order, stopping at the first
            // match.
            for (int ix = 0; result == null && ix < ItemCount(); ix++)
                result = fItems[ix].FindBossObjectByID(anID);
            return result;
        }

        public void GetTopics(DBossNodeList list)
        {
            foreach (TNwRuntimeItem item in fItems)
            {
                DBossNode topic = item.propTopic?.AsTopic;
                // Each topic is added once, even when several items or an earlier caller already
                // put it in the list.
                if (topic != null && !list.Includes(topic))
                    list.Add(topic);
            }
        }

        public TNwRuntimeItem ItemByName(string name)
        {
            // Matches the title or the topic name by SameText; the first matching item in list
            // order wins.
            foreach (TNwRuntimeItem item in fItems)
                if (SysUtils.SameText(item.propTitle.AsWideString, name) || (item.propTopic?.AsTopic != null && SysUtils.SameText(item.propTopic.AsTopic.GetName(), name)))
                    return item;
            return null;
        }

        public int ItemCount()
        {
            return fItems.Count;
        }

        public int ItemIndex(TNwRuntimeItem item)
        {
            return fItems.IndexOf(item);
        }

        /// <summary>
        /// Status code of this section's pages (TNwRuntimeItemStatusType).
        /// </summary>
        protected virtual int PageStatus()
        {
            return (int)TNwRuntimeItemStatusType.stMessage;
        }

        public virtual int UpdateStatus()
        {
            // Resizing keeps the array in step with items added or deleted since the last call.
            Array.Resize(ref status, ItemCount());
            for (int i = 0; i < status.Length; i++)
                status[i] = PageStatus() + (fItems[i] == itsModule.cItem ? (int)TNwRuntimeItemStatusType.stSelected : 0);
            return status.Length;
        }

        public override void LoadFromStream(Stream stream)
        {
            base.LoadFromStream(stream);
            propPageTemplate.LoadFromStream(stream);
            propOnCloseScript.LoadFromStream(stream);

            // NewItem both makes each item and adds it to the list before it loads, so the list is
            // rebuilt in stream order.
            fItems.Clear();
            int cnt = stream.ReadInt();
            for (int ix = 0; ix < cnt; ix++)
                NewItem().LoadFromStream(stream);

            stream.ReadVersion(0, "TNwRuntimeSection.LoadFromStream");
        }

        // A section that does not own its items (the data section) leaves them to the module to save.
        public override void SaveToStream(ref Stream stream)
        {
            base.SaveToStream(ref stream);
            propPageTemplate.SaveToStream(ref stream);
            propOnCloseScript.SaveToStream(ref stream);

            int cnt = fItems.OwnsObjects ? ItemCount() : 0;
            stream.WriteInt(cnt);
            for (int ix = 0; ix < cnt; ix++)
                fItems[ix].SaveToStream(ref stream);

            // The closing version mark, read back by ReadVersion at the end of LoadFromStream.
            stream.WriteInt(0);
        }

        protected static string TopicValueText(DBossNode topic)
        {
            // A simple variable shows its current choice's text; any other topic is evaluated, and
            // double.MaxValue is treated here as no value and shows as empty.
            if (topic is DVarNode)
            {
                DChoiceItem choice = (topic as DVarNode).GetValue();
                return choice == null ? "" : choice.AsString();
            }
            double value = topic.Evaluate();
            return value == double.MaxValue ? "" : SysUtils.FloatToStr(value);
        }

        protected static string TopicDataText(DBossNode topic)
        {
            double diss = topic.DataDissatisfaction();
            // A negative dissatisfaction counts as none, so the text tops out at 100%; e.g. 0.25
            // gives 100 * 0.75 = 75 before the percent sign.
            if (diss < 0)
                diss = 0;
            return TLannenoStringUtils.LannenoStr(100 * (1 - diss), 3) + "%";
        }
    }

    public class TNwRuntimeSectionList : TLannenoObjectList<TNwRuntimeSection>
    {
    }

    /// <summary>
    /// Message pages, one item at a time.
    /// </summary>
    public class TNwRuntimeMsgSection : TNwRuntimeSection
    {
        public TNwRuntimeMsgSection(TNwRuntimeModule AOwner)
            : base(AOwner)
        {
            propTitle.AsWideString = "Message Section Title";
            propDescription.AsWideString = "Message Section Description";
            propPageTemplate.AsWideString = "XHTML_PAGE_MESSAGE";
            fHintTextType = TNwRuntimeHintTextType.htMessagesSectionDescription;
        }

        // The content of the message item on show.
        public override string BuildContent()
        {
            // Shows only a current item that is a message item of this section; any other current
            // item gives an empty page.
            TNwRuntimeMessageItem item = itsModule.cItem as TNwRuntimeMessageItem;
            if (item == null || ItemIndex(item) < 0)
                return "";
            // The item's content is itself a page tag processed by the module.
            return itsModule.ProcessPageTag(item.propContent.AsWideString);
        }

        public override TNwRuntimeItem NewItem()
        {
            // The item is added before the caller loads it, which LoadFromStream relies on.
            TNwRuntimeItem item = new TNwRuntimeMessageItem(this);
            fItems.Add(item);
            return item;
        }

        public override void SaveToStream(ref Stream stream)
        {
            // Type code 0 is written ahead of the section record; the summary and report sections
            // write 2 and 3.
            stream.WriteInt(0);
            base.SaveToStream(ref stream);
        }
    }

    /// <summary>
    /// One page that sums up its topics: value and data completeness of each.
    /// </summary>
    public class TNwRuntimeSummarySection : TNwRuntimeSection
    {
        public TNwRuntimeSummarySection(TNwRuntimeModule AOwner)
            : base(AOwner)
        {
            propTitle.AsWideString = "Summary Section Title";
            propDescription.AsWideString = "Summary Section Description";
            propPageTemplate.AsWideString = "XHTML_PAGE_SUMMARY";
            fHintTextType = TNwRuntimeHintTextType.htSummarySectionDescription;
        }

        public override string BuildContent()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<table class=\"summary\">");
            foreach (TNwRuntimeItem item in fItems)
            {
                DBossNode topic = item.propTopic?.AsTopic;
                // Items without a topic or failing their criteria are left out; the name and value
                // are HTML-encoded.
                if (topic == null || !item.MeetsCriteria())
                    continue;
                sb.AppendLine("<tr><td>" + TLannenoStringUtils.HtmlEncode(topic.GetDisplayName(), false) + "</td><td>" +
                              TLannenoStringUtils.HtmlEncode(TopicValueText(topic), false) + "</td><td>" + TopicDataText(topic) + "</td></tr>");
            }
            sb.AppendLine("</table>");
            return sb.ToString();
        }

        public override TNwRuntimeItem NewItem()
        {
            TNwRuntimeItem item = new TNwRuntimeSummaryItem(this);
            fItems.Add(item);
            return item;
        }

        protected override int PageStatus()
        {
            return (int)TNwRuntimeItemStatusType.stSummary;
        }

        public override void SaveToStream(ref Stream stream)
        {
            stream.WriteInt(2);
            base.SaveToStream(ref stream);
        }
    }

    /// <summary>
    /// One page reporting each of its topics with the data it rests on.
    /// </summary>
    public class TNwRuntimeReportBuilderSection : TNwRuntimeSection
    {
        public TNwRuntimeReportBuilderSection(TNwRuntimeModule AOwner, object reportOptions)
            : base(AOwner)
        {
            propTitle.AsWideString = "Report Section Title";
            propDescription.AsWideString = "Report Section Description";
            propPageTemplate.AsWideString = "XHTML_PAGE_REPORT";
            fHintTextType = TNwRuntimeHintTextType.htReportSectionDescription;
        }

        public override string BuildContent()
        {
            StringBuilder sb = new StringBuilder();
            foreach (TNwRuntimeItem item in fItems)
            {
                DBossNode topic = item.propTopic?.AsTopic;
                if (topic == null || !item.MeetsCriteria())
                    continue;
                // A heading per topic with its value and data completeness, followed by a list of
                // the inputs CollectDataNeeds gathers for the item.
                sb.AppendLine("<h2>" + TLannenoStringUtils.HtmlEncode(topic.GetDisplayName(), false) + ": " +
                              TLannenoStringUtils.HtmlEncode(TopicValueText(topic), false) + " (" + TopicDataText(topic) + " data)</h2>");

                // A fresh list per item, so the inputs of one topic do not carry into the next
                // heading.
                DBossNodeList needs = new DBossNodeList();
                item.CollectDataNeeds(needs);
                sb.AppendLine("<ul>");
                foreach (DBossNode input in needs)
                    sb.AppendLine("<li>" + TLannenoStringUtils.HtmlEncode(input.GetDisplayName(), false) + ": " +
                                  TLannenoStringUtils.HtmlEncode(input.Ignore ? "ignored" : TopicValueText(input), false) + "</li>");
                sb.AppendLine("</ul>");
            }
            return sb.ToString();
        }

        public override TNwRuntimeItem NewItem()
        {
            // Report items are summary items, so the same MeetsCriteria applies.
            TNwRuntimeItem item = new TNwRuntimeSummaryItem(this);
            fItems.Add(item);
            return item;
        }

        protected override int PageStatus()
        {
            return (int)TNwRuntimeItemStatusType.stReport;
        }

        public override void SaveToStream(ref Stream stream)
        {
            stream.WriteInt(3);
            base.SaveToStream(ref stream);
        }
    }
}
