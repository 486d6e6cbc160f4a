// Stand-in for the browser and the Silverlight plug-in: the console program a player starts. Arguments:
// [--site URL] [--storage DIR] [un=NAME] [mip=URL]; then one input line at a time on standard input.
using System;
using System.Collections.Generic;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string site = "http://localhost:8642/";
            string storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".supertowerdefense");
            Dictionary<string, string> initParams = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--site" && i + 1 < args.Length) site = args[++i];
                else if (args[i] == "--storage" && i + 1 < args.Length) storage = args[++i];
                else if (args[i].Contains('=')) initParams[args[i].Substring(0, args[i].IndexOf('='))] = args[i].Substring(args[i].IndexOf('=') + 1);
            }
            PluginHost host = new PluginHost(site, initParams, storage, Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null && host.Execute(line))
            {
            }
            return 0;
        }
    }
}
