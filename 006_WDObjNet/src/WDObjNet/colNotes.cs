/*
 * Keeps an in-memory list of notes that can be loaded from an XML node, then added, updated and
 * looked up by an integer handle. Each add path appends the note first and then sets its handle to
 * one more than the largest handle in the list, so handles keep growing. Handle 0 acts as the "no
 * note" value: invalid input returns it, and GetNote answers it with an empty note. Failures are
 * recorded in the public error field rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using notelist = System.Collections.Generic.List<WDObjNet.clsNote>;

namespace WDObjNet
{
    class colNotes
    {
        public EMDSErrorInfo error = new EMDSErrorInfo();
        #region collection members and properties           
        
        private notelist MyListOfNotes = new notelist();

        #endregion

        #region collection constructors   
        public colNotes()
        {
            error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
        }

        //This constructor takes a pointer to an XML node and reads the collection of notes
        //from *it*.
        public colNotes(XmlNode xmlNotesNode)
        {
            try
            {
                // The count is only printed; the loop below adds however many CDPNote nodes are
                // found.
                int iNoteCount = int.Parse(xmlNotesNode.SelectSingleNode("CDPNoteCount").InnerText);

                Console.Write("XX1236 There are "+ iNoteCount.ToString() + " notes in the model file.");

                // The leading "//" makes XPath search the whole owning document, not just the
                // descendants of xmlNotesNode.
                XmlNodeList xmlL = xmlNotesNode.SelectNodes("//CDPNote");

                foreach (XmlNode n in xmlL)
                {
                    clsNote junk = new clsNote(n);
                    // Stops at the first note that fails to load, keeping the notes already added.
                    if (junk.error.ErrorNumber != 0)
                    {
                        this.error = junk.error;
                        break;
                    }

                    MyListOfNotes.Add(junk);
                }
            }
            catch (Exception e)
            {
                // A missing CDPNoteCount node or non-numeric text lands here; notes added before
                // the exception stay in the list.
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercXmlLoadNoteError2P, e.TargetSite.ToString(), e.Message);
                return;
            }
        }
        #endregion
        #region collection methods
        public int AddNote(string sNote)
        {
            // A null sNote throws here, because Trim is called on it.
            if (sNote.Trim().Length == 0) return 0;

            clsNote n = new clsNote(sNote);
            MyListOfNotes.Add(n);
            // The new note is already in the list, so it counts towards Max. With existing handles
            // 1 and 2 and a new note starting at or below 2, its handle becomes 3.
            return n.NoteHandle = MyListOfNotes.Max(x => x.NoteHandle) + 1;
        }
        public int AddNote(string sQuestion, string sXID, string sNote)
        {
            // Returns 0 only when all three strings are blank, and the non-short-circuit & trims
            // all of them.
            if (sNote.Trim().Length == 0 & sQuestion.Trim().Length == 0 & sXID.Trim().Length == 0) return 0;

            clsNote n = new clsNote(sQuestion, sXID, sNote);
            MyListOfNotes.Add(n);
            return n.NoteHandle = MyListOfNotes.Max(x => x.NoteHandle) + 1;
        }
        public int AddNote(string sNote, int iNoteHandle)
        {   //Adds or updates a note.
            //If data is invalid, just returns handle of null note.

            if (sNote.Trim().Length == 0 | iNoteHandle < 0) return 0;

            // A positive handle with no match does not keep that number; the note gets a fresh
            // handle instead.
            clsNote n = MyListOfNotes.Find(x => x.NoteHandle == iNoteHandle);
            if (n != null)         //has a note already update the text
            { n.Note = sNote; return iNoteHandle; }
            else
            {                       //needs a new note

                n = new clsNote(sNote);
                MyListOfNotes.Add(n);
                return n.NoteHandle = MyListOfNotes.Max(x => x.NoteHandle) + 1;
            }
        }

        public clsNote GetNote( int iNoteHandle )
        {
		    clsNote note = new clsNote(); 
		    if (iNoteHandle!=0) {
                try
                {
                    // List.Find returns null for an unknown nonzero handle, so callers can get
                    // null rather than the empty note.
                    note = MyListOfNotes.Find(x => x.NoteHandle == iNoteHandle);
                }
                catch (Exception e)
                {
                    error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercDatastructListFindFailEx1S, e, iNoteHandle.ToString());
                }
            }
		    return note;
	    }
        public int AddNote(string sQuestion, string sXID, string sNote, int iNoteHandle)
        {   //Adds or updates a note.
            //If data is invalid, just returns handle of null note.

            if ((sNote.Trim().Length == 0 & sQuestion.Trim().Length == 0 & sXID.Trim().Length == 0) | iNoteHandle < 0) return 0;

            clsNote n = MyListOfNotes.Find(x => x.NoteHandle == iNoteHandle);
            if (n != null)         //has a note already update the text
            { n.Note = sNote; n.Question = sQuestion; n.XID = sXID; return iNoteHandle; }
            else
            {                       //needs a new note

                n = new clsNote(sQuestion, sXID, sNote);
                MyListOfNotes.Add(n);
                return n.NoteHandle = MyListOfNotes.Max(x => x.NoteHandle) + 1;
            }
        }

        #endregion
    }
}
