/*
 * Maps an output field to a model field and an alias name for one task detail. It has flags for
 * key field, display field and IsNetweaverAlias, and keeps a default value, database types, source
 * field names and data requirements as text.
 */
using System;

namespace EmdsForArcGisPro3.DatabaseServices
{
    public class OutputAlias
    {
        public Guid Id { get; set; }
        public string OutputFieldName { get; set; }
        public string ModelFieldName { get; set; }
        public string OutputAliasName { get; set; }
        public bool IsNetweaverAlias { get; set; }
        public bool IsKeyField { get; set; }
        public bool IsDisplayField { get; set; }
        public string DefaultValue { get; set; }
        public string DatabaseTypes { get; set; }
        public string DataSourceFieldNames { get; set; }
        public string DataRequirements { get; set; }
        public string Comments { get; set; }
        public string Misc { get; set; }
        public int VersionID { get; set; }
        public bool IsCurrent { get; set; }
        public bool IsDeleted { get; set; }
        public TaskDetails TaskDetail { get; set; }
        public Guid TaskDetailId { get; set; }
    }
}
