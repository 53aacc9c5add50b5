using System;

namespace EmdsForArcGisPro3.Models;

/// <summary>
/// A task with the task path and assessment it belongs to, as the critical-differences wizard lists them.
/// </summary>
public class TaskParentTask
{
    public string TaskName { get; set; }

    public Guid TaskOid { get; set; }

    /// <summary>
    /// ProvenanceOid identifies the task path that holds the task, and AssessmentOid identifies the
    /// assessment of that path.
    /// </summary>
    public Guid ProvenanceOid { get; set; }

    public Guid AssessmentOid { get; set; }
}
