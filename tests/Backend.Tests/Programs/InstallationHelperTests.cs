using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Backend.Tests.Programs
{
    public class InstallationHelperTests
    {
        private const string UdpKey = @"SOFTWARE\Pellara\Unified Data Protection";
        private static readonly string Helper = ProgramRunner.Beside("Pellara.Office365.Exchange.InstallationHelper.exe");

        /// <summary>
        /// Builds an install tree under a fresh temp root and points the RootPath value under HKLM
        /// at it for one run of the helper. The old value is put back afterwards. Writing under
        /// HKLM needs administrative rights.
        /// </summary>
        private static int RunWithInstallFolder(string argument, out string output)
        {
            string root = ProgramRunner.NewTempFolder();
            string bin = Path.Combine(root, "Engine", "BIN", "Office365");
            Directory.CreateDirectory(bin);
            File.Copy(ProgramRunner.Beside("Pellara.Office365.Exchange.Com.dll"), Path.Combine(bin, "Pellara.Office365.Exchange.Com.dll"));
            // This file is not an assembly, so regasm fails on it and the run ends with that
            // failure's code.
            File.WriteAllText(Path.Combine(bin, "SharePointCom.dll"), "not an assembly");

            // %SystemRoot% with the regasm stand-in under the name the program checks and the path it starts.
            string systemRoot = Path.Combine(root, "Windows");
            Directory.CreateDirectory(Path.Combine(systemRoot, "Microsoft.NET", "Framework64", "v4.0.30319"));
            File.Copy(ProgramRunner.Beside("regasm.exe"), Path.Combine(systemRoot, "Microsoft.NET", "Framework64", "v4.0.30319", "regasm.exe"));
            // Under Mono a backslash is an ordinary file-name character, so this copy is one file
            // named with backslashes, apart from the nested path above.
            File.Copy(ProgramRunner.Beside("regasm.exe"), Path.Combine(systemRoot, @"Microsoft.NET\Framework64\v4.0.30319\regasm.exe"));

            using (var key = Registry.LocalMachine.CreateSubKey(UdpKey))
            {
                // The old value is kept so the finally block can restore it, or delete RootPath if
                // none existed.
                object old = key.GetValue("RootPath");
                key.SetValue("RootPath", root);
                // Flush writes the value out before the helper process starts; the restore below
                // is flushed the same way.
                key.Flush();
                try
                {
                    // Overriding SystemRoot makes the helper look for regasm under the temp tree.
                    return ProgramRunner.Run(Helper, argument, out output,
                        new Dictionary<string, string> { { "SystemRoot", systemRoot } });
                }
                finally
                {
                    if (old == null) key.DeleteValue("RootPath"); else key.SetValue("RootPath", old);
                    key.Flush();
                }
            }
        }

        [Fact]
        public void RegistersThenUnregistersBothComLibrariesThroughRegasm()
        {
            Assert.Equal(100, RunWithInstallFolder("2", out string output)); // regasm's code for SharePointCom.dll
            Assert.Contains("Register Pellara.Office365.Exchange.Com.Impl.RestoreForCom {675F97FE-4172-4338-A226-2FB7C9093E85}", output);
            Assert.Contains("Register Pellara.Office365.Exchange.Com.Impl.RestoreForComMFA {B0DAD3E4-EEA7-4F87-A3F5-7D02E35F4621}", output);
            Assert.Contains("Types registered successfully", output);
            Assert.Contains("SharePointCom.dll' because it is not a valid .NET assembly", output);
            // The SharePointCom.dll failure means the run must not end on a success message.
            Assert.False(output.Trim().EndsWith("success"));

            // "1" unregisters what "2" registered.
            Assert.Equal(100, RunWithInstallFolder("1", out output));
            Assert.Contains("Unregister Pellara.Office365.Exchange.Com.Impl.RestoreForCom", output);
            Assert.Contains("Types un-registered successfully", output);
        }

        /// <summary>
        /// No argument ends with exit code 1, and the unknown "3" is echoed back as exit code 3.
        /// </summary>
        [Theory]
        [InlineData("", 1)]
        [InlineData("3", 3)]
        public void RefusesMissingOrUnknownArgument(string argument, int exitCode)
        {
            Assert.Equal(exitCode, ProgramRunner.Run(Helper, argument, out string output));
            Assert.DoesNotContain("success", output);
        }
    }
}
