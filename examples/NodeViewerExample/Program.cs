using System;
using System.Windows;
using NetWeaverNodeDisplay;

namespace NodeViewerExample
{
    // Opens the NetWeaver viewer (004) on the .nw2 knowledge base named on the command line.
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: NodeViewerExample <knowledge-base.nw2>");
                return 2;
            }

            new Application().Run(new NetWeaverViewer { ModelName = args[0] });
            return 0;
        }
    }
}
