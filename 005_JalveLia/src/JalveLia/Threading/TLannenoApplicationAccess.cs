// ReSharper disable UnusedParameter.Local, UnusedMember.Global

namespace JalveLia.AppAccess {
    public class TLannenoApplicationAccess {
        public static string AppExeName()
        {
            // Returns the file path of the assembly that contains this code, which is the library
            // itself rather than the host executable.
            return System.Reflection.Assembly.GetExecutingAssembly().Location;
        }

        public static string AppTitle()
        {
            // Returns the simple name of that same assembly.
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
        }
        public static bool ShellExecute(string command, string fileName, string parameters, string path, int showCmd)
        {
            var success = false;

            return success;
        }
    }
}
