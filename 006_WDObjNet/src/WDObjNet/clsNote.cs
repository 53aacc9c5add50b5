/*
 * Holds one note (handle, question, external ID and text), built blank, from given strings, or
 * from an XML note element, and can render its question, XID and text back as XML fragments. The
 * XML constructor catches load failures and records them in error; the string constructors do not
 * set error.
 */
using System;
using System.Xml;

namespace WDObjNet
{
    public class clsNote
    {
        #region constructors
        public clsNote()
        {
            Question = "";
            XID = "";
            Note = "";
        }
        public clsNote(XmlNode xmlNoteNode)
        {
            string sMyName = this.GetType().FullName;
            try
            {

                // Field initializers run before this body even though the tag fields are declared
                // below, so the tag names are set here; the handle comes from the NoteCounter
                // element.
                NoteHandle = XMLFunctions.xmlGet_IntbyToken(xmlNoteNode, xmltag_NoteHandle);    //NoteCounter
                Question = XMLFunctions.xmlGet_StringbyToken(xmlNoteNode, xmltag_Question); //Question
                XID = XMLFunctions.xmlGet_StringbyToken(xmlNoteNode, xmltag_XID); //XID
                // An empty XID falls back to an XID nested under Nodebag.
                if (XID == "") XID = XMLFunctions.xmlGet_StringbyToken(xmlNoteNode, "Nodebag/XID");
                Note = XMLFunctions.xmlGet_StringbyToken(xmlNoteNode, xmltag_Note); //Note
            }
            catch (Exception e)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercXmlLoadNoteError2P, sMyName, e.Message);
                return;
            }
        }
        public clsNote(string sNote)
        {
            this.Question = "";
            this.XID = "";
            this.Note = sNote;
        }
        public clsNote(string sQuestion, string sXID, string sNote)
        {
            this.Question = sQuestion;
            this.XID = sXID;
            this.Note = sNote;
        }
        #endregion

        #region public properties
        public int NoteHandle { get; set; }
        public string Question { get; set; }
        public string XID { get; set; }
        public string Note { get; set; }
        #endregion

        #region public methods
        public string NoteXML
        {
            get
            {
                // The fragments are joined with newlines and leave out NoteHandle, so the handle
                // is not carried in this text.
                string s = XMLFunctions.XmlTokenizedType(xmltag_Question, Question);
                s = s + "\n" + XMLFunctions.XmlTokenizedType(xmltag_XID, XID);
                s = s + "\n" + XMLFunctions.XmlTokenizedType(xmltag_Note, Note);
                return s;
            }
        }
        #endregion



        public EMDSErrorInfo error = new EMDSErrorInfo();

        public string xmltag_Note = "Note";
        public string xmltag_NoteHandle = "NoteCounter";
        public string xmltag_Question = "Question";
        public string xmltag_XID = "XID";
    }
}
