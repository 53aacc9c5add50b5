/*
 * Converts topics and notes between engine nodes and the NetWeaver 1 text script by way of
 * DLegacyStream. ReadNode fills an existing node. Most topic attributes are set directly, and
 * every other keyword becomes a network child that ReadNetworkNode builds recursively until the
 * matching ")". Names in link, slot and arg become unbound proxies queued in stream.Hangers. A
 * group's own (link goal) has to name an object that DLegacyStream.currKnowledgeBase already
 * knows. WriteNode puts each topic attribute on its own indented line and each child network on
 * one line, with numbers in invariant culture so that they read back unchanged.
 */
using System;
using System.Globalization;
using System.Linq;

namespace NetWeaver2.Engine
{
    /**
     *  Reading and writing of nodes in the NetWeaver 1 text script.
     *
     *  A topic is "(var|cvar|goal|group "name" attributes network)"; attributes are (comment hint),
     *  (definition|explanation|citation|assumptions text), (txt key title text), (ignore 1), (cignore 1),
     *  (require 1), (forced x), (alias a), (choices c ...), (data x).  A network node is "(keyword args)",
     *  with (weight w) among its arguments; topics are named by (link goal), (slot group) and (arg variable);
     *  (const x) or (const "name") is a constant, (curve input (pair x y) ...) a fuzzy curve,
     *  (switch (arg v) (farg operator value network) ...) a switch.  A note is (note key text).
     */
    internal static class DLegacyIO
    {
        /// <summary>
        /// Expects the topic or note name in ReadBuffer, as FindKeyWord leaves it, and ends after
        /// consuming the item's closing ")". If the buffer is empty because a parenthesis comes
        /// next, the node keeps its current name.
        /// </summary>
        public static void ReadNode(DNode node, DLegacyStream stream)
        {
            if (node is DNoteNode note)
            {
                note.SetName(stream.ReadBuffer);
                stream.ReadMore();
                note.itsNote = stream.ReadBuffer;
                stream.SkipToEnd();
                return;
            }

            DBossNode topic = (DBossNode)node;
            if (stream.ReadBuffer.Length > 0)
                topic.SetName(stream.ReadBuffer);

            NW_LegacyCodes code;
            // Each pass enters one "(keyword" with its first atom in ReadBuffer. _END is the
            // topic's own ")".
            while ((code = stream.FindKeyWord()) != NW_LegacyCodes._END)
            {
                string atom = stream.ReadBuffer;
                switch (code)
                {
                    case NW_LegacyCodes._NAME: topic.SetName(atom); break;
                    case NW_LegacyCodes._COMMENT: topic.SetHint(atom); break;
                    case NW_LegacyCodes._DEFINITION:
                    case NW_LegacyCodes._EXPLANATION:
                    case NW_LegacyCodes._CITATION:
                    case NW_LegacyCodes._ASSUMPTIONS:
                        // The keyword is both key and title, with the first letter capitalised:
                        // "definition" becomes key "definition", title "Definition".
                        string key = DLegacyStream.KeyWord(code);
                        topic.SetDoc(key, char.ToUpper(key[0]) + key.Substring(1), atom, "", null);
                        break;
                    case NW_LegacyCodes._TXT:
                        // In (txt key title text) the key is already in atom, and two more reads
                        // fetch the title and the text.
                        stream.ReadMore();
                        string title = stream.ReadBuffer;
                        stream.ReadMore();
                        topic.SetDoc(atom, title, stream.ReadBuffer, "", null);
                        break;
                    // Any value other than "0" sets the flag, so "1" and "yes" both do.
                    case NW_LegacyCodes._IGNORE: topic.PersistentIgnore = atom != "0"; break;
                    case NW_LegacyCodes._CIGNORE: topic.ConditionalIgnore = atom != "0"; break;
                    case NW_LegacyCodes._REQUIRE: topic.Required = atom != "0"; break;
                    case NW_LegacyCodes._FORCED: topic.ForceValue(Number(atom, stream)); break;
                    case NW_LegacyCodes._ALIAS: topic.DbLink.alias = atom; break;
                    // Every atom up to the next parenthesis becomes a choice. The cast requires a
                    // variable topic.
                    case NW_LegacyCodes._CHOICES:
                        while (stream.ReadBuffer.Length > 0)
                        {
                            ((DVarNode)topic).AddChoice(Datum(stream));
                            stream.ReadMore();
                        }
                        break;
                    case NW_LegacyCodes._DATA:
                        ((DVarNode)topic).SetValue(Datum(stream));
                        break;
                    // The goal must already exist, since it is looked up by name rather than
                    // proxied. Only (weight w) inside the link counts, and other sub-items are
                    // skipped. The inner loop consumes the link's ")", so continue bypasses
                    // SkipToEnd.
                    case NW_LegacyCodes._LINK when topic is DGoalGroupNode:
                        DNode goal = topic.AddChild(DLegacyStream.currKnowledgeBase.GetNamedObject(atom) ?? throw new FormatException("Unknown goal '" + atom + "' at line " + stream.LineNumber));
                        while ((code = stream.FindKeyWord()) != NW_LegacyCodes._END)
                        {
                            if (code == NW_LegacyCodes._WEIGHT)
                                goal.Weight = Number(stream.ReadBuffer, stream);
                            stream.SkipToEnd();
                        }
                        continue;
                    // Bookkeeping attributes are read past and dropped.
                    case NW_LegacyCodes._CLASS:
                    case NW_LegacyCodes._CREATED:
                    case NW_LegacyCodes._MODIFIED:
                    case NW_LegacyCodes._DEFAULTS:
                    case NW_LegacyCodes._DOMAINSRC:
                        break;
                    default:
                        // ReadNetworkNode consumes up to its own ")", so SkipToEnd must not run
                        // again.
                        topic.AddChild(ReadNetworkNode(code, stream));
                        continue;
                }
                // Discards what is left in the attribute and its ")".
                stream.SkipToEnd();
            }
        }

        /// <summary>
        /// Invariant culture reads "0.5" the same on every locale, and NumberStyles.Float also
        /// accepts "1e3".
        /// </summary>
        private static double Number(string atom, DLegacyStream stream)
        {
            if (!double.TryParse(atom, NumberStyles.Float, CultureInfo.InvariantCulture, out double x))
                throw new FormatException("Number expected instead of '" + atom + "' at line " + stream.LineNumber);
            return x;
        }

        /// <summary>
        /// A quoted "5" stays a string choice and an unquoted 5 becomes a number. Both get the EQ
        /// operator.
        /// </summary>
        private static DChoiceItem Datum(DLegacyStream stream)
        {
            if (stream.Quoted)
                return new DChoiceItem(stream.ReadBuffer, "", "", false, NW_ArgumentOperators.EQ, false);
            return new DChoiceItem(Number(stream.ReadBuffer, stream), "", "", NW_ArgumentOperators.EQ);
        }

        /// <summary>
        /// Builds the node for the keyword, then reads children recursively until its ")". Loose
        /// atoms between children are skipped by FindKeyWord, so "(and 3 (arg \"x\"))" ignores the
        /// 3.
        /// </summary>
        private static DNode ReadNetworkNode(NW_LegacyCodes code, DLegacyStream stream)
        {
            DKnowledgeBase kb = DLegacyStream.currKnowledgeBase;
            string atom = stream.ReadBuffer;
            DNode node;
            switch (code)
            {
                case NW_LegacyCodes._AND: node = new DAndNode(); break;
                case NW_LegacyCodes._OR: node = new DOrNode(); break;
                case NW_LegacyCodes._NOT: node = new DNotNode(); break;
                case NW_LegacyCodes._XOR: node = new DXorNode(); break;
                case NW_LegacyCodes._UNION: node = new DUnionNode(); break;
                case NW_LegacyCodes._SOR: node = new DSorNode(); break;
                case NW_LegacyCodes._LT: node = new DLTNode(); break;
                case NW_LegacyCodes._LE: node = new DLENode(); break;
                case NW_LegacyCodes._EQ:
                // "=" and "==" both read as equals, and writing always produces "=".
                case NW_LegacyCodes._EQQ: node = new DEqualsNode(); break;
                case NW_LegacyCodes._NEQ: node = new DNotEqualsNode(); break;
                case NW_LegacyCodes._GE: node = new DGENode(); break;
                case NW_LegacyCodes._GT: node = new DGTNode(); break;
                case NW_LegacyCodes._ADD: node = new DAddNode(); break;
                case NW_LegacyCodes._SUB: node = new DSubNode(); break;
                case NW_LegacyCodes._MULT:
                case NW_LegacyCodes._MULT2: node = new DMultNode(); break;
                case NW_LegacyCodes._DIV: node = new DDivNode(); break;
                case NW_LegacyCodes._IF: node = new DIfNode(); break;
                case NW_LegacyCodes._SWITCH: node = new DSwitchNode(); break;
                case NW_LegacyCodes._CURVE: node = new DFuzzyCurveNode(); break;
                case NW_LegacyCodes._NULL: node = new DUndeterminedNode(); break;
                case NW_LegacyCodes._PAIR:
                    // For (pair x y), x is already in atom and one more read gives y.
                    stream.ReadMore();
                    node = new DCoordinatePairNode(Number(atom, stream), Number(stream.ReadBuffer, stream));
                    break;
                case NW_LegacyCodes._CONST:
                    // A quoted constant is kept by name with value 0, and an unquoted one as a
                    // number with an empty name. WriteNetworkNode tells them apart by
                    // ConstantName.
                    node = stream.Quoted ? new DKNode(kb, atom, 0) : new DKNode(kb, "", Number(atom, stream));
                    break;
                case NW_LegacyCodes._FARG:
                    // The operator text must match an NW_ArgumentOperators name as Enum.TryParse
                    // reads it, which is the form WriteNetworkNode writes.
                    if (!Enum.TryParse(atom, out NW_ArgumentOperators op))
                        throw new FormatException("Unknown operator '" + atom + "' at line " + stream.LineNumber);
                    stream.ReadMore();
                    DChoiceItem value = Datum(stream);
                    value.Operator = op;
                    node = new DCaseArgNode(value);
                    break;
                case NW_LegacyCodes._LINK:
                case NW_LegacyCodes._SLOT:
                case NW_LegacyCodes._ARG:
                    // Proxies start with a null target and keep only PendingName, so they can name
                    // topics defined later in the script once Hangers is processed.
                    DProxyNode proxy = code == NW_LegacyCodes._LINK ? new DGoalHolderNode(null) : code == NW_LegacyCodes._SLOT ? new DGroupHolderNode(null) : new DVarHolderNode(null);
                    proxy.PendingName = atom;
                    stream.Hangers.Add(proxy);
                    node = proxy;
                    break;
                default:
                    // code.ToString() already has one underscore, so _ABS turns into "__ABS". Only
                    // function codes from __ABS to __ROUND are accepted, and anything else, such
                    // as a topic attribute inside a network, fails here.
                    if (!Enum.TryParse("_" + code, out NW_NodeCodes funcCode) || funcCode < NW_NodeCodes.__ABS || funcCode > NW_NodeCodes.__ROUND)
                        throw new FormatException("'" + DLegacyStream.KeyWord(code) + "' out of place at line " + stream.LineNumber);
                    node = new DFuncNode(funcCode);
                    break;
            }

            // Keywords other than weight are child nodes. A weight item is read and its ")"
            // skipped.
            while ((code = stream.FindKeyWord()) != NW_LegacyCodes._END)
            {
                if (code != NW_LegacyCodes._WEIGHT)
                {
                    node.AddChild(ReadNetworkNode(code, stream));
                    continue;
                }
                node.Weight = Number(stream.ReadBuffer, stream);
                stream.SkipToEnd();
            }
            return node;
        }

        /// <summary>
        /// The comment line is written even for an empty hint. Every document, including those read
        /// from definition or citation, is written as (txt key title text); language and flags are
        /// dropped.
        /// </summary>
        public static void WriteNode(DNode node, DLegacyStream stream)
        {
            DBossNode topic = (DBossNode)node;
            stream.WriteEOL();
            stream.WriteString("(" + DLegacyStream.KeyWord(TopicCode(topic)) + " " + DLegacyStream.Quote(topic.GetName()));
            Attribute(stream, NW_LegacyCodes._COMMENT, DLegacyStream.Quote(topic.GetHint()));
            for (int i = 0; i < topic.DocCount(); i++)
            {
                var doc = topic.GetDoc(i);
                stream.WriteEOL();
                stream.WriteString("  (txt " + DLegacyStream.Quote(doc.Key) + " " + DLegacyStream.Quote(doc.Translated.Title) + " " + DLegacyStream.Quote(doc.Translated.Text) + ")");
            }
            if (topic.PersistentIgnore)
                Attribute(stream, NW_LegacyCodes._IGNORE, "1");
            if (topic.ConditionalIgnore)
                Attribute(stream, NW_LegacyCodes._CIGNORE, "1");
            if (topic.Required)
                Attribute(stream, NW_LegacyCodes._REQUIRE, "1");
            // Forced reports whether a forced value exists and gives it through forced.
            if (topic.Forced(out double forced))
                Attribute(stream, NW_LegacyCodes._FORCED, Number(forced));
            if (!string.IsNullOrEmpty(topic.DbLink.alias))
                Attribute(stream, NW_LegacyCodes._ALIAS, DLegacyStream.Quote(topic.DbLink.alias));
            if (topic is DVarNode v)
            {
                if (v.ChoicesCount() > 0)
                    Attribute(stream, NW_LegacyCodes._CHOICES, string.Join(" ", Enumerable.Range(0, v.ChoicesCount()).Select(i => Datum(v.GetChoice(i)))));
                if (v.GetValue() != null)
                    Attribute(stream, NW_LegacyCodes._DATA, Datum(v.GetValue()));
            }

            for (int i = 0; i < topic.ChildrenCount(); i++)
            {
                stream.WriteEOL();
                stream.WriteString("  ");
                WriteNetworkNode(topic.GetChild(i), stream);
            }
            stream.WriteString(")");
            stream.WriteEOL();
        }

        /// <summary>
        /// Any class other than group, goal and cvar is written as var.
        /// </summary>
        private static NW_LegacyCodes TopicCode(DBossNode topic)
        {
            switch (topic.ClassID())
            {
                case NW_NodeCodes.__GROUP: return NW_LegacyCodes._GROUP;
                case NW_NodeCodes.__GOAL: return NW_LegacyCodes._GOAL;
                case NW_NodeCodes.__CVAR: return NW_LegacyCodes._CVAR;
                default: return NW_LegacyCodes._VAR;
            }
        }

        private static void Attribute(DLegacyStream stream, NW_LegacyCodes code, string value)
        {
            stream.WriteEOL();
            stream.WriteString("  (" + DLegacyStream.KeyWord(code) + " " + value + ")");
        }

        /// <summary>
        /// "R" writes enough digits for Number(atom, stream) to read back the same double, for
        /// example 0.1 as "0.1".
        /// </summary>
        private static string Number(double x)
        {
            return x.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The numeric use flag decides between a bare number and a quoted string, which is the
        /// Quoted distinction the reader uses.
        /// </summary>
        private static string Datum(DChoiceItem c)
        {
            return c.Use == NW_UseFlags.use_numeric ? Number(c.AsFloat()) : DLegacyStream.Quote(c.AsString());
        }

        /// <summary>
        /// Cases are tested in order, so a node matching several types gets the first head. Topics
        /// met as children are written only as slot, link or arg references by name.
        /// </summary>
        private static void WriteNetworkNode(DNode node, DLegacyStream stream)
        {
            string head;
            switch (node)
            {
                case DGoalGroupNode group: head = "slot " + DLegacyStream.Quote(group.GetName()); break;
                case DGoalNode goal: head = "link " + DLegacyStream.Quote(goal.GetName()); break;
                case DBossNode topic: head = "arg " + DLegacyStream.Quote(topic.GetName()); break;
                case DGoalHolderNode _: head = "link " + DLegacyStream.Quote(node.GetName()); break;
                case DGroupHolderNode _: head = "slot " + DLegacyStream.Quote(node.GetName()); break;
                case DProxyNode _: head = "arg " + DLegacyStream.Quote(node.GetName()); break;
                case DKNode k: head = "const " + (k.ConstantName.Length > 0 ? DLegacyStream.Quote(k.ConstantName) : Number(k.Evaluate())); break;
                // A plain constant of 0 is written as "null", which reads back as a
                // DUndeterminedNode rather than a constant.
                case DConstantNode c: head = c.Evaluate() == 0 ? "null" : "const " + Number(c.Evaluate()); break;
                case DCoordinatePairNode p: head = "pair " + Number(p.X) + " " + Number(p.Y); break;
                case DCaseArgNode a: head = "farg " + a.Case.Operator + " " + Datum(a.Case); break;
                case DFuncNode f:
                    // Dropping one underscore turns "__ABS" into "_ABS". A function with no
                    // matching legacy code cannot be written.
                    if (!Enum.TryParse(f.fFuncCode.ToString().Substring(1), out NW_LegacyCodes fc))
                        throw new FormatException(f.GetName() + " cannot be written to a NetWeaver 1 script");
                    head = DLegacyStream.KeyWord(fc);
                    break;
                default: head = DLegacyStream.KeyWord(LegacyCode(node.ClassID())); break;
            }

            stream.WriteString("(" + head);
            // A weight of 1 is left out.
            if (node.Weight != 1)
                stream.WriteString(" (weight " + Number(node.Weight) + ")");
            // A referenced topic's own network is written where that topic is written, not inside
            // the reference.
            if (!(node is DBossNode))
                for (int i = 0; i < node.ChildrenCount(); i++)
                {
                    stream.WriteString(" ");
                    WriteNetworkNode(node.GetChild(i), stream);
                }
            stream.WriteString(")");
        }

        /// <summary>
        /// Apart from the three renamed codes, the legacy code is the node code minus one
        /// underscore, so __AND gives _AND. Enum.Parse throws when no such legacy code exists.
        /// </summary>
        private static NW_LegacyCodes LegacyCode(NW_NodeCodes code)
        {
            switch (code)
            {
                case NW_NodeCodes.__EQUALS: return NW_LegacyCodes._EQ;
                case NW_NodeCodes.__NOTEQUALS: return NW_LegacyCodes._NEQ;
                case NW_NodeCodes.__FCURVE: return NW_LegacyCodes._CURVE;
                default: return Enum.Parse<NW_LegacyCodes>(code.ToString().Substring(1));
            }
        }
    }
}
