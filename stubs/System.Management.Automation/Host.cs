// Stand-in for Windows PowerShell 5.1's System.Management.Automation.Host: the custom host that a runspace
// may be given (RunspaceFactory.CreateRunspace(PSHost, RunspaceConfiguration)), and ProgressRecord. The
// pipeline runs in a host that runs on PowerShell 7 (stubs/PowerShellHost); what it writes to the host and
// the prompts it makes come back to the calling thread and reach these members (Runspaces.cs, HostCall).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security;

namespace System.Management.Automation.Host
{
    public abstract class PSHost
    {
        protected PSHost()
        {
        }

        public abstract string Name { get; }

        public abstract Version Version { get; }

        public abstract Guid InstanceId { get; }

        public abstract PSHostUserInterface UI { get; }

        public abstract CultureInfo CurrentCulture { get; }

        public abstract CultureInfo CurrentUICulture { get; }

        public abstract void EnterNestedPrompt();

        public abstract void ExitNestedPrompt();

        public abstract void NotifyBeginApplication();

        public abstract void NotifyEndApplication();

        public abstract void SetShouldExit(int exitCode);
    }

    public abstract class PSHostUserInterface
    {
        protected PSHostUserInterface()
        {
        }

        public abstract PSHostRawUserInterface RawUI { get; }

        public abstract string ReadLine();

        public abstract SecureString ReadLineAsSecureString();

        public abstract void Write(string value);

        public abstract void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value);

        public abstract void WriteLine(string value);

        public abstract void WriteErrorLine(string value);

        public abstract void WriteDebugLine(string message);

        public abstract void WriteProgress(long sourceId, ProgressRecord record);

        public abstract void WriteVerboseLine(string message);

        public abstract void WriteWarningLine(string message);

        public abstract Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions);

        public abstract int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice);

        public abstract PSCredential PromptForCredential(string caption, string message, string userName, string targetName);

        public abstract PSCredential PromptForCredential(string caption, string message, string userName, string targetName,
            PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options);
    }

    public abstract class PSHostRawUserInterface
    {
        protected PSHostRawUserInterface()
        {
        }
    }

    /// <summary>A field of a prompt (Read-Host makes one).</summary>
    public class FieldDescription
    {
        internal FieldDescription(string name, string label, string helpMessage)
        {
            Name = name;
            Label = label;
            HelpMessage = helpMessage;
        }

        internal string Name { get; private set; }

        internal string Label { get; private set; }

        internal string HelpMessage { get; private set; }
    }

    public class ChoiceDescription
    {
        internal ChoiceDescription(string label, string helpMessage)
        {
            Label = label;
            HelpMessage = helpMessage;
        }

        internal string Label { get; private set; }

        internal string HelpMessage { get; private set; }
    }
}

namespace System.Management.Automation
{
    public class ProgressRecord
    {
        internal ProgressRecord(int activityId, string activity, string statusDescription)
        {
            ActivityId = activityId;
            Activity = activity;
            StatusDescription = statusDescription;
            PercentComplete = -1;
        }

        public int ActivityId { get; private set; }

        public string Activity { get; private set; }

        internal string StatusDescription { get; private set; }

        /// <summary>-1 when not known (and when the activity is completed).</summary>
        public int PercentComplete { get; internal set; }
    }
}
