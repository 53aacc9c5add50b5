/*
 * Chooses the 16-pixel SVG icon for each row of a DevExpress tree list. A static constructor loads
 * every icon once from an images folder beside the add-in assembly into TaskImages and records
 * each file name at the same position in TaskImagesName, so a name's index in one list is its
 * image's index in the other. Select picks by row depth: fixed icons for the top three levels, and
 * for deeper rows an icon keyed on the EmdsTreeViewItem's engine tag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Grid.TreeList;

namespace EmdsForArcGisPro3.Models;

public class TreeItemSelector : TreeListNodeImageSelector
{
    /// <summary>
    /// Images and names are parallel lists: adding, removing or reordering an entry in one without
    /// the other makes every name lookup return the wrong icon.
    /// </summary>
    private static readonly List<ImageSource> TaskImages;
    private static readonly List<string> TaskImagesName;

    static TreeItemSelector()
    {
        TaskImages = new List<ImageSource>();
        TaskImagesName = new List<string>();
        
        // Both lists hold 46 entries in the same order; Select also uses raw indexes 3, 4 and 6,
        // which refer to the fourth, fifth and seventh images added here.
        TaskImages.Add(GetSvgImage("Action_AboutInfo"));
        TaskImages.Add(GetSvgImage("Action_Chart_Options"));
        TaskImages.Add(GetSvgImage("Action_Chart_Printing_Preview"));
        TaskImages.Add(GetSvgImage("Action_Dashboard_ShowDesigner"));
        TaskImages.Add(GetSvgImage("Action_Debug_Start"));
        TaskImages.Add(GetSvgImage("Action_Debug_Stop"));
        TaskImages.Add(GetSvgImage("Action_DeleteDashboard"));
        TaskImages.Add(GetSvgImage("Action_Exit"));
        TaskImages.Add(GetSvgImage("Action_Export"));
        TaskImages.Add(GetSvgImage("Action_Export_Chart"));
        TaskImages.Add(GetSvgImage("Action_Export_ToCSV"));
        TaskImages.Add(GetSvgImage("Action_Export_ToHTML"));
        TaskImages.Add(GetSvgImage("Action_Export_ToXLSX"));
        TaskImages.Add(GetSvgImage("Action_LocalizationExport"));
        TaskImages.Add(GetSvgImage("Action_LocalizationImport"));
        TaskImages.Add(GetSvgImage("Action_ModelDifferences_Create"));
        TaskImages.Add(GetSvgImage("Action_ModelDifferences_Export"));
        TaskImages.Add(GetSvgImage("Action_ModelDifferences_Import"));
        TaskImages.Add(GetSvgImage("Action_New"));
        TaskImages.Add(GetSvgImage("Action_Open"));
        TaskImages.Add(GetSvgImage("Action_Report_ShowDesigner"));
        TaskImages.Add(GetSvgImage("BO_Folder"));
        TaskImages.Add(GetSvgImage("BO_Note"));
        TaskImages.Add(GetSvgImage("BO_PivotChart"));
        TaskImages.Add(GetSvgImage("MapIt"));
        TaskImages.Add(GetSvgImage("MoveChartNewSheet"));
        TaskImages.Add(GetSvgImage("MultipleDocuments"));
        TaskImages.Add(GetSvgImage("New"));
        TaskImages.Add(GetSvgImage("NewComment"));
        TaskImages.Add(GetSvgImage("NewTask"));
        TaskImages.Add(GetSvgImage("Open"));
        TaskImages.Add(GetSvgImage("Open2"));
        TaskImages.Add(GetSvgImage("Preview"));
        TaskImages.Add(GetSvgImage("PrintAllPages"));
        TaskImages.Add(GetSvgImage("SaveAndClose"));
        TaskImages.Add(GetSvgImage("SaveAndNew"));
        TaskImages.Add(GetSvgImage("SaveAs"));
        
        TaskImages.Add(GetSvgImage("globe"));
        TaskImages.Add(GetSvgImage("emds"));
        TaskImages.Add(GetSvgImage("cdp_1"));
        TaskImages.Add(GetSvgImage("nw"));
        TaskImages.Add(GetSvgImage("nw1"));
        TaskImages.Add(GetSvgImage("vschart"));
        TaskImages.Add(GetSvgImage("help"));
        TaskImages.Add(GetSvgImage("test"));
        TaskImages.Add(GetSvgImage("map_1164"));

        TaskImagesName.Add("Action_AboutInfo");
        TaskImagesName.Add("Action_Chart_Options");
        TaskImagesName.Add("Action_Chart_Printing_Preview");
        TaskImagesName.Add("Action_Dashboard_ShowDesigner");
        TaskImagesName.Add("Action_Debug_Start");
        TaskImagesName.Add("Action_Debug_Stop");
        TaskImagesName.Add("Action_DeleteDashboard");
        TaskImagesName.Add("Action_Exit");
        TaskImagesName.Add("Action_Export");
        TaskImagesName.Add("Action_Export_Chart");
        TaskImagesName.Add("Action_Export_ToCSV");
        TaskImagesName.Add("Action_Export_ToHTML");
        TaskImagesName.Add("Action_Export_ToXLSX");
        TaskImagesName.Add("Action_LocalizationExport");
        TaskImagesName.Add("Action_LocalizationImport");
        TaskImagesName.Add("Action_ModelDifferences_Create");
        TaskImagesName.Add("Action_ModelDifferences_Export");
        TaskImagesName.Add("Action_ModelDifferences_Import");
        TaskImagesName.Add("Action_New");
        TaskImagesName.Add("Action_Open");
        TaskImagesName.Add("Action_Report_ShowDesigner");
        TaskImagesName.Add("BO_Folder");
        TaskImagesName.Add("BO_Note");
        TaskImagesName.Add("BO_PivotChart");
        TaskImagesName.Add("MapIt");
        TaskImagesName.Add("MoveChartNewSheet");
        TaskImagesName.Add("MultipleDocuments");
        TaskImagesName.Add("New");
        TaskImagesName.Add("NewComment");
        TaskImagesName.Add("NewTask");
        TaskImagesName.Add("Open");
        TaskImagesName.Add("Open2");
        TaskImagesName.Add("Preview");
        TaskImagesName.Add("PrintAllPages");
        TaskImagesName.Add("SaveAndClose");
        TaskImagesName.Add("SaveAndNew");
        TaskImagesName.Add("SaveAs");
        
        TaskImagesName.Add("globe");
        TaskImagesName.Add("emds");
        TaskImagesName.Add("cdp_1");
        TaskImagesName.Add("nw");
        TaskImagesName.Add("nw1");
        TaskImagesName.Add("vschart");
        TaskImagesName.Add("help");
        TaskImagesName.Add("test");
        TaskImagesName.Add("map_1164");
    }

    static ImageSource GetSvgImage(string imageName)
    {
        // Removing the file name from the assembly's path leaves its folder with a trailing
        // separator, so a DLL at <folder>\EmdsForArcGisPro3.dll yields <folder>\images\emds.svg
        // for the name emds.
        string folder = System.Reflection.Assembly.GetExecutingAssembly().Location.Replace("EmdsForArcGisPro3.dll", "").Trim();
        Uri uri = new Uri(folder + "images\\" + imageName +".svg");
        // Builds the image through the DevExpress SVG markup extension from code rather than XAML,
        // sized 16 by 16.
        var svgExt = new SvgImageSourceExtension
        {
            Uri = uri,
            Size = new Size(16, 16)
        };

        // ProvideValue is called with no service provider, because no XAML parser context exists
        // here; the result is then cast to ImageSource.
        var returnValue = svgExt.ProvideValue(null);
        
        return (ImageSource)returnValue;
    }

    /// <summary>
    /// Level counts from 0 at the roots; rows at levels 0 to 2 get fixed icons without any look at
    /// their data.
    /// </summary>
    public override ImageSource Select(TreeListRowData rowData)
    {
        // IndexOf returns -1 for a name absent from TaskImagesName, which would make this indexing
        // throw ArgumentOutOfRangeException.
        if (rowData.Level == 0)
            return TaskImages[TaskImagesName.IndexOf("emds")];

        if (rowData.Level == 1)
            return TaskImages[TaskImagesName.IndexOf("test")];

        // Index 3 is the fourth image loaded, Action_Dashboard_ShowDesigner.
        if (rowData.Level == 2)
            return TaskImages[3];
        
        // Rows at level 3 and below must be EmdsTreeViewItem objects; any other row type makes
        // this cast throw InvalidCastException.
        var row = (EmdsTreeViewItem)rowData.Row;
        Dictionary<string,string> tag = row.Tag;
        if (tag.ContainsKey("engine"))
        {
            var engine = tag["engine"];
            // Engine names match without regard to case: a tag value of NetWeaver or NETWEAVER
            // picks the nw1 icon, CDP picks cdp_1, and unknown engines fall through.
            if (engine.ToLower() == "netweaver")
                return TaskImages[TaskImagesName.IndexOf("nw1")];
            if (engine.ToLower() == "cdp")
                return TaskImages[TaskImagesName.IndexOf("cdp_1")];
            if (engine.ToLower() == "portfolio")
                return TaskImages[TaskImagesName.IndexOf("BO_Note")];
            if (engine.ToLower() == "lpa")
                return TaskImages[TaskImagesName.IndexOf("vschart")];
            
            // An engine entry with an unlisted value gets index 4, Action_Debug_Start.
            return TaskImages[4];
        }

        
        // Rows with no engine entry get index 6, Action_DeleteDashboard.
        return TaskImages[6];
    }
}
