// Stand-in for the DevExpress.Spreadsheet workbook (IWorkbook): a list of worksheets, one to start with.
using System.Collections.Generic;

namespace DevExpress.Spreadsheet;

public class Workbook
{
    public List<Worksheet> Worksheets { get; } = [new Worksheet()];
}
