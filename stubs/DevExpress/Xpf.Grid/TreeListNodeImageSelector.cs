// Stand-in for DevExpress.Xpf.Grid.TreeListNodeImageSelector and TreeListRowData: picks the image of a tree list row from its data and level.
using System.Windows.Media;

namespace DevExpress.Xpf.Grid;

public abstract class TreeListNodeImageSelector
{
    public abstract ImageSource Select(TreeListRowData rowData);
}

public class TreeListRowData
{
    public int Level { get; set; }

    public object Row { get; set; }
}
