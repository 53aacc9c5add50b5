/*
 * A selectable workflow variable with id, name, type and integer direction, plus an id-and-name
 * direction entry.
 */
namespace EmdsForArcGisPro3.Models;

public class WorkflowVariableModel
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string VariableType { get; set; }
    public bool IsSelected { get; set; }
    public int Direction { get; set; }
}


public class WorkflowDirection
{
    public int id { get; set; }
    public string DirectionName { get; set; }
}
