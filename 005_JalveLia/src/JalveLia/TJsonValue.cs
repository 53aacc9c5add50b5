/*
 * Holds one JSON node, which is null, a boolean, a number, a string, an array or an object, and
 * can parse and emit JSON text. The setters and the Fields and AsArray accessors reset the node
 * through Clear when they change its kind, so switching kind discards earlier content. Parsing is
 * recursive descent over a StringBuilder with a shared position index. ParseJSON finds the first
 * '{' and calls ParseJsonObject2, which recurses through ParseJsonValue2 and ParseJsonArray2, each
 * step moving idx past what it consumed. Emission walks the tree recursively through EmitJSON,
 * writing a comma after every member except the last.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace JalveLia.Types
{
  public class TJsonValue
  {
    /// <summary>
    /// Indent unit; it is added once per nesting level when building the tabs string for pretty
    /// output.
    /// </summary>
    private const string tab = "  ";
    /// <summary>
    /// Fixed culture so numbers are written and parsed with '.' as the decimal separator whatever
    /// the thread culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo fCultureInfo = new System.Globalization.CultureInfo("en-US");

    #region fields

    /// <summary>
    /// Non-null only while the node is an object; Clear drops it and GetFields recreates it.
    /// </summary>
    private Dictionary<string, TJsonValue> fFields;

    /// <summary>
    /// Non-null only while the node is an array; IsArray tests this reference rather than
    /// fValueType.
    /// </summary>
    private List<TJsonValue> fItems;

    /// <summary>
    /// Text payload for strings; GetAsBoolean also compares it against "true" and "false".
    /// </summary>
    private string fValue;
    private TJsonValueTypes fValueType;
    /// <summary>
    /// Numeric payload for numbers, and 0 or 1 for booleans; NaN whenever the node holds neither.
    /// </summary>
    private double fValueX;

    #endregion fields

    public TJsonValue()
    {
      fItems = null;
      fFields = null;
      fValue = "";
      fValueX = Double.NaN;
      fValueType = TJsonValueTypes.jvNull;
    }

    public List<TJsonValue> AsArray { get => GetAsArray(); }

    public bool AsBoolean { get => GetAsBoolean(); set => SetAsBoolean(value); }

    public string AsEscapedString
    {
      // Strings are quoted and escaped by JsonEncodedText, numbers use the round-trip "R" format
      // in en-US, and booleans reuse AsString; objects, arrays and null all yield "null", so
      // containers are never written through this path.
      get => IsString() ? "\"" + System.Text.Json.JsonEncodedText.Encode(fValue) + "\"" : IsNumber() ? fValueX.ToString("R", fCultureInfo) : IsBoolean() ? AsString : "null";

      // The setter decodes backslash escapes through SetAsEscapedString before storing the text.
      set => SetAsEscapedString(value);
    }

    public double AsFloat { get => GetAsFloat(); set => SetAsFloat(value); }

    public int AsInteger { get => GetAsInteger(); set => SetAsInteger(value); }

    public string AsString { get => GetAsString(); set => SetAsString(value); }

    public Dictionary<string, TJsonValue> Fields { get => GetFields(); }

    /// <summary>
    /// Reading a missing key adds a new null child and returns it; both get and set turn a
    /// non-object node into an empty object first.
    /// </summary>
    public TJsonValue this[string key]
    {
      get => GetValue(key);
      set => SetValue(key, value);
    }

    /// <summary>
    /// Turns a non-array node into an empty array first, so indexing a scalar then throws for any
    /// index.
    /// </summary>
    public TJsonValue this[int key]
    {
      get => GetItem(key);
    }

    /// <summary>
    /// Reading AsArray converts this node into an array if it is not one already. An empty string
    /// produces a null element, because SetAsString maps "" to null.
    /// </summary>
    public TJsonValue Append(string s)
    {
      TJsonValue value = new TJsonValue();
      value.AsString = s;
      AsArray.Add(value);
      return value;
    }

    public TJsonValue Append(double x)
    {
      TJsonValue value = new TJsonValue();
      value.AsFloat = x;
      AsArray.Add(value);
      return value;
    }

    public TJsonValue Append(int i)
    {
      TJsonValue value = new TJsonValue();
      value.AsInteger = i;
      AsArray.Add(value);
      return value;
    }

    public TJsonValue Append(bool b)
    {
      TJsonValue value = new TJsonValue();
      value.AsBoolean = b;
      AsArray.Add(value);
      return value;
    }

    /// <summary>
    /// Adds the given instance itself, not a copy, so later changes to v show up inside this array.
    /// </summary>
    public TJsonValue Append(TJsonValue v)
    {
      TJsonValue value = v;
      AsArray.Add(value);
      return value;
    }

    /// <summary>
    /// Sets the node back to null; it is the common reset step used before every change of kind.
    /// </summary>
    private void Clear()
    {
      fValue = "";
      fValueX = Double.NaN;
      fValueType = TJsonValueTypes.jvNull;
      if (fFields != null)
        fFields = null;

      if (fItems != null)
        fItems = null;
    }

    /// <summary>
    /// Starts with isFinalItemInList true so the top-level value gets no trailing comma.
    /// </summary>
    public string EmitJSON()
    {
      string result;
      var sb = new StringBuilder(4096);
      EmitJSON(ref sb, false, "", true);
      result = sb.ToString();
      return result;
    }

    /// <summary>
    /// Containers get a deeper tabs string; scalars are written through AsEscapedString and
    /// followed by a comma unless they are last in their parent.
    /// </summary>
    public void EmitJSON(ref StringBuilder sb, bool pretty, string tabs, bool isFinalItemInList)
    {
      if (IsObject())
      {
        EmitJsonAsObject(tabs + tab, pretty, isFinalItemInList, ref sb);
      }
      else if (IsArray())
      {
        EmitJsonAsArray(tabs + tab, pretty, isFinalItemInList, ref sb);
      }
      else
      {
        sb.Append(this.AsEscapedString);
        MaybeAddComma(isFinalItemInList, pretty, ref sb);
      }
    }

    /// <summary>
    /// Writes "," after a non-final member, or ", " in pretty mode; writes nothing for the final
    /// one.
    /// </summary>
    public static void MaybeAddComma(bool isFinalItemInList, bool pretty, ref StringBuilder sb)
    {
      if (!isFinalItemInList)
      {
        sb.Append(',');
        if (pretty)
          sb.Append(' ');
      }
    }

    /// <summary>
    /// The counter i marks the last field (i == n) so it gets no comma; an empty object emits "{}".
    /// In pretty mode a newline and indent follow the closing brace.
    /// </summary>
    public void EmitJsonAsObject(string tabs, bool pretty, bool isFinalItemInList, ref StringBuilder sb)
    {
      sb.Append('{');
      int i = 0;
      var n = fFields.Count;
      foreach (string key in fFields.Keys)
      {
        i++;
        sb.Append("\"" + key + "\":");
        fFields[key].EmitJSON(ref sb, pretty, tabs + tab, i == n);
      }

      sb.Append('}');
      MaybeAddComma(isFinalItemInList, pretty, ref sb);
      if (pretty)
      {
        sb.AppendLine();
        sb.Append(tabs);
      }
    }

    /// <summary>
    /// In pretty mode the array starts on a new line one level deeper and has a space after '['.
    /// Element i is final when i == n - 1, so for three items only the first two get commas.
    /// </summary>
    public void EmitJsonAsArray(string tabs, bool pretty, bool isFinalItemInList, ref StringBuilder sb)
    {
      if (pretty)
      {
        sb.AppendLine();
        sb.Append(tabs + tab);
      }
      sb.Append('[');
      if (pretty) sb.Append(' ');
      var n = fItems.Count;
      for (int i = 0, _ = n; i < _; i++)
        fItems[i].EmitJSON(ref sb, pretty, tabs + tab, i == n - 1);

      sb.Append(']');
      MaybeAddComma(isFinalItemInList, pretty, ref sb);
      if (pretty)
      {
        sb.AppendLine();
        sb.Append(tabs);
      }
    }

    public string EmitPrettyJSON()
    {
      string result;
      var sb = new StringBuilder(4096);
      EmitJSON(ref sb, true, "", true);
      result = sb.ToString();
      return result;
    }

    /// <summary>
    /// The first call discards any scalar or object content; later calls return the same list, so
    /// callers can add to it directly.
    /// </summary>
    private List<TJsonValue> GetAsArray()
    {
      if (fItems == null)
      {
        Clear();
        fItems = new List<TJsonValue>();
        fValueType = TJsonValueTypes.jvArray;
      }
      return fItems;
    }

    private bool GetAsBoolean()
    {
      if (fValue == "true")
        return true;
      else if (fValue == "false")
        return false;
      else
        return !IsNull() && AsFloat != 0;
    }

    /// <summary>
    /// End of input means the index has reached or passed len.
    /// </summary>
    public static bool EOS2(int idx, int len)
    {
      return idx >= len;
    }

    public static bool EOS(int idx, int len)
    {
      return idx >= len;
    }

    /// <summary>
    /// Skips every character below '!', which covers space, tab, CR, LF and other control
    /// characters; it copies the builder to a string on each call.
    /// </summary>
    public static void EatWhiteSpace2(ref int idx, ref int len, ref StringBuilder sb)
    {
      string s = sb.ToString();
      while (!EOS2(idx, len) && s[idx] < '!')
        idx++;
    }

    public static void EatWhiteSpace(ref int idx, ref int len, ref StringBuilder sb)
    {
      string s = sb.ToString();
      while (!EOS(idx, len) && s[idx] < '!')
        idx++;
    }

    /// <summary>
    /// Reports the zero-based index as a one-based position, so idx 0 reads as position 1.
    /// </summary>
    public static void PostBadJsonException(int idx)
    {
      throw new System.Exception("Badly formatted JSON at position " + Convert.ToString((idx + 1)) + ".");
    }

    public static void PostBadJsonException2(int idx)
    {
      throw new System.Exception("Badly formatted JSON at position " + Convert.ToString((idx + 1)) + ".");
    }

    /// <summary>
    /// Collects characters until whitespace or a control character, ',', ']' or '}' is reached,
    /// moving the caller's idx. For "12.5]" it returns "12.5" and leaves idx on ']'.
    /// </summary>
    public static string StringToNextDelimiter2(ref int idx, int len, ref StringBuilder sb)
    {
      string s = sb.ToString();
      string result = string.Empty;
      while (!EOS2(idx, len) && s[idx] > ' ' && s[idx] != ',' && s[idx] != ']' && s[idx] != '}')
      {
        result += s[idx];
        idx++;
      }

      return result;
    }

    /// <summary>
    /// The token must be exactly "null"; "nul" or "nullx" throws.
    /// </summary>
    public static void ParseForNull2(ref int idx, int len, ref StringBuilder sb)
    {
      if (StringToNextDelimiter2(ref idx, len, ref sb) != "null")
        PostBadJsonException2(idx);
    }

    public static bool ParseForBoolean2(ref int idx, int len, ref StringBuilder sb)
    {
      bool result = default;

      string s = StringToNextDelimiter2(ref idx, len, ref sb);
      if (s == "true")
      {
        result = true;
      }
      else if (s == "false")
      {
        result = false;
      }
      else
      {
        result = false;
        PostBadJsonException2(idx);
      }

      return result;
    }

    /// <summary>
    /// Throws FormatException when the token is not a number in en-US form, for example a lone "-".
    /// </summary>
    public static double ParseForNumber2(ref int idx, int len, ref StringBuilder sb)
    {
      double result = Convert.ToDouble(StringToNextDelimiter2(ref idx, len, ref sb), fCultureInfo);
      return result;
    }

    /// <summary>
    /// Here idx is taken by value, so the scan position stays local to this call.
    /// </summary>
    public static string StringToNextDelimiter(int idx, int len, ref StringBuilder sb)
    {
      string s = sb.ToString();
      string result = string.Empty;
      while (!EOS(idx, len) && s[idx] > ' ' && s[idx] != ',' && s[idx] != ']' && s[idx] != '}')
      {
        result += s[idx];
        idx++;
      }

      return result;
    }

    public void ParseForNull(int idx, int len, ref StringBuilder sb)
    {
      if (StringToNextDelimiter(idx, len, ref sb) != "null")
        PostBadJsonException(idx);
    }

    public bool ParseForBoolean(int idx, int len, ref StringBuilder sb)
    {
      bool result = default;

      string s = StringToNextDelimiter(idx, len, ref sb);
      if (s == "true")
      {
        result = true;
      }
      else if (s == "false")
      {
        result = false;
      }
      else
      {
        result = false;
        PostBadJsonException(idx);
      }

      return result;
    }

    public double ParseForNumber(int idx, int len, ref StringBuilder sb)
    {
      double result = Convert.ToDouble(StringToNextDelimiter(idx, len, ref sb), fCultureInfo);
      return result;
    }

    /// <summary>
    /// Skips whitespace and requires an opening quote, then scans to the next quote that is not
    /// preceded by a backslash, jumping two characters at each backslash. The result is the raw
    /// text with escapes left in place: for "a\"b" it returns a\"b. The Min clamp keeps the scan
    /// inside the buffer, and a missing closing quote throws. idx ends just past the closing quote.
    /// </summary>
    public static string ParseForQuotedString2(ref int idx, int len, ref StringBuilder sb)
    {
      EatWhiteSpace2(ref idx, ref len, ref sb);

      if (sb[idx] != '\"')
        PostBadJsonException2(idx);

      idx++;
      int startIdx = idx;
      while (idx < len - 1 && sb[idx] != '\"')
        idx = sb[idx] == '\\' ? System.Math.Min(idx + 2, len - 1) : idx + 1;
      if (sb[idx] != '\"')
        PostBadJsonException2(idx);
      string result = sb.ToString(startIdx, idx - startIdx);
      idx++;
      return result;
    }

    /// <summary>
    /// Same scan as ParseForQuotedString2, using the instance whitespace helper.
    /// </summary>
    public string ParseForQuotedString(ref int idx, int len, ref StringBuilder sb)
    {
      EatWhiteSpace(ref idx, ref len, ref sb);

      if (sb[idx] != '\"')
        PostBadJsonException(idx);

      idx++;
      int startIdx = idx;
      while (idx < len - 1 && sb[idx] != '\"')
        idx = sb[idx] == '\\' ? System.Math.Min(idx + 2, len - 1) : idx + 1;
      if (sb[idx] != '\"')
        PostBadJsonException(idx);
      string result = sb.ToString(startIdx, idx - startIdx);
      idx++;
      return result;
    }

    /// <summary>
    /// Each child is added to the array before it is parsed, so a failure partway leaves the
    /// earlier elements in place. A comma after an element is consumed when present.
    /// </summary>
    public static void ParseJsonArray2(TJsonValue value, ref int idx, ref int len, ref StringBuilder sb)
    {
      EatWhiteSpace2(ref idx, ref len, ref sb);

      if (sb[idx] != '[')
        PostBadJsonException2(idx);

      idx++;
      EatWhiteSpace2(ref idx, ref len, ref sb);
      while (!EOS2(idx, len) && sb[idx] != ']')
      {
        var obj = new TJsonValue();
        value.AsArray.Add(obj);
        ParseJsonValue2(obj, ref idx, ref len, ref sb);
        EatWhiteSpace2(ref idx, ref len, ref sb);
        if (sb[idx] == ',')
        {
          idx++;
          EatWhiteSpace2(ref idx, ref len, ref sb);
        }
      }
      // After the closing bracket, trailing whitespace is skipped so the caller sees the next
      // token directly.
      if (sb[idx] == ']')
      {
        idx++;
        EatWhiteSpace2(ref idx, ref len, ref sb);
      }
      else
      {
        PostBadJsonException2(idx);
      }
    }

    public void ParseJsonArray(TJsonValue value, ref int idx, ref int len, ref StringBuilder sb)
    {
      EatWhiteSpace(ref idx, ref len, ref sb);

      if (sb[idx] != '[')
        PostBadJsonException(idx);

      idx++;
      EatWhiteSpace(ref idx, ref len, ref sb);
      while (!EOS(idx, len) && sb[idx] != ']')
      {
        var obj = new TJsonValue();
        value.AsArray.Add(obj);
        ParseJsonValue(obj, ref idx, ref len, ref sb);
        EatWhiteSpace(ref idx, ref len, ref sb);
        if (sb[idx] == ',')
        {
          idx++;
          EatWhiteSpace(ref idx, ref len, ref sb);
        }
      }
      if (sb[idx] == ']')
      {
        idx++;
        EatWhiteSpace(ref idx, ref len, ref sb);
      }
      else
      {
        PostBadJsonException(idx);
      }
    }

    /// <summary>
    /// Chooses the parser by the first non-blank character. Numbers, booleans and null use the
    /// static helpers that advance idx. Strings are read raw and then decoded by the
    /// AsEscapedString setter. The null case leaves value at its default null kind.
    /// </summary>
    public void ParseJsonValue(TJsonValue value, ref int idx, ref int len, ref StringBuilder sb)
    {
      EatWhiteSpace(ref idx, ref len, ref sb);
      if (EOS(idx, len)) PostBadJsonException(idx);
      switch (sb[idx])
      {
        case '-':
        case '0':
        case '1':
        case '2':
        case '3':
        case '4':
        case '5':
        case '6':
        case '7':
        case '8':
        case '9':
          value.AsFloat = ParseForNumber2(ref idx, len, ref sb);
          break;

        case 'f':
        case 't':
          value.AsBoolean = ParseForBoolean2(ref idx, len, ref sb);
          break;

        case 'n':
          ParseForNull2(ref idx, len, ref sb);
          break;

        case '\"':
          value.AsEscapedString = ParseForQuotedString(ref idx, len, ref sb);
          break;

        case '[':
          ParseJsonArray(value, ref idx, ref len, ref sb);
          break;

        case '{':
          ParseJsonObject(value, ref idx, ref len, ref sb);
          break;

        default:
          PostBadJsonException(idx);
          break;
      }
    }

    /// <summary>
    /// Static twin of ParseJsonValue; it uses only the "2" helpers and is the path that ParseJSON
    /// takes.
    /// </summary>
    public static void ParseJsonValue2(TJsonValue value, ref int idx, ref int len, ref StringBuilder sb)
    {
      EatWhiteSpace2(ref idx, ref len, ref sb);
      if (EOS2(idx, len)) PostBadJsonException2(idx);
      switch (sb[idx])
      {
        case '-':
        case '0':
        case '1':
        case '2':
        case '3':
        case '4':
        case '5':
        case '6':
        case '7':
        case '8':
        case '9':
          value.AsFloat = ParseForNumber2(ref idx, len, ref sb);
          break;

        case 'f':
        case 't':
          value.AsBoolean = ParseForBoolean2(ref idx, len, ref sb);
          break;

        case 'n':
          ParseForNull2(ref idx, len, ref sb);
          break;

        case '\"':
          value.AsEscapedString = ParseForQuotedString2(ref idx, len, ref sb);
          break;

        case '[':
          ParseJsonArray2(value, ref idx, ref len, ref sb);
          break;

        case '{':
          ParseJsonObject2(value, ref idx, ref len, ref sb);
          break;

        default:
          PostBadJsonException2(idx);
          break;
      }
    }

    /// <summary>
    /// Keys are kept raw, without escape decoding, and a duplicate key makes Dictionary.Add throw
    /// ArgumentException. Reading obj.Fields turns obj into an object if it is not one already.
    /// </summary>
    public static void ParseJsonObject2(TJsonValue obj, ref int idx, ref int len, ref StringBuilder sb)
    {
      EatWhiteSpace2(ref idx, ref len, ref sb);
      if (sb[idx] != '{')
        PostBadJsonException2(idx);

      idx++;
      EatWhiteSpace2(ref idx, ref len, ref sb);
      while (!EOS2(idx, len) && sb[idx] != '}')
      {
        string field = ParseForQuotedString2(ref idx, len, ref sb);
        EatWhiteSpace2(ref idx, ref len, ref sb);
        if (sb[idx] != ':')
          PostBadJsonException2(idx);

        idx++;
        var v = new TJsonValue();
        obj.Fields.Add(field, v);
        ParseJsonValue2(v, ref idx, ref len, ref sb);
        EatWhiteSpace2(ref idx, ref len, ref sb);
        if (sb[idx] == ',')
        {
          idx++;
          EatWhiteSpace2(ref idx, ref len, ref sb);
        }
      }
      if (sb[idx] == '}')
      {
        idx++;
        EatWhiteSpace2(ref idx, ref len, ref sb);
      }
      else
      {
        PostBadJsonException2(idx);
      }
    }

    /// <summary>
    /// Instance twin of ParseJsonObject2; it descends through ParseJsonValue.
    /// </summary>
    public void ParseJsonObject(TJsonValue obj, ref int idx, ref int len, ref StringBuilder sb)
    {
      EatWhiteSpace(ref idx, ref len, ref sb);
      if (sb[idx] != '{')
        PostBadJsonException(idx);

      idx++;
      EatWhiteSpace(ref idx, ref len, ref sb);
      while (!EOS(idx, len) && sb[idx] != '}')
      {
        string field = ParseForQuotedString(ref idx, len, ref sb);
        EatWhiteSpace(ref idx, ref len, ref sb);
        if (sb[idx] != ':')
          PostBadJsonException(idx);

        idx++;
        var v = new TJsonValue();
        obj.Fields.Add(field, v);
        ParseJsonValue(v, ref idx, ref len, ref sb);
        EatWhiteSpace(ref idx, ref len, ref sb);
        if (sb[idx] == ',')
        {
          idx++;
          EatWhiteSpace(ref idx, ref len, ref sb);
        }
      }
      if (sb[idx] == '}')
      {
        idx++;
        EatWhiteSpace(ref idx, ref len, ref sb);
      }
      else
      {
        PostBadJsonException(idx);
      }
    }

    /// <summary>
    /// Strings are parsed in en-US and booleans give 1 or 0; null, objects and arrays give NaN.
    /// </summary>
    private double GetAsFloat()
    {
      double result;
      if (fValueType == TJsonValueTypes.jvString)
        result = Convert.ToDouble(fValue, fCultureInfo);
      else if (fValueType == TJsonValueTypes.jvNumber || fValueType == TJsonValueTypes.jvBoolean)
        result = fValueX;
      else
        result = Double.NaN;
      return result;
    }

    /// <summary>
    /// Convert.ToInt32 on a double rounds to the nearest even integer, so 2.5 gives 2 and 3.5 gives
    /// 4. A string such as "2.5" throws because it is parsed as an integer. Any other kind gives
    /// -1.
    /// </summary>
    private int GetAsInteger()
    {
      int result;
      if (fValueType == TJsonValueTypes.jvString)
        result = Convert.ToInt32(fValue);
      else if (fValueType == TJsonValueTypes.jvNumber || fValueType == TJsonValueTypes.jvBoolean)
        result = Convert.ToInt32(fValueX);
      else
        result = -1;
      return result;
    }

    /// <summary>
    /// Numbers are converted with the current culture here, unlike the fixed en-US form in
    /// AsEscapedString. Containers yield only the "{}" or "[]" placeholders, and null yields "".
    /// </summary>
    private string GetAsString()
    {
      string result = null;

      switch (fValueType)
      {
        case TJsonValueTypes.jvString:
          result = fValue;
          break;

        case TJsonValueTypes.jvNumber:
          result = Convert.ToString(fValueX);
          break;

        case TJsonValueTypes.jvObject:
          result = "{}";
          break;

        case TJsonValueTypes.jvArray:
          result = "[]";
          break;

        case TJsonValueTypes.jvBoolean:
          result = fValueX == 0 ? "false" : "true";
          break;

        case TJsonValueTypes.jvNull:
          result = "";
          break;
      }

      return result;
    }

    /// <summary>
    /// Converts any non-object into an empty object; an existing object returns the same dictionary
    /// each time.
    /// </summary>
    private Dictionary<string, TJsonValue> GetFields()
    {
      if (fValueType != TJsonValueTypes.jvObject)
      {
        Clear();
        fFields = new Dictionary<string, TJsonValue>();
        fValueType = TJsonValueTypes.jvObject;
      }
      return fFields;
    }

    private TJsonValue GetItem(int key)
    {
      return this.AsArray[key];
    }

    /// <summary>
    /// Reading an absent key creates it as a null child, so a read also changes the object.
    /// </summary>
    private TJsonValue GetValue(string key)
    {
      if (!this.Fields.TryGetValue(key, out TJsonValue value))
      {
        value = new TJsonValue();
        Fields.Add(key, value);
      }

      return value;
    }

    /// <summary>
    /// Unlike the indexer, this check does not convert the node into an object.
    /// </summary>
    public bool HasField(string key)
    {
      return fFields != null && fFields.ContainsKey(key);
    }

    public bool IsArray()
    {
      return fItems != null;
    }

    public bool IsBoolean()
    {
      return fValueType == TJsonValueTypes.jvBoolean;
    }

    /// <summary>
    /// Also true for a node given an empty string, since SetAsString stores that as null.
    /// </summary>
    public bool IsNull()
    {
      return fValueType == TJsonValueTypes.jvNull;
    }

    public bool IsNumber()
    {
      return fValueType == TJsonValueTypes.jvNumber;
    }

    public bool IsObject()
    {
      return fValueType == TJsonValueTypes.jvObject;
    }

    public bool IsString()
    {
      return fValueType == TJsonValueTypes.jvString;
    }

    private void SetAsBoolean(bool aValue)
    {
      Clear();
      if (!aValue)
        fValueX = 0;
      else
        fValueX = 1;
      fValueType = TJsonValueTypes.jvBoolean;
    }

    /// <summary>
    /// Decodes JSON backslash escapes and stores the result through AsString. Escape letters not
    /// listed below drop both the backslash and the letter, and a backslash at the very end indexes
    /// past the string and throws. The result is null when the decoded text is empty.
    /// </summary>
    private void SetAsEscapedString(string aValue)
    {
      int n = aValue?.Length ?? 0;
      string s = "";
      for (int i = 0, _ = n; i < _; i++)
        if (aValue[i] != '\\')
        {
          s += new string(aValue[i], 1);
        }
        else
        {
          i++;

          switch (aValue[i])
          {
            case '\\':
              s += "\\";
              break;

            case '"':
              s += "\"";
              break;

            case '\'':
              s += "'";
              break;

            case '/':
              s += "/";
              break;

            case 'b':
              s += ((char)8).ToString();
              break;

            case 'f':
              s += ((char)12).ToString();
              break;

            case 'n':
              s += "\n";
              break;

            case 'r':
              s += "\r";
              break;

            case 't':
              s += "\t";
              break;

            case 'u':
              string st = (new string(aValue[i + 1], 1)) + (new string(aValue[i + 2], 1)) + (new string(aValue[i + 3], 1)) + (new string(aValue[i + 4], 1));
              char c = (char)(Convert.ToInt16(st, 16));
              s += Convert.ToString(c);
              i += 4;
              break;
          }
        }

      this.AsString = s;
    }

    private void SetAsFloat(double aValue)
    {
      Clear();
      fValueX = aValue;
      fValueType = TJsonValueTypes.jvNumber;
    }

    /// <summary>
    /// Integers are stored in the shared double payload, which holds any int exactly.
    /// </summary>
    private void SetAsInteger(int aValue)
    {
      Clear();
      fValueX = aValue;
      fValueType = TJsonValueTypes.jvNumber;
    }

    /// <summary>
    /// A null or empty string makes the node null rather than an empty string.
    /// </summary>
    private void SetAsString(string aValue)
    {
      Clear();
      fValue = aValue;
      if (fValue?.Length > 0)
        fValueType = TJsonValueTypes.jvString;
      else
        fValueType = TJsonValueTypes.jvNull;
    }

    public void SetNull()
    {
      Clear();
    }

    /// <summary>
    /// Converts the node into an object, then inserts the key or replaces its value with the given
    /// instance.
    /// </summary>
    private void SetValue(string key, TJsonValue aValue)
    {
      if (!Fields.ContainsKey(key))
        Fields.Add(key, aValue);
      else
        Fields[key] = aValue;
    }

    /// <summary>
    /// Skips everything before the first '{', so only an object is accepted at top level. Parsing
    /// stops after the matching '}' and its trailing whitespace, and text after that point is not
    /// examined.
    /// </summary>
    public static TJsonValue ParseJSON(string txt)
    {
      int i = default;
      int len = default;
      StringBuilder sb = new StringBuilder();

      sb = new StringBuilder(txt);
      var result = new TJsonValue();
      i = 0;
      len = sb.Length;
      while (!EOS2(i, len) && sb[i] != '{') i++;
      ParseJsonObject2(result, ref i, ref len, ref sb);
      return result;
    }
  }
}
