/*
 * Holds a report's name, author, type and definition text under a Guid key.
 */
using System;

namespace EmdsForArcGisPro3.DatabaseServices
{
    public class Report
    {

        public Guid Id { get; set; }
        public string ReportName { get; set; }
        public string ReportAuthor { get; set; }
        public string ReportType { get; set; }
        public string ReportDefinition { get; set; }
    }
}
