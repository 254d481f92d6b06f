// Stand-in for Windows PowerShell 5.1's powershell.exe, a Windows host program that the set-up wizard starts
// (found through PATH). Like powershell.exe it runs its arguments as one command (what -Command takes, and what
// arguments without a parameter are), here in the PowerShell 7 host of stubs/PowerShellHost through the
// System.Management.Automation stand-in, on the stand-in modules. The output goes to stdout as PowerShell formats
// it, and so does what the command writes to the host (Write-Host, warnings); errors go to stderr. Prompts
// (Get-Credential, Read-Host without a prompt) are written to stderr and answered from stdin, one line each, as
// powershell.exe does with console prompting. The exit code is 1 when errors were written, else 0.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Security;

namespace PowerShellExe
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int first = args.Length > 0 && (args[0].Equals("-Command", StringComparison.OrdinalIgnoreCase) || args[0].Equals("-c", StringComparison.OrdinalIgnoreCase)) ? 1 : 0;
            string command = string.Join(" ", args, first, args.Length - first);
            using (Runspace runspace = RunspaceFactory.CreateRunspace(new ConsoleHost(), RunspaceConfiguration.Create()))
            using (PowerShell shell = PowerShell.Create())
            {
                try
                {
                    runspace.Open();
                    shell.Runspace = runspace;
                    // A terminating error is written as an error, so that the output written before it is kept.
                    shell.AddScript("try {\n" + command + "\n} catch { Write-Error -ErrorRecord $_ }");
                    var format = new Command("Out-String");
                    format.Parameters.Add("Stream");
                    shell.Commands.AddCommand(format);
                    foreach (PSObject line in shell.Invoke())
                    {
                        Console.WriteLine(line);
                    }
                }
                catch (RuntimeException e)
                {
                    Console.Error.WriteLine(e.ErrorRecord != null ? e.ErrorRecord.ToString() : e.Message);
                    return 1;
                }
                foreach (ErrorRecord error in shell.Streams.Error)
                {
                    Console.Error.WriteLine(error);
                }
                return shell.Streams.Error.Count > 0 ? 1 : 0;
            }
        }
    }

    internal sealed class ConsoleHost : PSHost
    {
        private readonly Guid _id = Guid.NewGuid();
        private readonly ConsoleUI _ui = new ConsoleUI();

        public override string Name { get { return "ConsoleHost"; } }
        public override Version Version { get { return new Version(5, 1); } }
        public override Guid InstanceId { get { return _id; } }
        public override PSHostUserInterface UI { get { return _ui; } }
        public override CultureInfo CurrentCulture { get { return CultureInfo.CurrentCulture; } }
        public override CultureInfo CurrentUICulture { get { return CultureInfo.CurrentUICulture; } }
        public override void EnterNestedPrompt() { throw new NotSupportedException(); }
        public override void ExitNestedPrompt() { throw new NotSupportedException(); }
        public override void NotifyBeginApplication() { }
        public override void NotifyEndApplication() { }
        public override void SetShouldExit(int exitCode) { }
    }

    internal sealed class ConsoleUI : PSHostUserInterface
    {
        public override PSHostRawUserInterface RawUI { get { return null; } }
        public override void Write(string value) { Console.Write(value); }
        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value) { Console.Write(value); }
        public override void WriteLine(string value) { Console.WriteLine(value); }
        public override void WriteErrorLine(string value) { Console.Error.WriteLine(value); }
        public override void WriteDebugLine(string message) { Console.WriteLine("DEBUG: " + message); }
        public override void WriteVerboseLine(string message) { Console.WriteLine("VERBOSE: " + message); }
        public override void WriteWarningLine(string message) { Console.WriteLine("WARNING: " + message); }
        public override void WriteProgress(long sourceId, ProgressRecord record) { }
        public override string ReadLine() { return Console.In.ReadLine(); }

        public override SecureString ReadLineAsSecureString()
        {
            var secure = new SecureString();
            foreach (char c in ReadLine() ?? "") secure.AppendChar(c);
            return secure;
        }

        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            throw new NotSupportedException("Prompts with fields are not supported.");
        }

        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            throw new NotSupportedException("Choice prompts are not supported.");
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            Console.Error.WriteLine(caption);
            Console.Error.WriteLine(message);
            if (string.IsNullOrEmpty(userName))
            {
                Console.Error.Write("User: ");
                userName = ReadLine();
            }
            Console.Error.Write("Password for user " + userName + ": ");
            return new PSCredential(userName, ReadLineAsSecureString());
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName,
            PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            return PromptForCredential(caption, message, userName, targetName);
        }
    }
}
