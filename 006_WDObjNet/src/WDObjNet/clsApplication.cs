namespace WDObjNet
{
    /// <summary>
    /// This class contains global information about the software
    /// </summary>
    public class Application
    {
        public string CDPName { get; set; }
        public string AppName { get; set; }        
        public string Version { get; set; }

        /// <summary>
        ///  This default constructor returns an app with null properties
        /// </summary>
        public Application() { }
    }
}
