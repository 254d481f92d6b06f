using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Backend.Tests.Programs
{
    /// <summary>Starts a built program of the solution (under Mono where the tests run on it) and returns its exit code and output.</summary>
    internal static class ProgramRunner
    {
        public static string Beside(string fileName) =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);

        public static int Run(string exe, string arguments, out string output,
            IDictionary<string, string> environment = null, string keys = null)
        {
            // The Mono.Runtime type exists only when running on Mono.
            bool mono = Type.GetType("Mono.Runtime") != null;
            string command = (mono ? "mono " : "") + "\"" + exe + "\" " + arguments;
            var info = keys == null
                ? new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + arguments)
                // Console.ReadKey needs a terminal: script(1) gives the program one and types the keys.
                : new ProcessStartInfo("script", "-qec '" + command + "' /dev/null");
            // UseShellExecute must be false to redirect the streams and set environment variables.
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardInput = true;
            foreach (var pair in environment ?? new Dictionary<string, string>())
            {
                info.EnvironmentVariables[pair.Key] = pair.Value;
            }
            using (var process = Process.Start(info))
            {
                // Closing standard input right after the keys means a read past them sees end of
                // input and cannot wait forever.
                process.StandardInput.Write(keys ?? "");
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full pipe buffer cannot block
                // the child while the test waits for it.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public static string NewTempFolder()
        {
            // A new GUID makes each folder unique. The folders are never deleted here.
            string folder = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
