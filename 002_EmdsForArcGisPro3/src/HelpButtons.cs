/*
 * Ribbon Help buttons that open dialogs. The log viewer lists the dates of the daily tracking
 * files. What's New opens three Word documents from the Docs folder beside the add-in assembly.
 * Citations and Submit Recommendation simply show their windows. The log and What's New buttons
 * show a message and stop, without opening a dialog, when their files are missing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using ArcGIS.Desktop.Framework.Contracts;
using EmdsForArcGisPro3.InformationForms;

namespace EmdsForArcGisPro3
{
    /// <summary>
    /// Ribbon buttons of Config.daml's Help group.
    /// </summary>
    internal class ViewLogsButton : Button
    {
        protected override void OnClick()
        {
            string logDirectory = EmdsMainView.LogDirectory;
            if (!Directory.Exists(logDirectory))
            {
                MessageBox.Show("There are no logs yet.");
                return;
            }
            viewlogs logs = new viewlogs { LogDirectory = logDirectory };
            // The part of each file name after "trackingAPro" is parsed as yyyyMMdd, and names
            // that don't parse are dropped. Dates are sorted newest first and formatted as
            // M/d/yyyy for the viewer.
            logs.logDates = Directory.GetFiles(logDirectory, "trackingAPro*.txt")
                .Select(f => Path.GetFileNameWithoutExtension(f).Substring("trackingAPro".Length))
                .Select(d => DateTime.TryParseExact(d, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ? date : DateTime.MinValue)
                .Where(d => d != DateTime.MinValue)
                .OrderByDescending(d => d)
                .Select(d => d.ToString("M/d/yyyy", CultureInfo.InvariantCulture))
                .ToList();
            // The folder can exist yet hold no file with a parseable date, which is why there is a
            // second check.
            if (logs.logDates.Count == 0)
            {
                MessageBox.Show("There are no logs yet.");
                return;
            }
            // LogDirectory and logDates are set before InitMe is called.
            logs.InitMe();
            logs.ShowDialog();
        }
    }

    internal class WhatsNewButton : Button
    {
        protected override void OnClick()
        {
            string docs = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Docs");
            string[] files = { Path.Combine(docs, "whatsnew.docx"), Path.Combine(docs, "history.docx"), Path.Combine(docs, "projectplan.docx") };
            // All three documents must exist; if any one is missing, nothing opens.
            if (!files.All(File.Exists))
            {
                MessageBox.Show("The What's New documents are not installed in " + docs);
                return;
            }
            WhatsNew whatsNew = new WhatsNew();
            // The documents are passed in the order whatsnew, history, projectplan.
            whatsNew.initDocument(files[0], files[1], files[2]);
            whatsNew.ShowDialog();
        }
    }

    internal class CitationsButton : Button
    {
        protected override void OnClick()
        {
            new DisplayCitations().ShowDialog();
        }
    }

    internal class SubmitRecommendationButton : Button
    {
        protected override void OnClick()
        {
            new SubmitRecommendation().ShowDialog();
        }
    }
}
