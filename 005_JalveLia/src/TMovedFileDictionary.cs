/*
 * A string-to-string dictionary whose constructors each pass their arguments straight to the
 * matching Dictionary constructor. It can be built empty, with a capacity or comparer, copied from
 * another map, or from serialization data.
 */
using System.Runtime.Serialization;

namespace JalveLia.File;

public class TMovedFileDictionary : Dictionary<string, string>
{
    public TMovedFileDictionary(SerializationInfo info, StreamingContext context) : base(info, context) { }

    public TMovedFileDictionary(int capacity, IEqualityComparer<string>? comparer) : base(capacity, comparer) { }

    public TMovedFileDictionary(int capacity) : base(capacity) { }

    public TMovedFileDictionary(IEqualityComparer<string>? comparer) : base(comparer) { }

    public TMovedFileDictionary(IDictionary<string, string> dictionary, IEqualityComparer<string>? comparer) : base(dictionary, comparer) { }

    public TMovedFileDictionary(IDictionary<string, string> dictionary) : base(dictionary) { }

    public TMovedFileDictionary() : base() { }
}
