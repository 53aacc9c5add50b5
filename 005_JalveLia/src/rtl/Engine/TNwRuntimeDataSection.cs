/*
 * Manages a section of data items, each tied to a topic node, and turns them into an HTML form
 * fragment. Each item becomes either a drop-down or a text box, plus an "Ignore" check box when
 * the topic is not required. UpdateStatus fills the inherited status array with one code per item
 * and marks the module's current item. Saving writes a leading 1, then the base section data, ten
 * placeholder properties and a closing 0. LoadFromStream reads back the base data and the
 * placeholders and checks that closing 0.
 */
using System;
using System.Collections.Generic;
using System.IO;

using JalveLia.DotNetHelpers;
using JalveLia.String;
using NWEng_dotNET_core.JalveLia.Stream;

namespace NetWeaver2.Engine
{
	public class TNwRuntimeDataSection: TNwRuntimeSection
	{   private readonly TNwRuntimeProperty  propDataSecExtra0;
		/// <summary>
		/// Together with propDataSecExtra0 these ten properties have no name and no value type.
		/// They take part only in serialization, so their order in LoadFromStream and SaveToStream
		/// must stay the same.
		/// </summary>
		private readonly TNwRuntimeProperty  propDataSecExtra1;
		private readonly TNwRuntimeProperty  propDataSecExtra2;
		private readonly TNwRuntimeProperty  propDataSecExtra3;
		private readonly TNwRuntimeProperty  propDataSecExtra4;
		private readonly TNwRuntimeProperty  propDataSecExtra5;
		private readonly TNwRuntimeProperty  propDataSecExtra6;
		private readonly TNwRuntimeProperty  propDataSecExtra7;
		private readonly TNwRuntimeProperty  propDataSecExtra8;
		private readonly TNwRuntimeProperty  propDataSecExtra9;
		public TNwRuntimeDataSection(TNwRuntimeModule AOwner)
		   : base(AOwner)
		{
			fItems.OwnsObjects = false;

			propDataSecExtra0 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
			propDataSecExtra1 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
			propDataSecExtra2 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
			propDataSecExtra3 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
			propDataSecExtra4 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
			propDataSecExtra5 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
			propDataSecExtra6 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
			propDataSecExtra7 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
			propDataSecExtra8 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
			propDataSecExtra9 = TNwRuntimeProperty.Create(this, TNwRuntimePropertyNameType.pnNone, TNwRuntimeValueType.rvtNone);
			// Default texts for a new section. CurrentPage later expands the propPageTemplate tag
			// through the module.
			propTitle.AsWideString                            = "Data Section Title";
			propDescription.AsWideString                      = "Data Section Description";
			propPageTemplate.AsWideString                     = "XHTML_PAGE_DATA";
			fHintTextType                                     = TNwRuntimeHintTextType.htDataSectionDescription;
		}
		public override string BuildContent()
		{
			// This section builds no content of its own; its page comes from the template tag that
			// CurrentPage processes.
			return "";
		}

		public void ClearItems()
		{   fItems.Clear();
		}

		public override string CurrentPage()
		{   return itsModule.ProcessPageTag(propPageTemplate.AsWideString);
		}

		/// <summary>
		/// Emits one div per item. A topic with choices gets a select named "topic_choice_" plus
		/// the node ID, holding the current value (if any) as a selected option, then a blank
		/// option, then every choice. A topic without choices gets a text input of the same name.
		/// For example, node 12 with two choices, current value "Yes" and not required gives a div,
		/// a select named topic_choice_12, options Yes(selected), blank, choice 1, choice 2, then a
		/// checkbox named topic_ignore_12, "Ignore" and the closing div.
		/// </summary>
		public string DataInputAsList()
		{   string             choiceStr, value;
			string             str = null;
			TNwRuntimeDataItem dataItem;
			DVarNode           node;
			DChoiceItem        choice;
			int                numChoices;
			List<string>       lst = new List<string>();

			int lastItemIndex = ItemCount()-1;
			for(int i = 0;i<=lastItemIndex;i++)
			{   dataItem = Items[i] as TNwRuntimeDataItem;
				// Every item must be a TNwRuntimeDataItem whose topic is a DVarNode. Otherwise an
				// as-cast yields null and the next member access throws.
				node     = dataItem.propTopic.AsTopic as DVarNode;
				choice   = node.GetValue();
				// A topic with no value gives an empty string, so the text input or selected
				// option carries value "".
				choiceStr = (choice == null)?"":TLannenoStringUtils.HtmlEncode(choice.AsString(), false);
				lst.Add("<div class=\"" + "" + "\">");
				numChoices = node.ChoicesCount();
				if (numChoices>0)
				   {	lst.Add("<select name=\"" + "topic_choice_" + SysUtils.IntToStr(node.ID) + "\" size=\"" + "1" + "\">");
					   if (choice != null)
					      {	lst.Add("<option SELECTED value=\"" + choiceStr + "\">" + choiceStr + "</option>");
					      }
					   lst.Add("<option></option>");
					   int lastChoiceIndex = numChoices-1;
					   for(int j = 0;j<=lastChoiceIndex;j++)
					   {   choice = node.GetChoice(j);
						   // The submitted value is the plain string form, while the visible label
						   // uses the form that includes the hint; both are HTML-encoded.
						   str = TLannenoStringUtils.HtmlEncode(choice.AsString(), false);
						   string ch = TLannenoStringUtils.HtmlEncode(choice.AsStringWithHint(), false);
						   lst.Add("<option value=\"" + str + "\">" + ch + "</option>");
						}
					   lst.Add("</select>");
					}
				else
				{   lst.Add("<input type=\"" + "text" + "\" name=\"" + "topic_choice_" + SysUtils.IntToStr(node.ID) + "\" value=\"" + choiceStr + "\" />");
				}
				// Only non-required topics get the ignore box; it is pre-checked when the node is
				// already marked Ignore.
				if (!node.Required)
				   {	lst.Add("<input type=\"" + "checkbox" + "\" name=\"" + "topic_ignore_" + SysUtils.IntToStr(node.ID) + "\" value=\"1\"" + (node.Ignore ? " checked" : "") + " />");

					   lst.Add("Ignore");
					}
				lst.Add("</div>");
			};
			// Each collected line is followed by a newline, so the result ends with one. A section
			// with no items returns "".
			string _return = string.Empty;
			foreach(string ln in lst)
			   _return = _return + ln + Environment.NewLine;
			lst.Clear();
			return _return;
		}

		public override int ImageIndex()
		{
			return 87;
		}
		/// <summary>
		/// Reads in the same order SaveToStream writes, after the leading 1: base data, the ten
		/// placeholders, then the closing 0.
		/// </summary>
		public override void LoadFromStream(Stream stream)
		{
			base.LoadFromStream(stream);
			propDataSecExtra0.LoadFromStream(stream);
			propDataSecExtra1.LoadFromStream(stream);
			propDataSecExtra2.LoadFromStream(stream);
			propDataSecExtra3.LoadFromStream(stream);
			propDataSecExtra4.LoadFromStream(stream);
			propDataSecExtra5.LoadFromStream(stream);
			propDataSecExtra6.LoadFromStream(stream);
			propDataSecExtra7.LoadFromStream(stream);
			propDataSecExtra8.LoadFromStream(stream);
			propDataSecExtra9.LoadFromStream(stream);

			stream.ReadVersion(0, "TNwRuntimeDataSection.LoadFromStream");
		}
		/// <summary>
		/// A data section never creates items itself through NewItem.
		/// </summary>
		public override TNwRuntimeItem NewItem()
		{   return null;
		}

		public override void SaveToStream(ref Stream stream)
		{
			// This 1 is written before the base section data.
			stream.WriteInt(1);
			base.SaveToStream(ref stream);
			propDataSecExtra0.SaveToStream(ref stream);
			propDataSecExtra1.SaveToStream(ref stream);
			propDataSecExtra2.SaveToStream(ref stream);
			propDataSecExtra3.SaveToStream(ref stream);
			propDataSecExtra4.SaveToStream(ref stream);
			propDataSecExtra5.SaveToStream(ref stream);
			propDataSecExtra6.SaveToStream(ref stream);
			propDataSecExtra7.SaveToStream(ref stream);
			propDataSecExtra8.SaveToStream(ref stream);
			propDataSecExtra9.SaveToStream(ref stream);

			stream.WriteInt(0);
		}
		/// <summary>
		/// Gives each item one code, and the first matching test wins: 5 if its topic has data, 6
		/// if the topic is marked Ignore, 4 if the item is not skipped, otherwise 7. The module's
		/// current item gets 100 added. For example, an ignored topic that is the current item gets
		/// 106. Returns the item count.
		/// </summary>
		public override int UpdateStatus()
		{   
		    int SECTION_STATUS_HAS_DATA = 5;
			int SECTION_STATUS_DEFERRED = 6;
			int SECTION_STATUS_COMPLETE = 4;
			int SECTION_STATUS_WAITING = 7;
			int _return;

			_return = ItemCount();
			// If the number of items has changed since last update, then we
			// have to resize the array
			Array.Resize(ref status, _return);

			int itemCount = _return;
			int lastItemIndex = _return-1;
			for(int i = 0;i<=lastItemIndex;i++)
			{   TNwRuntimeDataItem item; DBossNode node;

				item = Items[i] as TNwRuntimeDataItem;
				node = item.propTopic.AsTopic;
				if (node.HasData())
				   status[i] = SECTION_STATUS_HAS_DATA;
				else if (node.Ignore)
				   status[i] = SECTION_STATUS_DEFERRED;
				else if (!item.Skipped) 
				   status[i] = SECTION_STATUS_COMPLETE;
				else
				   status[i] = SECTION_STATUS_WAITING;

				// Reference comparison: only the exact object the module holds as cItem is
				// flagged.
				if (Items[i] == itsModule.cItem)
				   status[i] = status[i] + 100;
			}
			return itemCount;
		}

		
    }
}
