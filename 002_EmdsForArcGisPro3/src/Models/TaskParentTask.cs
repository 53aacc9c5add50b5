using System;

namespace EmdsForArcGisPro3.Models;

public class TaskParentTask
{
    public string TaskName { get; set; }
    public Guid TaskOid { get; set; }
    public Guid ProvenanceOid { get; set; }
    public Guid AssessmentOid { get; set; }
}
