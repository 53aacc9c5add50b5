/*
 * Holds a task's engine type, name and string identifiers, with no behavior.
 */
namespace EmdsForArcGisPro3.DatabaseServices {
    
    public class TaskInfo
    {
        public string EngineType { get; set; }
        public string TaskName { get; set; }
        /// <summary>
        /// Ids are strings here, unlike the Guid Id and ParentTaskID in TaskDetails.
        /// </summary>
        public string TaskOid { get; set; }
        public string ParentOid { get; set; }
    }

}
