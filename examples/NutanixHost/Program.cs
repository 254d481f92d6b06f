// Does the native agent's part: creates NutanixAPIExport, connects it, calls the method named on the
// command line with the arguments given there, and prints what comes back and the err value.
// Command line: NutanixHost.exe <address> <user> <password> <protocol> <port> [<method> [<argument>...]]
using Newtonsoft.Json;
using NutanixPlugin;
using System;
using System.Linq;

namespace NutanixHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: NutanixHost <address> <user> <password> <protocol> <port> [<method> [<argument>...]]");
                return 2;
            }
            NutanixAPIExport export = new NutanixAPIExport();
            Print("Connect", export.Connect(args[0], args[1], args[2], args[3], args[4]), export.err);
            if (args.Length > 5)
            {
                object[] arguments = args.Skip(6).ToArray<object>();
                object result = typeof(NutanixAPIExport).GetMethod(args[5]).Invoke(export, arguments);
                Print(args[5], result, export.err);
            }
            return 0;
        }

        private static void Print(string method, object result, CErrorValue err)
        {
            Console.WriteLine("{0} returned: {1}", method, JsonConvert.SerializeObject(result, Formatting.Indented));
            Console.WriteLine("err: {0} {1}", err.errorID, err.errorMsg);
        }
    }
}
