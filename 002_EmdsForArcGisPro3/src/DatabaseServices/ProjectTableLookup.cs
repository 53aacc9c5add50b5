/*
 * Pairs a short table name with its long name and a project tree node path, owned by one Project.
 */
using System;

namespace EmdsForArcGisPro3.DatabaseServices
{
    public class ProjectTableLookup
    {
        public Guid Id { get; set; }
        public string ShortTableName {get;set;}
        public string LongTableName { get; set; }
        public string EmdsProjectNodePath { get; set; }
        public Project Project { get; set; }
        public Guid ProjectId { get; set; }
    }
}
