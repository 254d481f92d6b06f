// Stand-in for Windows PowerShell 5.1's System.Management.Automation: the link to the host program that
// runs on PowerShell 7 (stubs/PowerShellHost), one process per runspace, and where the stand-in's files are.
//
// The host program is found, first match wins:
//   1. O365_STANDIN_PSHOST: the path of PowerShellHost.dll (or of its folder);
//   2. PowerShellHost/PowerShellHost.dll or PowerShellHost.dll next to this assembly or the running program;
//   3. stubs/PowerShellHost/bin/{Debug,Release}/PowerShellHost.dll under this assembly's folder or any folder
//      above it (the build tree: `dotnet build Backend.slnx` builds it there); the newest one.
// It is started as `dotnet PowerShellHost.dll` (DOTNET_HOST_PATH when set, else dotnet from PATH) with
// O365_STANDIN_ROOT set to the stand-in root. Requests and answers are JSON lines on its stdin and stdout
// (the protocol is described at the top of stubs/PowerShellHost/Program.cs). Closing its stdin ends it.
//
// The stand-in root is O365_STANDIN_ROOT, else the folder `standin` next to the running program. PowerShell
// modules (the snap-ins and the service modules) are looked up in the folders of O365_STANDIN_MODULES
// (separated like PATH), else in <stand-in root>/modules; they go in front of the host's PSModulePath.
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace System.Management.Automation
{
    internal static class StandIn
    {
        public static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("O365_STANDIN_ROOT");
                if (string.IsNullOrEmpty(root)) root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standin");
                return Path.GetFullPath(root);
            }
        }

        public static List<string> ModuleFolders
        {
            get
            {
                string folders = Environment.GetEnvironmentVariable("O365_STANDIN_MODULES");
                if (string.IsNullOrEmpty(folders)) return new List<string> { Path.Combine(Root, "modules") };
                return folders.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries).Select(Path.GetFullPath).ToList();
            }
        }

        /// <summary>A module folder (or a .psd1/.psm1 file) of that name in one of the module folders.</summary>
        public static bool ModuleExists(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (string folder in ModuleFolders)
            {
                if (!Directory.Exists(folder)) continue;
                if (Directory.GetDirectories(folder).Any(d => string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase))) return true;
                if (File.Exists(Path.Combine(folder, name + ".psd1")) || File.Exists(Path.Combine(folder, name + ".psm1"))) return true;
            }
            return false;
        }

        public static string FindHost()
        {
            string given = Environment.GetEnvironmentVariable("O365_STANDIN_PSHOST");
            if (!string.IsNullOrEmpty(given))
            {
                if (File.Exists(given)) return Path.GetFullPath(given);
                string inFolder = Path.Combine(given, "PowerShellHost.dll");
                if (File.Exists(inFolder)) return Path.GetFullPath(inFolder);
            }
            var starts = new List<string>();
            Assembly self = typeof(StandIn).Assembly;
            try { starts.Add(Path.GetDirectoryName(new Uri(self.CodeBase).LocalPath)); } catch (Exception) { }
            if (!string.IsNullOrEmpty(self.Location)) starts.Add(Path.GetDirectoryName(self.Location));
            starts.Add(AppDomain.CurrentDomain.BaseDirectory);
            foreach (string start in starts.Where(s => !string.IsNullOrEmpty(s)))
            {
                foreach (string candidate in new[] { Path.Combine(start, "PowerShellHost", "PowerShellHost.dll"), Path.Combine(start, "PowerShellHost.dll") })
                {
                    if (File.Exists(candidate)) return candidate;
                }
            }
            foreach (string start in starts.Where(s => !string.IsNullOrEmpty(s)))
            {
                for (DirectoryInfo dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string found = new[] { "Debug", "Release" }
                        .Select(c => new FileInfo(Path.Combine(dir.FullName, "stubs", "PowerShellHost", "bin", c, "PowerShellHost.dll")))
                        .Where(f => f.Exists)
                        .OrderByDescending(f => f.LastWriteTimeUtc)
                        .Select(f => f.FullName)
                        .FirstOrDefault();
                    if (found != null) return found;
                }
            }
            return null;
        }

        public static string Dotnet
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH");
                return !string.IsNullOrEmpty(path) && File.Exists(path) ? path : "dotnet";
            }
        }
    }

    /// <summary>The host program stopped, or could not be talked to.</summary>
    internal sealed class HostProcessException : Exception
    {
        public HostProcessException(string message) : base(message)
        {
        }
    }

    internal sealed class HostProcess : IDisposable
    {
        private sealed class Pending
        {
            public readonly Queue<JObject> Messages = new Queue<JObject>();
        }

        private readonly Process _process;
        private readonly Stream _input;
        private readonly object _writeLock = new object();
        private readonly Dictionary<long, Pending> _pending = new Dictionary<long, Pending>();
        private readonly StringBuilder _stderr = new StringBuilder();
        private long _nextId;
        private volatile bool _ended;

        private HostProcess(Process process)
        {
            _process = process;
            _input = process.StandardInput.BaseStream;
            new Thread(ReadOutput) { IsBackground = true, Name = "PowerShellHost stdout" }.Start();
            new Thread(ReadErrors) { IsBackground = true, Name = "PowerShellHost stderr" }.Start();
        }

        public static HostProcess Start()
        {
            string dll = StandIn.FindHost();
            if (dll == null)
            {
                throw new HostProcessException("The PowerShell host (PowerShellHost.dll) was not found: build stubs/PowerShellHost, or set O365_STANDIN_PSHOST to its path.");
            }
            var info = new ProcessStartInfo(StandIn.Dotnet, "\"" + dll + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false),
            };
            info.EnvironmentVariables["O365_STANDIN_ROOT"] = StandIn.Root;
            try
            {
                return new HostProcess(Process.Start(info));
            }
            catch (Win32Exception e)
            {
                throw new HostProcessException("The PowerShell host could not be started with '" + StandIn.Dotnet + "': " + e.Message);
            }
        }

        /// <summary>
        /// Sends a request and waits for its answer. Host calls made meanwhile go to <paramref name="hostCall"/>
        /// on this thread; those that wait for an answer ("call") get its result or its exception's message,
        /// the exceptions of the others (output written to the host) are dropped.
        /// If the wait ends early (the thread is aborted), the host is told to stop the request.
        /// </summary>
        public JObject Request(JObject request, Func<string, JArray, JToken> hostCall)
        {
            long id = Interlocked.Increment(ref _nextId);
            request["id"] = id;
            var pending = new Pending();
            lock (_pending) _pending[id] = pending;
            bool answered = false;
            try
            {
                Send(request);
                while (true)
                {
                    JObject message;
                    lock (pending)
                    {
                        while (pending.Messages.Count == 0 && !_ended) Monitor.Wait(pending);
                        if (pending.Messages.Count == 0) throw Ended();
                        message = pending.Messages.Dequeue();
                    }
                    if (message["ui"] == null)
                    {
                        answered = true;
                        return message;
                    }
                    Answer(message, hostCall);
                }
            }
            finally
            {
                lock (_pending) _pending.Remove(id);
                if (!answered && !_ended)
                {
                    try { Send(new JObject { ["op"] = "stop", ["id"] = id }); } catch (Exception) { }
                }
            }
        }

        private void Answer(JObject message, Func<string, JArray, JToken> hostCall)
        {
            JToken call = message["call"];
            JObject reply = call == null ? null : new JObject { ["reply"] = call };
            try
            {
                JToken value = hostCall(message.Value<string>("ui"), message["args"] as JArray ?? new JArray());
                if (reply != null) reply["value"] = value;
            }
            catch (Exception e)
            {
                if (reply != null) reply["error"] = e.Message;
            }
            if (reply != null) Send(reply);
        }

        private Exception Ended()
        {
            string detail;
            lock (_stderr) detail = _stderr.ToString().Trim();
            return new HostProcessException("The PowerShell host stopped." + (detail.Length > 0 ? " " + detail : ""));
        }

        private void Send(JObject message)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(Wire.Serialize(message) + "\n");
            lock (_writeLock)
            {
                if (_ended) throw Ended();
                try
                {
                    _input.Write(bytes, 0, bytes.Length);
                    _input.Flush();
                }
                catch (IOException)
                {
                    throw Ended();
                }
            }
        }

        private void ReadOutput()
        {
            try
            {
                string line;
                while ((line = _process.StandardOutput.ReadLine()) != null)
                {
                    if (!line.StartsWith("{", StringComparison.Ordinal)) continue;
                    JObject message;
                    try { message = Wire.Parse(line); }
                    catch (Exception) { continue; }
                    long id = message.Value<long?>("id") ?? 0;
                    Pending pending;
                    lock (_pending) _pending.TryGetValue(id, out pending);
                    if (pending == null)
                    {
                        // Nobody waits for this any more (an abandoned request): refuse what needs an answer.
                        if (message["call"] != null)
                        {
                            try { Send(new JObject { ["reply"] = message["call"], ["error"] = "The caller has gone." }); } catch (Exception) { }
                        }
                        continue;
                    }
                    lock (pending)
                    {
                        pending.Messages.Enqueue(message);
                        Monitor.PulseAll(pending);
                    }
                }
            }
            catch (Exception)
            {
            }
            _ended = true;
            List<Pending> all;
            lock (_pending) all = _pending.Values.ToList();
            foreach (Pending pending in all)
            {
                lock (pending) Monitor.PulseAll(pending);
            }
        }

        private void ReadErrors()
        {
            try
            {
                string line;
                while ((line = _process.StandardError.ReadLine()) != null)
                {
                    lock (_stderr)
                    {
                        _stderr.AppendLine(line);
                        if (_stderr.Length > 4000) _stderr.Remove(0, _stderr.Length - 4000);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Closes the host's stdin, which ends it; kills it if it has not ended soon after.</summary>
        public void Dispose()
        {
            try { _input.Close(); } catch (Exception) { }
            try
            {
                if (!_process.WaitForExit(5000)) _process.Kill();
            }
            catch (Exception)
            {
            }
            _process.Dispose();
        }
    }
}
