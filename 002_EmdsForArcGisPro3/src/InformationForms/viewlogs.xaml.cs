using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Core;
using System.Data;
using Microsoft.Win32;

namespace EmdsForArcGisPro3.InformationForms
{
    /// <summary>
    /// Interaction logic for viewlogs.xaml
    /// </summary>
    public partial class viewlogs : ThemedWindow
    {
        /// <summary>
        /// Init is true from construction until the first SelectionChanged, which InitMe raises by
        /// setting SelectedIndex. That event is skipped because InitMe loads the same file itself.
        /// </summary>
        public bool Init = false;
        public string LogDirectory;
        public List<string> logDates = new List<string>();
        private DataTable logTable;
        public viewlogs()
        {
            InitializeComponent();
            Init = true;
        }

        /// <summary>
        /// Set LogDirectory and a non-empty logDates before calling this, otherwise SelectedItem is
        /// null.
        /// </summary>
        public void InitMe()
        {
            CmbLogFiles.ItemsSource = logDates;
            CmbLogFiles.SelectedIndex = 0;

            logTable = new DataTable();
            logTable.Columns.Add("Date", typeof(DateTime));
            logTable.Columns.Add("Time", typeof(DateTime));
            logTable.Columns.Add("TimeZone", typeof(string));
            logTable.Columns.Add("LogLevel", typeof(string));
            logTable.Columns.Add("Message", typeof(string));

            // Items are M/d/yyyy. A single-digit month or day is zero-padded to rebuild yyyyMMdd,
            // so month 3 and day 5 give yyyy0305.txt.
            string[] date = CmbLogFiles.SelectedItem.ToString().Split('/');

            string month = (date[0].Length == 1) ? "0" + date[0] : date[0];
            string day = (date[1].Length == 1) ? "0" + date[1] : date[1];

            string year = date[2];

            // Combine them into the desired output:
            string formattedDate = year + month + day +".txt";
            // No separator is inserted here, so LogDirectory must already end with one.
            string filePath = LogDirectory+@"trackingAPro" + formattedDate;
            // the add-in's logger holds today's file open for writing: read it sharing that
            using FileStream logStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Lines split only on Environment.NewLine, which is CRLF on Windows.
            string[] logLines = new StreamReader(logStream).ReadToEnd().Split(Environment.NewLine);

            foreach (string line in logLines)
            {
                // an entry starts with its date: a message's own further lines (and an exception's) are not entries
                if (!DateTime.TryParseExact(line.Split(' ')[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    continue;

                // Example: parse fields
                string[] parts = line.Split(' ');
                // Entry layout: date, time, time zone, level, then the message, whose own spaces
                // the join below restores. A dated line with fewer than four fields throws
                // IndexOutOfRangeException. Parsing the time alone stamps it with the current
                // date, so only its time of day is shown.
                DateTime dateRec = DateTime.Parse(parts[0]);
                DateTime timeRec = DateTime.Parse(parts[1]);
                string timeZone = parts[2];
                string logLevel = parts[3];
                string message = string.Join(" ", parts.Skip(4));

                // Add row to DataTable
                // Add a record
                List<object> row =
                [
                    dateRec,
                    timeRec,
                    timeZone,
                    logLevel,
                    message
                ];

                // Step 3: Add the record to the table
                logTable.Rows.Add(row.ToArray());
            }

            var worksheet = ShowSpreadsheet.Document.Worksheets[0];
            // Import puts headers in row 1, so the data fill rows 2 to Count+1. For example, 10
            // entries are formatted in A2:A11.
            worksheet.Import(logTable, true, 0, 0);

            // Step 8a: Format the entire "Date" column as a date using the short date pattern
            worksheet.Range["A2:A" + (logTable.Rows.Count + 1).ToString()].NumberFormat = "MM/dd/yyyy"; // Example custom format
            worksheet.Range["B2:B" + (logTable.Rows.Count + 1).ToString()].NumberFormat = "h:mm:ss"; // Example custom format

        }

        private void cmbLogFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Init)
            {
                Init = false;
            }
            else
            {
                // This repeats InitMe's load for the newly chosen file, and the two copies must
                // stay in step.
                logTable = new DataTable();
                logTable.Columns.Add("Date", typeof(DateTime));
                logTable.Columns.Add("Time", typeof(DateTime));
                logTable.Columns.Add("TimeZone", typeof(string));
                logTable.Columns.Add("LogLevel", typeof(string));
                logTable.Columns.Add("Message", typeof(string));

                string[] date = CmbLogFiles.SelectedItem.ToString().Split('/');

                string month = (date[0].Length == 1) ? "0" + date[0] : date[0];
                string day = (date[1].Length == 1) ? "0" + date[1] : date[1];

                string year = date[2];

                // Combine them into the desired output:
                string formattedDate = year + month + day +".txt";
                string filePath = LogDirectory+@"trackingAPro" + formattedDate;
                using FileStream logStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                string[] logLines = new StreamReader(logStream).ReadToEnd().Split(Environment.NewLine);

                foreach (string line in logLines)
                {
                    if (!DateTime.TryParseExact(line.Split(' ')[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                        continue;

                    // Example: parse fields
                    string[] parts = line.Split(' ');
                    DateTime dateRec = DateTime.Parse(parts[0]);
                    DateTime timeRec = DateTime.Parse(parts[1]);
                    string timeZone = parts[2];
                    string logLevel = parts[3];
                    string message = string.Join(" ", parts.Skip(4));

                    // Add row to DataTable
                    // Add a record
                    List<object> row =
                    [
                        dateRec,
                        timeRec,
                        timeZone,
                        logLevel,
                        message
                    ];

                    // Step 3: Add the record to the table
                    logTable.Rows.Add(row.ToArray());
                }

                var worksheet = ShowSpreadsheet.Document.Worksheets[0];
                // Old cells are cleared first, otherwise a shorter log would leave the previous
                // file's rows below its own.
                worksheet.Clear(worksheet.GetUsedRange());
                worksheet.Import(logTable, true, 0, 0);

                // Step 8a: Format the entire "Date" column as a date using the short date pattern
                worksheet.Range["A2:A" + (logTable.Rows.Count + 1).ToString()].NumberFormat = "MM/dd/yyyy"; // Example custom format
                worksheet.Range["B2:B" + (logTable.Rows.Count + 1).ToString()].NumberFormat = "h:mm:ss"; // Example custom format
            }
        }

        private void CloseMe_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
