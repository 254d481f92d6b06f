// Stand-in for Windows PowerShell 5.1's System.Management.Automation.Runspaces: runspaces, pipelines,
// commands, InitialSessionState, WSManConnectionInfo, and the RunspaceConfiguration/RunspaceInvoke pair
// that PowerShell 7 no longer has. A runspace is a host process that runs on PowerShell 7
// (stubs/PowerShellHost, see HostProcess.cs), started by Open() and ended by Close()/Dispose(); its
// variables and imported modules persist from one pipeline to the next.
// - A snap-in (RunspaceConfiguration.AddPSSnapIn) is the PowerShell module of the same name in the stand-in's
//   module folder (HostProcess.cs); it is imported when the runspace opens. A missing one: PSSnapInException.
// - A remote runspace (WSManConnectionInfo) runs here as well; its URI and credential are kept, and for the
//   Microsoft.Exchange configuration Open() runs `Connect-ExchangeOnline -ConnectionUri -Credential` from
//   that module folder. If that fails, Open() throws PSRemotingTransportException with Windows PowerShell's
//   "Connecting to remote server <host> failed with the following error message : <error> For more
//   information, see the about_Remote_Troubleshooting Help topic."
// - A custom PSHost gets what the pipeline writes to the host (Write-Host, Write-Progress, warnings, ...)
//   through its UI, on the thread that invokes; its prompts answer the pipeline's prompts.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Management.Automation.Host;
using System.Management.Automation.Remoting;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace System.Management.Automation.Runspaces
{
    public enum AuthenticationMechanism
    {
        Default = 0,
        Basic = 1,
    }

    public enum ProxyAccessType
    {
        None = 0,
        IEConfig = 1,
    }

    public sealed class WSManConnectionInfo
    {
        private readonly Uri _connectionUri;
        private readonly string _shellUri;
        private readonly PSCredential _credential;

        public WSManConnectionInfo(Uri uri, string shellUri, PSCredential credential)
        {
            _connectionUri = uri;
            _shellUri = shellUri;
            _credential = credential;
        }

        internal Uri ConnectionUri
        {
            get { return _connectionUri; }
        }

        internal string ShellUri
        {
            get { return _shellUri; }
        }

        internal PSCredential Credential
        {
            get { return _credential; }
        }

        public AuthenticationMechanism AuthenticationMechanism { get; set; }

        public bool SkipRevocationCheck { get; set; }

        public CultureInfo Culture { get; set; }

        public CultureInfo UICulture { get; set; }

        public ProxyAccessType ProxyAccessType { get; set; }

        public AuthenticationMechanism ProxyAuthentication { get; set; }

        public PSCredential ProxyCredential { get; set; }
    }

    public sealed class InitialSessionState
    {
        private readonly List<string> _modules = new List<string>();

        private InitialSessionState()
        {
        }

        internal List<string> Modules
        {
            get { return _modules; }
        }

        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }

        /// <summary>Modules (names or paths) to import when the runspace opens.</summary>
        public void ImportPSModule(string[] name)
        {
            if (name != null) _modules.AddRange(name);
        }
    }

    /// <summary>Windows PowerShell's snap-in configuration: here a list of stand-in module names.</summary>
    public sealed class RunspaceConfiguration
    {
        private readonly List<string> _snapIns = new List<string>();

        private RunspaceConfiguration()
        {
        }

        internal List<string> SnapIns
        {
            get { return _snapIns; }
        }

        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }

        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            if (!StandIn.ModuleExists(name))
            {
                throw new PSSnapInException(string.Format(CultureInfo.InvariantCulture,
                    "The Windows PowerShell snap-in '{0}' is not installed on this computer (no module '{0}' in {1}).",
                    name, string.Join(", ", StandIn.ModuleFolders)), null);
            }
            if (!_snapIns.Exists(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase))) _snapIns.Add(name);
        }

        public void RemovePSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            _snapIns.RemoveAll(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace(null, null, null);
        }

        public static Runspace CreateRunspace(InitialSessionState initialSessionState)
        {
            return new Runspace(initialSessionState.Modules, null, null);
        }

        public static Runspace CreateRunspace(WSManConnectionInfo connectionInfo)
        {
            return new Runspace(null, null, connectionInfo);
        }

        public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration)
        {
            return new Runspace(runspaceConfiguration.SnapIns, null, null);
        }

        public static Runspace CreateRunspace(PSHost host, RunspaceConfiguration runspaceConfiguration)
        {
            return new Runspace(runspaceConfiguration.SnapIns, host, null);
        }
    }

    internal sealed class InvokeResult
    {
        public readonly List<PSObject> Output = new List<PSObject>();
        public readonly List<ErrorRecord> Errors = new List<ErrorRecord>();
        public Exception Exception;
    }

    public class Runspace : IDisposable
    {
        private readonly List<string> _modules;
        private readonly PSHost _host;
        private readonly WSManConnectionInfo _connection;
        private readonly object _invokeLock = new object();
        private HostProcess _process;

        internal Runspace(IEnumerable<string> modules, PSHost host, WSManConnectionInfo connection)
        {
            _modules = modules == null ? new List<string>() : new List<string>(modules);
            _host = host;
            _connection = connection;
        }

        private bool IsRemote
        {
            get { return _connection != null; }
        }

        public void Open()
        {
            lock (_invokeLock)
            {
                if (_process != null) throw new InvalidOperationException("The runspace is already open.");
                HostProcess process;
                try
                {
                    process = HostProcess.Start();
                }
                catch (Exception e)
                {
                    throw Broken(e.Message);
                }
                var request = new JObject
                {
                    ["op"] = "open",
                    ["modulePath"] = string.Join(System.IO.Path.PathSeparator.ToString(), StandIn.ModuleFolders),
                    ["modules"] = new JArray(_modules),
                    ["host"] = HostInfo(),
                    ["remote"] = IsRemote ? new JObject
                    {
                        ["uri"] = _connection.ConnectionUri == null ? null : _connection.ConnectionUri.ToString(),
                        ["shell"] = _connection.ShellUri,
                        ["cred"] = Wire.Encode(_connection.Credential),
                    } : null,
                };
                JObject answer;
                try
                {
                    answer = process.Request(request, HostCall);
                }
                catch (HostProcessException e)
                {
                    process.Dispose();
                    throw Broken(e.Message);
                }
                if (answer.Value<bool>("ok"))
                {
                    _process = process;
                    return;
                }
                process.Dispose();
                string refused = answer.Value<string>("transport");
                if (refused != null)
                {
                    throw new PSRemotingTransportException(string.Format(CultureInfo.InvariantCulture,
                        "Connecting to remote server {0} failed with the following error message : {1} For more information, see the about_Remote_Troubleshooting Help topic.",
                        _connection.ConnectionUri == null ? "" : _connection.ConnectionUri.Host, refused), null);
                }
                throw Wire.ToException((JObject)answer["exception"], false);
            }
        }

        private JToken HostInfo()
        {
            if (_host == null) return null;
            return new JObject
            {
                ["name"] = _host.Name,
                ["version"] = _host.Version == null ? null : _host.Version.ToString(),
                ["instanceId"] = _host.InstanceId.ToString(),
                ["culture"] = _host.CurrentCulture == null ? null : _host.CurrentCulture.Name,
                ["uiCulture"] = _host.CurrentUICulture == null ? null : _host.CurrentUICulture.Name,
            };
        }

        private Exception Broken(string message)
        {
            if (IsRemote) return new PSRemotingTransportException(message, null);
            return new RuntimeException(message);
        }

        /// <summary>Runs the commands as one pipeline; a terminating error comes back in Exception.</summary>
        internal InvokeResult Invoke(IList<Command> commands, IEnumerable input)
        {
            var request = new JObject { ["op"] = "invoke" };
            var list = new JArray();
            foreach (Command command in commands) list.Add(command.ToJson());
            request["commands"] = list;
            if (input != null)
            {
                var items = new JArray();
                foreach (object item in input) items.Add(Wire.Encode(item));
                request["input"] = items;
            }
            JObject answer;
            lock (_invokeLock)
            {
                if (_process == null) throw new InvalidOperationException("The runspace is not open.");
                try
                {
                    answer = _process.Request(request, HostCall);
                }
                catch (HostProcessException e)
                {
                    throw Broken(e.Message);
                }
            }
            var result = new InvokeResult();
            var errors = answer["errors"] as JArray;
            if (errors != null)
            {
                foreach (JToken error in errors) result.Errors.Add(Wire.ToErrorRecord((JObject)error));
            }
            if (answer.Value<bool>("ok"))
            {
                foreach (JToken item in (JArray)answer["output"]) result.Output.Add(Wire.ToPSObject(item, IsRemote));
            }
            else
            {
                result.Exception = Wire.ToException((JObject)answer["exception"], IsRemote);
            }
            return result;
        }

        /// <summary>What the pipeline asks of the host; the answer of a prompt goes back as JSON.</summary>
        private JToken HostCall(string method, JArray args)
        {
            if (_host == null || _host.UI == null) throw new NotSupportedException("The runspace has no host user interface.");
            PSHostUserInterface ui = _host.UI;
            switch (method)
            {
                case "Write":
                    if (args.Count >= 3) ui.Write(Color(args[1]), Color(args[2]), (string)args[0]);
                    else ui.Write((string)args[0]);
                    return null;
                case "WriteLine":
                    ui.WriteLine((string)args[0]);
                    return null;
                case "WriteErrorLine":
                    ui.WriteErrorLine((string)args[0]);
                    return null;
                case "WriteDebugLine":
                    ui.WriteDebugLine((string)args[0]);
                    return null;
                case "WriteVerboseLine":
                    ui.WriteVerboseLine((string)args[0]);
                    return null;
                case "WriteWarningLine":
                    ui.WriteWarningLine((string)args[0]);
                    return null;
                case "WriteProgress":
                {
                    var r = (JObject)args[1];
                    var record = new ProgressRecord(r.Value<int>("activityId"), r.Value<string>("activity"), r.Value<string>("status"))
                    {
                        PercentComplete = r.Value<int>("percentComplete"),
                    };
                    ui.WriteProgress((long)args[0], record);
                    return null;
                }
                case "NotifyBeginApplication":
                    _host.NotifyBeginApplication();
                    return null;
                case "NotifyEndApplication":
                    _host.NotifyEndApplication();
                    return null;
                case "SetShouldExit":
                    _host.SetShouldExit((int)args[0]);
                    return null;
                case "EnterNestedPrompt":
                    _host.EnterNestedPrompt();
                    return null;
                case "ExitNestedPrompt":
                    _host.ExitNestedPrompt();
                    return null;
                case "ReadLine":
                    return Wire.Encode(ui.ReadLine());
                case "ReadLineAsSecureString":
                    return Wire.Encode(ui.ReadLineAsSecureString());
                case "PromptForChoice":
                {
                    var choices = new Collection<ChoiceDescription>();
                    foreach (JObject c in (JArray)args[2]) choices.Add(new ChoiceDescription(c.Value<string>("label"), c.Value<string>("helpMessage")));
                    return Wire.Encode(ui.PromptForChoice((string)args[0], (string)args[1], choices, (int)args[3]));
                }
                case "PromptForCredential":
                    if (args.Count > 4)
                    {
                        return Wire.Encode(ui.PromptForCredential((string)args[0], (string)args[1], (string)args[2], (string)args[3],
                            ParseEnum<PSCredentialTypes>(args[4]), ParseEnum<PSCredentialUIOptions>(args[5])));
                    }
                    return Wire.Encode(ui.PromptForCredential((string)args[0], (string)args[1], (string)args[2], (string)args[3]));
                case "Prompt":
                {
                    var fields = new Collection<FieldDescription>();
                    foreach (JObject f in (JArray)args[2]) fields.Add(new FieldDescription(f.Value<string>("name"), f.Value<string>("label"), f.Value<string>("helpMessage")));
                    Dictionary<string, PSObject> answers = ui.Prompt((string)args[0], (string)args[1], fields);
                    var pairs = new JArray();
                    if (answers != null)
                    {
                        foreach (KeyValuePair<string, PSObject> pair in answers) pairs.Add(new JArray(pair.Key, Wire.Encode(pair.Value)));
                    }
                    return pairs;
                }
            }
            throw new NotSupportedException("Host call '" + method + "' is not supported.");
        }

        private static ConsoleColor Color(JToken token)
        {
            ConsoleColor color;
            return Enum.TryParse((string)token, out color) ? color : ConsoleColor.Gray;
        }

        private static T ParseEnum<T>(JToken token) where T : struct
        {
            T value;
            return Enum.TryParse((string)token, out value) ? value : default(T);
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        /// <summary>Ends the host process; a closed runspace can be closed or disposed again.</summary>
        public void Close()
        {
            HostProcess process = Interlocked.Exchange(ref _process, null);
            if (process != null) process.Dispose();
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class Pipeline : IDisposable
    {
        private readonly Runspace _runspace;
        private readonly CommandCollection _commands = new CommandCollection();

        internal Pipeline(Runspace runspace)
        {
            _runspace = runspace;
        }

        /// <summary>The commands, run as one pipeline (each one's output goes into the next).</summary>
        public CommandCollection Commands
        {
            get { return _commands; }
        }

        public Collection<PSObject> Invoke()
        {
            InvokeResult result = _runspace.Invoke(_commands, null);
            if (result.Exception != null) throw result.Exception;
            return new Collection<PSObject>(result.Output);
        }

        public void Dispose()
        {
        }
    }

    public sealed class Command
    {
        private readonly string _text;
        private readonly bool _isScript;
        private readonly CommandParameterCollection _parameters = new CommandParameterCollection();

        public Command(string command) : this(command, false)
        {
        }

        internal Command(string command, bool isScript)
        {
            _text = command;
            _isScript = isScript;
        }

        public CommandParameterCollection Parameters
        {
            get { return _parameters; }
        }

        /// <summary>A script runs in the runspace's own scope, so the variables it sets stay.</summary>
        internal JObject ToJson()
        {
            var parameters = new JArray();
            foreach (CommandParameter p in _parameters)
            {
                parameters.Add(new JObject { ["name"] = p.Name, ["switch"] = p.IsSwitch, ["value"] = p.IsSwitch ? null : Wire.Encode(p.Value) });
            }
            return new JObject { ["text"] = _text, ["script"] = _isScript, ["local"] = false, ["params"] = parameters };
        }
    }

    public sealed class CommandCollection : Collection<Command>
    {
        internal CommandCollection()
        {
        }

        public void AddScript(string scriptContents)
        {
            Add(new Command(scriptContents, true));
        }
    }

    public sealed class CommandParameter
    {
        internal CommandParameter(string name, object value, bool isSwitch)
        {
            Name = name;
            Value = value;
            IsSwitch = isSwitch;
        }

        internal string Name { get; private set; }

        internal object Value { get; private set; }

        internal bool IsSwitch { get; private set; }
    }

    public sealed class CommandParameterCollection : Collection<CommandParameter>
    {
        internal CommandParameterCollection()
        {
        }

        /// <summary>A parameter given by name only: a switch.</summary>
        public void Add(string name)
        {
            Add(new CommandParameter(name, null, true));
        }

        public void Add(string name, object value)
        {
            Add(new CommandParameter(name, value, false));
        }
    }

    /// <summary>Runs scripts in a runspace, one pipeline per call, and hands back its errors.</summary>
    public class RunspaceInvoke : IDisposable
    {
        private readonly Runspace _runspace;

        public RunspaceInvoke(Runspace runspace)
        {
            _runspace = runspace;
        }

        /// <summary>Errors: the non-terminating errors as PSObjects over ErrorRecords; a terminating one is thrown.</summary>
        public Collection<PSObject> Invoke(string script, IEnumerable input, out IList errors)
        {
            InvokeResult result = _runspace.Invoke(new[] { new Command(script, true) }, input);
            var list = new ArrayList();
            foreach (ErrorRecord error in result.Errors) list.Add(new PSObject(error));
            errors = list;
            if (result.Exception != null) throw result.Exception;
            return new Collection<PSObject>(result.Output);
        }

        /// <summary>The runspace was given, so it stays open.</summary>
        public void Dispose()
        {
        }
    }
}
