// Stand-in for the .NET Framework's regasm.exe, which is a Windows host program.
// It registers nothing: it prints the COM classes it would register (or unregister)
// for the assembly it is given, and exits 100 when the file is missing or not an assembly.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RegAsm
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Options are "/name"; anything else (an absolute path on this system too) is the assembly.
            bool unregister = args.Any(a => a.Equals("/u", StringComparison.OrdinalIgnoreCase));
            string file = args.FirstOrDefault(a => !(a.StartsWith("/") && a.IndexOf('/', 1) < 0));
            if (file == null || !File.Exists(file))
            {
                Console.WriteLine("RegAsm : error RA0000 : Unable to locate input assembly '{0}' or one of its dependencies.", file);
                return 100;
            }

            Type[] types;
            try
            {
                var assembly = Assembly.LoadFrom(Path.GetFullPath(file));
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            }
            catch (Exception e) when (e is BadImageFormatException || e is FileLoadException)
            {
                Console.WriteLine("RegAsm : error RA0000 : Failed to load '{0}' because it is not a valid .NET assembly", file);
                return 100;
            }

            int count = 0;
            foreach (var type in types.Where(t => t.IsClass && t.IsPublic && !t.IsAbstract && IsComVisible(t)))
            {
                var progId = type.GetCustomAttribute<ProgIdAttribute>()?.Value ?? type.FullName;
                Console.WriteLine("{0} {1} {{{2}}} codebase={3}", unregister ? "Unregister" : "Register",
                    progId, type.GUID.ToString().ToUpperInvariant(), new Uri(Path.GetFullPath(file)));
                count++;
            }
            Console.WriteLine(count == 0
                ? "RegAsm : warning RA0000 : No types were registered"
                : unregister ? "Types un-registered successfully" : "Types registered successfully");
            return 0;
        }

        private static bool IsComVisible(Type type)
        {
            var attribute = type.GetCustomAttribute<ComVisibleAttribute>() ?? type.Assembly.GetCustomAttribute<ComVisibleAttribute>();
            return attribute == null || attribute.Value;
        }
    }
}
