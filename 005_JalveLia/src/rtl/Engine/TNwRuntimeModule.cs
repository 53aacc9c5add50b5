/*
 * Runs a guided questionnaire over a knowledge base. The module keeps an ordered list of sections
 * (message, data, summary and report-builder), one data item per knowledge-base variable and a
 * history of visited pages. MoveNext asks PlanFuture for the next section and item, and data
 * sections choose their question through NextQuestion; progress goes into an INI-style session
 * file. Pages come from ParsePage, which replaces each <$ … > tag with text from GetTagText; form
 * posts go through ProcessFormPost, and script lines through RunScript and DoScriptAction, which
 * switch on the index each name got when Init registered it. LoadFromStream and SaveToStream read
 * and write the fields in one fixed order and must stay in step.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Text;
using JalveLia.String;
using NWEng_dotNET_core.JalveLia.Stream;
using JalveLia.File;
using JalveLia.AppAccess;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using JalveLia.HTTP;
using JalveLia.Lists;
using System.IO;
using JalveLia.IniFiles;
using JalveLia.DbUtils;
using JalveLia.Internet;
using JalveLia.Math;
using JalveLia.DotNetHelpers;
using JalveLia.RuntimeDatabase;
using JalveLia.Colors;
using JalveLia.Time;

#endregion

namespace NetWeaver2.Engine;

/// <summary>
/// Inherits fModule, fProperties, propTitle, propDescription, textTags and imageTags from
/// TNwRuntimeBossObject. All three constructors call Init first, because the loaders and the
/// data-item setup write into the lists and properties that Init creates.
/// </summary>
public class TNwRuntimeModule : TNwRuntimeBossObject
{
    /// <summary>
    /// Maps app-level tag names such as kb_menu to the position they were registered in by Init.
    /// GetTagText switches on that stored number, not on the dictionary position, because a
    /// SortedDictionary iterates in key order rather than in insertion order.
    /// </summary>
    public SortedDictionary<string, object> appFunctions;
    /// <summary>
    /// Set only while BuildTopicForEach expands its template. When it is non-null, GetTagText uses
    /// it in place of the current item's topic, so current_topic_* tags inside the template
    /// describe each child in turn.
    /// </summary>
    private DBossNode cTopic;
    /// <summary>
    /// Credential text sent as the cred field of the phone-home post; it can only be set, through
    /// the write-only Cred property.
    /// </summary>
    private string fCred;
    /// <summary>
    /// Backing field for cItem. It is public, so assigning it directly skips SetCurrItem and leaves
    /// fPageChanged untouched, which CanMoveNext relies on to know when to re-plan.
    /// </summary>
    public TNwRuntimeItem fCurrItem;
    /// <summary>
    /// Backing field for cSection. Assigning it directly skips SetCurrSection, so the old section's
    /// on-close script does not run and fPageChanged stays as it was.
    /// </summary>
    public TNwRuntimeSection fCurrSection;
    /// <summary>
    /// One data item per knowledge-base variable, topped up by UpdateDataSections. Data sections
    /// hold references to these same objects, so an item's Accepted and Skipped state is shared
    /// wherever it appears.
    /// </summary>
    private TNwRuntimeDataItemList fDataItems;
    /// <summary>
    /// Text scale in percent. Init sets it to 80, and it moves in steps of 10 inside the bounds
    /// tested by CanDecFontSize and CanIncFontSize, so the reachable values are 50 to 200 in tens.
    /// </summary>
    private int fFontSizePercent;
    /// <summary>
    /// Visited pages in order, each stored as either an item that is a page or a section.
    /// UpdateHistory removes an earlier copy before appending, so each page appears once, and
    /// MovePrev steps back by dropping the last entry.
    /// </summary>
    private TNwRuntimeBossObjectList fHistory;
    /// <summary>
    /// True while PhoneHome runs, so MaybePhoneHome does not start a second upload during it.
    /// </summary>
    private bool fIsPhoningHome;
    /// <summary>
    /// True while LoadFromStream reads. HandleKbChanges and UpdateDataSections return at once
    /// meanwhile, so they do not rebuild from a half-read section list.
    /// </summary>
    private bool fLoading;
    /// <summary>
    /// Folder under the local application data path where CreateSession keeps the session INI,
    /// named after the project GUID.
    /// </summary>
    private string fNwRtLocalAppDataDir;
    /// <summary>
    /// Set whenever the current section or item really changes, and cleared by PlanFuture.
    /// CanMoveNext re-plans only when this flag or changed knowledge-base data says the planned
    /// next page may be stale.
    /// </summary>
    private bool fPageChanged;
    /// <summary>
    /// Copy of the set last given to the PersistentSessionVariables setter.
    /// </summary>
    private SortedDictionary<string, object> fPersistentSessionVariables;
    /// <summary>
    /// Session text last built for upload. MaybePhoneHome compares it with freshly built text and
    /// skips the upload when they are equal.
    /// </summary>
    private string fPhoneHomeData;
    /// <summary>
    /// Ordered sections. Their positions are what PageToString writes into the session file for the
    /// current page and the history, so reordering sections changes what a saved session points at.
    /// </summary>
    private TNwRuntimeSectionList fSections;
    /// <summary>
    /// In-memory INI that holds the project GUID, the variables, each data item's state, the
    /// current page, the history and the completion and reported flags. It is null before loading
    /// and when CreateSession failed.
    /// </summary>
    private TLannenoMemIniFile fSession;
    /// <summary>
    /// Named variables set by scripts, form posts and session restore. Each is stored as a
    /// DChoiceItem, so it can be read back as text, number or boolean. Names starting with '_' are
    /// never written to session files.
    /// </summary>
    private SortedDictionary<string, object> fSessionVariables;
    public SortedDictionary<string, object> hrefFunctions;
    /// <summary>
    /// Tag names that act on the current item's topic, numbered 0 to 8 in registration order.
    /// GetTagText lowercases only the stored key, so the tag in the page must already be lowercase
    /// to match.
    /// </summary>
    public SortedDictionary<string, object> itemFunctions;
    /// <summary>
    /// Item of the next page as planned by PlanFuture; together with nSection, null for both means
    /// there is no next page.
    /// </summary>
    private TNwRuntimeItem nItem;
    /// <summary>
    /// Section of the next page planned by PlanFuture; read by MoveNext and CanMoveNext.
    /// </summary>
    private TNwRuntimeSection nSection;
    /// <summary>
    /// True when the module loaded its knowledge base from its own file, false when an existing KB
    /// was handed in. DevMode reports the opposite, and FindTopic picks its lookup order by it.
    /// </summary>
    public bool ownsKB;
    /// <summary>
    /// propModExtra0 to propModExtra17 are eighteen pnNone/rvtNone properties. LoadFromStream and
    /// SaveToStream read and write them in the same order, so the file keeps eighteen fixed slots
    /// between the phone-home properties and the data items.
    /// </summary>
    private TNwRuntimeProperty propModExtra0;
    private TNwRuntimeProperty propModExtra1;
    private TNwRuntimeProperty propModExtra10;
    private TNwRuntimeProperty propModExtra11;
    private TNwRuntimeProperty propModExtra12;
    private TNwRuntimeProperty propModExtra13;
    private TNwRuntimeProperty propModExtra14;
    private TNwRuntimeProperty propModExtra15;
    private TNwRuntimeProperty propModExtra16;
    private TNwRuntimeProperty propModExtra17;
    private TNwRuntimeProperty propModExtra2;
    private TNwRuntimeProperty propModExtra3;
    private TNwRuntimeProperty propModExtra4;
    private TNwRuntimeProperty propModExtra5;
    private TNwRuntimeProperty propModExtra6;
    private TNwRuntimeProperty propModExtra7;
    private TNwRuntimeProperty propModExtra8;
    private TNwRuntimeProperty propModExtra9;

    /// <summary>
    /// Script command names mapped to their registration number, 0 for GoHome through 32 for Now.
    /// DoScriptAction's case labels are these numbers, so the order of AddFunction calls in Init
    /// and the switch must change together.
    /// </summary>
    public SortedDictionary<string, object> scriptCommands;
    /// <summary>
    /// Holds the single tag current_section_input_list. GetTagText tests only whether a tag is a
    /// key here, then always builds the section input list.
    /// </summary>
    public SortedDictionary<string, object> sectionFunctions;
    /// <summary>
    /// Status values copied from the current section by UpdateStatus. Init sizes it to zero, so it
    /// is never null after construction.
    /// </summary>
    public int[] status;

    /// <summary>
    /// Loads a module file and then runs the module's on-open script. Init leaves itsKB null, so
    /// LoadFromFile takes the knowledge base from the file and ownsKB becomes true.
    /// </summary>
    public TNwRuntimeModule(string fn)
    {
        Init();

        LoadFromFile(fn);

        // The on-open property holds a tag name. ProcessPageTag turns it into script text,
        // expanding any tags inside, and RunScript runs that text line by line.
        if (propOnOpenScript.AsWideString?.Length > 0) RunScript(ProcessPageTag(propOnOpenScript.AsWideString));
    }

    /// <summary>
    /// Same as the file constructor, but reads from a stream that is already open; fn is passed on
    /// as the file name for the knowledge-base loader.
    /// </summary>
    public TNwRuntimeModule(Stream stream, string fn)
    {
        Init();

        LoadFromFile(stream, fn);

        if (propOnOpenScript.AsWideString?.Length > 0) RunScript(ProcessPageTag(propOnOpenScript.AsWideString));
    }

    /// <summary>
    /// Wraps an existing knowledge base without reading any module file. It creates one data item
    /// per KB variable and no sections, leaves ownsKB false and runs no on-open script.
    /// </summary>
    public TNwRuntimeModule(DKnowledgeBase aKB)
    {
        Init();

        itsKB = aKB;

        // With no variables, lastVarIndex is -1 and the loop body never runs.
        int lastVarIndex = itsKB.VarCount() - 1;
        for (int ix = 0; ix <= lastVarIndex; ix++)
        {
            DSimpleVarNode aVar = itsKB.GetVar(ix);
            TNwRuntimeDataItem itsItem = new(this, aVar);
            fDataItems.Add(itsItem);
        }
    }

    /// <summary>
    /// Setting goes through SetCurrItem, which does nothing when the value is the same item, so
    /// only a real change marks the page as changed.
    /// </summary>
    public TNwRuntimeItem cItem
    {
        get => fCurrItem;
        set => SetCurrItem(value);
    }

    /// <summary>
    /// Language code used to choose translated tags, read afresh from the global session on every
    /// access.
    /// </summary>
    public static string cLang => GetCurrentLanguage();

    /// <summary>
    /// Core text tag database. GetTagText searches it last among the tag databases, after the item,
    /// section and module tags. It is read and written as the last block of the module stream.
    /// </summary>
    public TLannenoTextTagDatabase coreTags { get; private set; }

    /// <summary>
    /// Write-only; the value is only sent in PhoneHome's post.
    /// </summary>
    public string Cred
    {
        set => fCred = value;
    }

    /// <summary>
    /// Setting goes through SetCurrSection, which runs the outgoing section's on-close script
    /// before the switch and only when the section differs.
    /// </summary>
    public TNwRuntimeSection cSection
    {
        get => fCurrSection;
        set => SetCurrSection(value);
    }

    /// <summary>
    /// Set by SetDirty, by HandleKbChanges and by a knowledge-base GUID mismatch in LoadFromFile;
    /// only SaveToFile clears it.
    /// </summary>
    public bool dirty { get; private set; }

    public string filename { get; set; }

    public bool hideNavigation { get; set; }

    /// <summary>
    /// Looks up an object of the module or of any of its sections by its ID string; see
    /// FindBossObjectByID for the search order.
    /// </summary>
    public TNwRuntimeBossObject this[string anObjGuid] => FindBossObjectByID(anObjGuid);

    public DKnowledgeBase itsKB { get; private set; }

    /// <summary>
    /// Write-only. The setter copies the pairs and stores each named entry as a string session
    /// variable.
    /// </summary>
    public SortedDictionary<string, object> PersistentSessionVariables
    {
        set => SetPersistentSessionVariables(value);
    }

    public TNwRuntimeProperty propAuthor { get; private set; }

    public TNwRuntimeProperty propCaption { get; private set; }

    public TNwRuntimeProperty propCoreTags { get; private set; }

    public TNwRuntimeProperty propDataSortMethod { get; private set; }

    public TNwRuntimeProperty propIntermediatesDisplayLevel { get; private set; }

    public TNwRuntimeProperty propOnCloseScript { get; private set; }

    public TNwRuntimeProperty propOnOpenScript { get; private set; }

    public TNwRuntimeProperty propOrganization { get; private set; }

    public TNwRuntimeProperty propPassword { get; private set; }

    public TNwRuntimeProperty propPhoneHomeAction { get; private set; }

    public TNwRuntimeProperty propPhoneHomeDestination { get; private set; }

    public TNwRuntimeProperty propPhoneHomeEmail { get; private set; }

    public TNwRuntimeProperty propPhoneHomeUrl { get; private set; }

    public TNwRuntimeProperty propProjectGuid { get; private set; }

    public TNwRuntimeProperty propSessionDataRestore { get; private set; }

    public TNwRuntimeProperty propShowDevelopmentDocs { get; private set; }

    public TNwRuntimeProperty propShowPrivateDocs { get; private set; }

    /// <summary>
    /// Returns aPage as given; CurrentPage passes each section page through it.
    /// </summary>
    public static string AdjustInputTagValues(string aPage)
    {
        var buf = "";

        var sb = new StringBuilder(aPage, 32768);
        buf = aPage;

        return buf;
    }

    /// <summary>
    /// Renders list_data: one table row per data item of the data section that governs the current
    /// page, each linking to GotoTopic. Only items that are not hidden and whose topic has no data
    /// yet are listed, so rows drop out as questions get answered.
    /// </summary>
    private string BuildDataList()
    {
        string s;

        var content = "";
        TNwRuntimeDataSection dataSection = null;

        // ASSUMPTION: cSection and fDataItems have been fully loaded!!!
        if (cSection != null)
        {
            // if current section is a datasection use it
            if (cSection is TNwRuntimeDataSection)
            {
                // A current data section governs itself. For any other section, the loop below
                // walks backward from the section just before it, and the nearest earlier data
                // section is used.
                dataSection = cSection as TNwRuntimeDataSection;
            }
            else
            {
                // if it isnt find the first data section before it
                int i;
                for (i = SectionIndex(cSection) - 1; i >= 0; i--)
                    if (GetSection(i) is TNwRuntimeDataSection)
                    {
                        dataSection = GetSection(i) as TNwRuntimeDataSection;
                        break;
                    }
            }
        }

        // With no current section, or no data section at or before it, the list is empty.
        if (dataSection == null) return content; // bail if we dont have a datassection yet

        var sb = new StringBuilder();
        try
        {
            // Items are read with 'as TNwRuntimeDataItem', since a data section's Items list is
            // typed as general runtime items.
            for (var ix = 0; ix <= dataSection.ItemCount() - 1; ix++)
            {
                var dataItem = dataSection.Items[ix] as TNwRuntimeDataItem;
                var itsTopic = dataItem.propTopic.AsTopic;
                var itsName = TLannenoStringUtils.HtmlEncode(itsTopic.GetName(), false);
                var itsDispName = TLannenoStringUtils.HtmlEncode(itsTopic.GetDisplayName(), false);

                if (!dataItem.propHidden.AsBoolean)
                    if (!itsTopic.HasData())
                    {
                        // Ignore takes priority. Otherwise a skipped item gets the SKIPPED style
                        // tag, and any other item gets NODATA.
                        if (itsTopic.Ignore)
                            s = GetTagText("CSS_INLINE_STATUS_IGNORED");
                        else
                            s = itsTopic.HasData() ? GetTagText("CSS_INLINE_STATUS_HASDATA") :
                                dataItem.Skipped ? GetTagText("CSS_INLINE_STATUS_SKIPPED") : GetTagText("CSS_INLINE_STATUS_NODATA");
                        // The style tag's text is placed inside the <a> start tag as is, so that
                        // tag must hold valid attribute text. Names are HTML-encoded before they
                        // are inserted.
                        sb.AppendLine("<tr><td><a href=\"GotoTopic(" + itsName + ")\" " + s + ">" + itsDispName + "</a></td></tr>");
                    }
            }

            content = sb.ToString();
        }
        finally
        {
            sb.Clear();
        }

        return content;
    }

    /// <summary>
    /// Renders db_lookup: the value of one field of the current row of a knowledge-base table,
    /// chosen by the table and field attributes. Without a valid table, field or current record it
    /// falls back to the default attribute, and without a default to an error line that names the
    /// table.
    /// </summary>
    private string? BuildDbLookup(SortedDictionary<string, object> attributes)
    {
        string? buf;

        var tableName = attributes.GetValueOrDefault("table", "").ToString();
        var fieldname = attributes.GetValueOrDefault("field", "").ToString();
        var strDefault = attributes.GetValueOrDefault("default", "").ToString();

        var sb = new StringBuilder();
        try
        {
            var tbl = itsKB.GetDbTable(tableName);
            if (tbl != null && tbl.IsValid())
            {
                var field = tbl.dataset.Columns[fieldname];
                // Append("") keeps sb empty, which sends control to the fallback below.
                if (field == null || !tbl.OnRecord())
                    sb.Append("");
                else
                    sb.AppendLine(tbl.CurrentRow[field].ToString());
            }

            // AppendLine adds a line break even for an empty field value. A field that exists but
            // is empty therefore gives an empty line, not the default.
            if (sb.Length == 0)
                if (string.IsNullOrEmpty(Convert.ToString(attributes.GetValueOrDefault("default", ""))))
                    sb.AppendLine("Could Not Connect To Db: " + tableName);
                else
                    sb.AppendLine(strDefault);

            buf = sb.ToString();
        }
        finally
        {
            sb.Clear();
        }

        return buf;
    }

    /// <summary>
    /// Renders db_pickrecord: a drop-down listing one field of every row. It adds hidden ok, apply
    /// and skip commands, so submitting the form runs MoveToDbRecord with the chosen row or moves
    /// on. The row that is current is preselected; without a current record, recIndex is -1 and the
    /// blank first option stays selected.
    /// </summary>
    private string BuildDbPickRecord(SortedDictionary<string, object> attributes)
    {
        string buf;
        int recIndex;

        var tableName = attributes.GetValueOrDefault("table", "").ToString();
        var fieldName = attributes.GetValueOrDefault("field", "").ToString();

        var sb = new StringBuilder();
        try
        {
            var tbl = itsKB.GetDbTable(tableName);
            if (tbl != null && tbl.IsValid())
            {
                recIndex = tbl.OnRecord() ? tbl.RecNumber : -1;
                var field = tbl.dataset.Columns[fieldName];
                if (field != null)
                {
                    // ProcessFormPost copies every posted field into a session variable before it
                    // runs a button command. $table_recordno_choice is then expanded by
                    // ParameterAsString to the option the user chose.
                    sb.AppendLine("<input type=\"hidden\" name=\"ok_cmd\" value=\"MoveToDbRecord(" + tableName + ",$table_recordno_choice)\">");
                    sb.AppendLine("<input type=\"hidden\" name=\"apply_cmd\" value=\"MoveToDbRecord(" + tableName + ",$table_recordno_choice)\">");
                    sb.AppendLine("<input type=\"hidden\" name=\"skip_cmd\" value=\"GoToNextPage\">");
                    sb.AppendLine("<select name=\"table_recordno_choice\" size=\"1\">");
                    sb.AppendLine("<option value=\"-1\"></option>");
                    string s;

                    // ix counts rows from 0 in dataset order. Each option value is '<index>_<field
                    // text>', for example '2_Red' for the third row. DoScriptAction's
                    // MoveToDbRecord case cuts this at the first underscore, which leaves 2.
                    var ix = -1;
                    var rows = tbl.dataset.Rows;

                    if (rows != null)
                        foreach (DataRow DR in rows)
                        {
                            var choiceItem = DR[field].ToString();

                            ix++;
                            if (recIndex == ix)
                                s = "SELECTED";
                            else
                                s = "";
                            sb.AppendLine(
                                "<option " + s + " value=\"" + SysUtils.IntToStr(ix) + "_" + choiceItem + "\">" + choiceItem + "</option>"
                            );
                        }

                    // Moves the table back to the record that was current before rendering, or
                    // passes -1 when there was none.
                    tbl.MoveTo(recIndex);
                    sb.AppendLine("</select>");
                }
            }

            // An invalid or missing table, or an unknown field, leaves sb empty and gives the
            // error line.
            if (sb.Length == 0) sb.AppendLine("Could Not Connect To Db: " + tableName);

            buf = sb.ToString();
        }
        finally
        {
            sb.Clear();
        }

        return buf;
    }

    /// <summary>
    /// Renders css_dynamic: rules that collapse the navigation area when hideNavigation is set, and
    /// an empty string otherwise.
    /// </summary>
    private string? BuildDynamicCss()
    {
        string? buf;
        var sb = new StringBuilder();
        try
        {
            if (hideNavigation)
            {
                sb.AppendLine(".nav {display:none;width:0;}");
                sb.AppendLine("div#navlist{width:0;}");
            }

            buf = sb.ToString();
        }
        finally
        {
            sb.Clear();
        }

        return buf;
    }

    /// <summary>
    /// Renders list_goals. The topics come from the current section, or, when it is a data section,
    /// from the enabled non-data sections after it up to the next data section. Each topic is
    /// evaluated before its dissatisfaction is read. The colour is black at 0 or below, #BBBBBB at
    /// exactly 1 and #999999 otherwise; for example 0.5 gives #999999.
    /// </summary>
    private string BuildGoalsList()
    {
        string itsColor;
        string content;

        var goals = new DBossNodeList();

        var sb = new StringBuilder();
        try
        {
            // ASSUMPTION: cSection has been fully loaded!!!
            if (cSection != null)
                // if current section is a datasection use the next non-datasections
                if (cSection is TNwRuntimeDataSection)
                {
                    int i;
                    // Stops at the next data section, because the pages after it have their own
                    // data section.
                    for (i = SectionIndex(cSection) + 1; i < SectionCount(); i++)
                    {
                        if (GetSection(i) is TNwRuntimeDataSection) break;

                        // Disabled sections are passed over but do not end the range.
                        if (GetSection(i).Enabled())
                            GetSection(i).GetTopics(goals);
                    }
                }
                else
                {
                    cSection.GetTopics(goals);
                }

            // goals is created above, so this test always passes.
            if (goals != null)
                foreach (DBossNode aContextualNode in goals)
                {
                    var itsName = TLannenoStringUtils.HtmlEncode(aContextualNode.GetName(), false);
                    var itsDispName = TLannenoStringUtils.HtmlEncode(aContextualNode.GetDisplayName(), false);
                    // Evaluate is called for its effect; DataDissatisfaction is read only after
                    // it.
                    aContextualNode.Evaluate();

                    double diss = aContextualNode.DataDissatisfaction();
                    if (diss > 0)
                        itsColor = diss == 1 ? "#BBBBBB" : "#999999";
                    else
                        itsColor = "black";

                    sb.AppendLine(
                        "<tr><td><a href=\"OpenTopic(" + itsName + ")\" style=\"color:" + itsColor + ";\" >" + itsDispName + "</a></td></tr>"
                    );
                }

            content = sb.ToString();
        }
        finally
        {
            sb.Clear();
            // DBossNodeList is released with Free in finally, so the list is released on both the
            // normal and the exception path.
            goals?.Free();
        }

        return content;
    }

    /// <summary>
    /// Renders list_intermediates: topics that lie between the raw data and the goals. It collects
    /// the goals in the same way as BuildGoalsList and gathers their antecedents. It then removes
    /// the goals themselves and every DSimpleVarNode, so only derived nodes stay and become
    /// OpenTopic links.
    /// </summary>
    private string BuildIntermediatesList()
    {
        string content;

        var goals = new DBossNodeList();
        var antecedents = new DBossNodeList();

        var sb = new StringBuilder();
        try
        {
            // ASSUMPTION: cSection has been fully loaded!!!
            if (cSection != null)
                // if current section is a datasection use the next non-datasections
                if (cSection is TNwRuntimeDataSection)
                {
                    int i;
                    for (i = SectionIndex(cSection) + 1; i < SectionCount(); i++)
                    {
                        if (GetSection(i) is TNwRuntimeDataSection) break;

                        if (GetSection(i).Enabled())
                            GetSection(i).GetTopics(goals);
                    }
                }
                else
                {
                    cSection.GetTopics(goals);
                }

            // An intermediates display level of 0 uses CollectAntecedents' own default depth. Any
            // other level N passes N+1, so level 2 collects to depth 3.
            int depth = propIntermediatesDisplayLevel.AsInteger;
            if (goals != null)
                foreach (DBossNode aGoal in goals)
                    if (depth != 0)
                        aGoal.CollectAntecedents(antecedents, depth + 1, true);
                    else
                        aGoal.CollectAntecedents(antecedents);

            // Removing the goals here keeps a goal out of the list even when it is also an
            // antecedent of another goal.
            antecedents.RemoveThese(goals);
            goals.Clear();

            // Walks backward so removing an entry does not shift the entries still to be visited.
            for (var ix = antecedents.Count - 1; ix >= 0; ix--)
            {
                var itsTopic = antecedents[ix];
                if (itsTopic is DSimpleVarNode) antecedents.Remove(itsTopic);
            }

            if (antecedents != null)
                foreach (DBossNode aTopic in antecedents)
                {
                    var itsName = TLannenoStringUtils.HtmlEncode(aTopic.GetName(), false);
                    var itsDispName = TLannenoStringUtils.HtmlEncode(aTopic.GetDisplayName(), false);

                    sb.AppendLine("<tr><td><a href=\"OpenTopic(" + itsName + ")\">" + itsDispName + "</a></td></tr>");
                }

            content = sb.ToString();
        }
        finally
        {
            antecedents?.Free();
            goals?.Free();
            sb.Clear();
        }

        return content;
    }

    /// <summary>
    /// Renders kb_menu: a Home link, one link per knowledge-base document that may be shown, and an
    /// External Info link when the knowledge base has a hyperlink. Each document link runs
    /// OpenKbDoc with the document key.
    /// </summary>
    private string BuildKbMenu()
    {
        string? content;
        bool show;
        var sb = new StringBuilder();
        try
        {
            sb.AppendLine("<tr><td><a href=\"GoHome()\">" + "Home" + "</a></td></tr>");

            var showDev = propShowDevelopmentDocs.AsBoolean;
            var showPriv = propShowPrivateDocs.AsBoolean;

            for (var ix = 0; ix <= itsKB.DocCount() - 1; ix++)
            {
                var adoc = itsKB.GetDoc(ix);

                // Flag 0 always shows. Flag 1 shows only with propShowDevelopmentDocs, and flag 2
                // only with propShowPrivateDocs. Any other flag never shows, because both tests
                // then fail.
                if (adoc.Flags != 0)
                    show = adoc.Flags == 1 & showDev;
                else
                    show = true;

                if (!show)
                    show = adoc.Flags == 2 & showPriv;

                if (show)
                {
                    var name = TLannenoStringUtils.HtmlEncode(adoc.Key, false);
                    var title = TLannenoStringUtils.HtmlEncode(adoc.Translated.Title, false);
                    sb.AppendLine("<tr><td class=\"doc\"><a href=\"OpenKbDoc(" + name + ")\">" + title + "</a></td></tr>");
                }
            }

            if (itsKB.HasHyperLink())
                sb.AppendLine("<tr><td class=\"hyperlink\"><a href=\"OpenKbHyperlink()\">" + "External Info" + "...</a></td></tr>");

            content = sb.ToString();
        }
        finally
        {
            sb.Clear();
        }

        return content;
    }

    /// <summary>
    /// Renders section_content: the current section's own content, or an empty string when there is
    /// no current section.
    /// </summary>
    private string BuildSectionContent()
    {
        var content = "";
        if (cSection != null) content = cSection.BuildContent();
        return content;
    }

    /// <summary>
    /// Renders current_section_input_list by expanding the current_topic_input_list_item tag once
    /// per item of aSection. cItem is pointed at each item in turn, so the item tags inside resolve
    /// against that item, and it is set back afterwards. Each switch goes through SetCurrItem and
    /// marks the page as changed.
    /// </summary>
    private string BuildSectionInputList(TNwRuntimeSection aSection)
    {
        string content;

        var sb = new StringBuilder();
        var keepItem = cItem;
        try
        {
            content = string.Empty;
            for (var ix = 0; ix <= aSection.ItemCount() - 1; ix++)
            {
                cItem = aSection.Items[ix];
                sb.AppendLine(ProcessPageTag("current_topic_input_list_item"));
            }

            cItem = keepItem;

            content = sb.ToString();
        }
        finally
        {
            sb.Clear();
        }

        return content;
    }

    /// <summary>
    /// Renders current_topic_bar and topic_bar. Any style other than custom, including the default
    /// fuzzystoplight, gives an image whose src is a pipe-separated name ending in .nw. The name
    /// carries style, value and dissatisfaction, plus value_min and value_max for non-goals.
    /// style=custom gives coloured HTML spans instead.
    /// </summary>
    private string BuildTopicBar(DBossNode? aTopic, SortedDictionary<string, object> attributes)
    {
        string content;

        string valueText;
        var width = 0;
        var height = 0;
        string colorMin;
        string colorMax;
        double valueMin = 0;
        double valueMax = 0;

        // topic_bar passes a null topic, so the topic comes from the topic_name attribute; an
        // unknown name gives an empty result.
        if (aTopic == null) aTopic = itsKB.GetNamedObject(attributes.GetValueOrDefault("topic_name", "").ToString());

        var sb = new StringBuilder();
        try
        {
            if (aTopic != null)
            {
                double value = aTopic.Evaluate();
                // A result of double.MaxValue is treated as no value and becomes an empty value
                // text.
                valueText = value != double.MaxValue ? SysUtils.FloatToStr(value) : "";

                double dataDiss = aTopic.DataDissatisfaction();
                // Negative dissatisfaction is clamped to 0. The alt text shows the data share as
                // 100·(1 − d) percent; for example d = 0.25 gives 75, formatted by LannenoStr with
                // 3, followed by '% Data'.
                if (dataDiss < 0) dataDiss = 0;
                var dissatisfaction = SysUtils.FloatToStr(dataDiss);
                string imgAltValue = TLannenoStringUtils.LannenoStr(100 * (1 - dataDiss), 3) + "% " + "Data";
                var style = attributes.GetValueOrDefault("style", "").ToString();
                if (string.IsNullOrEmpty(style)) style = "fuzzystoplight";
                string color;
                string valueMinStr = attributes.GetValueOrDefault("value_min", "").ToString();
                string valueMaxStr = attributes.GetValueOrDefault("value_max", "").ToString();
                sb.AppendLine("<a href=\"OpenTopic(" + aTopic.GetName() + ")\">");
                if (style == "custom")
                {
                    // Missing or unparsable width and height fall back to 200 and 16 pixels.
                    if (!TLannenoMathUtils.LannenoVal(attributes.GetValueOrDefault("width", "").ToString(), ref width)) width = 200;
                    if (!TLannenoMathUtils.LannenoVal(attributes.GetValueOrDefault("height", "").ToString(), ref height)) height = 16;

                    color = attributes.GetValueOrDefault("color_foreground", "").ToString();

                    var colorBackground = attributes.GetValueOrDefault("color_background", "").ToString();
                    var colorBorder = attributes.GetValueOrDefault("color_border", "").ToString();
                    if (string.IsNullOrEmpty(colorBackground)) colorBackground = "#FFFFFF";

                    if (string.IsNullOrEmpty(colorBorder)) colorBorder = "#000000";

                    // Ordinary topics get one span coloured by value. Without color_foreground,
                    // the colour comes from the ramp color_min to color_max (default white to
                    // blue) over value_min to value_max (default 0 to 100). For example, 50 with
                    // the defaults lies halfway along the ramp.
                    if (aTopic.ClassID() != NW_NodeCodes.__GOAL)
                    {
                        if (string.IsNullOrEmpty(color))
                        {
                            colorMin = attributes.GetValueOrDefault("color_min", "").ToString();
                            if (string.IsNullOrEmpty(colorMin)) colorMin = "#FFFFFF";

                            colorMax = attributes.GetValueOrDefault("color_max", "").ToString();
                            if (string.IsNullOrEmpty(colorMax)) colorMax = "#0000FF";
                        }
                        else
                        {
                            colorMin = null;
                            colorMax = null;
                        }

                        if (!TLannenoMathUtils.LannenoVal(valueMinStr, ref valueMin)) valueMin = 0;

                        if (!TLannenoMathUtils.LannenoVal(valueMaxStr, ref valueMax)) valueMax = 100;

                        // With no value (double.MaxValue) and no explicit colour, color stays
                        // empty and the span gets an empty background.
                        if (string.IsNullOrEmpty(color) && value != double.MaxValue)
                            color = TLannenoColors.LannenoColorToHtmlColor(
                                TLannenoColors.GetColorOnRamp(
                                    value,
                                    TLannenoColors.HtmlColorToLannenoColor(colorMin),
                                    TLannenoColors.HtmlColorToLannenoColor(colorMax),
                                    valueMin,
                                    valueMax
                                )
                            );

                        sb.AppendLine(
                            "<span style=\"border: 1px solid " + colorBorder + ";width:" + SysUtils.IntToStr(width) + "px; height: " +
                            SysUtils.IntToStr(height) + "px; background: " + color + ";\"></span>"
                        );
                    }
                    else
                    {
                        // Goals take their colour from trueness. If color_undetermined is set, or
                        // none of the three colours is given (then it defaults to yellow),
                        // TruenessToColor blends false, undetermined and true. If only true or
                        // false colours are given, a plain ramp over -1 to 1 is used.
                        if (string.IsNullOrEmpty(color))
                        {
                            string colorTrue = attributes.GetValueOrDefault("color_true", "").ToString();
                            string colorUndetermined = attributes.GetValueOrDefault("color_undetermined", "").ToString();
                            string colorFalse = attributes.GetValueOrDefault("color_false", "").ToString();

                            if (string.IsNullOrEmpty(colorUndetermined) && string.IsNullOrEmpty(colorTrue) && string.IsNullOrEmpty(colorFalse))
                                colorUndetermined = "#FFFF00";

                            if (string.IsNullOrEmpty(colorTrue)) colorTrue = "#00FF00";

                            if (string.IsNullOrEmpty(colorFalse)) colorFalse = "#FF0000";

                            color = !string.IsNullOrEmpty(colorUndetermined) ?
                                TLannenoColors.LannenoColorToHtmlColor(
                                    NwColors.TruenessToColor(
                                        value,
                                        TLannenoColors.HtmlColorToLannenoColor(colorFalse),
                                        TLannenoColors.HtmlColorToLannenoColor(colorUndetermined),
                                        TLannenoColors.HtmlColorToLannenoColor(colorTrue)
                                    )
                                ) :
                                TLannenoColors.LannenoColorToHtmlColor(
                                    TLannenoColors.GetColorOnRamp(
                                        value,
                                        TLannenoColors.HtmlColorToLannenoColor(colorFalse),
                                        TLannenoColors.HtmlColorToLannenoColor(colorTrue),
                                        -1,
                                        1
                                    )
                                );
                        }

                        // A goal's bar is two spans, each width/2 wide: the goal colour first,
                        // then the background colour. Width 200 gives two 100-pixel spans; odd
                        // widths lose a pixel to integer division.
                        sb.AppendLine(
                            "<span style=\"border: 1px solid " + colorBorder + ";width:" + SysUtils.IntToStr(width / 2) + "px; height: " +
                            SysUtils.IntToStr(height) + "px; background: " + color + ";\"></span>"
                        );
                        sb.AppendLine(
                            "<span style=\"border: 1px solid " + colorBorder + ";width:" + SysUtils.IntToStr(width / 2) + "px; height: " +
                            SysUtils.IntToStr(height) + "px; background: " + colorBackground + ";\"></span>"
                        );
                    }
                }
                else
                {
                    // In image form, goals use a goalbar name without the min and max fields, and
                    // other topics a calcbar name that carries them.
                    if (aTopic.ClassID() != NW_NodeCodes.__GOAL)
                        sb.AppendLine(
                            "<img src=\"calcbar|" + style + "|" + valueText + "|" + dissatisfaction + "|" + valueMinStr + "|" + valueMaxStr +
                            ".nw\" alt=\"" + imgAltValue + "\"/>"
                        );
                    else
                        sb.AppendLine("<img src=\"goalbar|" + style + "|" + valueText + "|" + dissatisfaction + ".nw\" alt=\"" + imgAltValue + "\"/>");
                }

                sb.AppendLine("</a>");
            }

            content = sb.ToString();
        }
        finally
        {
            sb.Clear();
        }

        return content;
    }

    /// <summary>
    /// Renders current_topic_foreach. For a group topic, it expands the template tag once per child
    /// that passes the current item's criteria; other topic classes render nothing. The sort
    /// attribute is matched by substring: alpha sorts by name, value sorts by name and then by
    /// value, and desc reverses the output order whether or not a sort was asked for.
    /// </summary>
    private string BuildTopicForEach(DBossNode aTopic, SortedDictionary<string, object> attributes)
    {
        string content;

        var sortMethod = attributes.GetValueOrDefault("sort", "").ToString();
        var templateTag = attributes.GetValueOrDefault("template", "").ToString();

        var doSortAlpha = sortMethod.Contains("alpha");
        var doSortValues = sortMethod.Contains("value");
        var doSortDesc = sortMethod.Contains("desc");
        var doSort = doSortAlpha || doSortValues;

        var sb = new StringBuilder();
        try
        {
            // Only __GROUP topics have children to iterate here; any other class leaves sb empty.
            if (aTopic.ClassID() == NW_NodeCodes.__GROUP)
            {
                var list = new DBossNodeList();
                int lastChild;
                for (lastChild = 0; lastChild <= aTopic.ChildrenCount() - 1; lastChild++)
                {
                    var aTopic2 = aTopic.GetChild(lastChild) as DGoalNode;
                    // cItem is read without a null test, so this method expects a current item.
                    if (cItem.NodeMeetsCriteria(aTopic2)) list.Add(aTopic2);
                }

                if (doSort)
                {
                    // The name sort runs first and the value sort afterwards, so for value sorting
                    // the name order is the list's order when the value sort begins.
                    list.SortOnNameAscending();
                    if (doSortValues) list.SortOnValueAscending();
                }

                if (!doSortDesc)
                {
                    for (lastChild = 0; lastChild <= list.Count - 1; lastChild++)
                    {
                        cTopic = list[lastChild];
                        sb.AppendLine(ProcessPageTag(templateTag));
                        // cTopic is cleared after each child, so tags outside the loop fall back
                        // to the current item's topic.
                        cTopic = null;
                    }
                }
                else
                {
                    for (lastChild = list.Count - 1; lastChild >= 0; lastChild--)
                    {
                        cTopic = list[lastChild];
                        sb.AppendLine(ProcessPageTag(templateTag));
                        cTopic = null;
                    }
                }
            }

            content = sb.ToString();
        }
        finally
        {
            sb.Clear();
        }

        return content;
    }

    /// <summary>
    /// Renders current_topic_input for a variable topic. A topic with choices gets a drop-down
    /// named topic_choice, and any other topic a text box with the same name, which ProcessFormPost
    /// reads. The current value is repeated first as the selected option, followed by a blank
    /// option and then every choice, each labelled with its hint text. Non-variable topics render
    /// nothing.
    /// </summary>
    private static string? BuildTopicInput(DBossNode aTopic)
    {
        string? buf;

        var sb = new StringBuilder();
        try
        {
            if (aTopic is DVarNode)
            {
                var aChoice = (aTopic as DVarNode).GetValue();

                string choice;
                if (aChoice != null)
                    choice = TLannenoStringUtils.HtmlEncode(aChoice.AsString(), false);
                else
                    choice = "";

                var nChoices = (aTopic as DVarNode).ChoicesCount();
                if (nChoices != 0)
                {
                    sb.AppendLine("<select name=\"topic_choice\" size=\"1\">");
                    // The current value appears once as the selected first option and again in the
                    // full list below.
                    if (aChoice != null) sb.AppendLine("<option SELECTED value=\"" + choice + "\">" + choice + "</option>");

                    sb.AppendLine("<option></option>");

                    for (var ix = 0; ix <= nChoices - 1; ix++)
                    {
                        var aChoice2 = (aTopic as DVarNode).GetChoice(ix);

                        var choice2 = TLannenoStringUtils.HtmlEncode(aChoice2.AsString(), false);

                        var hint = TLannenoStringUtils.HtmlEncode(aChoice2.AsStringWithHint(), false);

                        sb.AppendLine("<option value=\"" + choice2 + "\">" + hint + "</option>");
                    }

                    sb.AppendLine("</select>");
                }
                else
                {
                    sb.AppendLine("<input type=\"text\" name=\"topic_choice\" value=\"" + choice + "\" />");
                }

                var str = (aTopic as DVarNode).Units.GetTranslated();
                // Turns null into an empty string, so the length test that follows can run.
                if (string.IsNullOrEmpty(str)) str = "";

                if (str.Length > 0) sb.AppendLine("<span class=\"units\">" + str + "</span>");
            }

            buf = sb.ToString();
        }
        finally
        {
            sb.Clear();
        }

        return buf;
    }

    /// <summary>
    /// Renders current_topic_input_ignore: a checkbox named topic_ignore_&lt;topic ID&gt; for
    /// variables that are not required, checked when the topic is already ignored. ProcessFormPost
    /// reads the same name and treats the value '1' as ignore.
    /// </summary>
    private static string BuildTopicInputIgnore(DBossNode aTopic)
    {
        string content;

        var sb = new StringBuilder();
        try
        {
            if (aTopic is DVarNode && !aTopic.Required)
            {
                sb.AppendLine("<input type=\"checkbox\" name=\"topic_ignore_" + SysUtils.IntToStr(aTopic.ID) + "\" value=\"1\"" +
                              (aTopic.Ignore ? " checked" : "") + " />");
                sb.AppendLine("Ignore");
            }

            content = sb.ToString();
        }
        finally
        {
            sb.Clear();
        }

        return content;
    }

    /// <summary>
    /// Renders current_topic_menu: the topic's documents under the same flag rules as BuildKbMenu,
    /// linking to OpenTopicDoc, and a More Info link when the topic has a hyperlink.
    /// </summary>
    private string BuildTopicMenu(DBossNode aTopic)
    {
        string content;
        bool show;

        string name = null;

        var sb = new StringBuilder();
        try
        {
            var showDev = propShowDevelopmentDocs.AsBoolean;
            var showPriv = propShowPrivateDocs.AsBoolean;

            for (var ix = 0; ix <= aTopic.DocCount() - 1; ix++)
            {
                var adoc = aTopic.GetDoc(ix);

                if (adoc.Flags != 0)
                    show = adoc.Flags == 1 & showDev;
                else
                    show = true;

                if (!show)
                    show = adoc.Flags == 2 & showPriv;

                if (show)
                {
                    name = TLannenoStringUtils.HtmlEncode(adoc.Key, false);
                    var title = TLannenoStringUtils.HtmlEncode(adoc.Translated.Title, false);
                    sb.AppendLine("<tr><td class=\"doc\"><a href=\"OpenTopicDoc(" + name + ")\">" + title + "</a></td></tr>");
                }
            }

            if (aTopic.HasHyperLink())
                sb.AppendLine("<tr><td class=\"hyperlink\"><a href=\"OpenTopicHyperlink()\">" + "More Info" + "...</a></td></tr>");

            content = sb.ToString();
        }
        finally
        {
            sb.Clear();
        }

        return content;
    }

    /// <summary>
    /// Renders current_topic_value and topic_value. It evaluates the topic, multiplies by the
    /// factor attribute when that parses, then applies the format attribute with SysUtils.Format or
    /// falls back to FloatToStr. For example, 0.42 with factor=100 becomes 42 before formatting. No
    /// value prints Invalid, and an unknown topic_name prints nothing.
    /// </summary>
    private string BuildTopicValue(DBossNode? aTopic, SortedDictionary<string, object> attributes)
    {
        string content;

        double factorValue = 0;

        if (aTopic == null) aTopic = itsKB.GetNamedObject(attributes.GetValueOrDefault("topic_name", "").ToString());

        var sb = new StringBuilder();
        try
        {
            if (aTopic != null)
            {
                double value = aTopic.Evaluate();
                if (value != double.MaxValue)
                {
                    // this dude needs to be factorable
                    if (TLannenoMathUtils.LannenoVal(attributes.GetValueOrDefault("factor", "").ToString(), ref factorValue)) value *= factorValue;

                    string format = attributes.GetValueOrDefault("format", "").ToString();
                    if (!string.IsNullOrEmpty(format))
                        sb.AppendLine(SysUtils.Format(format, new double[] { value }));
                    else
                        sb.AppendLine(SysUtils.FloatToStr(value));
                }
                else
                {
                    sb.AppendLine("Invalid");
                }
            }

            content = sb.ToString();
        }
        finally
        {
            sb.Clear();
        }

        return content;
    }

    /// <summary>
    /// Tests a case expression such as '&gt;=5' against aTopic's evaluated value and gives the
    /// boolean result. aTopic is passed by ref but is not reassigned here.
    /// </summary>
    public bool IsTrue(string s, ref DBossNode aTopic)
    {
        var result = false;

        // Two-character operators are tested before one-character ones, so '<=' is not read as
        // '<'. For example, '<= 3' gives LE with right side '3'.
        var op = NW_ArgumentOperators._NULL_;
        if (s.StartsWith("<="))
            op = NW_ArgumentOperators.LE;
        else if (s.StartsWith(">="))
            op = NW_ArgumentOperators.GE;
        else if (s.StartsWith("<>") || s.StartsWith("!="))
            op = NW_ArgumentOperators.NE;
        else if (s.StartsWith("=="))
            op = NW_ArgumentOperators.EQ;

        // For a two-character operator the text after it, trimmed, is the number to compare.
        var str = string.Empty;
        if (op != NW_ArgumentOperators._NULL_)
            str = s[2..].Trim();
        else
        {
            if (s.StartsWith("="))
                op = NW_ArgumentOperators.EQ;
            else if (s.StartsWith("<"))
                op = NW_ArgumentOperators.LT;
            else if (s.StartsWith(">"))
                op = NW_ArgumentOperators.GT;
            else if (s.StartsWith("!")) op = NW_ArgumentOperators.NE;

            // A lone '!' means not equal, and text with no operator is an equality test, so '7'
            // means '==7'.
            if (op != NW_ArgumentOperators._NULL_)
                str = s[1..].Trim();
            else
            {
                op = NW_ArgumentOperators.EQ;
                str = s.Trim();
            }
        }

        // A right side that is not a valid number makes the result false without evaluating the
        // topic. For example, '< 3' with a value of 2.5 gives LT with 3, which is true.
        if (TLannenoMathUtils.IsValidDouble(str))
        {
            var leftSide = aTopic.Evaluate();
            var rightside = TLannenoMathUtils.StrToFloat(str);
            switch (op)
            {
                case NW_ArgumentOperators.LT:
                    result = leftSide < rightside;
                    break;
                case NW_ArgumentOperators.LE:
                    result = leftSide <= rightside;
                    break;
                case NW_ArgumentOperators.EQ:
                    result = leftSide == rightside;
                    break;
                case NW_ArgumentOperators.GE:
                    result = leftSide >= rightside;
                    break;
                case NW_ArgumentOperators.GT:
                    result = leftSide > rightside;
                    break;
                case NW_ArgumentOperators.NE:
                    result = leftSide != rightside;
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Renders topic_value_case. It tries case1, case2 and so on in order with IsTrue and takes
    /// result&lt;n&gt; of the first that matches. At the first missing case&lt;n&gt; it takes else
    /// instead. For example, case1='&lt;0' result1='neg' case2='&gt;=0' result2='pos' with value 4
    /// gives 'pos'. The chosen text goes through ParsePage, so it may contain further tags.
    /// </summary>
    private string BuildTopicValueCase(DBossNode? aTopic, SortedDictionary<string, object> attributes)
    {
        var strPage = "";

        var caseStr = string.Empty;

        if (aTopic == null) aTopic = itsKB.GetNamedObject(attributes.GetValueOrDefault("topic_name", "").ToString());

        if (aTopic != null)
        {
            var caseNdx = 0;
            // caseNdx starts at 1 after the first increment, matching the attribute names case1
            // and result1.
            do
            {
                caseNdx++;
                caseStr = attributes.GetValueOrDefault("case" + Convert.ToString(caseNdx), "").ToString();
                // An empty or missing case<n> ends the loop, so cases must be numbered without
                // gaps; a case after a gap is never tried.
                if (caseStr.Length == 0)
                {
                    strPage = attributes.GetValueOrDefault("else", "").ToString();
                }
                else
                {
                    if (IsTrue(caseStr, ref aTopic))
                    {
                        strPage = attributes.GetValueOrDefault("result" + caseNdx, "").ToString();
                        break;
                    }
                }
            } while (caseStr.Length > 0);
        }

        // An unknown topic, or no match and no else, parses an empty page and gives an empty
        // string.
        return ParsePage(strPage);
    }

    /// <summary>
    /// Starting from 80, decreases stop after 70, 60 and 50.
    /// </summary>
    public bool CanDecFontSize() => fFontSizePercent > 50;

    /// <summary>
    /// Starting from 80, increases go up in tens and stop at 200.
    /// </summary>
    public bool CanIncFontSize() => fFontSizePercent < 200;

    /// <summary>
    /// Re-plans the next page only when the page or knowledge-base data changed since the last
    /// plan. Moving on is allowed while a next page exists. When none exists, it is still allowed
    /// if the current item is a data item whose value was accepted, so the last question can be
    /// confirmed.
    /// </summary>
    public bool CanMoveNext()
    {
        if (fPageChanged || DSession.HasChanges(NW_ChangeType.changed_data)) PlanFuture();
        var denied = nSection == null && nItem == null;
        if (denied)
            if (cItem is TNwRuntimeDataItem)
                denied = !(cItem as TNwRuntimeDataItem).Accepted;

        return !denied;
    }

    /// <summary>
    /// The first history entry is the starting page, so stepping back needs at least two entries.
    /// </summary>
    public bool CanMovePrev() => fHistory.Count > 1;

    /// <summary>
    /// Reports a runtime change to the global session change tracker, naming this module as its
    /// source.
    /// </summary>
    public void Changed() => DSession.TrackChange(NW_ChangeType.changed_runtime, this);

    /// <summary>
    /// Removes every session variable, including those whose names start with '_'.
    /// </summary>
    public void ClearSessionVariables()
    {
        fSessionVariables.Clear();
    }

    /// <summary>
    /// Runs the module's on-close script, given as a tag name and expanded before it runs.
    /// </summary>
    public void Close()
    {
        if (propOnCloseScript.AsWideString?.Length > 0) RunScript(ProcessPageTag(propOnCloseScript.AsWideString));
    }

    /// <summary>
    /// Opens or creates the session INI named after the project GUID, or 'temp' when the GUID is
    /// empty, in the runtime app-data folder, creating the folder first. LoadFromStream calls it
    /// after the GUID has been read, so the file name matches the loaded project.
    /// </summary>
    private void CreateSession()
    {
        var fn = propProjectGuid.AsWideString;
        if ((fn == null) || (fn.Length == 0)) fn = "temp";

        var strTempFile = fNwRtLocalAppDataDir + fn;
        SysUtils.ForceDirectories(fNwRtLocalAppDataDir);
        fSession = new TLannenoMemIniFile(strTempFile, Encoding.UTF8);
    }

    /// <summary>
    /// Returns a fixed message when no section is current.
    /// </summary>
    public string CurrentPage()
    {
        var page = cSection == null ? "No Current Page Available" : AdjustInputTagValues(cSection.CurrentPage());
        return page;
    }

    /// <summary>
    /// Each step stores the new percentage as session_font_size_percent, so it is saved with the
    /// session.
    /// </summary>
    public void DecFontSize()
    {
        if (CanDecFontSize())
        {
            fFontSizePercent -= 10;
            SetSessionVariableAsFloat("session_font_size_percent", fFontSizePercent);
        }
    }

    /// <summary>
    /// Development mode means the knowledge base was handed in rather than loaded with the module.
    /// </summary>
    public bool DevMode() => !ownsKB;

    /// <summary>
    /// Reads parameters[key]; a missing key throws KeyNotFoundException. A value that starts with
    /// '$' names a session variable, and GetSessionVariableAsString falls back to an environment
    /// variable of that name. Any other value is used as literal text. For example, '$total' gives
    /// the text of the total variable.
    /// </summary>
    public string ParameterAsString(string key, ref SortedDictionary<string, object> parameters)
    {
        string str;

        var result = string.Empty;

        str = parameters[key].ToString();
        if (str.StartsWith("$"))
        {
            str = str[1..];
            result = GetSessionVariableAsString(str);
        }
        else
        {
            result = str;
        }

        return result;
    }

    /// <summary>
    /// Same '$' rule as ParameterAsString. Literal text that does not parse as a number gives 0, so
    /// '12' gives 12 and 'abc' gives 0.
    /// </summary>
    public double ParameterAsFloat(string key, ref SortedDictionary<string, object> parameters)
    {
        string str;

        var value = 0.0;

        str = parameters[key].ToString();
        if (str.StartsWith("$"))
        {
            str = str[1..];
            value = GetSessionVariableAsFloat(str);
        }
        else
        {
            value = SysUtils.StrToFloatDef(str, 0);
        }

        return value;
    }

    /// <summary>
    /// Any nonzero number counts as true, so '0', non-numeric text and unknown variables are false.
    /// </summary>
    public bool ParameterAsBoolean(string key, ref SortedDictionary<string, object> parameters) => ParameterAsFloat(key, ref parameters) != 0;

    /// <summary>
    /// Runs one script line of the form [[$]var=]command(arg, arg, …). The name before '=' receives
    /// the result of math, DbGetFieldValue, TopicValue, TopicValueX, Format, Today and Now. The
    /// command name is matched without regard to case, and the switch uses its number from Init.
    /// The method always returns true, so RunScript's stop-on-false never triggers through it.
    /// </summary>
    public bool DoScriptAction(string action)
    {
        string? command;
        string s;
        int n;
        string parameters;
        int cnt;
        bool f1;
        string? path;
        TDbTableInfo? srcTable;
        string s4;
        int iVar;
        int diff;
        TDbTableInfo? destTable;
        string recNo;
        int iRec = 0;
        TDbTableInfo? table;
        DBossNode? aTopic;
        string? filename;
        DChoiceItem aCI;
        TNwRuntimeSection? section;
        TNwRuntimeItem? item;
        string section_name;

        double value = 0.0;
        var result = true;

        var testValues = new SortedDictionary<string, object>();
        try
        {
            // Handle command assignment and seperate parameter string 
            // PARSE E.g. command=section(item)
            if (!action.Contains('='))
            {
                command = "";
            }
            else
            {
                // The first '=' anywhere in the line splits off the target. An argument therefore
                // cannot contain '=', and 'x=a=b' assigns to x the action 'a=b'.
                n = action.IndexOf('=');
                command = action[..n].Trim();
                action = action[(n + 1)..].Trim();
                if (command.StartsWith("$")) command = command[1..];
            }

            // EVALUATE e.g. command(section,item)

            n = action.IndexOf('(');
            // The first ')' ends the list, so an argument cannot hold parentheses. Without both
            // brackets in order, parameters is empty and the whole action is the command name.
            var n2 = action.IndexOf(')');
            parameters = n2 > n ? action.Substring(n + 1, n2 - n - 1).Trim() : "";
            s = n > 0 ? action[..n].Trim() : action.Trim();
            // Arguments are split on every comma, trimmed and stored under the keys '00', '01' and
            // so on. For example, 'math(+, 2, $x)' gives '00'='+', '01'='2' and '02'='$x'. The
            // two-digit keys keep argument order in the SortedDictionary for up to 100 arguments.
            if (parameters.Length > 0) foreach (var param in parameters.Split(',')) testValues.Add(testValues.Count.ToString("D2"), param.Trim());

            // Quotes around each argument are removed in place; the '$' lookup happens later,
            // inside ParameterAsString.
            for (cnt = testValues.Count - 1; cnt >= 0; cnt--)
            {
                var kvPair = testValues.ElementAt(cnt);
                testValues[kvPair.Key] = TLannenoStringUtils.StripKeyValueQuotes(kvPair.Value.ToString());
            }

            // A linear search compares names without regard to case, while the dictionary's own
            // key lookup would match case.
            for (iVar = 0; iVar <= scriptCommands.Count - 1; iVar++)
            {
                var kvPair = scriptCommands.ElementAt(iVar);
                if (string.Equals(kvPair.Key, s, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }

            // An unknown name gives -1 and reaches the default case.
            switch (iVar < scriptCommands.Count ? (int)scriptCommands.ElementAt(iVar).Value : -1)
            {
                // GoHome
                case 0:
                    // Cases 0 to 2 only move, and each move writes the page to the session file
                    // inside MoveNext.
                    MoveHome();
                    break;

                // GotoNextPage
                case 1:
                    MoveNext();
                    break;

                // GotoPrevPage
                case 2:
                    MovePrev();
                    break;

                // GotoPage(sectionname,itemname)
                case 3:
                {
                    // GotoPage(section, item) matches the section by its title. An unknown section
                    // changes nothing, and an unknown or missing item name shows the section
                    // itself with no current item.
                    if (!string.IsNullOrEmpty(parameters))
                    {
                        section = GetSection(ParameterAsString(testValues.Keys.First(), ref testValues));
                        if (section != null && testValues.Count > 1)
                        {
                            section_name = string.Empty;
                            diff = 0;
                            // diff stays 0 here, so the loop runs to the last key; with the
                            // two-argument form that is '01', the item name.
                            foreach (string kvPair in testValues.Keys)
                            {
                                section_name = kvPair;

                                if (diff == 1)
                                {
                                    break;
                                }
                            }

                            item = section.ItemByName(ParameterAsString(section_name, ref testValues));
                        }
                        else
                        {
                            item = null;
                        }

                        if (section != null)
                        {
                            cSection = section;
                            cItem = item;

                            // History is updated after both values are set, so the recorded page
                            // is the item when it is a page, and otherwise the section.
                            UpdateHistory();
                            Changed();
                        }
                    }
                }
                    break;

                // GotoTopic(topic_name)
                case 4:
                    // GotoTopic moves the questionnaire to that topic's data item. An unknown
                    // topic, or a topic without a data item in any section, leaves the page
                    // unchanged.
                    if (!string.IsNullOrEmpty(parameters))
                    {
                        aTopic = itsKB.GetNamedObject(ParameterAsString(testValues.Keys.First(), ref testValues));
                        if (aTopic != null) MoveToTopic(aTopic);
                    }

                    break;
                // OpenTopic(topic_name)
                case 5:
                    // OpenTopic hands the topic to the active controller and does not move the
                    // questionnaire.
                    if (!string.IsNullOrEmpty(parameters))
                    {
                        aTopic = itsKB.GetNamedObject(ParameterAsString(testValues.Keys.First(), ref testValues));
                        if (aTopic != null) NWEng_ActionController.ActiveController.OpenTopic(aTopic, null);
                    }

                    break;
                // OpenTopicHyperLink()
                case 6:
                    // Opens the current item's topic hyperlink, when there is a current item and
                    // its topic has a hyperlink.
                    if (cItem != null)
                    {
                        aTopic = cItem.propTopic.AsTopic;
                        if (aTopic?.HasHyperLink() ?? false) NWEng_ActionController.ActiveController.OpenHyperLink(aTopic.GetHyperLink());
                    }

                    break;

                // OpenTopicDoc
                case 7:
                    // The raw parameter text is passed as the document key. It is neither
                    // '$'-expanded nor unquoted, and a missing current item passes a null topic.
                    NWEng_ActionController.ActiveController.OpenDocs(cItem?.propTopic?.AsTopic, parameters, "", 1);
                    break;

                // OpenKbDoc
                case 8:
                    // Same as OpenTopicDoc, but the knowledge base itself is the document owner.
                    NWEng_ActionController.ActiveController.OpenDocs(itsKB, parameters, "", 1);
                    break;

                // OpenKbHyperLink
                case 9:
                    if (itsKB.HasHyperLink()) NWEng_ActionController.ActiveController.OpenHyperLink(itsKB.GetHyperLink());

                    break;
                // Export Data To File
                case 10:
                    // The controller supplies the export file name; an empty or null name exports
                    // nothing.
                    filename = NWEng_ActionController.ActiveController.GetDataExportFilename();
                    if ((filename != null) && (filename.Length > 0))
                    {
                        var sb = new StringBuilder();
                        try
                        {
                            // The extension, in any letter case, picks the format: .xml, .csv, and
                            // tab-separated for anything else. The name given to the exporter is
                            // the file name without folder or extension.
                            var fileExt = SysUtils.ExtractFileExt(filename).ToLower();
                            if (fileExt == ".xml")
                                sb.AppendLine(itsKB.CurrentDataAsXml(SysUtils.ChangeFileExt(SysUtils.ExtractFileName(filename), "")));
                            else if (fileExt == ".csv")
                                sb.AppendLine(itsKB.CurrentDataAsCSV(SysUtils.ChangeFileExt(SysUtils.ExtractFileName(filename), "")));
                            else
                                sb.AppendLine(itsKB.CurrentDataAsTSV(SysUtils.ChangeFileExt(SysUtils.ExtractFileName(filename), "")));

                            // Overwrites any existing file with the export.
                            File.WriteAllText(filename, sb.ToString());
                        }
                        finally
                        {
                            sb.Clear();
                        }
                    }

                    break;
                // RunScript(tag)
                case 11:
                    // The raw parameter text is treated as a tag name and expanded to script; it
                    // is not '$'-expanded or unquoted.
                    RunScript(ProcessPageTag(parameters));
                    break;
                // Move To Db Record
                case 12:
                    // MoveToDbRecord(table, record) needs at least one argument, since
                    // Keys.First() throws on an empty list.
                    table = itsKB.GetDbTable(ParameterAsString(testValues.Keys.First(), ref testValues));
                    if (table != null)
                        if (table.IsValid())
                        {
                            section_name = string.Empty;
                            diff = 0;
                            foreach (string kvPair in testValues.Keys)
                            {
                                section_name = kvPair;

                                if (diff == 1)
                                {
                                    break;
                                }
                            }

                            recNo = ParameterAsString(section_name, ref testValues);
                            // Accepts a plain index or a pick-list value such as '2_Red'; the text
                            // from the first underscore on is dropped, leaving 2.
                            if (recNo.Contains('_')) recNo = recNo.Substring(0, recNo.IndexOf('_'));
                            if (TLannenoMathUtils.LannenoVal(recNo, ref iRec)) table.MoveTo(iRec);
                        }

                    // MoveNext runs even when the table is missing or the number does not parse,
                    // so the page still advances.
                    MoveNext();
                    break;
                // Message(msg)
                case 13:
                    // Message writes its argument to the console; nothing is shown on the page.
                    Console.WriteLine(ParameterAsString(testValues.Keys.First(), ref testValues));
                    break;
                // if(var eq 3,true script, else script)
                case 14:
                    // The behaviour depends on the argument count; any count other than 1, 2 or 3
                    // does nothing.
                    cnt = testValues.Count;

                    switch (cnt)
                    {
                        // if(var) for command call(script)
                        case 1:
                            // With one argument, its text after '$' expansion is run as script
                            // directly, not looked up as a tag.
                            RunScript(ParameterAsString(testValues.Keys.First(), ref testValues));
                            break;
                        // if(hasdata,hasdata pages)
                        case 2:
                            // With two arguments, a nonzero first argument runs the second as a
                            // tag name. Because diff never advances, the loop ends on the last
                            // key, which is '01' here.
                            if (ParameterAsBoolean(testValues.Keys.First(), ref testValues))
                            {
                                section_name = string.Empty;
                                diff = 0;
                                foreach (string kvPair in testValues.Keys)
                                {
                                    section_name = kvPair;

                                    if (diff == 1)
                                    {
                                        break;
                                    }
                                }

                                RunScript(ProcessPageTag(ParameterAsString(section_name, ref testValues)));
                            }

                            break;
                        // if(hasdata,hasdata pages, no data pages)
                        case 3:
                            // With three arguments, zero runs the third tag and nonzero runs the
                            // second. For example, if($done, finishedTag, pendingTag) with done=0
                            // runs pendingTag.
                            if (!ParameterAsBoolean(testValues.Keys.First(), ref testValues))
                            {
                                section_name = string.Empty;
                                diff = 0;
                                foreach (string kvPair in testValues.Keys)
                                {
                                    section_name = kvPair;

                                    if (diff == 2)
                                    {
                                        break;
                                    }
                                }

                                RunScript(ProcessPageTag(ParameterAsString(section_name, ref testValues)));
                            }
                            else
                            {
                                // This loop advances diff and stops at '01', which selects the
                                // second argument.
                                section_name = string.Empty;
                                diff = 0;
                                foreach (string kvPair in testValues.Keys)
                                {
                                    section_name = kvPair;

                                    if (diff == 1)
                                    {
                                        break;
                                    }

                                    diff++;
                                }

                                RunScript(ProcessPageTag(ParameterAsString(section_name, ref testValues)));
                            }

                            break;
                    }

                    break;
                // math(function,args...)
                case 15:
                    // math(op, a, b, …): the first argument is the operator, and any other
                    // operator gives 0.
                    value = 0d;
                    string str = ParameterAsString(testValues.Keys.First(), ref testValues);
                    //Switch on Operator
                    switch (str)
                    {
                        // '*' multiplies every argument after the operator, starting from 1. For
                        // example, math(*, 2, 3, 4) gives 24.
                        case "*":
                            value = 1d;
                            cnt = testValues.Count - 1;
                            // The inner loop counts keys to find the diff-th one, so argument 1 is
                            // '01', argument 2 is '02' and so on.
                            for (diff = 1; diff <= cnt; diff++)
                            {
                                string section_name2 = string.Empty;
                                var iPtr = 0;
                                foreach (string kvPair in testValues.Keys)
                                {
                                    section_name2 = kvPair;
                                    if (iPtr == diff)
                                    {
                                        break;
                                    }

                                    iPtr++;
                                }

                                value *= ParameterAsFloat(section_name2, ref testValues);
                            }

                            break;
                        // '+' adds every argument after the operator, starting from 0. For
                        // example, total=math(+, 2, $x) with x=3 stores 5.
                        case "+":
                            value = 0.0d;
                            cnt = testValues.Count - 1;
                            for (diff = 1; diff <= cnt; diff++)
                            {
                                string section_name2 = string.Empty;
                                var iPtr = 0;
                                foreach (string kvPair in testValues.Keys)
                                {
                                    section_name2 = kvPair;
                                    if (iPtr == diff)
                                    {
                                        break;
                                    }

                                    iPtr++;
                                }

                                value += ParameterAsFloat(section_name2, ref testValues);
                            }

                            break;
                        // '-' uses only the second and third arguments and ignores any further
                        // ones; math(-, 10, 4) gives 6.
                        case "-":
                        {
                            string section_name2 = string.Empty;
                            string section_name3 = string.Empty;
                            diff = 0;
                            foreach (string kvPair in testValues.Keys)
                            {
                                if (diff == 1) section_name2 = kvPair;
                                if (diff == 2)
                                {
                                    section_name3 = kvPair;
                                    break;
                                }

                                diff++;
                            }

                            value = ParameterAsFloat(section_name2, ref testValues) - ParameterAsFloat(section_name3, ref testValues);
                        }
                            break;
                        // '/' uses the second and third arguments. A zero divisor gives an
                        // infinite or NaN double rather than an exception.
                        case "/":
                        {
                            string section_name2 = string.Empty;
                            string section_name3 = string.Empty;
                            diff = 0;
                            foreach (string kvPair in testValues.Keys)
                            {
                                section_name3 = kvPair;
                                if (diff == 1) section_name2 = kvPair;
                                if (diff == 2)
                                {
                                    break;
                                }

                                diff++;
                            }

                            value = ParameterAsFloat(section_name2, ref testValues) / ParameterAsFloat(section_name3, ref testValues);
                        }
                            break;
                    }

                    // The result is stored only when a target variable was named before '='.
                    if (!string.IsNullOrEmpty(command)) SetSessionVariableAsFloat(command, value);
                    break;
                // CopyDbTable(mytable,newtable)
                case 16:
                    // CopyDbTable(source, destination) throws when either table is not found.
                    srcTable = itsKB.GetDbTable(ParameterAsString(testValues.Keys.First(), ref testValues));
                    if (srcTable == null) throw new Exception("Db Table Not Found_dotNet: " + testValues.First().Key + " " + testValues.First().Value?.ToString());

                    section_name = string.Empty;
                    diff = 0;
                    foreach (string kvPair in testValues.Keys)
                    {
                        section_name = kvPair;

                        if (diff == 1)
                        {
                            break;
                        }
                    }

                    destTable = itsKB.GetDbTable(ParameterAsString(section_name, ref testValues));
                    if (destTable == null) throw new Exception("Db Table Not Found_dotNet  " + ParameterAsString(section_name, ref testValues));

                    // The destination takes its contents from the source through CopyFrom.
                    destTable.CopyFrom(srcTable);
                    break;
                // EditDbTable(tablename)
                case 17:
                    // EditDbTable throws for an unknown table, otherwise asks the controller to
                    // open its monitor.
                    table = itsKB.GetDbTable(ParameterAsString(testValues.Keys.First(), ref testValues));
                    if (table == null) throw new Exception("Db Table Not Found_dotNet" + ParameterAsString(testValues.Keys.First(), ref testValues));

                    NWEng_ActionController.ActiveController.OpenDbMonitor(itsKB, table);
                    break;
                // AppendDbRow(tablename)
                case 18:
                    table = itsKB.GetDbTable(ParameterAsString(testValues.Keys.First(), ref testValues));
                    if (table == null) throw new Exception("Db Table Not Found_dotNet: " + ParameterAsString(testValues.Keys.First(), ref testValues));

                    // Adds a new blank row to the table's rows; no values are filled in.
                    var dr = table.dataset.NewRow();
                    table.dataset.Rows.Add(dr);

                    break;
                // RefreshDbTable(tablename)
                case 20:
                    table = itsKB.GetDbTable(ParameterAsString(testValues.Keys.First(), ref testValues));
                    if (table == null) throw new Exception("Db Table Not Found_dotNet: " + ParameterAsString(testValues.Keys.First(), ref testValues));

                    break;
                // DbGetFieldValue(tablename,fieldname)
                case 21:
                    table = itsKB.GetDbTable(ParameterAsString(testValues.Keys.First(), ref testValues));
                    if (table == null) throw new Exception("Db Table Not Found_dotNet: " + ParameterAsString(testValues.Keys.First(), ref testValues));

                    // DbGetFieldValue(table, field) reads the column named by the second argument
                    // from the current row.
                    var field1 = table.dataset.Columns[ParameterAsString(testValues.Keys.ElementAt(1), ref testValues)];
                    // Numeric columns are stored as a number and others as text, in the target
                    // variable.
                    if (TDbUtils.IsNumericField(field1)) SetSessionVariableAsFloat(command, Convert.ToDouble(table.CurrentRow[field1]));
                    else SetSessionVariableAsString(command, table.CurrentRow[field1].ToString());

                    break;
                // DbSetFieldValue(tablename,fieldname,value)
                case 22:
                    table = itsKB.GetDbTable(ParameterAsString(testValues.Keys.First(), ref testValues));
                    if (table == null) throw new Exception("Db Table Not Found_dotNet: " + ParameterAsString(testValues.Keys.First(), ref testValues));

                    // In DbSetFieldValue(table, field, value), the loop ends with section_name on
                    // '01' (the field) and fieldValue on '02' (the value).
                    section_name = string.Empty;
                    var fieldValue = string.Empty;
                    diff = 0;
                    foreach (string kvPair in testValues.Keys)
                    {
                        fieldValue = kvPair;

                        if (diff == 1) section_name = kvPair;

                        if (diff == 2)
                        {
                            break;
                        }

                        diff++;
                    }

                    var field = table.dataset.Columns[ParameterAsString(section_name, ref testValues)];
                    if (field == null) throw new Exception("Db Field Not Found_dotNet: " + ParameterAsString(section_name, ref testValues));

                    // The value is written as text into the current row; an unknown field has
                    // already thrown above.
                    table.CurrentRow[field] = ParameterAsString(fieldValue, ref testValues);
                    break;
                // SaveSessionVariable(filename,variable1,variable2,...variableN)
                case 23:
                    // The file name is appended to the local app-data path and the variables are
                    // kept in the SESSION_VARIABLES section.
                    path = TLannenoFileUtils.GetLocalAppDataPath() + ParameterAsString(testValues.Keys.First(), ref testValues);
                    var iniFile = new TLannenoMemIniFile(path);
                    try
                    {
                        // With only a file name, every variable not starting with '_' is written.
                        // Otherwise each further argument, after its own '$' expansion, names one
                        // variable to write.
                        if (testValues.Count <= 1)
                        {
                            foreach (var kvPair in fSessionVariables)
                                if (!kvPair.Key.StartsWith("_"))
                                    iniFile.WriteString("SESSION_VARIABLES", kvPair.Key, GetSessionVariableAsString(kvPair.Key));
                        }
                        else
                        {
                            cnt = testValues.Count - 1;
                            for (diff = 1; diff <= cnt; diff++)
                            {
                                s4 = string.Empty;
                                var iPtr = 0;
                                foreach (string kvPair in testValues.Keys)
                                {
                                    s4 = kvPair;
                                    if (iPtr == diff) break;
                                    iPtr++;
                                }

                                iniFile.WriteString("SESSION_VARIABLES", ParameterAsString(s4, ref testValues),
                                    GetSessionVariableAsString(ParameterAsString(s4, ref testValues)));
                            }
                        }
                    }
                    finally
                    {
                        // UpdateFile runs in finally, so the file is written even when a lookup
                        // throws partway through.
                        iniFile.UpdateFile();
                    }

                    break;
                // LoadSessionVariables(filename,variableNames)
                case 24:
                    // LoadSessionVariables reads back the same file section; every value is
                    // restored as a string variable.
                    path = TLannenoFileUtils.GetLocalAppDataPath() + ParameterAsString(testValues.Keys.First(), ref testValues);
                    iniFile = new TLannenoMemIniFile(path);

                    // With only a file name, every key in the section becomes a variable.
                    // Otherwise only the named ones are read, and a missing key is stored as an
                    // empty string.
                    if (testValues.Count <= 1)
                    {
                        var values = new SortedDictionary<string, object>();
                        try
                        {
                            iniFile.ReadSection("SESSION_VARIABLES", values);
                            cnt = values.Count - 1;
                            for (diff = 0; diff <= cnt; diff++)
                            {
                                section_name = string.Empty;
                                var iPtr = 0;
                                foreach (string kvPair in values.Keys)
                                {
                                    section_name = kvPair;
                                    if (iPtr == diff)
                                    {
                                        break;
                                    }

                                    iPtr++;
                                }

                                SetSessionVariableAsString(section_name, values[section_name].ToString());
                            }
                        }
                        finally
                        {
                            values.Clear();
                        }
                    }
                    else
                    {
                        cnt = testValues.Count - 1;
                        for (diff = 1; diff <= cnt; diff++)
                        {
                            section_name = string.Empty;
                            var iPtr = 0;
                            foreach (string kvPair in testValues.Keys)
                            {
                                section_name = kvPair;
                                if (iPtr == diff)
                                {
                                    break;
                                }

                                iPtr++;
                            }

                            SetSessionVariableAsString(ParameterAsString(section_name, ref testValues), iniFile.ReadString("SESSION_VARIABLES",
                                ParameterAsString(section_name, ref testValues), ""));
                        }
                    }

                    break;
                // ShellExecute(operation,filename,parameters,path,showcmd)
                case 25:
                    // For ShellExecute(operation, file, parameters, path, …), this loop ends with
                    // section_name on '01' (the file) and section_name5 on '03' (the path).
                    section_name = string.Empty;
                    var section_name5 = string.Empty;
                    diff = 0;
                    foreach (string kvPair in testValues.Keys)
                    {
                        section_name5 = kvPair;
                        if (diff == 1) section_name = kvPair;
                        if (diff == 3)
                        {
                            break;
                        }

                        diff++;
                    }

                    filename = ParameterAsString(section_name, ref testValues);
                    path = ParameterAsString(section_name5, ref testValues);

                    // The file is resolved by FindRealFilePath, given the module's own filename,
                    // and a non-empty path by FindRealDir. Either failure writes a console message
                    // instead of starting anything.
                    f1 = TLannenoFileUtils.FindRealFilePath(ref filename, this.filename);
                    if (f1)
                    {
                        string section_name4 = string.Empty;
                        diff = 0;
                        foreach (string kvPair in testValues.Keys)
                        {
                            if (diff == 2) section_name4 = kvPair;
                            if (diff == 4)
                            {
                                break;
                            }

                            diff++;
                        }

                        if (path?.Length > 0)
                            f1 = TLannenoFileUtils.FindRealDir(ref path, this.filename);

                        if (f1)
                        {
                            // The first argument is the shell verb and the third the command-line
                            // arguments; UseShellExecute lets the verb apply.
                            ProcessStartInfo startInfo = new()
                            {
                                Arguments = ParameterAsString(section_name4, ref testValues),
                                FileName = filename,
                                Verb = ParameterAsString(testValues.Keys.First(), ref testValues),
                                UseShellExecute = true,
                                CreateNoWindow = !Convert.ToBoolean(ParameterAsFloat(section_name5, ref testValues))
                            };
                            Process.Start(startInfo);
                        }
                        else
                        {
                            Console.WriteLine("Path Not Found: " + path, "Error");
                        }
                    }
                    else
                    {
                        Console.WriteLine("File Not Found: " + filename, "Error");
                    }

                    break;
                // TopicValue(topicName)
                case 26:
                {
                    // TopicValue: an unknown topic throws. Simple variables store their chosen
                    // value as text; any other topic stores its evaluated number, and no value
                    // (double.MaxValue) stores nothing.
                    section_name = ParameterAsString(testValues.Keys.First(), ref testValues);
                    aTopic = itsKB.GetNamedObject(section_name);
                    if (aTopic == null) throw new Exception("Topic Not Found: " + section_name);

                    if (aTopic.ClassID() != NW_NodeCodes.__SVAR)
                    {
                        value = aTopic.Evaluate();
                        if (value != double.MaxValue) SetSessionVariableAsFloat(command, value);
                    }
                    else
                    {
                        aCI = (aTopic as DVarNode).GetValue();
                        if (aCI != null) SetSessionVariableAsString(command, aCI.AsString());
                    }
                }
                    break;
                // TopicValueX(topicName) 
                case 27:
                {
                    // TopicValueX is the same as TopicValue except that a simple variable's choice
                    // is stored as a number.
                    section_name = ParameterAsString(testValues.Keys.First(), ref testValues);
                    aTopic = itsKB.GetNamedObject(section_name);
                    if (aTopic == null) throw new Exception("Topic Not Found: " + section_name);

                    if (aTopic.ClassID() != NW_NodeCodes.__SVAR)
                    {
                        value = aTopic.Evaluate();
                        if (value != double.MaxValue) SetSessionVariableAsFloat(command, value);
                    }
                    else
                    {
                        aCI = (aTopic as DVarNode).GetValue();
                        if (aCI != null) SetSessionVariableAsFloat(command, aCI.AsFloat());
                    }
                }
                    break;
                // SetDataLinkValue(topicName,value)
                case 28:
                    break;

                // SetDataLinkValueX(topicName,value)
                case 29:
                    break;
                // Format(number,formatString)
                case 30:
                    // Format needs a target variable. The first argument is used as the format
                    // string and the second as the number.
                    if (!string.IsNullOrEmpty(command))
                    {
                        section_name = string.Empty;
                        diff = 0;
                        foreach (string kvPair in testValues.Keys)
                        {
                            if (diff == 1) section_name = kvPair;
                            if (diff == 3)
                            {
                                break;
                            }

                            diff++;
                        }

                        SetSessionVariableAsString(
                            command,
                            SysUtils.Format(
                                ParameterAsString(testValues.Keys.First(), ref testValues),
                                new double[] { ParameterAsFloat(section_name, ref testValues) }
                            )
                        );
                    }

                    break;
                // Today()
                case 31:
                    // Today stores the current date as text in the target variable.
                    if (!string.IsNullOrEmpty(command)) SetSessionVariableAsString(command, SysUtils.DateToStr(DateUtils.Today()));
                    break;
                //  Now()
                case 32:
                    // Now stores the current date and time as text in the target variable.
                    if (!string.IsNullOrEmpty(command)) SetSessionVariableAsString(command, SysUtils.DateTimeToStr(SysUtils.Now()));

                    break;
                default:
                    // Unknown commands are reported on the console only when no target was given,
                    // so 'x=Unknown()' passes without a message.
                    if (string.IsNullOrEmpty(command))
                        Console.WriteLine("Script Command Not Understood: " + s, "Error");
                    break;
            }
        }
        finally
        {
            testValues.Clear();
        }

        return result;
    }

    /// <summary>
    /// Same as the ref overload; the dictionary is only read, so ref is not needed.
    /// </summary>
    public string ParameterAsString(string key, SortedDictionary<string, object> parameters)
    {
        string result;
        string str;

        result = string.Empty;

        str = parameters[key].ToString();
        if (str.StartsWith("$"))
        {
            str = str[1..];
            result = GetSessionVariableAsString(str);
        }
        else
        {
            result = str;
        }

        return result;
    }

    /// <summary>
    /// Same '$' rule and 0 default as the ref overload.
    /// </summary>
    public double ParameterAsFloat(string key, SortedDictionary<string, object> parameters)
    {
        double result;
        string str;

        result = 0.0;

        str = parameters[key].ToString();
        if (str.StartsWith("$"))
        {
            str = str[1..];
            result = GetSessionVariableAsFloat(str);
        }
        else
        {
            result = SysUtils.StrToFloatDef(str, 0);
        }

        return result;
    }

    public bool ParameterAsBoolean(string key, SortedDictionary<string, object> parameters) => ParameterAsFloat(key, parameters) != 0;

    /// <summary>
    /// Searches the module's own objects first, then each section in list order, and returns the
    /// first match or null.
    /// </summary>
    public override TNwRuntimeBossObject? FindBossObjectByID(string anID)
    {
        var result = base.FindBossObjectByID(anID);
        if (result == null)
        {
            int lastItemIndex = SectionCount() - 1;
            for (var secIx = 0; secIx <= lastItemIndex; secIx++)
            {
                result = GetSection(secIx).FindBossObjectByID(anID);
                if (result != null) break;
            }
        }

        return result;
    }

    /// <summary>
    /// A knowledge base owned by the module is searched by ID alone. A knowledge base handed in is
    /// searched by name first, with the ID only as fallback.
    /// </summary>
    public DBossNode? FindTopic(int id, string s)
    {
        var aName = ownsKB ? itsKB.GetNodeFromID(id) : itsKB.GetNamedObject(s) ?? itsKB.GetNodeFromID(id);
        return aName;
    }

    private static string GetCurrentLanguage() => DSession.CurrentLangCode;

    /// <summary>
    /// Gives the full session text (all sections and keys) for debugging, without the masking and
    /// filtering used for upload.
    /// </summary>
    public string GetDebugData() => GetPhoneHomeData(false);

    /// <summary>
    /// Looks up an image tag for the current language in the current item, then the current
    /// section, then the module. src reports whether a lookup found it. The result is null when
    /// none has the tag, or when the tag found is not an image tag.
    /// </summary>
    public TLannenoImageTagInfo? GetImageTag(string aTag)
    {
        TLannenoImageTagInfo? result;
        TLannenoTagInfo? aTagInfo = null;
        TLannenoTagSourceType src = TLannenoTagSourceType.stNotFound;

        var currLang = cLang;

        if (cItem != null) aTagInfo = cItem.imageTags.GetTag(aTag, currLang, ref src);

        if (src == TLannenoTagSourceType.stNotFound && cSection != null) aTagInfo = cSection.imageTags.GetTag(aTag, currLang, ref src);

        if (src == TLannenoTagSourceType.stNotFound) aTagInfo = imageTags.GetTag(aTag, currLang, ref src);

        if (src == TLannenoTagSourceType.stNotFound)
            result = null;
        else
            result = aTagInfo as TLannenoImageTagInfo;

        return result;
    }

    /// <summary>
    /// Builds the session text used for upload and debugging. It refreshes the session INI, writes
    /// the '.' section's keys and then each other section. In upload form (ignoreMissingData) it
    /// drops bookkeeping keys, masks the user_pwd variable and writes only sections whose value is
    /// not empty, as id and value lines. Otherwise every section is written in full as 'key ,
    /// value' lines.
    /// </summary>
    private string GetPhoneHomeData(bool ignoreMissingData)
    {
        string buf;

        var sb = new StringBuilder();
        var names = new SortedDictionary<string, object>();
        var properties = new SortedDictionary<string, object>();
        try
        {
            // Refreshes the INI from the live state first, so the text reflects the current
            // variables and answers.
            UpdateSession();

            if (fSession != null)
            {
                fSession.ReadSections(names);
                fSession.ReadSectionValues(".", properties);
                // These four keys change on every save, so dropping them lets MaybePhoneHome
                // compare texts by content alone.
                if (ignoreMissingData)
                {
                    if (properties.ContainsKey("session_reported")) properties.Remove("session_reported");
                    if (properties.ContainsKey("session_update_time")) properties.Remove("session_update_time");
                    if (properties.ContainsKey("session_completed")) properties.Remove("session_completed");
                    if (properties.ContainsKey("session_onpage")) properties.Remove("session_onpage");
                    // Scans session_variable_name0 and up, to one less than the property count;
                    // every variable takes two keys, so the range covers them all. Only the first
                    // variable named user_pwd is masked.
                    for (var ix = 0; ix <= properties.Count - 1; ix++)
                    {
                        var keyName = "session_variable_name" + SysUtils.IntToStr(ix);
                        if (properties.ContainsKey(keyName) && properties[keyName].ToString().ToLower() == "user_pwd")
                        {
                            // Turns a name key into its value key, for example
                            // session_variable_name3 into session_variable_value3, and masks that
                            // value.
                            keyName = SysUtils.StringReplace(keyName, "name", "value", 0);
                            properties[keyName] = "******";
                            break;
                        }
                    }
                }

                sb.AppendLine("[.]");
                for (var ix = 0; ix <= properties.Count - 1; ix++)
                {
                    var kvp = properties.ElementAt(ix);

                    var strBuffer = (kvp.Key + "=" + kvp.Value).Trim();
                    // History keys are never included in the '.' block.
                    if (!string.IsNullOrEmpty(strBuffer) && strBuffer.Contains('=') && !strBuffer.Contains("session_history_"))
                        sb.AppendLine(strBuffer);
                }

                for (var ix = 0; ix <= names.Count - 1; ix++)
                {
                    var kvp = names.ElementAt(ix);

                    string section;

                    section = kvp.Key;
                    if (section != ".")
                    {
                        properties.Clear();
                        fSession.ReadSectionValues(section, properties);
                        bool go;
                        // In upload form every section other than '.' must have value and id keys,
                        // since the indexer throws when one is missing.
                        if (ignoreMissingData)
                        {
                            string buffer = properties["value"].ToString().Trim();
                            go = buffer.Length > 0;
                        }
                        else
                        {
                            go = true;
                        }

                        if (go)
                        {
                            if (!ignoreMissingData)
                            {
                                sb.AppendLine("[" + section + "]");
                                foreach (var property in properties) sb.AppendLine(property.Key + " , " + property.Value);
                            }
                            else
                            {
                                sb.AppendLine("[" + section + "]");
                                sb.AppendLine("id=" + properties["id"]);
                                sb.AppendLine("value=" + properties["value"]);
                            }
                        }
                    }
                }
            }

            buf = sb.ToString();
        }
        finally
        {
            sb.Clear();
            names.Clear();
            properties.Clear();
        }

        return buf;
    }

    /// <summary>
    /// Indexes fSections directly by position.
    /// </summary>
    public TNwRuntimeSection? GetSection(int i) => fSections[i];

    /// <summary>
    /// Matches section titles with SameText; the first match wins, and the result is null when none
    /// matches.
    /// </summary>
    public TNwRuntimeSection? GetSection(string aSectionName)
    {
        if (fSections != null)
            foreach (var aSection in fSections)
                if (SysUtils.SameText(aSection.propTitle.AsWideString, aSectionName))
                    return aSection;

        return null;
    }

    /// <summary>
    /// When the session has no such variable, an environment variable of the same name is read as a
    /// number, and nonzero means true.
    /// </summary>
    public bool GetSessionVariableAsBoolean(string varName)
    {
        var value = !fSessionVariables.ContainsKey(varName) ? SysUtils.StrToFloatDef(SysUtils.GetEnvironmentVariable(varName), 0) != 0 : (fSessionVariables[varName] as DChoiceItem).AsBoolean();

        return value;
    }

    /// <summary>
    /// Falls back to an environment variable of the same name; text that does not parse gives 0.
    /// </summary>
    public double GetSessionVariableAsFloat(string varName)
    {
        var value = !fSessionVariables.ContainsKey(varName) ? SysUtils.StrToFloatDef(SysUtils.GetEnvironmentVariable(varName), 0) : ((DChoiceItem)fSessionVariables[varName]).AsFloat();

        return value;
    }

    /// <summary>
    /// Falls back to the environment variable of the same name when the session has none.
    /// </summary>
    public string GetSessionVariableAsString(string varName)
    {
        var value = !fSessionVariables.ContainsKey(varName) ? SysUtils.GetEnvironmentVariable(varName) : ((DChoiceItem)fSessionVariables[varName]).AsString();

        return value;
    }

    public bool GetSessionVariableExists(string varName) => fSessionVariables.ContainsKey(varName);

    // This is also used for stored text fields 
    public string? GetTagText(string aTag)
    {
        TLannenoTagInfo? aTagInfo;
        string buf = "";

        var src = TLannenoTagSourceType.stNotFound;

        // Resolves a tag in this order: a session variable of exactly that text, then the current
        // item's, section's and module's text tags, then the core tags, all in the current
        // language. Only then does it try built-in functions. These early lookups use the whole
        // text, attributes included, so only plain names match there. Unknown tags give an empty
        // string.
        if (fSessionVariables.ContainsKey(aTag))
            return GetSessionVariableAsString(aTag);

        var currLang = cLang;
        if (cItem != null)
        {
            aTagInfo = cItem.textTags.GetTag(aTag, currLang, ref src);
            if (src != TLannenoTagSourceType.stNotFound) return (aTagInfo as TLannenoTextTagInfo).Text;
        }

        if (cSection != null)
        {
            aTagInfo = cSection.textTags.GetTag(aTag, currLang, ref src);
            if (src != TLannenoTagSourceType.stNotFound) return (aTagInfo as TLannenoTextTagInfo).Text;
        }

        aTagInfo = textTags.GetTag(aTag, currLang, ref src);
        if (src != TLannenoTagSourceType.stNotFound) return (aTagInfo as TLannenoTextTagInfo).Text;

        aTagInfo = coreTags.GetTag(aTag, currLang, ref src);
        if (src != TLannenoTagSourceType.stNotFound) return (aTagInfo as TLannenoTextTagInfo).Text;

        var ok = false;
        var testValues = new SortedDictionary<string, object>();
        try
        {
            int pos;
            int cnt;

            // look for parameters by testing params
            if (aTag.Contains(' '))
            {
                // Words after the first space are key=value attributes. For example, 'topic_value
                // topic_name=Risk factor=100' gives tag 'topic_value' with two attributes. The
                // split is on every space, so an attribute value that contains a space is cut
                // there, quoted or not.
                pos = aTag.IndexOf(' ');
                foreach (var param in aTag[(pos + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries)) if (TLannenoStringUtils.SplitKeyValuePair(param, out var key, out var val, false)) testValues[key] = val;
                aTag = aTag[..pos];
                for (cnt = testValues.Count - 1; cnt >= 0; cnt--)
                {
                    var pair = testValues.ElementAt(cnt);
                    testValues[pair.Key] = TLannenoStringUtils.StripKeyValueQuotes(pair.Value.ToString());
                }
            }

            var curItem = cItem;
            if (curItem != null && curItem.propTopic != null)
            {
                // Item functions run only with a current item that has a topic property. Inside
                // BuildTopicForEach, cTopic takes the place of that item's topic.
                var aTopic = cTopic ?? cItem.propTopic.AsTopic;
                if (aTopic != null)
                {
                    var funcIndex = -1;
                    foreach (var func in itemFunctions)
                    {
                        // Only the stored name is lowercased, so a tag written with capitals does
                        // not match an item function.
                        if (func.Key.ToLower() == aTag) { funcIndex = (int)func.Value; break; }
                    }

                    switch (funcIndex)
                    {
                        // current_topic_name
                        case 0:
                            buf = TLannenoStringUtils.HtmlEncode(aTopic.GetDisplayName(), false);
                            break;
                        // current_topic_hint
                        case 1:
                            buf = aTopic.GetHint();
                            break;
                        // current_topic_menu
                        case 2:
                            buf = BuildTopicMenu(aTopic);
                            break;
                        // current_topic_input
                        case 3:
                            buf = BuildTopicInput(aTopic);
                            break;
                        // current_topic_value
                        case 4:
                            buf = BuildTopicValue(aTopic, testValues);
                            break;
                        // current_topic_bar
                        case 5:
                            buf = BuildTopicBar(aTopic, testValues);
                            break;
                        // current_topic_foreach
                        case 6:
                            buf = BuildTopicForEach(aTopic, testValues);
                            break;
                        // current_topic_hyperlink
                        case 7:
                            buf = aTopic.GetHyperLink();
                            break;
                        // current_topic_input_ignore
                        case 8:
                            buf = BuildTopicInputIgnore(aTopic);
                            break;
                    }

                    // A matched item function counts as handled even when its output is empty,
                    // which stops the search here.
                    if (funcIndex > -1) ok = true;
                }
            }

            if (!ok && cSection != null)
            {
                // Any name in sectionFunctions builds the current section's input list.
                if (sectionFunctions.ContainsKey(aTag))
                {
                    buf = BuildSectionInputList(cSection);
                    ok = true;
                }
            }

            if (!ok)
            {
                var funcIndex = -1;
                foreach (var func in appFunctions)
                {
                    // App functions compare both sides in lowercase, unlike the item functions
                    // above.
                    if (func.Key.ToLower() == aTag.ToLower()) { funcIndex = (int)func.Value; break; }
                }

                switch (funcIndex)
                {
                    // app_name
                    case 0:
                        // app_name is the running executable's file name without folder or
                        // extension.
                        buf = SysUtils.ChangeFileExt(SysUtils.ExtractFileName(TLannenoApplicationAccess.AppExeName()), "");
                        break;
                    // kb_name
                    case 1:
                        buf = TLannenoStringUtils.HtmlEncode(itsKB.GetDisplayName(), false);
                        break;
                    // kb_menu
                    case 2:
                        buf = BuildKbMenu();
                        break;
                    // list_goals
                    case 3:
                        buf = BuildGoalsList();
                        break;
                    // list_intermediates
                    case 4:
                        buf = BuildIntermediatesList();
                        break;
                    // list_data
                    case 5:
                        buf = BuildDataList();
                        break;
                    // kb_info
                    case 6:
                        buf = "";
                        break;
                    // section_content
                    case 7:
                        buf = BuildSectionContent();
                        break;
                    // db_pickrecord(table,field)
                    case 8:
                        buf = BuildDbPickRecord(testValues);
                        break;
                    // db_lookup(table,field,default)
                    case 9:
                        buf = BuildDbLookup(testValues);
                        break;
                    // topic_value
                    case 10:
                        buf = BuildTopicValue(null, testValues);
                        break;
                    // topic_bar
                    case 11:
                        buf = BuildTopicBar(null, testValues);
                        break;
                    // css_dynamic
                    case 12:
                        buf = BuildDynamicCss();
                        break;
                    // today
                    case 13:
                        buf = SysUtils.DateToStr(DateUtils.Today());
                        break;
                    // topic_value_case
                    case 14:
                        buf = BuildTopicValueCase(null, testValues);
                        break;
                }
            }
        }
        finally
        {
            testValues.Clear();
        }

        return buf;
    }

    /// <summary>
    /// Reacts to a knowledge-base edit. Nothing happens while loading; any change marks the module
    /// dirty. A structural change also removes, from non-data sections, every item whose topic is
    /// no longer in the knowledge base, and then rebuilds the data sections. Returns true when an
    /// item was removed or the data sections changed.
    /// </summary>
    public bool HandleKbChanges(bool structural)
    {
        var result = false;
        if (fLoading) return result;

        dirty = true; // force save
        if (!structural) return result;

        if (fSections != null)
            foreach (var aSection in fSections)
            {
                if (aSection is TNwRuntimeDataSection) continue;

                if (aSection.Items == null) continue;

                // Iterates over a copy, because DeleteItem changes aSection.Items during the loop.
                foreach (var anItem in aSection.Items.ToList())
                {
                    var aTopic = anItem.propTopic?.AsTopic;
                    if ((aTopic != null) && !itsKB.Includes(aTopic))
                    {
                        // The topic reference is cleared before the item is deleted.
                        anItem.propTopic.AsTopic = null;
                        aSection.DeleteItem(anItem);
                        result = true;
                    }
                }
            }

        // Data sections are rebuilt last, so they reflect the pages after the removals.
        if (UpdateDataSections()) result = true;

        return result;
    }

    /// <summary>
    /// True as soon as any data item is marked skipped.
    /// </summary>
    public bool HasSkips()
    {
        bool result;

        if (fDataItems != null)
        {
            foreach (var dataItem in fDataItems)
                if (dataItem.Skipped)
                {
                    result = true;
                    return result;
                }
        }

        result = false;
        return result;
    }

    public void IncFontSize()
    {
        if (CanIncFontSize())
        {
            fFontSizePercent += 10;
            SetSessionVariableAsFloat("session_font_size_percent", fFontSizePercent);
        }
    }

    /// <summary>
    /// Stores the function's position in registration order as its number. someParams is not kept,
    /// and a duplicate name throws from SortedDictionary.Add.
    /// </summary>
    public static void AddFunction(ref SortedDictionary<string, object> fList, string func, string someParams)
    {
        fList.Add(func, fList.Count); // its number in the order added
    }

    /// <summary>
    /// Resets the module to an empty default: properties with default values, a fresh project GUID,
    /// empty lists and the name-to-number tables that GetTagText and DoScriptAction switch on.
    /// fModule points at this module itself.
    /// </summary>
    private void Init()
    {
        fModule = this;

        fSession = null;
        ownsKB = false;
        fLoading = false;
        hideNavigation = false;

        itsKB = null;

        fCurrSection = null;
        nItem = null;
        nSection = null;
        fCurrItem = null;
        fPageChanged = false;
        fFontSizePercent = 80;

        fCred = "";
        fPhoneHomeData = "";
        fIsPhoningHome = false;

        // The folder is named NetWeaverRuntime under the local app-data path; CreateSession builds
        // the file name from it.
        fNwRtLocalAppDataDir = TLannenoFileUtils.CombinePath(TLannenoFileUtils.GetLocalAppDataPath(), "NetWeaverRuntime", true);

        cTopic = null;
        hideNavigation = false;

        // Resizing to 0 turns a null status array into an empty one.
        Array.Resize(ref status, 0);


        coreTags = new TLannenoTextTagDatabase();
        fHistory = [];
        fSections = [];
        fDataItems = [];

        propCoreTags = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnCoreTags, TNwRuntimeValueType.rvtCoreTagDb);

        propAuthor = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnAuthor, TNwRuntimeValueType.rvtString);
        propOrganization = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnOrganization, TNwRuntimeValueType.rvtString);
        propCaption = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnCaption, TNwRuntimeValueType.rvtString);
        propPassword = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnRuntimePassword, TNwRuntimeValueType.rvtString);
        propShowDevelopmentDocs = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnShowDevelopmentDocs, TNwRuntimeValueType.rvtBoolean);
        propShowPrivateDocs = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnShowPrivateDocs, TNwRuntimeValueType.rvtBoolean);
        propIntermediatesDisplayLevel = TNwRuntimeProperty.Create(
            this,
            TNwRuntimePropertyNameType.pnIntermediatesDisplayLevel,
            TNwRuntimeValueType.rvtInteger
        );
        propOnOpenScript = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnOnOpenScript, TNwRuntimeValueType.rvtTag);
        propOnCloseScript = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnOnCloseScript, TNwRuntimeValueType.rvtTag);
        propDataSortMethod = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnDataSortMethod, TNwRuntimeValueType.rvtDataSortMethod);
        propProjectGuid = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnProjectGuid, TNwRuntimeValueType.rvtGuid);
        propSessionDataRestore = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnSessionDataIsRestored, TNwRuntimeValueType.rvtSessionRestore);

        propPhoneHomeUrl = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnPhoneHomeUrl, TNwRuntimeValueType.rvtString);
        propPhoneHomeEmail = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnSessionDataEmail, TNwRuntimeValueType.rvtString);
        propPhoneHomeAction = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnSendSessionData, TNwRuntimeValueType.rvtPhoneHomeAction);
        propPhoneHomeDestination = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnPhoneHomeDestination, TNwRuntimeValueType.rvtString);

        propModExtra0 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
        propModExtra1 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
        propModExtra2 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
        propModExtra3 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
        propModExtra4 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
        propModExtra5 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
        propModExtra6 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
        propModExtra7 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
        propModExtra8 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
        propModExtra9 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
        propModExtra10 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
        propModExtra11 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
        propModExtra12 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
        propModExtra13 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
        propModExtra14 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
        propModExtra15 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
        propModExtra16 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
        propModExtra17 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);

        // The core tags property goes first, then the description and the module's own properties.
        // The ModExtra slots are not added to fProperties.
        fProperties.Insert(0, propCoreTags);
        fProperties.Add(propDescription);
        fProperties.Add(propAuthor);
        fProperties.Add(propOrganization);
        fProperties.Add(propCaption);
        fProperties.Add(propSessionDataRestore);
        fProperties.Add(propProjectGuid);
        fProperties.Add(propPhoneHomeAction);
        fProperties.Add(propPhoneHomeUrl);
        fProperties.Add(propPhoneHomeEmail);
        fProperties.Add(propPhoneHomeDestination);
        fProperties.Add(propPassword);
        fProperties.Add(propShowDevelopmentDocs);
        fProperties.Add(propShowPrivateDocs);
        fProperties.Add(propIntermediatesDisplayLevel);
        fProperties.Add(propDataSortMethod);
        fProperties.Add(propOnOpenScript);
        fProperties.Add(propOnCloseScript);

        // Default values follow; any that the file stores are replaced by LoadFromStream.
        propCoreTags.AsWideString = "[database]";

        propTitle.AsWideString = "Runtime Module";
        propDescription.AsWideString = "RuntimeModuleConfigDb";

        propAuthor.AsWideString = DSession.UserName;
        propOrganization.AsWideString = DSession.UserOrganization;

        propCaption.AsWideString = "Untitled";

        propPassword.AsWideString = "";

        propShowDevelopmentDocs.AsBoolean = false;
        propShowPrivateDocs.AsBoolean = false;

        propIntermediatesDisplayLevel.AsInteger = 0;

        propDataSortMethod.AsInteger = 0;

        propPhoneHomeUrl.AsWideString = "";
        propPhoneHomeEmail.AsWideString = "";
        propPhoneHomeAction.AsInteger = 0;

        // Every new module gets a fresh GUID, which LoadFromStream keeps only when the file holds
        // an empty one.
        var guid = System.Guid.NewGuid();
        propProjectGuid.AsWideString = "{" + guid + "}";

        propSessionDataRestore.AsInteger = 0;

        scriptCommands = new SortedDictionary<string, object>();
        hrefFunctions = new SortedDictionary<string, object>();
        appFunctions = new SortedDictionary<string, object>();
        sectionFunctions = new SortedDictionary<string, object>();
        itemFunctions = new SortedDictionary<string, object>();
        fSessionVariables = new SortedDictionary<string, object>();
        fPersistentSessionVariables = new SortedDictionary<string, object>();

        // These calls fix each command's case number in DoScriptAction, from GoHome 0 to Now 32.
        // Inserting a name in the middle shifts every later number.
        AddFunction(ref scriptCommands, "GoHome", "");
        AddFunction(ref scriptCommands, "GotoNextPage", "");
        AddFunction(ref scriptCommands, "GotoPrevPage", "");
        AddFunction(ref scriptCommands, "GotoPage", "sectionname,itemname");

        AddFunction(ref scriptCommands, "GotoTopic", "topic_name");
        AddFunction(ref scriptCommands, "OpenTopic", "topic_name");
        AddFunction(ref scriptCommands, "OpenTopicHyperlink", "");
        AddFunction(ref scriptCommands, "OpenTopicDoc", "");
        AddFunction(ref scriptCommands, "OpenKbDoc", "");
        AddFunction(ref scriptCommands, "OpenKbHyperLink", "");

        AddFunction(ref scriptCommands, "ExportCurrentKbData", "");
        AddFunction(ref scriptCommands, "RunScript", "scriptTag");
        AddFunction(ref scriptCommands, "MoveToDbRecord", "tablename,aRecNumber");
        AddFunction(ref scriptCommands, "Message", "messageString");

        AddFunction(ref scriptCommands, "if", "var,[trueScript],[falseScript]");
        AddFunction(ref scriptCommands, "math", "function,args...");
        AddFunction(ref scriptCommands, "CopyDbTable", "srcTableName,destTableName");
        AddFunction(ref scriptCommands, "EditDbTable", "tableName");
        AddFunction(ref scriptCommands, "AppendDbRow", "tableName");
        AddFunction(ref scriptCommands, "ReplaceDbRow", "tableName");
        AddFunction(ref scriptCommands, "RefreshDbTable", "tableName");

        AddFunction(ref scriptCommands, "DbGetFieldValue", "tableName,fieldName");
        AddFunction(ref scriptCommands, "DbSetFieldValue", "tableName,fieldName,value");

        AddFunction(ref scriptCommands, "SaveSessionVariable", "fileName,varNames...");
        AddFunction(ref scriptCommands, "LoadSessionVariable", "fileName,varNames...");
        AddFunction(ref scriptCommands, "ShellExecute", "operation,fileName,parameters,path,showCmd");
        AddFunction(ref scriptCommands, "TopicValue", "topicName");
        AddFunction(ref scriptCommands, "TopicValueX", "topicName");
        AddFunction(ref scriptCommands, "SetDataLinkValue", "topicName,value");
        AddFunction(ref scriptCommands, "SetDataLinkValueX", "topicName,value");
        AddFunction(ref scriptCommands, "Format", "number,formatString");
        AddFunction(ref scriptCommands, "Today", "");
        AddFunction(ref scriptCommands, "Now", "");

        // Registration order gives app_name 0 through topic_value_case 14, matching the second
        // switch in GetTagText.
        AddFunction(ref appFunctions, "app_name", "");
        AddFunction(ref appFunctions, "kb_name", "");
        AddFunction(ref appFunctions, "kb_menu", "");
        AddFunction(ref appFunctions, "list_goals", "");
        AddFunction(ref appFunctions, "list_intermediates", "");
        AddFunction(ref appFunctions, "list_data", "");
        AddFunction(ref appFunctions, "kb_info", "");
        AddFunction(ref appFunctions, "section_content", "");
        AddFunction(ref appFunctions, "db_pickrecord", "table,field");
        AddFunction(ref appFunctions, "db_lookup", "table,field,default");
        AddFunction(ref appFunctions, "topic_value", "topic_name,format,factor,style");
        AddFunction(ref appFunctions, "topic_bar", "topic_name,style,format,factor,style");
        AddFunction(ref appFunctions, "css_dynamic", "");
        AddFunction(ref appFunctions, "today", "");
        AddFunction(ref appFunctions, "topic_value_case", "topic_name,case1,result1,...");

        AddFunction(ref sectionFunctions, "current_section_input_list", "");

        // Registration order gives current_topic_name 0 through current_topic_input_ignore 8,
        // matching the first switch in GetTagText.
        AddFunction(ref itemFunctions, "current_topic_name", "");
        AddFunction(ref itemFunctions, "current_topic_hint", "");
        AddFunction(ref itemFunctions, "current_topic_menu", "");
        AddFunction(ref itemFunctions, "current_topic_input", "");
        AddFunction(ref itemFunctions, "current_topic_value", "format,factor,style");
        AddFunction(ref itemFunctions, "current_topic_bar", "");
        AddFunction(ref itemFunctions, "current_topic_foreach", "sortType,templateTag");
        AddFunction(ref itemFunctions, "current_topic_hyperlink", "");
        AddFunction(ref itemFunctions, "current_topic_input_ignore", "");

        // Setting up the properties may mark the module dirty, so the flag is cleared last.
        dirty = false;
    }

    /// <summary>
    /// True for the commands numbered 0 to 4 (GoHome, GotoNextPage, GotoPrevPage, GotoPage and
    /// GotoTopic). The name is taken from the text before '(' and compared in lowercase.
    /// </summary>
    public bool IsScriptActionNavigationAction(string action)
    {
        int iVar;
        string s;

        s = !action.Contains('(') ? action.Trim() : action[..action.IndexOf('(')].Trim();

        for (iVar = 0; iVar <= scriptCommands.Count - 1; iVar++)
            if (scriptCommands.ElementAt(iVar).Key.ToLower() == s.ToLower())
                break;
        iVar = iVar < scriptCommands.Count ? (int)scriptCommands.ElementAt(iVar).Value : -1;

        return (iVar is >= 0 and <= 3) || iVar == 4;
    }

    /// <summary>
    /// Copies the whole file into memory and parses it from there. The file is closed in finally,
    /// even when parsing throws.
    /// </summary>
    public void LoadFromFile(string fn)
    {
        FileStream? fileStream = null;
        try
        {
            fileStream = new(fn, FileMode.Open);
            MemoryStream memoryStream = new();
            fileStream.CopyTo(memoryStream);
            memoryStream.Position = 0;
            LoadFromFile(memoryStream, fn);
        }
        finally
        {
            fileStream?.Close();
        }
    }

    /// <summary>
    /// Reads the layout that SaveToFile writes: a file type, a version marker, the knowledge base,
    /// a marker, the module data and a final marker. If a knowledge base was already attached, the
    /// file's copy is read only to compare GUIDs; otherwise it becomes the module's own.
    /// </summary>
    public void LoadFromFile(Stream stream, string fn)
    {
        // A negative file type is rejected before anything else is read.
        if (stream.ReadInt() < 0) throw new NetWeaverStreamReadException("bogus file version");

        stream.ReadVersion(0, "TNwRuntimeModule.LoadFromFile (1)");

        // Each constructor reaches here with itsKB still null, so for them ownsKB is true.
        ownsKB = itsKB == null; // so far so good

        bool matched;
        if (!ownsKB)
        {
            DKnowledgeBase aKB = new();
            aKB.LoadKbFromStream(stream, fn);
            stream.ReadVersion(0, "TNwRuntimeModule.LoadFromFile (3)");

            // A GUID mismatch marks the module dirty at the end, since its data was built for a
            // different knowledge base.
            if (DGuid.Compare(aKB.Guid, itsKB.Guid, out _, out _, out _) == 0)
                matched = true;
            else
                matched = false;
        }
        else
        {
            itsKB = new DKnowledgeBase();
            itsKB.LoadKbFromStream(stream, fn);
            stream.ReadVersion(0, "TNwRuntimeModule.LoadFromFile (2)");

            matched = true;
        }

        // LoadFromStream needs the knowledge base in place, because data items resolve their
        // topics against it.
        LoadFromStream(stream);

        try
        {
            // The trailing marker is optional; a failure to read it is ignored.
            stream.ReadVersion(0, "TNwRuntimeModule.LoadFromFile (4)");
        }
        catch (Exception)
        {
        }

        // Set last, so it replaces the dirty flag that SetSection raised while sections were being
        // loaded.
        dirty = !matched;
    }

    /// <summary>
    /// Reads module properties, data items, sections, an image list and the core tags in exactly
    /// the order SaveToStream writes them. Any open session is saved and dropped first, and a new
    /// one is opened after reading, for the loaded project GUID. fLoading holds off data-section
    /// rebuilding until the end, after which UpdateDataSections runs once.
    /// </summary>
    public override void LoadFromStream(Stream stream)
    {
        // DELETE EXISTING STUFF
        if (fSession != null)
        {
            // Saves the old session's file before dropping it, so unsaved session changes are not
            // lost.
            fSession.UpdateFile();
            fSession = null;
        }

        fLoading = true;

        try
        {
            base.LoadFromStream(stream);

            propAuthor.LoadFromStream(stream);
            propOrganization.LoadFromStream(stream);
            propCaption.LoadFromStream(stream);
            propPassword.LoadFromStream(stream);
            propShowDevelopmentDocs.LoadFromStream(stream);
            propShowPrivateDocs.LoadFromStream(stream);
            propIntermediatesDisplayLevel.LoadFromStream(stream);
            propOnOpenScript.LoadFromStream(stream);
            propOnCloseScript.LoadFromStream(stream);
            propDataSortMethod.LoadFromStream(stream);

            string proj_Guid = propProjectGuid.AsWideString; // if the guid is not saved in the file use the existing one
            propProjectGuid.LoadFromStream(stream);
            var myGuid = propProjectGuid.AsWideString;
            // An empty GUID in the file keeps the GUID that Init created.
            if ((myGuid?.Length ?? 0) == 0) propProjectGuid.AsWideString = proj_Guid;

            propSessionDataRestore.LoadFromStream(stream);

            propPhoneHomeUrl.LoadFromStream(stream);
            propPhoneHomeEmail.LoadFromStream(stream);
            propPhoneHomeAction.LoadFromStream(stream);
            propPhoneHomeDestination.LoadFromStream(stream);

            propModExtra0.LoadFromStream(stream);
            propModExtra1.LoadFromStream(stream);
            propModExtra2.LoadFromStream(stream);
            propModExtra3.LoadFromStream(stream);
            propModExtra4.LoadFromStream(stream);
            propModExtra5.LoadFromStream(stream);
            propModExtra6.LoadFromStream(stream);
            propModExtra7.LoadFromStream(stream);
            propModExtra8.LoadFromStream(stream);
            propModExtra9.LoadFromStream(stream);
            propModExtra10.LoadFromStream(stream);
            propModExtra11.LoadFromStream(stream);
            propModExtra12.LoadFromStream(stream);
            propModExtra13.LoadFromStream(stream);
            propModExtra14.LoadFromStream(stream);
            propModExtra15.LoadFromStream(stream);
            propModExtra16.LoadFromStream(stream);
            propModExtra17.LoadFromStream(stream);

            stream.ReadVersion(0, "TNwRuntimeModule.LoadFromStream (1)");

            // Data items are replaced rather than merged.
            fDataItems.Clear();
            var cnt = stream.ReadInt() - 1;
            for (var ix = 0; ix <= cnt; ix++)
            {
                TNwRuntimeDataItem aDataItem = new(this, null);
                aDataItem.LoadFromStream(stream);
                // Data items whose topic did not resolve are dropped. UpdateDataSections later
                // creates new items for any knowledge-base variable still missing one.
                if (aDataItem.propTopic.AsTopic != null) fDataItems.Add(aDataItem);
            }

            fSections.Clear();
            cnt = stream.ReadInt() - 1;
            for (var ix = 0; ix <= cnt; ix++)
            {
                // Section type codes: 0 message, 1 data, 2 summary, 3 report builder. SetSection
                // inserts each section at its file position.
                var secType = stream.ReadInt();
                switch (secType)
                {
                    case 0:
                        SetSection(ix, new TNwRuntimeMsgSection(this));
                        break;
                    case 1:
                        SetSection(ix, new TNwRuntimeDataSection(this));
                        break;
                    case 2:
                        SetSection(ix, new TNwRuntimeSummarySection(this));
                        break;
                    case 3:
                        SetSection(ix, new TNwRuntimeReportBuilderSection(this, null));
                        break;
                }

                GetSection(ix).LoadFromStream(stream);
            }

            // The image list is read so the stream moves past it; it is not kept.
            TLannenoImageList lurkImages = new();
            lurkImages.LoadFromStream(stream);

            coreTags.LoadFromStream(stream);

            stream.ReadVersion(0, "TNwRuntimeModule.LoadFromStream (2)");

            try
            {
                // A failure to open the session file is tolerated, and the module then runs
                // without one.
                CreateSession();
            }
            catch (Exception)
            {
                fSession = null;
            }
        }
        finally
        {
            fLoading = false;
        }

        // Runs after fLoading is cleared, so data sections are filled from the complete section
        // list.
        UpdateDataSections();
    }

    /// <summary>
    /// Reads the numbered name and value pairs written by SaveSessionData back into variables.
    /// Every value comes back as a string-valued choice item, whatever type it had before.
    /// </summary>
    public override void LoadSessionData(TLannenoMemIniFile ini)
    {
        var section = ".";

        var ct = ini.ReadInteger(section, "session_variable_count", 0) - 1;
        for (var ix = 0; ix <= ct; ix++)
            SetSessionVariableAsString(
                ini.ReadString(section, "session_variable_name" + SysUtils.IntToStr(ix), ""),
                ini.ReadString(section, "session_variable_value" + SysUtils.IntToStr(ix), "")
            );
    }

    /// <summary>
    /// Loads a saved session file only when its project_guid equals this module's; otherwise it
    /// writes a warning and leaves the live session as it was. On a match, the file's contents
    /// replace the session INI, and RestoreSession reapplies variables, answers, page and history.
    /// </summary>
    public void LoadSessionFromFile(string fn)
    {
        var iniVals = new SortedDictionary<string, object>();
        try
        {
            var sessionIni = new TLannenoMemIniFile(fn);
            sessionIni.ReadSections(iniVals);
            var proj_Guid = propProjectGuid.AsWideString;

            var aOK = sessionIni.ReadString(".", "project_guid", "") == proj_Guid;
            if (!aOK)
            {
                Console.WriteLine("Session Data From Different AppWarning");
                aOK = false;
            }

            if (aOK)
            {
                if (fSession == null) CreateSession();

                fSession.SetStrings(iniVals);

                RestoreSession();
            }
        }
        finally
        {
            iniVals.Clear();
        }
    }

    /// <summary>
    /// Always returns false, so the login branches of ProcessFormPost never return true through it.
    /// </summary>
    public static bool Login(string userID, string userPwd) => false;

    /// <summary>
    /// Shows the page for an object picked from outside. A property stands for its owner; a data
    /// item jumps through MoveToTopic, and another item selects itself and its section. A section
    /// selects its first item, or none when it is empty. Other object types are ignored, a null
    /// clears only the current item, and history is touched only on the MoveToTopic path.
    /// </summary>
    public void MakeCurrent(TNwRuntimeObject? item)
    {
        if (item == null)
        {
            cItem = null;
            return;
        }

        if (item is TNwRuntimeProperty) item = ((TNwRuntimeProperty)item).Owner;

        if (item is not TNwRuntimeSection)
        {
            if (item is TNwRuntimeDataItem)
                MoveToTopic((item as TNwRuntimeDataItem).propTopic.AsTopic);
            else if (item is not TNwRuntimeItem)
                return;
            else
            {
                cItem = item as TNwRuntimeItem;
                cSection = cItem.itsSection;
                Changed();
            }
        }
        else
        {
            cSection = item as TNwRuntimeSection;
            if (cSection.ItemCount() > 0)
                cItem = cSection.Items[0];
            else
                cItem = null;
            Changed();
        }
    }

    /// <summary>
    /// Decides whether to upload the session. It needs a session file, no upload in progress, a
    /// current page outside data sections, a completed session and text that differs from the last
    /// upload. Uploading also needs a nonzero phone-home action, a URL and an internet connection;
    /// PhoneHome is called directly only outside development mode when the action is not 1.
    /// </summary>
    public void MaybePhoneHome()
    {
        if (fSession == null) return;
        if (fIsPhoningHome) return;
        if (cSection == null || cSection is TNwRuntimeDataSection) return;
        if (!fSession.ReadBool(".", "session_completed", false)) return;

        // Compares upload-form text, which leaves out the keys that change on every save, so only
        // real answer changes cause an upload.
        if (fPhoneHomeData == GetPhoneHomeData(true)) return; // no changes

        bool ok;
        ok = propPhoneHomeAction.AsInteger != 0 && propPhoneHomeUrl.AsWideString?.Length > 0;

        if (ok && TLannenoInternetUtils.HasInternetConnection())
            if (DevMode() || propPhoneHomeAction.AsInteger == 1)
            {
                var str = GetTagText(propPhoneHomeDestination.AsWideString);
                if (string.IsNullOrEmpty(str)) str = propPhoneHomeDestination.AsWideString;

                if (string.IsNullOrEmpty(str)) str = propPhoneHomeUrl.AsWideString;
            }
            else
            {
                PhoneHome(true);
            }
    }

    /// <summary>
    /// Applies the session restore setting. 0 never restores. 1 restores when the saved page is
    /// past the start and the session was not both completed and reported. 2 and 3 always restore.
    /// When there is no restore the variables are cleared; otherwise RestoreSession reapplies the
    /// whole saved state.
    /// </summary>
    public bool MaybeRestoreSession()
    {
        bool result;

        switch (propSessionDataRestore.AsInteger)
        {
            // NEVER
            case 0:
                result = false;
                break;

            // PROMPT
            case 1:
                result = false;
                if (fSession != null)
                {
                    // Variables are loaded before the decision; a decision against restoring
                    // clears them again below.
                    LoadSessionData(fSession);

                    bool ok;
                    var sessionPage = fSession.ReadString(".", "session_onpage", "_");
                    // '_' (no page), '0_0' and '0_1' (the first two items of the first section)
                    // count as not started.
                    if (sessionPage != "_" && sessionPage != "0_0" && sessionPage != "0_1")
                    {
                        var completed = fSession.ReadBool(".", "session_completed", false);
                        var reported = fSession.ReadBool(".", "session_reported", false);
                        // A completed session is restored only if it was not yet reported; an
                        // unfinished one always is.
                        if (completed)
                            ok = completed && !reported;
                        else
                            ok = true;
                        result = ok;
                    }
                }

                break;

            // ALWAYSPROMPT
            case 2:
                var reply = string.Empty;
                result = true;
                Console.WriteLine(reply, "Restore Previous Session");

                break;

            // ALWAYS
            case 3:
                result = true;
                break;

            default:
                result = false;
                break;
        }

        if (!result)
            ClearSessionVariables();
        else
            RestoreSession();

        return result;
    }

    /// <summary>
    /// Clears the current page and history, then MoveNext plans from nothing, which finds the first
    /// page of the first enabled section that has one. Returns true when such a page exists, the
    /// opposite sense of MoveNext's result.
    /// </summary>
    public bool MoveHome()
    {
        cSection = null;
        cItem = null;

        fHistory.Clear();
        MoveNext();
        return cSection != null;
    }

    /// <summary>
    /// Moves to the page PlanFuture picks and appends it to history. Unless the new page is a data
    /// question, it plans once more to see whether anything follows, and the session is flagged
    /// completed when nothing does. The page, the completion flag and the whole history then go to
    /// the session file as section_item index strings.
    /// </summary>
    public bool MoveNext()
    {
        TNwRuntimeItem? keepItem;
        TNwRuntimeSection? keepSection;

        var wasNowhere = false;

        // Planning from the current page fills nSection and nItem; the current values are replaced
        // right after.
        PlanFuture();

        cSection = nSection;
        cItem = nItem;
        // Both null means the questionnaire has run out of pages; the current page is then cleared
        // and history is left alone.
        var isNowhere = cSection == null && cItem == null;
        if (!isNowhere)
        {
            UpdateHistory();
            // The look-ahead runs only for non-question pages. It also clears fPageChanged, so
            // CanMoveNext can reuse its plan; after a question, the flag stays set and CanMoveNext
            // plans again once the answer is in.
            if (cItem is not TNwRuntimeDataItem)
            {
                // smart move to next datasection or datapage
                keepItem = cItem;
                keepSection = cSection;
                PlanFuture();
                // Nothing after this page marks the session completed, which MaybePhoneHome and
                // MaybeRestoreSession read later.
                wasNowhere = nSection == null && nItem == null;
                cItem = keepItem;
                cSection = keepSection;
            }

            Changed();
        }

        // on last question keep track of completion for remote data
        if (fSession != null)
        {
            // wasNowhere stays false for question pages and when the move found no page, so those
            // cases write completed as false.
            fSession.WriteBool(".", "session_completed", wasNowhere);
            fSession.WriteString(".", "session_onpage", PageToString(cSection, cItem));

            var itemCount = fHistory.Count;
            fSession.WriteInteger(".", "session_history_count", itemCount);
            var ct = itemCount - 1;

            for (var ix = 0; ix <= ct; ix++)
            {
                var anItem = fHistory[ix];
                if (anItem is not TNwRuntimeItem)
                {
                    keepItem = null;
                    keepSection = anItem as TNwRuntimeSection;
                }
                else
                {
                    keepItem = anItem as TNwRuntimeItem;
                    // A history item without a section reference is matched to the section that
                    // lists it, so its page string gets a valid section index.
                    keepSection = keepItem.itsSection ?? fSections.Find(aSection => aSection.ItemIndex(keepItem) > -1);
                }

                fSession.WriteString(".", "session_history_" + SysUtils.IntToStr(ix), PageToString(keepSection, keepItem));
            }

            SaveSession();
        }

        // Returns true when there was no next page, the opposite of MoveHome's sense.
        return isNowhere;
    }

    /// <summary>
    /// Drops the last history entry and shows the one before it through MakeCurrent. For example,
    /// [A, B, C] becomes [A, B] and B is shown. MakeCurrent does not add to history, so repeated
    /// calls keep stepping back.
    /// </summary>
    public bool MovePrev()
    {
        var hisCount = fHistory.Count;
        var didMove = hisCount > 1;
        if (didMove)
        {
            var itemData = fHistory[hisCount - 2];
            fHistory.Delete(hisCount - 1);
            MakeCurrent(itemData);
        }

        return didMove;
    }

    /// <summary>
    /// Finds the data item for aTopic, then the first section that lists it, makes that the current
    /// page and records it in history. Returns false and changes nothing when the topic has no data
    /// item or no section lists it.
    /// </summary>
    public bool MoveToTopic(DBossNode aTopic)
    {
        var result = false;

        // get dataitem for this topic
        TNwRuntimeDataItem? itsItem = null;
        for (var ix = 0; ix <= fDataItems.Count - 1; ix++)
            if (fDataItems[ix].propTopic.AsTopic == aTopic)
            {
                itsItem = fDataItems[ix];
                break;
            }

        // return invalid if not found
        if (itsItem == null) return result;

        // find section which contains the dataitem
        for (var secIx = 0; secIx <= SectionCount() - 1; secIx++)
        {
            var anItem = GetSection(secIx);
            if (anItem.ItemIndex(itsItem) <= -1) continue;

            cSection = GetSection(secIx);
            cItem = itsItem;

            UpdateHistory();
            Changed();

            result = true;
            break;
        }

        return result;
    }

    /// <summary>
    /// Picks the next data item to ask in aDataSection. It saves the current item's answers to the
    /// session, then gathers the topics of the enabled non-data sections after this data section,
    /// up to the next enabled data section. Each item not yet accepted or skipped, and meeting its
    /// criteria, is scored by the sum of its impact on those topics. Returns null when no item
    /// qualifies.
    /// </summary>
    private TNwRuntimeDataItem? NextQuestion(TNwRuntimeDataSection aDataSection)
    {
        TNwRuntimeDataItem? result;

        // Saving first means the answer just given is in the session before another question
        // replaces the current item.
        if (fSession != null && cItem != null) cItem.SaveSessionData(fSession);

        // get list of relevant topics from all non-datasections defined before and after the current datasection
        var first = SectionIndex(aDataSection);
        while (first < SectionCount() && GetSection(first) is TNwRuntimeDataSection) first++;

        // The range starts after any run of data sections directly following this one, and ends at
        // the next enabled data section. A disabled data section does not end it.
        var last = first;
        while (last < SectionCount() && (!(GetSection(last) is TNwRuntimeDataSection) || !GetSection(last).Enabled())) last++;

        var toptics = new DBossNodeList();
        var antecedents = new DBossNodeList();
        try
        {
            for (var secIx = first; secIx <= last - 1; secIx++)
            {
                var aNonDataSection = GetSection(secIx);
                if (!aNonDataSection.Enabled()) continue;

                for (var ix = 0; ix <= aNonDataSection.ItemCount() - 1; ix++)
                {
                    if (aNonDataSection.Items[ix].propTopic == null) continue;

                    var aTopic = aNonDataSection.Items[ix].propTopic.AsTopic;
                    // Each topic is kept once, even when several pages show it.
                    if (aTopic != null && !toptics.Includes(aTopic)) toptics.Add(aTopic);
                }
            }

            // find best topic prioritizing smallest data impact from pending questions
            var leastImpact = 0.0;
            TNwRuntimeDataItem? leastItem = null;
            for (var dataIx = 0; dataIx <= aDataSection.ItemCount() - 1; dataIx++)
            {
                var dataItem = aDataSection.Items[dataIx] as TNwRuntimeDataItem;
                var adataTopic = dataItem.propTopic.AsTopic as DVarNode;

                if (dataItem.Accepted || !dataItem.MeetsCriteria() || dataItem.Skipped) continue;

                var acc = 0.0;
                for (var ix = 0; ix <= toptics.Count - 1; ix++)
                {
                    var aTopic = toptics[ix];
                    aTopic.CollectAntecedentImpact(antecedents);
                    var impact = adataTopic.GetImpact(aTopic);
                    // Impacts of double.MaxValue are left out of the sum.
                    if (impact != double.MaxValue) acc += impact;
                }

                // Sort method 0 takes the first item, in section order, that has positive impact
                // or already has data.
                if (propDataSortMethod.AsInteger == 0)
                {
                    if (acc > 0 || adataTopic.HasData())
                    {
                        leastItem = dataItem;
                        break;
                    }
                }
                else if (acc > leastImpact)
                {
                    leastImpact = acc;
                    leastItem = dataItem;
                }
            }

            result = leastItem;
        }
        finally
        {
            antecedents?.Free();
            toptics?.Free();
        }

        return result;
    }

    /// <summary>
    /// Encodes a page as '&lt;section index&gt;_&lt;item index&gt;'. The part before '_' is empty
    /// without a section and the part after it is empty without an item; section 2 item 0 gives
    /// '2_0', and the section page gives '2_'. StringToPage reads this form back.
    /// </summary>
    private string PageToString(TNwRuntimeSection aSection, TNwRuntimeItem anItem)
    {
        var s = "";
        if (aSection != null) s = SysUtils.IntToStr(fSections.IndexOf(aSection));
        s += @"_";
        if (aSection != null && anItem != null) s += SysUtils.IntToStr(aSection.ItemIndex(anItem));

        return s;
    }

    /// <summary>
    /// Returns the position of the next '&lt;$' at or after pStart, or -1. A '&lt;' in the last
    /// character cannot start a tag.
    /// </summary>
    public static int NextTagStart(ref StringBuilder sb, int pStart)
    {
        var len = sb.Length;
        int aPos;
        for (aPos = pStart; aPos < len - 1; aPos++)
            if (sb[aPos] == '<' && sb[aPos + 1] == '$')
                return aPos;

        return -1;
    }

    /// <summary>
    /// Measures the tag at pStart up to its matching '&gt;'. Each pass moves nextOpen to the
    /// following '&lt;' and endPos to the following '&gt;'. While a '&lt;' still comes before that
    /// '&gt;', the '&gt;' is taken to close an inner tag and the search goes on. For example,
    /// '&lt;$a$&gt;' at position 0 gives length 5. With no '&gt;', the tag runs to the end of the
    /// text.
    /// </summary>
    public static int TagLength(ref StringBuilder sb, int pStart)
    {
        var endPos = pStart + 2;
        var nextOpen = pStart;
        var len = sb.Length;
        while (nextOpen < len && endPos > nextOpen)
        {
            // skip past nested tags: advance to the next opener and the next closer
            while (nextOpen < len - 1)
            {
                nextOpen++;
                if (sb[nextOpen] == '<')
                    break;
            }

            while (endPos < len - 1)
            {
                endPos++;
                if (sb[endPos] == '>')
                    break;
            }
        }

        return endPos - pStart + 1;
    }

    /// <summary>
    /// Replaces tags from left to right until none remain. Each replacement goes in at the tag's
    /// position and scanning resumes there, so tags in the inserted text are expanded as well.
    /// </summary>
    public string ParsePage(string aPage)
    {
        var buf = "";

        var sb = new StringBuilder(aPage, 32768);
        var tStart = 0;
        while (tStart > -1)
        {
            tStart = NextTagStart(ref sb, tStart);
            if (tStart <= -1) continue;

            var tLen = TagLength(ref sb, tStart);
            // A tag of three characters or fewer ends parsing, and any later text is left as it
            // is.
            if (tLen <= 3)
            {
                tStart = -1;
            }
            else
            {
                // The tag text drops two characters at each end, for example '<$' and '$>', and is
                // trimmed; '<$ kb_name $>' gives 'kb_name'.
                var tag = sb.ToString(tStart + 2, tLen - 4).Trim();
                var val = GetTagText(tag);

                sb.Remove(tStart, tLen);
                sb.Insert(tStart, val);
            }
        }

        buf = sb.ToString();
        return buf;
    }

    /// <summary>
    /// Posts the session data to '&lt;project GUID&gt;/postsession' at the phone-home URL. The post
    /// carries the project GUID, a UTC timestamp, the user_id and user_pwd variables, the
    /// credential string and a checksum of GUID and time. Only a reply containing 'success' counts
    /// as delivered. On failure, the data is mailed when an email address is set. When delivery
    /// still fails, it is written to a text file on the desktop.
    /// </summary>
    public bool PhoneHome(bool quietly)
    {
        bool emailInstead;
        string lastMod = null;

        // Set for the whole attempt and cleared at the end, so MaybePhoneHome cannot start a
        // second upload meanwhile.
        fIsPhoningHome = true;
        var phoned = false;
        // Marks the session not reported and saves before trying, so an attempt that dies partway
        // leaves the session marked for another try.
        fSession.WriteBool(".", "session_reported", false);
        SaveSession();
        fPhoneHomeData = GetPhoneHomeData(true);

        try
        {
            HttpClient client = new();
            try
            {
                TLannenoWebServerInfo webInfo = new(client)
                {
                    Debug = Debugger.IsAttached,
                    ServerURL = propPhoneHomeUrl.AsWideString
                };

                string proj_Guid = propProjectGuid.AsWideString;
                // lastMod holds the UTC time as 'yyyy-MM-dd HH:mm:ss'. It is sent as TIMESTAMP and
                // then reduced to digits for the checksum.
                SysUtils.DateTimeToString(ref lastMod, "yyyy-MM-dd HH:mm:ss", TLannenoTime.LannenoNowUTC());

                webInfo.AddPostItem("PROJECT_GUID", proj_Guid);
                webInfo.AddPostItem("TIMESTAMP", lastMod);

                // isolate pure hex digits from proj guid
                var guidDigits = SysUtils.StringReplace(proj_Guid, "{", "", 1);
                guidDigits = SysUtils.StringReplace(guidDigits, "}", "", 1);
                guidDigits = SysUtils.StringReplace(guidDigits, "-", "", 1).Trim();

                // extract based time digits
                lastMod = SysUtils.StringReplace(lastMod, " ", "", 1); // yyyy-mm-ddhh:mm:ss
                lastMod = SysUtils.StringReplace(lastMod, "-", "", 1); // yyyymmddhh:mm:ss
                lastMod = SysUtils.StringReplace(lastMod, ":", "", 1); // yyyymmddhhmmss
                // times 4 to use weird 7 digit precision of guidtype
                lastMod += lastMod + lastMod + lastMod;

                // reduce hex manipulated true guid's to a numeric guid with a zany conversion
                // offset by its time raw date-time digits
                var hashVal = 0;
                // Sums eight products of a 4-hex-digit group of the GUID plus 1, a 2-digit pair of
                // the timestamp plus 1, and the position. For example, a first group '00FF' and a
                // timestamp starting '20' give 256 × 21 × 1 = 5376. The GUID needs at least 32 hex
                // digits. The timestamp is repeated four times above, so 16 digits are always
                // available.
                for (var ix = 0; ix <= 7; ix++)
                {
                    // convert a portion of guid string from base 16 to base 10
                    var exp1 = TLannenoStringUtils.HexToInt(guidDigits.Substring(ix * 4, 4)) + 1;

                    // convert a portion of time string from base 10
                    var exp2 = SysUtils.StrToInt(lastMod.Substring(ix * 2, 2)) + 1;

                    // mosh all that crazy math together
                    hashVal += exp1 * exp2 * (ix + 1);
                }

                // These session variables are sent as they are; GetPhoneHomeData masks user_pwd
                // only inside the SESSION text.
                webInfo.AddPostItem("user", GetSessionVariableAsString("user_id"));
                webInfo.AddPostItem("pwd", GetSessionVariableAsString("user_pwd"));
                webInfo.AddPostItem("cred", fCred);
                webInfo.AddPostItem("GUID_HASH", SysUtils.IntToStr(hashVal));

                webInfo.AddPostItem("SESSION", fPhoneHomeData);

                MemoryStream ms = new();
                try
                {
                    // Failure is judged by DoPost's result converted to a boolean; the reply body
                    // is read only on success.
                    if (Convert.ToBoolean(webInfo.DoPost(proj_Guid + "/postsession", ms)) is false)
                    {
                        Console.WriteLine("Post FailedSession Error");
                    }
                    else
                    {
                        ms.Position = 0;
                        string returnStr = TLannenoStringUtils.Utf8StreamToString(ms);

                        // Any reply without the word 'success' counts as not delivered and is
                        // written to the console.
                        if (!returnStr.Contains("success"))
                            Console.WriteLine(returnStr, "Failure in download");
                        else
                            phoned = true;
                    }
                }
                finally
                {
                    ms.Close();
                }
            }
            finally
            {
                // The choice to mail runs in finally, so it also happens when the post throws.
                if (phoned)
                {
                    emailInstead = false;
                }
                else
                {
                    var propPhoneHomeDestinationStr = propPhoneHomeEmail.AsWideString;
                    var propPhoneHomeDestinationLength = string.IsNullOrEmpty(propPhoneHomeDestinationStr) ? 0 : propPhoneHomeDestinationStr.Length;
                    emailInstead = propPhoneHomeDestinationLength > 0;
                }

                if (emailInstead)
                {
                    // Mails the session text through SMTP on port 587 from a fixed sender account.
                    // A failed send is ignored, and a successful one does not count as delivered,
                    // so the desktop file below is still written.
                    SmtpClient sClient = new("mail.sample-host.example")
                    {
                        Credentials = new System.Net.NetworkCredential("remotedata@sample-host.example", "<SMTP_PASSWORD>")
                    };
                    try
                    {
                        sClient.Port = 587;
                        sClient.Send(
                            "remotedata@sample-host.example", propPhoneHomeEmail.AsWideString, "Failed Remote Data Post",
                            "Manually post the following data:\r\n\r\n" + fPhoneHomeData
                        );
                    }
                    catch (Exception)
                    {
                        phoned = false;
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        // keypoint, we want this to be callable twice, unless the connection is durable we dont want to lose data if phone home fails.
        fSession.WriteBool(".", "session_reported", phoned);
        // session_reported records whether the post went through, so an undelivered session keeps
        // the flag false and can be posted again.
        SaveSession();

        if (!phoned)
        {
            // incase we lose our connection, write data out to local file.. a backup

            StringBuilder sessionSB = new();
            try
            {
                // The backup file on the desktop is named after the application title and is
                // overwritten on each failure.
                var fn = TLannenoFileUtils.CombinePath(TLannenoFileUtils.GetDesktopPath(), TLannenoApplicationAccess.AppTitle() + "_" + "Data ToEmail" + ".txt");
                sessionSB.AppendLine("strEmailDocumentTo" + " " + propPhoneHomeEmail.AsWideString);
                sessionSB.AppendLine("");
                sessionSB.AppendLine("strManuallyPostFollowingData" + "\r\n\r\n");
                sessionSB.AppendLine(fPhoneHomeData);

                File.WriteAllText(fn, sessionSB.ToString());
                Console.WriteLine("Data Not Sent Email Saved FileError in Phone Home");
            }
            finally
            {
                sessionSB.Clear();
            }
        }

        fIsPhoningHome = false;

        return phoned;
    }

    /// <summary>
    /// Completion handler for an asynchronous string upload. It clears the in-progress flag, and on
    /// success marks the session reported and saves it. Console messages appear only when the
    /// phone-home action is 1.
    /// </summary>
    private void PhoneHome_UploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
    {
        fIsPhoningHome = false;

        if (e.Cancelled)
            return;

        var quietly = propPhoneHomeAction.AsInteger != 1;

        if (e.Error == null)
        {
            // keypoint, we want this to be callable twice, unless the connection is durable we dont want to lose data if phone home fails.
            fSession.WriteBool(".", "session_reported", true);
            SaveSession();
            if (!quietly) Console.WriteLine("Data Has Been SentPhone Home");
        }
        else
        {
            if (!quietly) Console.WriteLine(e.Error.Message, "Error in uploading information");
        }
    }

    /// <summary>
    /// Computes nSection and nItem, the page after the current one, without changing the current
    /// page. Starting from the current section, each section type offers its next page. A section
    /// with nothing left hands over to the next enabled section, and running out of sections leaves
    /// both null. Pending change notices are broadcast and cleared at the end.
    /// </summary>
    private void PlanFuture()
    {
        nSection = null;
        nItem = null;

        var itemIndex = 0;
        var currSection = cSection;
        var currItem = cItem;
        var sectionIndex = -1;

        var failed = false;

        // Cleared here; it is set again by the next real change of section or item.
        fPageChanged = false;

        // Get the start local copies of the current runtime section and item.
        // This will be used to retain progress within a given section.
        if (currSection != null) sectionIndex = fSections.IndexOf(currSection);

        // First question
        while (nSection == null && nItem == null && sectionIndex < SectionCount())
        {
            if (currSection != null)
            {
                // Message Section, find a valid message skipping the current
                if (currSection is TNwRuntimeMsgSection)
                {
                    // Continuing in the current section starts after the current item, while a
                    // section reached by moving on starts at its first item. Items that fail their
                    // criteria are stepped over.
                    itemIndex = cSection != currSection ? 0 : currSection.ItemIndex(currItem) + 1;
                    while (itemIndex < currSection.ItemCount() && !(currSection.Items[itemIndex]).MeetsCriteria())
                        itemIndex++;

                    // Reaching the end of the items means this message section is done.
                    failed = itemIndex == currSection.ItemCount();
                    if (!failed)
                    {
                        nSection = currSection;
                        nItem = nSection.Items[itemIndex];
                    }
                }

                // Data Section, find a valid question
                if (currSection is TNwRuntimeDataSection)
                {
                    // Data sections get their next question from NextQuestion; null means every
                    // question there is answered, skipped or not needed.
                    var aContextualQuestion = NextQuestion(currSection as TNwRuntimeDataSection);
                    failed = aContextualQuestion == null;
                    if (!failed)
                    {
                        nSection = currSection;
                        nItem = aContextualQuestion;
                    }
                }

                // Summary,  post a summary only
                if (currSection is TNwRuntimeSummarySection)
                {
                    // A summary page is shown once; being on it already counts as done, and the
                    // search moves on.
                    failed = currSection == cSection;
                    if (!failed)
                    {
                        nSection = currSection;
                        nItem = null;
                    }
                }

                // Reportbuilder, post builder result
                if (currSection is TNwRuntimeReportBuilderSection)
                {
                    // Report-builder pages follow the same once-only rule as summary pages.
                    failed = currSection == cSection;
                    if (!failed)
                    {
                        nSection = currSection;
                        nItem = null;
                    }
                }
            }
            else
            {
                // With no current section the search starts at index 0, because sectionIndex
                // begins at -1.
                failed = true;
            }

            // Section is empty or done, move to next section
            if (!failed) continue;

            // Disabled sections are stepped over, and the loop ends once the index passes the last
            // section.
            sectionIndex++;
            while (sectionIndex < SectionCount() && !GetSection(sectionIndex).Enabled()) sectionIndex++;
            if (sectionIndex < SectionCount()) currSection = GetSection(sectionIndex);
        }

        // Broadcasting here lets listeners see value changes made while the next question was
        // chosen.
        DSession.BroadcastChanges();
        DSession.ClearPendingChangeNotices();
    }

    /// <summary>
    /// Maps a button's action text to a submit kind using SameText. Empty or unknown text gives
    /// submit_NotFound, and 'strApply' also counts as apply.
    /// </summary>
    public static NW_SubmitType SubmitType(string submitText)
    {
        if (submitText.Length == 0) return NW_SubmitType.submit_NotFound;

        if (SysUtils.SameText(submitText, "cancel")) return NW_SubmitType.submit_Cancel;

        if (SysUtils.SameText(submitText, "apply")) return NW_SubmitType.submit_Apply;

        if (SysUtils.SameText(submitText, "ok")) return NW_SubmitType.submit_OK;

        if (SysUtils.SameText(submitText, "clear")) return NW_SubmitType.submit_Clear;

        if (SysUtils.SameText(submitText, "skip")) return NW_SubmitType.submit_Skip;

        if (SysUtils.SameText(submitText, "ignore")) return NW_SubmitType.submit_Ignore;

        if (SysUtils.SameText(submitText, "login")) return NW_SubmitType.submit_Login;

        if (SysUtils.SameText(submitText, "Cancel")) return NW_SubmitType.submit_Cancel;

        if (SysUtils.SameText(submitText, "strApply")) return NW_SubmitType.submit_Apply;

        if (SysUtils.SameText(submitText, "Ok")) return NW_SubmitType.submit_OK;

        if (SysUtils.SameText(submitText, "Clear")) return NW_SubmitType.submit_Clear;

        if (SysUtils.SameText(submitText, "Skip")) return NW_SubmitType.submit_Skip;

        if (SysUtils.SameText(submitText, "Ignore")) return NW_SubmitType.submit_Ignore;

        if (SysUtils.SameText(submitText, "Login")) return NW_SubmitType.submit_Login;

        return NW_SubmitType.submit_NotFound;
    }

    /// <summary>
    /// Applies a posted page form. A non-empty '&lt;action&gt;_cmd' field, such as the
    /// db_pickrecord form adds, copies every field into a session variable and runs that command,
    /// and nothing else happens. Otherwise action_all apply or OK reads every data item of the
    /// current section, and action handles one answer, clear, skip, ignore or login. The form must
    /// post action, action_all and '&lt;action&gt;_cmd' fields, since a missing key throws.
    /// </summary>
    public bool ProcessFormPost(SortedDictionary<string, object> formKeyValues)
    {
        string choice;
        TNwRuntimeDataItem? dataItem;
        string name;
        int n;
        DBossNode? aTopic;

        var skipped = false;

        // Only a data item gives a topic; message, summary and report pages take the topic-less
        // branch further down.
        if (cItem is TNwRuntimeDataItem runtimeDataItem)
        {
            dataItem = runtimeDataItem;
            aTopic = dataItem.propTopic.AsTopic;
        }
        else
        {
            dataItem = null;
            aTopic = null;
        }

        var action = SubmitType(formKeyValues["action"].ToString());
        var actionAll = SubmitType(formKeyValues["action_all"].ToString());

        var buttonScr = formKeyValues[formKeyValues["action"] + "_cmd"].ToString();
        if (buttonScr != "")
        {
            // Every field, including action and the command itself, becomes a string session
            // variable, so the command can read any of them through '$'.
            foreach (var appVar in formKeyValues) SetSessionVariableAsString(appVar.Key, appVar.Value.ToString());
            DoScriptAction(buttonScr);
            return skipped;
        }

        // On a page with many questions, each item reads topic_choice_<ID> and topic_ignore_<ID>.
        // Every item of the current section is expected to be a data item with a variable topic.
        if (actionAll is NW_SubmitType.submit_Apply or NW_SubmitType.submit_OK)
        {
            var accepted = true;

            // datapage topic input interface, grab every field
            for (var ix = 0; ix <= cSection.ItemCount() - 1; ix++)
            {
                dataItem = cSection.Items[ix] as TNwRuntimeDataItem;
                var adataTopic = dataItem.propTopic.AsTopic as DVarNode;

                choice = formKeyValues["topic_choice_" + SysUtils.IntToStr(adataTopic.ID)].ToString().Trim();
                var ignore = Convert.ToString(formKeyValues[("topic_ignore_" + SysUtils.IntToStr(adataTopic.ID)).Trim()]) == "1";

                if (choice is { Length: > 0 })
                    // accept loop insures all fields are accepted 
                    accepted = dataItem.TryValue(choice) && accepted;
                else
                    adataTopic.ClearValue();

                // Only topics that are not required take the ignore checkbox.
                if (!adataTopic.Required) adataTopic.Ignore = ignore;

                // An empty answer without ignore clears the value and marks the item skipped.
                if (choice is { Length: 0 } && !ignore) dataItem.Skip();
            }

            return accepted;
        }
        else if (actionAll == NW_SubmitType.submit_Cancel)
        {
            return true;
        }
        else
        {
            if (aTopic != null)
                switch (action)
                {
                    case NW_SubmitType.submit_Apply:
                    case NW_SubmitType.submit_OK:
                        choice = formKeyValues["topic_choice"].ToString().Trim();

                        // An empty answer clears the value and counts as accepted.
                        if (choice is { Length: 0 })
                        {
                            dataItem.ClearValue();
                            return true;
                        }

                        // A rejected answer falls through and returns false, so the page stays.
                        if (dataItem.TryValue(choice)) return true;

                        break;

                    case NW_SubmitType.submit_Clear:
                        aTopic.ClearValue();
                        // Clears the value and shows the same question again; false keeps the
                        // caller from moving on.
                        MoveToTopic(aTopic);
                        return false;

                    case NW_SubmitType.submit_Skip:
                        // Only an item that is not required may be skipped or ignored; a required
                        // one writes a console message and returns false.
                        if (dataItem.propRequired.AsBoolean == false)
                        {
                            dataItem.Skip();
                            return true;
                        }

                        name = aTopic.GetName();
                        Console.WriteLine("Topic Skip Failure:  " + name, "Processing Form");

                        break;

                    case NW_SubmitType.submit_Ignore:
                        if (dataItem.propRequired.AsBoolean == false)
                        {
                            aTopic.Ignore = true;
                            return true;
                        }

                        name = aTopic.GetName();
                        Console.WriteLine("Topic Ignore Failure: " + name, "Processing Form");

                        break;

                    case NW_SubmitType.submit_Login:
                        if (Login(formKeyValues["user_id"].ToString(), formKeyValues["user_pwd"].ToString())) return true;

                        break;
                }
            else
                switch (action)
                {
                    case NW_SubmitType.submit_Apply:
                    case NW_SubmitType.submit_OK:
                        // On a page without a question, apply or OK stores every posted field as a
                        // session variable.
                        n = formKeyValues.Count - 1;
                        for (var ix = 0; ix <= n; ix++)
                        {
                            var appVar = formKeyValues.ElementAt(ix);
                            SetSessionVariableAsString(appVar.Key, appVar.Value.ToString());
                        }

                        return true;

                    case NW_SubmitType.submit_Skip:
                    case NW_SubmitType.submit_Ignore:
                        return true;

                    case NW_SubmitType.submit_Login:
                        if (Login(formKeyValues["user_id"].ToString(), formKeyValues["user_pwd"].ToString())) return true;

                        break;
                }

            return skipped;
        }
    }

    /// <summary>
    /// Looks up the tag's text and then expands the tags inside it.
    /// </summary>
    public string ProcessPageTag(string aPageTag)
    {
        var aText = GetTagText(aPageTag);
        return ParsePage(aText);
    }

    /// <summary>
    /// Clears the skipped mark on every data item, so skipped questions can be offered again.
    /// </summary>
    public void ResetSkips()
    {
        if (fDataItems != null) foreach (var dataItem in fDataItems) dataItem.UnSkip();
    }

    /// <summary>
    /// Reapplies a stored session: variables, each data item's stored answers, the saved page and
    /// the history. The completed and reported flags are reset, because the user is continuing.
    /// When no valid saved section exists, it starts over with MoveHome.
    /// </summary>
    private void RestoreSession()
    {
        TNwRuntimeSection? section = null;
        TNwRuntimeItem? item = null;

        if (fSession != null)
        {
            LoadSessionData(fSession);

            fSession.WriteBool(".", "session_completed", false);
            fSession.WriteBool(".", "session_reported", false);

            if (fDataItems != null)
                foreach (var aDataItem in fDataItems)
                    aDataItem.LoadSessionData(fSession);

            // '_' is the default when no page was saved, and it gives no section.
            StringToPage(fSession.ReadString(".", "session_onpage", "_"), ref section, ref item);

            if (section != null)
            {
                cSection = section;
                cItem = item;
                var countHistory = fSession.ReadInteger(".", "session_history_count", 0);
                if (countHistory > 0)
                {
                    // The history is rebuilt only when the session stores entries; otherwise the
                    // existing history stays.
                    fHistory.Clear();
                    var ct = countHistory - 1;
                    for (var ix = 0; ix <= ct; ix++)
                    {
                        StringToPage(fSession.ReadString(".", "session_history_" + SysUtils.IntToStr(ix), "_"), ref section, ref item);
                        // Entries without an item are section pages and are stored as the section,
                        // matching how UpdateHistory records them.
                        if (item == null)
                            fHistory.Add(section);
                        else
                            fHistory.Add(item);
                    }
                }
            }
            else
            {
                // history not really needed but its nice to pretend
                MoveHome();
            }
        }
    }

    /// <summary>
    /// Cuts s at the first occurrence of the marker and trims the rest. Text without the marker
    /// comes back unchanged and untrimmed, and a marker inside an argument cuts there as well.
    /// </summary>
    public string StripComment(string s, string aCommentStarter)
    {
        var k = s.IndexOf(aCommentStarter);
        if (k > -1)
            return s[..k].Trim();
        else
            return s;
    }

    /// <summary>
    /// Splits the script into lines and removes comments starting with ';', '//' or '#'. Each
    /// non-empty line runs through DoScriptAction in order, stopping at the first that returns
    /// false. Lines are split on Environment.NewLine only.
    /// </summary>
    public void RunScript(string script)
    {
        StringBuilder lines = new();

        try
        {
            lines.AppendLine(script);
            // if string contains each line 
            string[] lineArray = new[] { Environment.NewLine };
            var ss = lines.ToString().Split(lineArray, StringSplitOptions.RemoveEmptyEntries);

            // begin parse each line which is a script action string

            var index = 0;
            foreach (var item in ss)
            {
                ss[index] = item.Trim();
                ss[index] = StripComment(ss[index], ";");
                ss[index] = StripComment(ss[index], "//");
                ss[index] = StripComment(ss[index], "#");

                // Empty lines, including lines that held only a comment, are passed over.
                if (ss[index].Length <= 0 || DoScriptAction(ss[index]))
                    index++;
                else
                    break;
            }
        }
        finally
        {
            lines.Clear();
        }
    }

    /// <summary>
    /// Refreshes the INI from live state and writes it to its file; nothing happens when there is
    /// no session.
    /// </summary>
    private void SaveSession()
    {
        if (fSession != null)
        {
            UpdateSession();
            fSession.UpdateFile();
        }
    }

    /// <summary>
    /// Writes variables not starting with '_' as numbered name and value pairs, all as text, then
    /// the count. For example, variables a and _tmp give session_variable_name0=a and a count of 1.
    /// Pairs above the count left over from earlier saves are not read, because LoadSessionData
    /// stops at the count.
    /// </summary>
    public override void SaveSessionData(TLannenoMemIniFile ini)
    {
        var section = ".";

        var varNdx = 0;
        if (fSessionVariables != null)
            foreach (var sessVar in fSessionVariables)
                if (!sessVar.Key.StartsWith("_"))
                {
                    var name = sessVar.Key;
                    ini.WriteString(section, "session_variable_name" + SysUtils.IntToStr(varNdx), name);
                    ini.WriteString(section, "session_variable_value" + SysUtils.IntToStr(varNdx), GetSessionVariableAsString(name));
                    varNdx++;
                }

        ini.WriteInteger(section, "session_variable_count", varNdx);
    }

    /// <summary>
    /// Creates a session first if none exists, refreshes it and writes its lines to fn, overwriting
    /// the file.
    /// </summary>
    public void SaveSessionToFile(string fn)
    {
        List<string> content = [];
        try
        {
            if (fSession == null) CreateSession();

            SaveSession();
            fSession.GetStrings(ref content);
            File.WriteAllLines(fn, content);
        }
        finally
        {
            content.Clear();
        }
    }

    /// <summary>
    /// Writes file type 0, a marker, the knowledge base, a marker, the module data and a final
    /// marker, which is the layout LoadFromFile reads. Everything is built in memory first and then
    /// written to fn, replacing any existing file.
    /// </summary>
    public void SaveToFile(string fn)
    {
        var fileType = 0;
        Stream ms = new MemoryStream();

        ms.WriteInt(fileType);
        ms.WriteInt(0);
        itsKB.SaveKbToStream(ref ms);
        ms.WriteInt(0);
        SaveToStream(ref ms);
        ms.WriteInt(0);
        // Cleared before the file is written, so a write failure still leaves dirty false.
        dirty = false;

        ms.Position = 0;
        using (FileStream outputStream = new(fn, FileMode.Create))
        {
            ms.CopyTo(outputStream);
            outputStream.Flush();
            outputStream.Close();
        }
    }

    /// <summary>
    /// Must write fields in the same order that LoadFromStream reads them; adding or moving a
    /// property means changing both methods.
    /// </summary>
    public override void SaveToStream(ref Stream stream)
    {
        base.SaveToStream(ref stream);

        propAuthor.SaveToStream(ref stream);
        propOrganization.SaveToStream(ref stream);
        propCaption.SaveToStream(ref stream);
        propPassword.SaveToStream(ref stream);
        propShowDevelopmentDocs.SaveToStream(ref stream);
        propShowPrivateDocs.SaveToStream(ref stream);
        propIntermediatesDisplayLevel.SaveToStream(ref stream);
        propOnOpenScript.SaveToStream(ref stream);
        propOnCloseScript.SaveToStream(ref stream);
        propDataSortMethod.SaveToStream(ref stream);
        propProjectGuid.SaveToStream(ref stream);
        propSessionDataRestore.SaveToStream(ref stream);

        propPhoneHomeUrl.SaveToStream(ref stream);
        propPhoneHomeEmail.SaveToStream(ref stream);
        propPhoneHomeAction.SaveToStream(ref stream);
        propPhoneHomeDestination.SaveToStream(ref stream);

        propModExtra0.SaveToStream(ref stream);
        propModExtra1.SaveToStream(ref stream);
        propModExtra2.SaveToStream(ref stream);
        propModExtra3.SaveToStream(ref stream);
        propModExtra4.SaveToStream(ref stream);
        propModExtra5.SaveToStream(ref stream);
        propModExtra6.SaveToStream(ref stream);
        propModExtra7.SaveToStream(ref stream);
        propModExtra8.SaveToStream(ref stream);
        propModExtra9.SaveToStream(ref stream);
        propModExtra10.SaveToStream(ref stream);
        propModExtra11.SaveToStream(ref stream);
        propModExtra12.SaveToStream(ref stream);
        propModExtra13.SaveToStream(ref stream);
        propModExtra14.SaveToStream(ref stream);
        propModExtra15.SaveToStream(ref stream);
        propModExtra16.SaveToStream(ref stream);
        propModExtra17.SaveToStream(ref stream);

        // Each marker written here is read back as a version or marker value by LoadFromStream.
        stream.WriteInt(0);
        var cnt = fDataItems.Count;
        stream.WriteInt(cnt);
        // Data items are written with their count first, as LoadFromStream reads them.
        for (var ix = 0; ix <= cnt - 1; ix++) fDataItems[ix].SaveToStream(ref stream);

        cnt = SectionCount();
        stream.WriteInt(cnt);
        // Each section writes its own data in list order; LoadFromStream rebuilds the sections in
        // the same order.
        for (var ix = 0; ix <= cnt - 1; ix++) GetSection(ix).SaveToStream(ref stream);

        stream.WriteInt(0);
        coreTags.SaveToStream(ref stream);
        stream.WriteInt(0);
    }

    public int SectionCount() => fSections.Count;

    public int SectionIndex(TNwRuntimeSection aSection) => fSections.IndexOf(aSection);

    public int SessionVariableCount() => fSessionVariables.Count;

    /// <summary>
    /// Does nothing when the item is unchanged; otherwise it marks the page as changed for
    /// CanMoveNext.
    /// </summary>
    private void SetCurrItem(TNwRuntimeItem anItem)
    {
        if (fCurrItem == anItem) return;

        fPageChanged = true;
        fCurrItem = anItem;
    }

    /// <summary>
    /// Runs the outgoing section's on-close script, expanded as a tag, before switching, and only
    /// on a real change. fCurrSection still points at the old section while the script runs, so its
    /// tags resolve against it.
    /// </summary>
    private void SetCurrSection(TNwRuntimeSection aSection)
    {
        if (fCurrSection == aSection) return;

        fPageChanged = true;
        string line;
        if (fCurrSection != null)
        {
            line = fCurrSection.propOnCloseScript.AsWideString;
            if (line?.Length > 0) RunScript(ProcessPageTag(line));
        }

        fCurrSection = aSection;
    }

    /// <summary>
    /// Marks the module dirty and reports a runtime change.
    /// </summary>
    public override void SetDirty()
    {
        dirty = true;
        Changed();
    }

    /// <summary>
    /// Replaces the stored copy and writes each named entry as a string session variable. Entries
    /// with empty names are passed over, and existing session variables missing from the set stay
    /// as they were.
    /// </summary>
    private void SetPersistentSessionVariables(SortedDictionary<string, object> aPersistentSessionVariables)
    {
        fPersistentSessionVariables.Clear();
        foreach (var pair in aPersistentSessionVariables)
            fPersistentSessionVariables.Add(pair.Key, pair.Value);

        int lastVarIndex = fPersistentSessionVariables.Count - 1;
        for (int ix = 0; ix <= lastVarIndex; ix++)
        {
            var varItem = fPersistentSessionVariables.ElementAt(ix);
            var name = varItem.Key;
            if (name?.Length > 0) SetSessionVariableAsString(name, varItem.Value.ToString());
        }
    }

    /// <summary>
    /// Inserts a new section at i, moves an existing one to i, or with null removes the section at
    /// i. Every call rebuilds the data sections and marks the module dirty.
    /// </summary>
    public void SetSection(int i, TNwRuntimeSection? aSection)
    {
        if (aSection != null)
        {
            var n = fSections.IndexOf(aSection);
            if (n <= -1)
                fSections.Insert(i, aSection);
            else
                fSections.Move(n, i);
        }
        else
        {
            fSections.Delete(i);
        }

        UpdateDataSections();
        SetDirty();
    }

    /// <summary>
    /// Creates the variable as a numeric choice item on first use, and afterwards updates the same
    /// object in place.
    /// </summary>
    private void SetSessionVariableAsFloat(string varName, double x)
    {
        if (!fSessionVariables.ContainsKey(varName))
        {
            DChoiceItem aCI = new(x, "", "", NW_ArgumentOperators.EQ);

            fSessionVariables.Add(varName, aCI);
        }
        else
        {
            (fSessionVariables[varName] as DChoiceItem).SetValue(x);
        }
    }

    /// <summary>
    /// Same as the float version, but stores text.
    /// </summary>
    private void SetSessionVariableAsString(string varName, string s)
    {
        if (!fSessionVariables.ContainsKey(varName))
        {
            DChoiceItem aCI = new(s, "", "", false, NW_ArgumentOperators.EQ, false);
            fSessionVariables.Add(varName, aCI);
        }
        else
        {
            (fSessionVariables[varName] as DChoiceItem).SetValue(s);
        }
    }

    /// <summary>
    /// Reads PageToString's form back: '2_0' gives section 2 and item 0. An empty, unparsable or -1
    /// section part clears both, and an empty item part gives the section page. Text without '_'
    /// leaves both refs as they were.
    /// </summary>
    private void StringToPage(string strPage, ref TNwRuntimeSection? aSection, ref TNwRuntimeItem? anItem)
    {
        var sectID = -1;
        var itemID = -1;
        if (strPage.Contains('_'))
        {
            var n = strPage.IndexOf('_');
            if (!TLannenoMathUtils.LannenoVal(strPage[..n], ref sectID) || sectID == -1)
            {
                aSection = null;
                anItem = null;
            }
            else
            {
                aSection = GetSection(sectID);
            }

            if (aSection != null)
            {
                string? s = strPage;
                var itemStart = n + 1;
                if (!TLannenoMathUtils.LannenoVal(s.Substring(itemStart, s.Length - itemStart), ref itemID) || itemID == -1)
                    anItem = null;
                else
                    anItem = aSection.Items[itemID];
            }
        }
    }

    /// <summary>
    /// Returns the first data item whose topic is exactly this object, or null.
    /// </summary>
    public TNwRuntimeDataItem? TopicToDataItem(DBossNode topic)
    {
        TNwRuntimeDataItem? result = null;

        // look for dataitem with matching topic
        var n = fDataItems.Count - 1;
        for (var ix = 0; ix <= n; ix++)
            if (fDataItems[ix].propTopic.AsTopic == topic)
            {
                result = fDataItems[ix];
                break;
            }

        return result;
    }

    /// <summary>
    /// Keeps data items and data sections in step with the knowledge base and the pages. It adds a
    /// data item for every variable that lacks one and makes sure a data section exists before the
    /// first summary or report-builder section. It then refills each data section with the data
    /// items needed by the non-data sections between it and the next data section. Returns true
    /// when anything was added or refilled.
    /// </summary>
    public bool UpdateDataSections()
    {
        DSimpleVarNode aVarNode;
        TNwRuntimeDataItemList items;

        var changed = false;

        // bail if we are loading
        if (fLoading) return changed;

        // brute force add data items if KB changed
        for (var varIndex = 0; varIndex <= itsKB.VarCount() - 1; varIndex++)
        {
            aVarNode = itsKB.GetVar(varIndex);

            // if this var isn't already a data item then add it 
            var bExists = false;
            items = fDataItems;
            if (items != null)
                foreach (var aDataItem in items)
                    if (aDataItem.propTopic.AsTopic == aVarNode)
                    {
                        bExists = true;
                        break;
                    }

            // New variables get data items here, so every variable has one before the sections are
            // filled.
            if (!bExists)
            {
                fDataItems.Add(new TNwRuntimeDataItem(this, aVarNode));
                changed = true;
            }
        }

        // find the first datapage after any non-datapage
        TNwRuntimeDataSection? section = null;
        if (fSections != null)
            foreach (var aSection in fSections)
            {
                // The first data section wins. A summary or report section met before any data
                // section gets a new data section inserted in front of it, and message sections
                // are passed over.
                if (aSection is TNwRuntimeDataSection)
                {
                    section = aSection as TNwRuntimeDataSection;
                    break;
                }

                if (aSection is TNwRuntimeSummarySection or TNwRuntimeReportBuilderSection)
                {
                    TNwRuntimeSection newSection = new TNwRuntimeDataSection(this);
                    SetSection(fSections.IndexOf(aSection), newSection);
                    section = newSection as TNwRuntimeDataSection;
                    changed = true;
                    break;
                }
            }

        // With neither a data section nor a summary or report section, data sections are not
        // filled.
        if (section == null) return changed;

        // prepare for long haul
        var prevNeeds = new DBossNodeList();
        var allNeeds = new DBossNodeList();
        try
        {
            // get index of data section
            var first = fSections.IndexOf(section);

            // do the data sections
            while (section != null)
            {
                // the next datasection ends the range of nondatapages
                var last = SectionCount();
                // The range for this data section ends at the next data section or at the end of
                // the list. Pages before the first data section never add needs.
                for (var ix = first + 1; ix <= SectionCount() - 1; ix++)
                    if (GetSection(ix) is TNwRuntimeDataSection)
                    {
                        last = ix;
                        break;
                    }

                // preserve previous data needs for comparison and clear
                if (allNeeds != null)
                    foreach (var varNode in allNeeds)
                        prevNeeds.Add(varNode);

                // Items are cleared and refilled from scratch on every call, so changed will be
                // true whenever any item gets filled in.
                section.ClearItems();
                allNeeds.Clear();

                // Accumulate all the data needs from the nondatapages in the range
                for (var ix = first + 1; ix <= last - 1; ix++) GetSection(ix).CollectDataNeeds(allNeeds);

                // update data page items from all data needs

                if (allNeeds != null)
                    foreach (var topic in allNeeds)
                    {
                        var varNode = topic as DSimpleVarNode;

                        items = fDataItems;
                        if (items == null) continue;

                        // A need without a matching data item is left out.
                        foreach (var item in items)
                            if (item.propTopic.AsTopic == varNode)
                            {
                                section.Items.Add(item);
                                changed = true;
                                break;
                            }
                    }

                // Go to the next datasection
                if (last < SectionCount())
                {
                    first = last;
                    section = fSections[first] as TNwRuntimeDataSection;
                }
                else
                {
                    section = null;
                }
            }
        }
        finally
        {
            allNeeds?.Free();
            prevNeeds?.Free();
        }

        return changed;
    }

    /// <summary>
    /// Records the current page at the end of the history and removes an earlier copy first, so
    /// each page appears once. For example, [B, A, C] with A shown again becomes [B, C, A]. An item
    /// is recorded when it is a page; otherwise its section is.
    /// </summary>
    private void UpdateHistory()
    {
        TNwRuntimeBossObject? ptHisObject;
        if (cItem?.IsPage() ?? false)
            ptHisObject = cItem;
        else
            ptHisObject = cSection;
        fHistory.Remove(ptHisObject);
        fHistory.Add(ptHisObject);
    }

    /// <summary>
    /// Writes the project GUID, language, UTC update time, session variables and each data item's
    /// state into the session INI; the file is written later by UpdateFile.
    /// </summary>
    private void UpdateSession()
    {
        string? lastMod = null;

        if (fSession != null)
        {
            fSession.WriteString(".", "project_guid", propProjectGuid.AsWideString);
            fSession.WriteString(".", "session_lang", DSession.CurrentLangCode);
            SysUtils.DateTimeToString(ref lastMod, "yyyy-MM-dd HH:mm:ss", TLannenoTime.LannenoNowUTC());
            fSession.WriteString(".", "session_update_time", lastMod + " UTC");
            SaveSessionData(fSession);

            if (fDataItems != null)
                foreach (var dataItem in fDataItems)
                    dataItem.SaveSessionData(fSession);
        }
    }

    /// <summary>
    /// Asks the current section to refresh its status, sizes status to the count it returns and
    /// copies the section's values in. Returns that count, or 0 with an empty status when there is
    /// no current section.
    /// </summary>
    public int UpdateStatus()
    {
        int n;

        var cnt = 0;
        if (cSection != null) cnt = cSection.UpdateStatus();

        Array.Resize(ref status, cnt);
        var ret = cnt;

        if (cSection != null)
        {
            n = cSection.status?.Length ?? 0;

            cnt = n;
            var ct = cnt - 1;
            for (var ix = 0; ix <= ct; ix++) status[ix] = cSection.status[ix];
        }

        return ret;
    }
}
