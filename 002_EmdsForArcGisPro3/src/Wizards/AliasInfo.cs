/*
 * Two plain data holders for alias details tied to a knowledge base and database, with no
 * behavior; each string property starts as null until set.
 */
namespace EmdsForArcGisPro3.Wizards
{
    public class AliasInfo {
            public string KnowledgebaseName { get; set; }
            public string KnowledgebaseAliasName { get; set; }
            public string DatabaseName { get; set; }
            public string DatabaseDataType { get; set; }
            public string AliasName { get; set; }
        }

    /// <summary>
    /// Holds a subset of AliasInfo's fields, but spells the property KnowledgeBaseName where
    /// AliasInfo uses KnowledgebaseName.
    /// </summary>
    public class MiniAliasInfo {
            public string KnowledgeBaseName { get; set; }
            public string DatabaseName { get; set; }
            public string AliasName { get; set; }
        }
}
