using System;
using System.Windows.Controls;
using Serilog;

namespace EmdsForArcGisPro3
{
    public partial class EmdsMainView : UserControl
    {
        public static ILogger Log { get; } = new LoggerConfiguration()
            .WriteTo.File(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"\Emds9_Projects\logs\trackingAPro.txt", rollingInterval: RollingInterval.Day)
            .CreateLogger();
    }
}
