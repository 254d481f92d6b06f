using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Backend.Tests.Programs;
using Microsoft.Win32;
using WizardLayout;
using Xunit;

namespace Backend.Tests.Wizard
{
    /// <summary>The wizard's tests run alone: they set the process's display, registry, current folder and stand-in variables.</summary>
    [CollectionDefinition("Wizard", DisableParallelization = true)]
    public class WizardCollection : ICollectionFixture<WizardStandIn>
    {
    }

    /// <summary>
    /// What the wizard finds on a machine where the product is installed: an X display (Xvfb, started here when DISPLAY is not
    /// set), HKLM's Language and the Engine and Console install paths holding BIN/Office365/ModernAuthenticationConfiguration.xml,
    /// the program folder with its two scripts as the current folder, powershell.exe (the stand-in) in PATH, and the stand-in
    /// tenant with its modules: the gallery (the sample modules) and the installed modules (PSModulePath) with AzureAD and
    /// ExchangeOnlineManagement 2.0.3.
    /// </summary>
    public sealed class WizardStandIn : IDisposable
    {
        private const string UdpKey = @"SOFTWARE\Pellara\Unified Data Protection";
        private static readonly string[] Variables = { "DISPLAY", "O365_STANDIN_ROOT", "O365_STANDIN_MODULES", "PSModulePath", "PATH" };
        private static readonly string[] RegistryValues = { UdpKey + "|Language", UdpKey + @"\Engine\InstallPath|Path", UdpKey + @"\Management\Console|Path" };
        /// <summary>
        /// These are captured as fields, before the constructor sets anything. Variables that were
        /// unset are kept as null, and Dispose passes that null back, which removes them again.
        /// </summary>
        private readonly Dictionary<string, string> oldVariables = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
        private readonly Dictionary<string, object> oldValues = new Dictionary<string, object>();
        private readonly string oldFolder = Environment.CurrentDirectory;
        private readonly Process xvfb;

        public WizardStandIn()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                // With -displayfd 1, Xvfb writes the display number to its standard output once it
                // is ready. Reading that line both waits for the server and gives the number, e.g.
                // "0" becomes DISPLAY ":0".
                xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true });
                Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
            }
            Root = ProgramRunner.NewTempFolder();
            string source = Path.Combine(StandInFolders.RepoFolder(), "stubs", "standin");
            File.Copy(Path.Combine(source, "tenant.json"), TenantFile);
            StandInFolders.CopyFolder(Path.Combine(source, "modules"), Path.Combine(Root, "modules"));
            foreach (string module in new[] { "PowerShellGet", "AzureAD" })
            {
                StandInFolders.CopyFolder(Path.Combine(source, "modules", module), Path.Combine(Installed, module));
            }
            string exchange = Path.Combine(Installed, "ExchangeOnlineManagement", "2.0.3");
            StandInFolders.CopyFolder(Path.Combine(source, "modules", "ExchangeOnlineManagement"), exchange);
            string manifest = Path.Combine(exchange, "ExchangeOnlineManagement.psd1");
            // Only the installed copy is rewritten. It then reports 2.0.3, while the copy under
            // modules (the gallery) keeps 2.0.5.
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("'2.0.5'", "'2.0.3'"));

            string program = Path.Combine(Root, "program");
            Directory.CreateDirectory(program);
            foreach (string script in new[] { "InstallPrerequisite.ps1", "RegisterAppWithMFAUserAndCertAuth_Office365.ps1" })
            {
                File.Copy(Beside(script), Path.Combine(program, script));
            }
            Environment.CurrentDirectory = program;
            Environment.SetEnvironmentVariable("O365_STANDIN_ROOT", Root);
            Environment.SetEnvironmentVariable("O365_STANDIN_MODULES", Installed);
            Environment.SetEnvironmentVariable("PSModulePath", Installed);
            // The test output folder goes first so that its powershell.exe is found before any
            // other on PATH.
            Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + oldVariables["PATH"]);

            // The current values are saved before any are written, and a missing value is saved as
            // null. CreateSubKey makes the key if it is absent.
            foreach (string entry in RegistryValues)
            {
                string[] parts = entry.Split('|');
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(parts[0]))
                {
                    oldValues[entry] = key.GetValue(parts[1]);
                }
            }
            SetRegistry(UdpKey, "Language", "en");
            SetRegistry(UdpKey + @"\Engine\InstallPath", "Path", InstallPath("Engine"));
            SetRegistry(UdpKey + @"\Management\Console", "Path", InstallPath("Console"));
        }

        public string Root { get; }

        /// <summary>The sample tenant's application certificate (stubs/standin/sample-app.pfx, password SignInServiceProcess.CertificatePassword).</summary>
        public string SampleCertificate => Path.Combine(StandInFolders.RepoFolder(), "stubs", "standin", "sample-app.pfx");

        public string Installed => Path.Combine(Root, "installed");

        public string TenantFile => Path.Combine(Root, "tenant.json");

        /// <summary>The install path that the registry names (with its trailing separator, as the installer writes it).</summary>
        public string InstallPath(string part) => Path.Combine(Root, part) + Path.DirectorySeparatorChar;

        public string ConfigurationFile(string part) => Path.Combine(InstallPath(part), "BIN", "Office365", "ModernAuthenticationConfiguration.xml");

        public string CertificateFolder(string part) => Path.Combine(InstallPath(part), "BIN", "Office365", "Certificate");

        /// <summary>Fresh install folders: the shipped configuration file in both, no certificates.</summary>
        public void ResetInstallFolders()
        {
            foreach (string part in new[] { "Engine", "Console" })
            {
                // The folder is deleted recursively, so certificates from an earlier test go too.
                if (Directory.Exists(InstallPath(part))) Directory.Delete(InstallPath(part), true);
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigurationFile(part)));
                File.Copy(Beside("ModernAuthenticationConfiguration.xml"), ConfigurationFile(part));
            }
        }

        public static void SetRegistry(string keyName, string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                // A null value deletes the value, which is how Dispose removes one that did not
                // exist before. Passing false means a missing value does not throw.
                if (value == null) key.DeleteValue(name, false); else key.SetValue(name, value);
                key.Flush();
            }
        }

        private static string Beside(string fileName) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);

        public void Dispose()
        {
            // Values are restored in the same key|name form they were saved in.
            foreach (KeyValuePair<string, object> old in oldValues)
            {
                string[] parts = old.Key.Split('|');
                SetRegistry(parts[0], parts[1], old.Value);
            }
            Environment.CurrentDirectory = oldFolder;
            foreach (KeyValuePair<string, string> old in oldVariables) Environment.SetEnvironmentVariable(old.Key, old.Value);
            if (xvfb != null)
            {
                xvfb.Kill();
                xvfb.Dispose();
            }
            // If the folder cannot be deleted, it is left behind rather than failing the
            // collection's teardown.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The wizard's window (Program.Main's frmParent on fresh pages and globals, as a new process has them), driven through its controls on the test's thread. The
    /// message boxes it shows are read and closed by a timer of the same thread, which ticks while a box waits.
    /// </summary>
    internal sealed class WizardWindow : IDisposable
    {
        /// <summary>
        /// A message box is modal and exposes no text, so its text is read from the private field
        /// of the form that shows it.
        /// </summary>
        private static readonly FieldInfo MessageText = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic)
            .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// A Windows Forms timer ticks through the thread's message loop, and the modal box runs
        /// that loop. The handler therefore runs while the wizard's call to MessageBox.Show is
        /// still waiting.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        private readonly CultureInfo[] cultures =
        {
            Thread.CurrentThread.CurrentCulture, Thread.CurrentThread.CurrentUICulture,
            CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture,
        };

        public WizardWindow()
        {
            // Fresh pages and globals, as a new process has them, so one test's state never
            // reaches the next.
            FrmObjects.f1 = new frm1();
            FrmObjects.f2 = new frm2();
            FrmObjects.f3 = new frm3();
            FrmObjects.f4 = new frm4();
            FrmObjects.f5 = new frm5();
            FrmObjects.f6 = new frm6();
            Frm1Global.BasicAuth = false;
            Frm1Global.CreateCert = true;
            Frm5Global.isAppCreated = false;
            GlobalModernAuth.tenantExists = false;
            Window = new frmParent();
            // Pages reach the window through Program.fm, so it must name this window before any
            // page is used.
            typeof(frmParent).Assembly.GetType("WizardLayout.Program").GetField("fm").SetValue(null, Window);
            Window.Show();
            timer.Tick += (sender, e) =>
            {
                // The list is copied first because closing a box removes it from OpenForms.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType() == MessageText.DeclaringType).ToList())
                {
                    Messages.Add((string)MessageText.GetValue(box));
                    box.Close();
                }
            };
            timer.Start();
        }

        public frmParent Window { get; }

        public List<string> Messages { get; } = new List<string>();

        /// <summary>The page shown.</summary>
        public Form Page => (Form)Find<Panel>("pagePanel").Controls[0];

        /// <summary>A control of the window or of the page shown, by its name.</summary>
        public T Find<T>(string name) where T : Control => (T)Window.Controls.Find(name, true).Single();

        public void Click(string button) => Find<Button>(button).PerformClick();

        public void Check(string radioButton) => Find<RadioButton>(radioButton).Checked = true;

        public void Type(string textBox, string text) => Find<TextBox>(textBox).Text = text;

        /// <summary>The messages shown since the last call.</summary>
        public List<string> TakeMessages()
        {
            // The list is copied before it is cleared, so the caller's list is not emptied.
            var shown = Messages.ToList();
            Messages.Clear();
            return shown;
        }

        /// <summary>Closes the window and gives back the cultures that ModernAuth set for the process.</summary>
        public void Dispose()
        {
            timer.Dispose();
            Window.Dispose();
            Thread.CurrentThread.CurrentCulture = cultures[0];
            Thread.CurrentThread.CurrentUICulture = cultures[1];
            CultureInfo.DefaultThreadCurrentCulture = cultures[2];
            CultureInfo.DefaultThreadCurrentUICulture = cultures[3];
        }
    }

    /// <summary>
    /// Lines for the programs that the test process starts while it lives to read from their stdin: the process's stdin
    /// (file descriptor 0, which they inherit) is a pipe holding them.
    /// </summary>
    internal sealed class ConsoleInput : IDisposable
    {
        private readonly int saved;

        public ConsoleInput(params string[] lines)
        {
            var pipe = new int[2];
            Check(Pipe(pipe));
            // The last line also ends with a newline, so a line reader gets it whole.
            byte[] bytes = Encoding.UTF8.GetBytes(string.Join("\n", lines) + "\n");
            // Everything is written before anyone reads, so the lines must fit in the pipe's
            // buffer, or this write blocks.
            Write(pipe[1], bytes, (IntPtr)bytes.Length);
            // With the write end closed, readers get end-of-file after the last line.
            Close(pipe[1]);
            // This keeps the process's own stdin so that Dispose can put it back.
            saved = Check(Dup(0));
            Check(Dup2(pipe[0], 0));
            // Descriptor 0 now refers to the pipe, so this extra descriptor is not needed.
            Close(pipe[0]);
        }

        public void Dispose()
        {
            Dup2(saved, 0);
            Close(saved);
        }

        /// <summary>
        /// These calls return a negative number on failure, and the error number is read from
        /// errno.
        /// </summary>
        private static int Check(int result) => result >= 0 ? result : throw new IOException("stdin cannot be replaced: " + Marshal.GetLastWin32Error());

        [DllImport("libc", EntryPoint = "pipe", SetLastError = true)]
        private static extern int Pipe(int[] fds);

        [DllImport("libc", EntryPoint = "dup", SetLastError = true)]
        private static extern int Dup(int fd);

        [DllImport("libc", EntryPoint = "dup2", SetLastError = true)]
        private static extern int Dup2(int fd, int target);

        [DllImport("libc", EntryPoint = "close")]
        private static extern int Close(int fd);

        [DllImport("libc", EntryPoint = "write")]
        private static extern IntPtr Write(int fd, byte[] buffer, IntPtr count);
    }
}
