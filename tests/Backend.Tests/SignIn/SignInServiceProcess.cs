using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Backend.Tests.SignIn
{
    /// <summary>
    /// The sign-in stand-in (stubs/SignInService) as this test process's proxy to Microsoft's sign-in service and Graph:
    /// started once on a free port with https_proxy pointed at it, as a deployment's proxy stays the same (MSAL and the
    /// Graph client keep their HttpClient, and with it the proxy, for the life of the process). Its stand-in root is a
    /// link that each test points at its own copy of the tenant; it stops when this process ends.
    /// </summary>
    public sealed class SignInServiceProcess : IDisposable
    {
        public const string AppId = "5e8f2a17-4c3b-4d6e-9f10-0000000000d1";
        public const string CertificatePassword = "SampleApp#2024";
        private static readonly object Sync = new object();
        /// <summary>
        /// One link path per test process, unique so that concurrent test runs on one machine never
        /// share it. The service is started with this path once; each test switches tenants by
        /// re-pointing the link, not by restarting.
        /// </summary>
        private static readonly string RootLink = Path.Combine(Path.GetTempPath(), "signin-root-" + Guid.NewGuid().ToString("N"));
        private static Process _process;

        public SignInServiceProcess(string root)
        {
            lock (Sync)
            {
                // -f replaces an existing link and -n treats an existing link to a folder as the
                // link itself, so the link is re-pointed instead of a new link being made inside
                // the old target. This runs before Start so the root exists when the service first
                // reads it.
                Run("ln", "-sfn", root, RootLink);
                // The running service is reused as long as it lives, because https_proxy is set
                // once and clients keep it. A new one starts only if none was started or the last
                // one exited.
                if (_process == null || _process.HasExited)
                {
                    Start();
                }
            }
            CertificateFile = Path.Combine(StandInFolders.RepoFolder(), "stubs", "standin", "sample-app.pfx");
        }

        /// <summary>The sample application's certificate with its private key (stubs/standin/sample-app.pfx).</summary>
        public string CertificateFile { get; }

        /// <summary>The certificate as the agent hands it over: the .pfx bytes in base64.</summary>
        public string CertificateData => Convert.ToBase64String(File.ReadAllBytes(CertificateFile));

        /// <summary>
        /// There is nothing to release per test: the service outlives each test and is killed when
        /// this process exits.
        /// </summary>
        public void Dispose()
        {
        }

        private static void Start()
        {
            // Debug is preferred over Release. First throws InvalidOperationException when neither
            // build exists.
            string program = new[] { "Debug", "Release" }.Select(c => Path.Combine(StandInFolders.RepoFolder(), "stubs", "SignInService", "bin", c, "SignInService.dll")).First(File.Exists);
            // With --port 0 the service picks its own free port and reports it on its first output
            // line.
            var start = new ProcessStartInfo("dotnet", string.Format("\"{0}\" --port 0 --root \"{1}\" --parent {2}", program, RootLink, Process.GetCurrentProcess().Id))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            _process = Process.Start(start);
            // Stderr is drained and discarded so that a full pipe cannot block the service.
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginErrorReadLine();
            // A null line means the service ended before it wrote anything.
            string line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The sign-in stand-in did not start.");
            Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + line.Substring(line.LastIndexOf(':') + 1));
            // The exit handler captures this instance, so a later restart that replaces _process
            // does not change which process it kills.
            Process started = _process;
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try
                {
                    // Kill throws InvalidOperationException if the process has already exited, and
                    // that case is ignored. The delete below removes only the link, not the folder
                    // it points at.
                    started.Kill();
                }
                catch (InvalidOperationException)
                {
                }
                File.Delete(RootLink);
            };
        }

        private static void Run(string program, params string[] args)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false }))
            {
                // Waits so that the link is in place before the caller continues.
                process.WaitForExit();
            }
        }
    }
}
