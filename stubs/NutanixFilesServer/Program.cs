// Stands in for a Nutanix Files server: starts the stand-in REST API (FilesServer) on 127.0.0.1.
// Command line: NutanixFilesServer.exe <data.json> [port]   (port 9440 if left out)
using System;
using System.Threading;

namespace NutanixFilesServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: NutanixFilesServer <data.json> [port]");
                return 2;
            }
            int port = args.Length > 1 ? int.Parse(args[1]) : 9440;
            FilesServer server = new FilesServer(args[0], port);
            server.Log = Console.Out;
            server.Start();
            Console.WriteLine("Nutanix Files stand-in listening on {0} with data {1}", server.BaseUrl, args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
