// Stand-in for DevExpress.Xpf.Grid.AutoGenerateColumnsMode: whether a GridControl adds a column per field of its rows.
namespace DevExpress.Xpf.Grid;

public enum AutoGenerateColumnsMode { None, AddNew }
