using ArcGIS.Desktop.Framework.Contracts;
using EmdsForArcGisPro3.Engines;

namespace EmdsForArcGisPro3
{
    /// <summary>
    /// The add-in's module, named by insertModule in Config.daml; ArcGIS Pro loads it on the first click of its ribbon.
    /// </summary>
    internal class EmdsModule : Module
    {
        // The EMDS database (projects, settings, the project tree) is made on the first start.
        protected override bool Initialize()
        {
            // Runs before any view of the add-in, with the default projects directory.
            new EmdsServices().InitDb(string.Empty, "exists", EmdsMainView.EmdsProjectsDirectory);
            // Returning false would stop the module from loading.
            return true;
        }

        protected override bool CanUnload()
        {
            // Lets ArcGIS Pro unload the module without asking.
            return true;
        }
    }
}
