// Host program for the stand-in of Windows PowerShell 5.1's System.Management.Automation
// (stubs/System.Management.Automation). That net48 library cannot run PowerShell itself, so it starts
// this program (`dotnet PowerShellHost.dll`) once per runspace and hands it the work; this program runs
// it on PowerShell 7 (Microsoft.PowerShell.SDK) in one runspace that lives as long as the process, so
// variables and imported modules persist from one call to the next as in a real runspace.
//
// Protocol: one JSON object per line, ASCII only (other characters escaped), stdin = requests,
// stdout = answers. Console.Out is pointed at stderr so that nothing else reaches the protocol stream.
//   {"id":1,"op":"open","modulePath":"dir1:dir2","modules":["Name",...],"host":{...}|null,"remote":{...}|null}
//        modulePath goes in front of PSModulePath; modules are imported into the runspace (snap-ins and
//        InitialSessionState.ImportPSModule); "host" (name, version, instanceId, culture, uiCulture) makes
//        the runspace use a host whose UI forwards to the caller's PSHost; "remote" (uri, shell, cred) is
//        a WSMan connection: it is opened here, and for the Microsoft.Exchange configuration it runs
//        `Connect-ExchangeOnline -ConnectionUri <uri> -Credential <cred>` from the module path first.
//        Answer {"id":1,"ok":true}, or "ok":false with "exception", or with "transport" (the message of
//        the refused connection).
//   {"id":2,"op":"invoke","commands":[{"text":..,"script":bool,"local":bool,"params":[{"name":..,"value":..,"switch":bool}]}],"input":[..]|null}
//        runs the commands as one pipeline; answer {"id":2,"ok":true,"output":[values],"errors":[errors]}
//        or {"id":2,"ok":false,"exception":{...},"errors":[...]} for a terminating error.
//   {"op":"stop","id":2} stops request 2 if it is running. The end of stdin ends the process.
//   While a request runs, host UI use comes as {"id":2,"ui":"WriteLine","args":[...]}; prompts also carry
//   "call":n and wait for {"reply":n,"value":..} or {"reply":n,"error":"message"}.
// Values: null, strings and booleans as themselves, everything else as {"$t":tag,...}: i1 u1 i2 u2 i4 u4 i8
// u8 f4 f8 dec char dt dto ts guid ver uri bytes (scalars in "v"), ss (SecureString, "v"), cred ("u","p"),
// x509 (certificate bytes), list ("kind" array|list|arraylist|other, or deserialized for a collection that
// came through PowerShell's serializer, "elem", "items", "s"), dict ("items"
// as [key,value] pairs), obj ("types", "s" = ToString(), "props" as [name,value] pairs) and err (an
// ErrorRecord: "s", "fqid", "cat", "exc"). Exceptions: {"types":[most derived first],"msg","inner","err"}.
// Enums travel as their names. Messages say what Windows PowerShell 5.1 says where PowerShell 7 words it
// differently (the 'not recognized as the name of a cmdlet' text that callers look for).
// The machine this host stands in for is Windows with the .NET Framework 4.8: Get-ItemProperty answers the
// .NET Framework's setup key (HKLM:\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full, which a prerequisite
// check reads) from the values in WindowsRegistry below; every other path goes to the real cmdlet.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PowerShellHost
{
    internal static class Program
    {
        private static Stream _out;
        private static readonly object WriteLock = new object();
        private static readonly BlockingCollection<JObject> Requests = new BlockingCollection<JObject>();
        private static readonly ConcurrentDictionary<long, TaskCompletionSource<JObject>> Replies = new ConcurrentDictionary<long, TaskCompletionSource<JObject>>();
        private static long _nextCall;
        private static Runspace _runspace;
        private static PowerShell _current;
        private static long _currentId;
        private static long _stopId;

        internal static long CurrentId => Interlocked.Read(ref _currentId);

        private static int Main()
        {
            _out = Console.OpenStandardOutput();
            Console.SetOut(Console.Error);
            var reader = new Thread(ReadLoop) { IsBackground = true, Name = "stdin" };
            reader.Start();
            foreach (var request in Requests.GetConsumingEnumerable())
            {
                long id = request.Value<long?>("id") ?? 0;
                string op = request.Value<string>("op");
                JObject answer;
                try
                {
                    if (op == "open") answer = Open(request);
                    else if (op == "invoke") answer = Invoke(id, request);
                    else answer = Failure(new InvalidOperationException("Unknown request '" + op + "'."));
                }
                catch (Exception e)
                {
                    answer = Failure(e);
                }
                answer["id"] = id;
                Send(answer);
            }
            return 0;
        }

        private static JObject Failure(Exception e) => new JObject { ["ok"] = false, ["exception"] = Wire.EncodeException(e) };

        private static void ReadLoop()
        {
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string line;
            while ((line = input.ReadLine()) != null)
            {
                JObject message;
                try { message = Wire.Parse(line); }
                catch { continue; }
                if (message["reply"] != null)
                {
                    if (Replies.TryRemove(message.Value<long>("reply"), out var waiter)) waiter.TrySetResult(message);
                }
                else if (message.Value<string>("op") == "stop")
                {
                    Interlocked.Exchange(ref _stopId, message.Value<long>("id"));
                    var running = _current;
                    if (running != null && message.Value<long>("id") == CurrentId)
                    {
                        try { running.BeginStop(null, null); } catch { }
                    }
                }
                else
                {
                    Requests.Add(message);
                }
            }
            // The caller has gone: nothing can read an answer any more.
            Environment.Exit(0);
        }

        internal static void Send(JObject message)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(Wire.Serialize(message) + "\n");
            lock (WriteLock)
            {
                _out.Write(bytes, 0, bytes.Length);
                _out.Flush();
            }
        }

        /// <summary>Sends a host call for the running request and waits for the caller's answer.</summary>
        internal static JToken Call(string method, params JToken[] args)
        {
            long call = Interlocked.Increment(ref _nextCall);
            var waiter = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            Replies[call] = waiter;
            Send(new JObject { ["id"] = CurrentId, ["ui"] = method, ["call"] = call, ["args"] = new JArray(args) });
            JObject reply = waiter.Task.GetAwaiter().GetResult();
            string error = reply.Value<string>("error");
            if (error != null) throw new HostException(error);
            return reply["value"];
        }

        internal static void Notify(string method, params JToken[] args)
        {
            Send(new JObject { ["id"] = CurrentId, ["ui"] = method, ["args"] = new JArray(args) });
        }

        private static JObject Open(JObject request)
        {
            if (_runspace != null) throw new InvalidOperationException("The runspace is already open.");
            string modulePath = request.Value<string>("modulePath");
            if (!string.IsNullOrEmpty(modulePath))
            {
                string current = Environment.GetEnvironmentVariable("PSModulePath");
                Environment.SetEnvironmentVariable("PSModulePath", string.IsNullOrEmpty(current) ? modulePath : modulePath + Path.PathSeparator + current);
            }
            var iss = InitialSessionState.CreateDefault();
            iss.Commands.Add(new SessionStateFunctionEntry("Get-ItemProperty", WindowsRegistry.GetItemPropertyFunction));
            var modules = request["modules"] as JArray;
            if (modules != null && modules.Count > 0) iss.ImportPSModule(modules.Select(m => (string)m).ToArray());

            var hostInfo = request["host"] as JObject;
            _runspace = hostInfo != null ? RunspaceFactory.CreateRunspace(new ForwardingHost(hostInfo), iss) : RunspaceFactory.CreateRunspace(iss);
            _runspace.Open();

            var remote = request["remote"] as JObject;
            if (remote != null)
            {
                string error = ConnectRemote(remote);
                if (error != null) return new JObject { ["ok"] = false, ["transport"] = error };
            }
            return new JObject { ["ok"] = true };
        }

        /// <summary>Opens the remote connection here; returns the error message when it is refused.</summary>
        private static string ConnectRemote(JObject remote)
        {
            string shell = remote.Value<string>("shell") ?? "";
            string configuration = shell.Substring(shell.LastIndexOf('/') + 1);
            // Only the Microsoft.Exchange configuration connects anywhere: for any other shell
            // nothing is contacted and the open still reports success, unlike a real WSMan
            // runspace, which connects to the uri and fails when it cannot.
            if (!configuration.Equals("Microsoft.Exchange", StringComparison.OrdinalIgnoreCase)) return null;
            using (var ps = PowerShell.Create())
            {
                ps.Runspace = _runspace;
                ps.AddCommand("Connect-ExchangeOnline")
                  .AddParameter("ConnectionUri", remote.Value<string>("uri"))
                  .AddParameter("Credential", Wire.Decode(remote["cred"]));
                try
                {
                    ps.Invoke();
                }
                catch (Exception e)
                {
                    return Wire.ToWindowsPowerShellWording(e.Message);
                }
                if (ps.Streams.Error.Count > 0) return Wire.ToWindowsPowerShellWording(ps.Streams.Error[0].ToString());
            }
            return null;
        }

        private static JObject Invoke(long id, JObject request)
        {
            if (_runspace == null) throw new InvalidOperationException("The runspace is not open.");
            using (var ps = PowerShell.Create())
            {
                ps.Runspace = _runspace;
                foreach (JObject c in (JArray)request["commands"])
                {
                    var command = new Command(c.Value<string>("text"), c.Value<bool>("script"), c.Value<bool>("local"));
                    if (c["params"] is JArray parameters)
                    {
                        foreach (JObject p in parameters)
                        {
                            string name = p.Value<string>("name");
                            if (p.Value<bool>("switch")) command.Parameters.Add(new CommandParameter(name));
                            else command.Parameters.Add(new CommandParameter(name, Wire.Decode(p["value"])));
                        }
                    }
                    ps.Commands.AddCommand(command);
                }
                var answer = new JObject();
                Interlocked.Exchange(ref _currentId, id);
                _current = ps;
                try
                {
                    if (Interlocked.Read(ref _stopId) == id) throw new PipelineStoppedException();
                    Collection<PSObject> output;
                    if (request["input"] is JArray input) output = ps.Invoke(input.Select(Wire.Decode).ToList());
                    else output = ps.Invoke();
                    answer["ok"] = true;
                    answer["output"] = new JArray(output.Select(o => Wire.Encode(o, 0)));
                }
                catch (Exception e)
                {
                    answer["ok"] = false;
                    answer["exception"] = Wire.EncodeException(e);
                }
                finally
                {
                    _current = null;
                    Interlocked.Exchange(ref _currentId, 0);
                }
                answer["errors"] = new JArray(ps.Streams.Error.Select(Wire.EncodeError));
                return answer;
            }
        }
    }

    /// <summary>The PSHost of a runspace whose caller gave one: it reports the caller's host and forwards the UI.</summary>
    /// <summary>
    /// The registry values of the Windows machine this host stands in for, which PowerShell 7 on Linux has no
    /// HKLM: drive for: the .NET Framework 4.8 setup key. A Get-ItemProperty function in front of the cmdlet answers
    /// that key (-Path or -LiteralPath, as HKLM:\..., HKEY_LOCAL_MACHINE\... or Registry::..., optional -Name) as
    /// Windows does, and passes every other call to Microsoft.PowerShell.Management\Get-ItemProperty.
    /// </summary>
    internal static class WindowsRegistry
    {
        /// <summary>
        /// The .NET Framework setup key always answers the fixed values below, unlike Windows,
        /// where Get-ItemProperty reads whatever the machine's registry holds.
        /// </summary>
        internal const string GetItemPropertyFunction = @"
[CmdletBinding(DefaultParameterSetName = 'Path')]
param(
    [Parameter(ParameterSetName = 'Path', Mandatory = $true, Position = 0, ValueFromPipelineByPropertyName = $true)][string[]]$Path,
    [Parameter(ParameterSetName = 'LiteralPath', Mandatory = $true, ValueFromPipelineByPropertyName = $true)][Alias('PSPath', 'LP')][string[]]$LiteralPath,
    [Parameter(Position = 1)][Alias('PSProperty')][string[]]$Name,
    [string]$Filter, [string[]]$Include, [string[]]$Exclude, [pscredential]$Credential
)
process {
    $keys = @{
        'HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full' = [ordered]@{
            CBS = 1; Install = 1; InstallPath = 'C:\Windows\Microsoft.NET\Framework64\v4.0.30319\'; Release = 528040
            Servicing = 0; TargetVersion = '4.0.0'; Version = '4.8.03761' }
    }
    $literal = $PSCmdlet.ParameterSetName -eq 'LiteralPath'
    foreach ($item in @(if ($literal) { $LiteralPath } else { $Path })) {
        $key = $item -replace '^(Microsoft\.PowerShell\.Core\\)?Registry::', '' -replace '^HKLM:\\?', 'HKEY_LOCAL_MACHINE\' -replace '\\+$', ''
        if (-not $keys.Contains($key)) {
            $forward = @{} + $PSBoundParameters
            [void]$forward.Remove('Path'); [void]$forward.Remove('LiteralPath')
            if ($literal) { $forward['LiteralPath'] = $item } else { $forward['Path'] = $item }
            Microsoft.PowerShell.Management\Get-ItemProperty @forward
            continue
        }
        $values = $keys[$key]
        $result = [ordered]@{}
        foreach ($valueName in @(if ($Name) { $Name } else { $values.Keys })) {
            if (-not $values.Contains($valueName)) {
                $PSCmdlet.WriteError([System.Management.Automation.ErrorRecord]::new(
                    [System.Management.Automation.PSArgumentException]::new(""Property $valueName does not exist at path $key.""),
                    'System.Management.Automation.PSArgumentException,Microsoft.PowerShell.Commands.GetItemPropertyCommand', 'InvalidArgument', $valueName))
                continue
            }
            $result[$valueName] = $values[$valueName]
        }
        if ($result.Count -eq 0) { continue }
        $result['PSPath'] = 'Microsoft.PowerShell.Core\Registry::' + $key
        $result['PSParentPath'] = 'Microsoft.PowerShell.Core\Registry::' + $key.Substring(0, $key.LastIndexOf('\'))
        $result['PSChildName'] = $key.Substring($key.LastIndexOf('\') + 1)
        $result['PSProvider'] = 'Microsoft.PowerShell.Core\Registry'
        [pscustomobject]$result
    }
}
";
    }

    internal sealed class ForwardingHost : PSHost
    {
        private readonly string _name;
        private readonly Version _version;
        private readonly Guid _instanceId;
        private readonly CultureInfo _culture;
        private readonly CultureInfo _uiCulture;
        private readonly ForwardingUI _ui = new ForwardingUI();

        public ForwardingHost(JObject info)
        {
            _name = info.Value<string>("name") ?? "Host";
            _version = Version.TryParse(info.Value<string>("version"), out var v) ? v : new Version(1, 0);
            _instanceId = Guid.TryParse(info.Value<string>("instanceId"), out var g) ? g : Guid.NewGuid();
            _culture = Culture(info.Value<string>("culture"));
            _uiCulture = Culture(info.Value<string>("uiCulture"));
        }

        private static CultureInfo Culture(string name)
        {
            try { return name == null ? CultureInfo.CurrentCulture : CultureInfo.GetCultureInfo(name); }
            catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
        }

        public override string Name => _name;
        public override Version Version => _version;
        public override Guid InstanceId => _instanceId;
        public override CultureInfo CurrentCulture => _culture;
        public override CultureInfo CurrentUICulture => _uiCulture;
        public override PSHostUserInterface UI => _ui;
        public override void EnterNestedPrompt() => Program.Call("EnterNestedPrompt");
        public override void ExitNestedPrompt() => Program.Call("ExitNestedPrompt");
        public override void NotifyBeginApplication() => Program.Notify("NotifyBeginApplication");
        public override void NotifyEndApplication() => Program.Notify("NotifyEndApplication");
        public override void SetShouldExit(int exitCode) => Program.Notify("SetShouldExit", exitCode);
    }

    internal sealed class ForwardingUI : PSHostUserInterface
    {
        /// <summary>
        /// $Host.UI.RawUI is null in runspaces with this host, unlike the Windows PowerShell
        /// console host, whose UI always has a raw UI object.
        /// </summary>
        public override PSHostRawUserInterface RawUI => null;

        public override void Write(string value) => Program.Notify("Write", value);
        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value) =>
            Program.Notify("Write", value, foregroundColor.ToString(), backgroundColor.ToString());
        public override void WriteLine() => Program.Notify("WriteLine", "");
        public override void WriteLine(string value) => Program.Notify("WriteLine", value);
        public override void WriteLine(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value) =>
            Program.Notify("WriteLine", value, foregroundColor.ToString(), backgroundColor.ToString());
        public override void WriteErrorLine(string value) => Program.Notify("WriteErrorLine", value);
        public override void WriteDebugLine(string message) => Program.Notify("WriteDebugLine", message);
        public override void WriteVerboseLine(string message) => Program.Notify("WriteVerboseLine", message);
        public override void WriteWarningLine(string message) => Program.Notify("WriteWarningLine", message);

        public override void WriteProgress(long sourceId, ProgressRecord record) =>
            Program.Notify("WriteProgress", sourceId, new JObject
            {
                ["activityId"] = record.ActivityId,
                ["parentActivityId"] = record.ParentActivityId,
                ["activity"] = record.Activity,
                ["status"] = record.StatusDescription,
                ["currentOperation"] = record.CurrentOperation,
                ["percentComplete"] = record.PercentComplete,
                ["secondsRemaining"] = record.SecondsRemaining,
                ["recordType"] = record.RecordType.ToString(),
            });

        public override string ReadLine() => (string)Wire.Decode(Program.Call("ReadLine"));

        public override SecureString ReadLineAsSecureString() => Wire.Decode(Program.Call("ReadLineAsSecureString")) as SecureString;

        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            var fields = new JArray(descriptions.Select(d => new JObject
            {
                ["name"] = d.Name,
                ["label"] = d.Label,
                ["helpMessage"] = d.HelpMessage,
                ["type"] = d.ParameterTypeFullName,
            }));
            var answer = Program.Call("Prompt", caption, message, fields) as JArray;
            var result = new Dictionary<string, PSObject>();
            if (answer != null)
            {
                foreach (JArray pair in answer) result[(string)pair[0]] = PSObject.AsPSObject(Wire.Decode(pair[1]) ?? "");
            }
            return result;
        }

        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            var list = new JArray(choices.Select(c => new JObject { ["label"] = c.Label, ["helpMessage"] = c.HelpMessage }));
            return Convert.ToInt32(Wire.Decode(Program.Call("PromptForChoice", caption, message, list, defaultChoice)), CultureInfo.InvariantCulture);
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName) =>
            Wire.Decode(Program.Call("PromptForCredential", caption, message, userName, targetName)) as PSCredential;

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName,
            PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options) =>
            Wire.Decode(Program.Call("PromptForCredential", caption, message, userName, targetName,
                allowedCredentialTypes.ToString(), options.ToString())) as PSCredential;
    }

    /// <summary>Values, errors and exceptions to and from JSON (see the top of this file).</summary>
    internal static class Wire
    {
        /// <summary>
        /// Values nested four or more levels deep come back as their ToString() text (objects with
        /// no types or properties), and lists stop after 100000 items, unlike an in-process
        /// runspace, which hands back the objects themselves.
        /// </summary>
        private const int MaxDepth = 4;
        private const int MaxItems = 100000;

        public static JObject Parse(string line)
        {
            using (var reader = new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
            {
                return JObject.Load(reader);
            }
        }

        public static string Serialize(JToken token)
        {
            var text = new StringWriter(CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(text) { Formatting = Formatting.None, StringEscapeHandling = StringEscapeHandling.EscapeNonAscii })
            {
                token.WriteTo(writer);
            }
            return text.ToString();
        }

        /// <summary>Windows PowerShell 5.1's words where PowerShell 7 changed them.</summary>
        public static string ToWindowsPowerShellWording(string message) => message?
            .Replace("is not recognized as a name of a cmdlet, function, script file, or executable program.",
                     "is not recognized as the name of a cmdlet, function, script file, or operable program.");

        private static JObject Tagged(string tag, JToken value) => new JObject { ["$t"] = tag, ["v"] = value };

        private static string SafeToString(object o)
        {
            try { return o?.ToString(); } catch { return o?.GetType().FullName; }
        }

        public static JToken Encode(object value, int depth)
        {
            PSObject deserialized = null;
            if (value is PSObject pso)
            {
                if (pso.TypeNames.Count > 0 && pso.TypeNames[0].StartsWith("Deserialized.", StringComparison.Ordinal)) deserialized = pso;
                object baseObject = pso.BaseObject;
                if (baseObject is PSCustomObject) return EncodeObject(pso, depth);
                value = baseObject;
            }
            switch (value)
            {
                case null: return JValue.CreateNull();
                case string s: return new JValue(s);
                case bool b: return new JValue(b);
                case char c: return Tagged("char", c.ToString());
                case sbyte n: return Tagged("i1", n);
                case byte n: return Tagged("u1", n);
                case short n: return Tagged("i2", n);
                case ushort n: return Tagged("u2", n);
                case int n: return Tagged("i4", n);
                case uint n: return Tagged("u4", n);
                case long n: return Tagged("i8", n);
                case ulong n: return Tagged("u8", n.ToString(CultureInfo.InvariantCulture));
                case float n: return Tagged("f4", n.ToString("R", CultureInfo.InvariantCulture));
                case double n: return Tagged("f8", n.ToString("R", CultureInfo.InvariantCulture));
                case decimal n: return Tagged("dec", n.ToString(CultureInfo.InvariantCulture));
                case DateTime d: return Tagged("dt", d.ToString("o", CultureInfo.InvariantCulture));
                case DateTimeOffset d: return Tagged("dto", d.ToString("o", CultureInfo.InvariantCulture));
                case TimeSpan t: return Tagged("ts", t.Ticks);
                case Guid g: return Tagged("guid", g.ToString());
                case Version v: return Tagged("ver", v.ToString());
                case Uri u: return Tagged("uri", u.OriginalString);
                case byte[] bytes: return Tagged("bytes", Convert.ToBase64String(bytes));
                case Enum e: return new JValue(e.ToString());
                case SecureString ss: return Tagged("ss", new NetworkCredential("", ss).Password);
                case PSCredential cred: return new JObject { ["$t"] = "cred", ["u"] = cred.UserName, ["p"] = cred.Password == null ? "" : new NetworkCredential("", cred.Password).Password };
                case X509Certificate cert: return Tagged("x509", Convert.ToBase64String(cert.GetRawCertData()));
                case ErrorRecord record: return EncodeError(record);
                // A script block reaches the caller as its source text, not as a ScriptBlock it
                // could invoke, unlike an in-process runspace.
                case ScriptBlock block: return new JValue(block.ToString());
            }
            if (depth >= MaxDepth) return new JValue(SafeToString(value));
            if (value is IDictionary dictionary)
            {
                var items = new JArray();
                foreach (DictionaryEntry entry in dictionary) items.Add(new JArray(Encode(entry.Key, depth + 1), Encode(entry.Value, depth + 1)));
                return new JObject { ["$t"] = "dict", ["items"] = items };
            }
            if (value is IEnumerable enumerable)
            {
                Type type = value.GetType();
                string kind = deserialized != null ? "deserialized"
                    : type.IsArray ? "array"
                    : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? "list"
                    : value is ArrayList ? "arraylist" : "other";
                Type element = type.IsArray ? type.GetElementType()
                    : type.IsGenericType && type.GetGenericArguments().Length == 1 ? type.GetGenericArguments()[0] : null;
                var items = new JArray();
                foreach (object item in enumerable)
                {
                    if (items.Count >= MaxItems) break;
                    items.Add(Encode(item, depth + 1));
                }
                return new JObject { ["$t"] = "list", ["kind"] = kind, ["elem"] = element?.FullName, ["items"] = items, ["s"] = SafeToString(deserialized ?? value) };
            }
            return EncodeObject(PSObject.AsPSObject(value), depth);
        }

        private static JObject EncodeObject(PSObject pso, int depth)
        {
            if (depth >= MaxDepth) return new JObject { ["$t"] = "obj", ["types"] = new JArray(), ["s"] = SafeToString(pso), ["props"] = new JArray() };
            var props = new JArray();
            foreach (var property in pso.Properties)
            {
                object v;
                try { v = property.Value; } catch { v = null; }
                JToken encoded;
                try { encoded = Encode(v, depth + 1); } catch { encoded = JValue.CreateNull(); }
                props.Add(new JArray(property.Name, encoded));
            }
            return new JObject { ["$t"] = "obj", ["types"] = new JArray(pso.TypeNames), ["s"] = SafeToString(pso), ["props"] = props };
        }

        public static JToken EncodeError(ErrorRecord record) => new JObject
        {
            ["$t"] = "err",
            ["s"] = ToWindowsPowerShellWording(SafeToString(record)),
            ["fqid"] = record.FullyQualifiedErrorId,
            ["cat"] = record.CategoryInfo?.Category.ToString(),
            ["exc"] = record.Exception == null ? null : EncodeException(record.Exception, false, 0),
        };

        public static JObject EncodeException(Exception e) => EncodeException(e, true, 0);

        private static JObject EncodeException(Exception e, bool withRecord, int level)
        {
            var types = new JArray();
            for (Type t = e.GetType(); t != null; t = t.BaseType) types.Add(t.FullName);
            var result = new JObject { ["types"] = types, ["msg"] = ToWindowsPowerShellWording(e.Message) };
            // Inner exceptions more than ten levels down are dropped, unlike .NET, where the whole
            // InnerException chain stays reachable.
            if (e.InnerException != null && level < 10) result["inner"] = EncodeException(e.InnerException, false, level + 1);
            if (withRecord && e is IContainsErrorRecord container)
            {
                ErrorRecord record = null;
                try { record = container.ErrorRecord; } catch { }
                if (record != null) result["err"] = EncodeError(record);
            }
            return result;
        }

        public static object Decode(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined) return null;
            if (token.Type == JTokenType.String) return (string)token;
            if (token.Type == JTokenType.Boolean) return (bool)token;
            if (token.Type == JTokenType.Integer) return (long)token;
            if (token.Type == JTokenType.Float) return (double)token;
            if (token is JArray array) return array.Select(Decode).ToArray();
            var o = (JObject)token;
            string tag = o.Value<string>("$t");
            JToken v = o["v"];
            switch (tag)
            {
                case "i1": return (sbyte)v;
                case "u1": return (byte)v;
                case "i2": return (short)v;
                case "u2": return (ushort)v;
                case "i4": return (int)v;
                case "u4": return (uint)v;
                case "i8": return (long)v;
                case "u8": return ulong.Parse((string)v, CultureInfo.InvariantCulture);
                case "f4": return float.Parse((string)v, CultureInfo.InvariantCulture);
                case "f8": return double.Parse((string)v, CultureInfo.InvariantCulture);
                case "dec": return decimal.Parse((string)v, CultureInfo.InvariantCulture);
                case "char": return ((string)v)[0];
                case "dt": return DateTime.Parse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case "dto": return DateTimeOffset.Parse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case "ts": return new TimeSpan((long)v);
                case "guid": return Guid.Parse((string)v);
                case "ver": return Version.Parse((string)v);
                case "uri": return new Uri((string)v, UriKind.RelativeOrAbsolute);
                case "bytes": return Convert.FromBase64String((string)v);
                case "ss": return ToSecureString((string)v);
                case "cred": return new PSCredential(o.Value<string>("u") ?? "", ToSecureString(o.Value<string>("p") ?? ""));
                case "x509": return X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string)v));
                case "dict":
                {
                    var table = new Hashtable();
                    foreach (JArray pair in (JArray)o["items"]) table[Decode(pair[0]) ?? ""] = Decode(pair[1]);
                    return table;
                }
                case "list": return DecodeList(o);
                case "obj":
                {
                    var result = new PSObject();
                    foreach (JArray pair in (JArray)o["props"]) result.Properties.Add(new PSNoteProperty((string)pair[0], Decode(pair[1])));
                    return result;
                }
            }
            return o.ToString();
        }

        private static object DecodeList(JObject o)
        {
            var items = ((JArray)o["items"]).Select(Decode).ToList();
            string kind = o.Value<string>("kind");
            Type element = ResolveElement(o.Value<string>("elem"), items);
            if (kind == "array")
            {
                Array array = Array.CreateInstance(element, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                return array;
            }
            if (kind == "list")
            {
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                foreach (object item in items) list.Add(item);
                return list;
            }
            return new ArrayList(items);
        }

        private static Type ResolveElement(string name, List<object> items)
        {
            Type type = name == null ? null : Type.GetType(name, false);
            if (type == null || type.IsPointer || type.ContainsGenericParameters) return typeof(object);
            foreach (object item in items)
            {
                if (item == null ? type.IsValueType : !type.IsInstanceOfType(item)) return typeof(object);
            }
            return type;
        }

        private static SecureString ToSecureString(string text)
        {
            var secure = new SecureString();
            foreach (char c in text) secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }
    }
}
