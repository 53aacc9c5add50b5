/*
 * Plain tree node with id, parent id, name and value; it raises no change events and starts black
 * on white, value 0, not a root.
 */
using System.Windows.Media;

namespace EmdsForArcGisPro3.Models;

public class NetWeaverTreeViewItem
{
    public int ID { get; set; }
    public int ParentID { get; set; }
    public string Name { get; set; }
    public SolidColorBrush NodeColor { get; set; } = new SolidColorBrush(Colors.Black);
    public double NodeValue { get; set; } = 0;

    public SolidColorBrush NodeBackgroundColor { get; set; } = new SolidColorBrush(Colors.White);

    public bool IsRoot { get; set; } = false;
    
}
