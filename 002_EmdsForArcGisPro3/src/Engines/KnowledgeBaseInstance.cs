/*
 * Groups a NetWeaverEngine with its name, session id and file name as one record.
 */
using NetWeaver2.Engine;

namespace EmdsForArcGisPro3.Engines
{
    public class KnowledgeBaseInstance
    {
        public string Name { get; set; }
        public int SessionId { get; set; }
        public NetWeaverEngine Kb { get; set; }
        public string FileName { get; set; }

    }
}
