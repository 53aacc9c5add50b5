using System.Data;
using System.Windows;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Spreadsheet;

namespace EmdsForArcGisPro3.ResultsForm;

/// <summary>
///     Form to display table data in an Excel format
/// </summary>
public partial class DisplayGrid
{
    public DisplayGrid()
    {
        InitializeComponent();
    }

    /// <summary>
    ///     Table of data you wish to display in a spreadsheet
    /// </summary>
    public DataTable Table { get; set; }

    public void InitInformation()
    {
        // With a null Table the sheet stays empty.
        if (Table != null)
        {
            Worksheet worksheet = GrdSpreadsheet.Document.Worksheets[0];                
            
            // Writes the column names as a header row, then the rows, starting at cell A1.
            worksheet.Import(Table, true, 0, 0);
        }
    }
}
