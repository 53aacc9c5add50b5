/*
 * Picks the loader by extension: a .nw file in any letter case is read as text through
 * DLegacyStream into a new engine's KB, and any other path goes to the engine's path constructor.
 * The JSON data is assigned to the KB before any topic is evaluated. Each parameter from
 * RetrieveParameters with code 1003 names a topic, which is looked up, evaluated, and printed with
 * its data dissatisfaction using invariant-culture formatting.
 */
using System;
using System.Globalization;
using System.IO;
using NetWeaver2.Engine;
using WDObjNet;

namespace NetWeaverExample
{
    // Loads a .nw2 (or NetWeaver 1 .nw) knowledge base and a JSON data file, evaluates, and prints each goal with its truth value.
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: NetWeaverExample <knowledge-base.nw2|.nw> <data.json>");
                // A wrong argument count returns 2, which is distinct from the 0 returned on
                // success.
                return 2;
            }

            NetWeaverEngine engine;
            if (Path.GetExtension(args[0]).Equals(".nw", StringComparison.OrdinalIgnoreCase))
            {
                engine = new NetWeaverEngine();
                engine.KB.Read(new DLegacyStream(File.ReadAllText(args[0])));
            }
            else
                engine = new NetWeaverEngine(args[0]);

            engine.KB.CurrentDataAsJSON = File.ReadAllText(args[1]);

            foreach (EMDSParameter goal in engine.RetrieveParameters(1003, null))
            {
                DBossNode topic = engine.KB.GetNamedObject(goal.modelTopicName);
                double value = topic.Evaluate();
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,-24} {1,7:0.000}   data dissatisfaction {2:0.000}",
                    goal.modelTopicName, value, topic.DataDissatisfaction()));
            }
            return 0;
        }
    }
}
