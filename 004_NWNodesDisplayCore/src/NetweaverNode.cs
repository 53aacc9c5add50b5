/*
 * Plain data holders with no behavior. NetweaverNode holds an id, a display name, a database name
 * and two icons; CellTemplate holds an id, a name, a database-mapped name and a document icon.
 */
namespace NetWeaverNodeDisplay
{
    public class NetweaverNode
    {
        public int Id { get; set; }

        public string DisplayName { get; set; } = default!;

        public string DatabaseName { get; set; }

        public string DocumentIcon { get; set; }

        public string Icon { get; set; } = default!;
    }

    public class CellTemplate
    {
        public int CellId { get; set; }

        public string CellName { get; set; }

        public string DatabaseMappedName { get; set; }

        public string CellDocumentIcon { get; set; }
    }
}
