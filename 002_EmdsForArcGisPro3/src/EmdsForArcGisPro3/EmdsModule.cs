using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;

namespace EmdsForArcGisPro3
{
    /// <summary>
    /// The add-in's module, named by insertModule in Config.daml; ArcGIS Pro loads it on the first click of its ribbon.
    /// </summary>
    internal class EmdsModule : Module
    {
        private static EmdsModule _this;

        public static EmdsModule Current => _this ??= (EmdsModule)FrameworkApplication.FindModule("EmdsForArcGisPro3_Module");

        protected override bool CanUnload()
        {
            return true;
        }
    }
}
