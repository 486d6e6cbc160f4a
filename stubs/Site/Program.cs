// Stand-in for the game's web site, run on its own: serves www/ and the score service on a loopback address.
// Options: --url URL (default http://localhost:8642/), --data DIR (default ~/.supertowerdefense-site). Runs until stopped.
using System;
using System.IO;
using System.Threading;

namespace Site
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string url = "http://localhost:8642/";
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".supertowerdefense-site");
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--url" && i + 1 < args.Length) url = args[++i];
                else if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else
                {
                    Console.Error.WriteLine("usage: Site [--url URL] [--data DIR]");
                    return 2;
                }
            }
            using (SiteServer server = new SiteServer(url, data))
            {
                server.Start();
                Console.WriteLine("site: serving " + url);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
