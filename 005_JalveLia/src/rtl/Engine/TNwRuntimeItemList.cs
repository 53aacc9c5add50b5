/*
 * A typed object list of runtime items, created empty, with a starting capacity, or filled from a
 * sequence.
 */
using System.Collections.Generic;

using JalveLia.DotNetHelpers;
using JalveLia.Lists;


namespace NetWeaver2.Engine
{
    public class TNwRuntimeItemList : TLannenoObjectList<TNwRuntimeItem>
    {
        public TNwRuntimeItemList()
            : base()
        {

        }
        public TNwRuntimeItemList(int capacity)
            : base(capacity)
        {

        }

        public TNwRuntimeItemList(IEnumerable<TNwRuntimeItem> collection)
            : base(collection)
        {

        }
    }
}
