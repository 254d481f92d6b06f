// Does the native Exchange agent's part for MonadMgrDll: creates MWInvoke, calls Init with the Exchange version
// given (eApplicationVersion: 6 Exchange 2007, 7 Exchange 2010, 8 Exchange 2013, 9 Exchange 2016) and log level 3,
// then the MWInvoke methods named on the command line with the arguments given there, and prints each return code
// (CM_Error_Codes) and what comes back in out parameters; DisPose at the end.
// Command line: MonadMgrHost <version> [<method> [<argument>...] [+ | & <method> [<argument>...]]...]
//   The calls go one after the other to the same MWInvoke; a call followed by "&" runs in the background while
//   the next ones run (as the agent calls CancelRestoreMailbox during RestoreMailbox); "sleep <seconds>" waits.
//   Arguments: text as it is; numbers; true or false; string arrays as comma-separated lists ("" for none);
//   64-bit times (FILETIME) as a number or a date. Out parameters are left out.
using MonadMgrDlls;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace MonadMgrHost
{
    /// <summary>
    /// All calls share one MWInvoke, so a call marked "&amp;" reaches it on its own thread while
    /// later calls run.
    /// </summary>
    public static class Program
    {
        private static readonly object ConsoleLock = new object();

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: MonadMgrHost <version> [<method> [<argument>...] [+ | & <method> [<argument>...]]...]");
                return 2;
            }
            MWInvoke invoke = new MWInvoke();
            // args[0] must be an integer written in invariant form, or this throws before any
            // method is called.
            Print("Init", invoke.Init(int.Parse(args[0], CultureInfo.InvariantCulture), CTraceLog.TraceLog.LEVEL_DEBUG), null);
            var background = new List<Thread>();
            for (int start = 1; start < args.Length;)
            {
                int end = start;
                while (end < args.Length && args[end] != "+" && args[end] != "&") end++;
                string method = args[start];
                string[] arguments = args.Skip(start + 1).Take(end - start - 1).ToArray();
                if (end < args.Length && args[end] == "&")
                {
                    // method and arguments are declared inside the loop, so each thread captures
                    // its own segment's values.
                    Thread thread = new Thread(() => Call(invoke, method, arguments));
                    thread.Start();
                    background.Add(thread);
                }
                else
                {
                    Call(invoke, method, arguments);
                }
                start = end + 1;
            }
            // Background calls are waited for, so DisPose never runs while one of them is still
            // inside MWInvoke.
            background.ForEach(t => t.Join());
            invoke.DisPose();
            return 0;
        }

        private static void Call(MWInvoke invoke, string method, string[] arguments)
        {
            if (method == "sleep")
            {
                // Seconds may be fractional: "0.25" sleeps 250 ms.
                Thread.Sleep((int)(double.Parse(arguments[0], CultureInfo.InvariantCulture) * 1000));
                return;
            }
            // The lookup is by name only, so an overloaded name makes GetMethod throw
            // AmbiguousMatchException, which is not caught here.
            MethodInfo info = typeof(MWInvoke).GetMethod(method);
            if (info == null)
            {
                Print(method, "no such method", null);
                return;
            }
            ParameterInfo[] parameters = info.GetParameters();
            ParameterInfo[] given = parameters.Where(p => !p.IsOut).ToArray();
            if (given.Length != arguments.Length)
            {
                Print(method, "takes " + given.Length + " argument(s): " + string.Join(", ", given.Select(p => p.ParameterType.Name + " " + p.Name)), null);
                return;
            }
            object[] values = new object[parameters.Length];
            // Out parameters keep null slots; Invoke writes their values back into values, and
            // they are read from there below.
            for (int i = 0, a = 0; i < parameters.Length; i++)
            {
                if (!parameters[i].IsOut) values[i] = Convert(arguments[a++], parameters[i].ParameterType);
            }
            object result;
            try
            {
                result = info.Invoke(invoke, values);
            }
            catch (TargetInvocationException e)
            {
                // Only exceptions thrown by the method itself arrive wrapped this way; a failing
                // argument conversion above throws straight out of Call.
                result = "threw " + e.InnerException.GetType().FullName + ": " + e.InnerException.Message;
            }
            var outs = parameters.Where(p => p.IsOut).ToDictionary(p => p.Name, p => Shown(values[p.Position]));
            Print(method, result, outs);
        }

        private static object Convert(string text, Type type)
        {
            if (type == typeof(string)) return text;
            // An empty argument gives an empty array rather than an array holding one empty
            // string.
            if (type == typeof(string[])) return text.Length == 0 ? new string[0] : text.Split(',');
            if (type == typeof(bool)) return bool.Parse(text);
            long number;
            // A long that is not a plain number is read as a date and turned into a FILETIME; the
            // date is taken as local time and converted to UTC.
            if (type == typeof(long) && !long.TryParse(text, out number)) return DateTime.Parse(text, CultureInfo.InvariantCulture).ToFileTime();
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>A struct as its fields; an array up to its last element that is not empty.</summary>
        private static object Shown(object value)
        {
            if (value == null) return null;
            Type type = value.GetType();
            Array array = value as Array;
            if (array != null)
            {
                Type element = type.GetElementType();
                // For value types the element's default value counts as empty, and for other types
                // null does; e.g. {5, 3, 0, 0} prints as [5, 3].
                object empty = element.IsValueType ? Activator.CreateInstance(element) : null;
                int count = array.Length;
                while (count > 0 && Equals(array.GetValue(count - 1), empty)) count--;
                return Enumerable.Range(0, count).Select(i => Shown(array.GetValue(i))).ToList();
            }
            // Structs outside System are shown field by field; DateTime, Guid and other System
            // structs print as themselves.
            if (type.IsValueType && !type.IsPrimitive && !type.IsEnum && type.Namespace != "System")
            {
                return type.GetFields().ToDictionary(f => f.Name, f => Shown(f.GetValue(value)));
            }
            return value;
        }

        private static void Print(string method, object result, Dictionary<string, object> outs)
        {
            // Without this lock, lines from background calls could interleave with each other.
            lock (ConsoleLock)
            {
                // An int result is also shown as CM_Error_Codes; a value with no name there prints
                // as the number again.
                if (result is int) Console.WriteLine("{0} returned {1} ({2})", method, result, (CM_Error_Codes)(int)result);
                else Console.WriteLine("{0} {1}", method, result ?? "returned");
                foreach (KeyValuePair<string, object> pair in outs ?? new Dictionary<string, object>())
                {
                    Console.WriteLine("{0} = {1}", pair.Key, JsonConvert.SerializeObject(pair.Value, Formatting.Indented));
                }
            }
        }
    }
}
