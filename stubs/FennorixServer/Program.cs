// Stand-in for the Fennorix desktop application's local API and for Fennorix Cloud with its
// OAuth2 sign-in, storing scenes in a folder.
// Usage: mono FennorixServer.exe --scenes DIR [--app-port 5000] [--cloud-port 5100]
//        [--version N] [--fail-uploads N] [--reject-uploads] [--refuse-import MESSAGE] [--refuse-api MESSAGE]
using System;
using System.Linq;
using System.Threading;

namespace FennorixServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            string Option(string name, string fallback)
            {
                var i = Array.IndexOf(args, name);
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
            }
            var scenes = Option("--scenes", null);
            if (scenes == null)
            {
                Console.Error.WriteLine("Usage: FennorixServer.exe --scenes DIR [--app-port 5000] [--cloud-port 5100] [--version N] [--fail-uploads N] [--reject-uploads] [--refuse-import MESSAGE] [--refuse-api MESSAGE]");
                return 2;
            }
            var server = new Server(scenes, int.Parse(Option("--app-port", "5000")), int.Parse(Option("--cloud-port", "5100")))
            {
                FailUploads = int.Parse(Option("--fail-uploads", "0")),
                RejectUploads = args.Contains("--reject-uploads"),
                RefuseImport = Option("--refuse-import", null),
                RefuseApi = Option("--refuse-api", null),
            };
            if (args.Contains("--version"))
            {
                server.ExporterVersion = int.Parse(Option("--version", "0"));
            }
            server.Start();
            Console.WriteLine($"Desktop app API on {server.AppUrl}, cloud and sign-in on {server.CloudUrl}, scenes in {server.ScenesFolder}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
