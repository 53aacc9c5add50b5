/*
 * Fills a DisplayDataRow form with four fixed column-name-to-value pairs, calls InitScreen once
 * they are set, and runs the form as the main window through Application.Run.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using EmdsMapControls;

namespace DisplayDataRowExample
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var form = new DisplayDataRow();
            form.ColumnNameToDisplayName = new Dictionary<string, string>
            {
                { "STAND_ID", "1042" },
                { "Owner", "USFS" },
                { "Acres", "37.5" },
                { "Fire risk", "High" }
            };
            form.InitScreen();
            Application.Run(form);
        }
    }
}
