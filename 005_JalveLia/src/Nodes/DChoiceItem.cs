/*
 * Holds one datum or choice as either a number or a text, with Use recording how to read it.
 * SetValue switches between the two forms, AsBoolean, AsFloat and AsString convert according to
 * Use, and Double.MaxValue stands for no number. Matches compares a datum against this choice
 * under the choice's operator, numerically when the choice is numeric and as text otherwise.
 */
using System;
using System.Globalization;
using System.IO;
using NWEng_dotNET_core.JalveLia.Stream;
using static JalveLia.DotNetHelpers.SysUtils;

namespace NetWeaver2.Engine
{
    /**
     *  class DChoiceItem
     *
     *  A datum or a choice of a variable: a number or a text (true/false texts are booleans),
     *  with a hint, units and the operator it is compared with when it is the case of a SWITCH.
     */
    public class DChoiceItem
    {
        private string fText;
        /// <summary>
        /// Double.MaxValue while the item holds text; fText is empty while it holds a number.
        /// </summary>
        private double fNumber;

        public DChoiceItem(double aValue, string aHint, string aUnits, NW_ArgumentOperators anOperator)
        {
            fNumber = aValue;
            fText = "";
            Hint = aHint ?? "";
            Units = aUnits ?? "";
            Operator = anOperator;
            Use = NW_UseFlags.use_numeric;
        }

        public DChoiceItem(string aText, string aHint, string aUnits, bool caseSensitive, NW_ArgumentOperators anOperator, bool isConstant)
        {
            Hint = aHint ?? "";
            Units = aUnits ?? "";
            Operator = anOperator;
            SetValue(aText);
            // The case-sensitive flag is applied only to plain text, so "true" stays use_boolean
            // even with caseSensitive set; isConstant then overrides either.
            if (Use == NW_UseFlags.use_unknown && caseSensitive)
                Use = NW_UseFlags.use_case_sensitive;
            if (isConstant)
                Use = NW_UseFlags.use_constant;
        }

        private DChoiceItem()
        {
        }

        public string Hint { get; set; }

        public string Units { get; set; }

        public NW_ArgumentOperators Operator { get; set; }

        public NW_UseFlags Use { get; private set; }

        public void SetValue(double x)
        {
            fNumber = x;
            fText = "";
            Use = NW_UseFlags.use_numeric;
        }

        public void SetValue(string s)
        {
            fText = s ?? "";
            fNumber = Double.MaxValue;
            // Text "true" or "false" is marked boolean; any other text, numeric-looking or not,
            // stays use_unknown and is parsed only when AsFloat is called.
            if (SameText(fText, "true") || SameText(fText, "false"))
                Use = NW_UseFlags.use_boolean;
            else
                Use = NW_UseFlags.use_unknown;
        }

        public bool AsBoolean()
        {
            switch (Use)
            {
                case NW_UseFlags.use_numeric:
                case NW_UseFlags.use_numeric_boolean:
                    // Both 0 and the Double.MaxValue marker count as false; any other number,
                    // negative ones included, is true.
                    return fNumber != 0 && fNumber != Double.MaxValue;
                default:
                    // Texts "true" and "yes" are true; "false" and every other text are false.
                    return SameText(fText, "true") || SameText(fText, "yes");
            }
        }

        /// <summary>
        /// The datum as a number: booleans are 1 and 0, texts that are no number are Double.MaxValue.
        /// </summary>
        public double AsFloat()
        {
            switch (Use)
            {
                case NW_UseFlags.use_numeric:
                case NW_UseFlags.use_numeric_boolean:
                    return fNumber;
                case NW_UseFlags.use_boolean:
                    return AsBoolean() ? 1 : 0;
                default:
                    // Invariant culture, no thousands separators: "3.5" gives 3.5, while "3,5" or
                    // "oak" give Double.MaxValue. Case-sensitive, constant and unknown texts all
                    // take this path.
                    return double.TryParse(fText, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ? x : Double.MaxValue;
            }
        }

        public string AsString()
        {
            switch (Use)
            {
                case NW_UseFlags.use_numeric:
                    return FloatToStr(fNumber);
                case NW_UseFlags.use_numeric_boolean:
                case NW_UseFlags.use_boolean:
                    return AsBoolean() ? "true" : "false";
                default:
                    return fText;
            }
        }

        public string AsStringWithHint()
        {
            return Hint.Length == 0 ? AsString() : AsString() + " (" + Hint + ")";
        }

        /// <summary>
        /// True when the datum satisfies this choice under its operator.
        /// </summary>
        public bool Matches(DChoiceItem datum)
        {
            if (datum == null)
                return false;

            int cmp;
            if (Use == NW_UseFlags.use_numeric)
            {
                double x = datum.AsFloat();
                // A datum with no number never matches a numeric choice, not even under NE.
                if (x == Double.MaxValue)
                    return false;
                // cmp is the datum relative to the choice, so LT means datum below choice: choice
                // 10 under LT matches datum 7, as 7.CompareTo(10) is negative.
                cmp = x.CompareTo(fNumber);
            }
            else
            {
                // Only use_case_sensitive compares with case; boolean, unknown and constant texts
                // ignore case, and a boolean choice compares its "true" or "false" text.
                StringComparison how = Use == NW_UseFlags.use_case_sensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                if (Operator == NW_ArgumentOperators.CONTAINS)
                    return datum.AsString().IndexOf(AsString(), how) >= 0;
                cmp = string.Compare(datum.AsString(), AsString(), how);
            }

            switch (Operator)
            {
                case NW_ArgumentOperators.LT: return cmp < 0;
                case NW_ArgumentOperators.LE: return cmp <= 0;
                case NW_ArgumentOperators.GE: return cmp >= 0;
                case NW_ArgumentOperators.GT: return cmp > 0;
                case NW_ArgumentOperators.NE: return cmp != 0;
                // EQ and every other operator fall here, so CONTAINS on a numeric choice tests
                // equality.
                default: return cmp == 0;
            }
        }

        public static DChoiceItem ReadFromStream(Stream stream)
        {
            DChoiceItem c = new DChoiceItem();
            // Use is taken as stored, not reclassified by SetValue, so flags such as use_constant
            // or use_case_sensitive survive a round trip.
            c.Use = (NW_UseFlags)stream.ReadInt();
            c.Operator = (NW_ArgumentOperators)stream.ReadInt();
            c.fNumber = stream.ReadDouble();
            c.fText = stream.ReadString();
            c.Hint = stream.ReadString();
            c.Units = stream.ReadString();
            return c;
        }

        public void SaveToStream(Stream stream)
        {
            // Same field order as ReadFromStream reads them.
            stream.WriteInt((int)Use);
            stream.WriteInt((int)Operator);
            stream.WriteDouble(fNumber);
            stream.WriteString(fText);
            stream.WriteString(Hint);
            stream.WriteString(Units);
        }
    }
}
