/*
 * Registers or unregisters two COM assemblies with regasm, chosen by one command-line argument,
 * and reports the outcome as the process exit code. Main picks the direction. RegisterComForAll
 * finds the Office365 folder through GetOffice365BinPathPath, checks that each DLL exists and
 * hands each one to RegisterCom, which runs the 64-bit .NET 4 regasm. Each step returns 0 on
 * success or a nonzero code, and the first nonzero code stops the chain and becomes the exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Pellara.Office365.Exchange.InstallationHelper
{
    class Program
    {
        #region Private Static Fields

        /// <summary>
        /// Argument "1" leads to unregistering and "2" to registering; any other value exits with
        /// code 3.
        /// </summary>
        private const string  BeforeInstall  = "1";
        private const string AfterInstall = "2";

        #endregion Private Static Fields

        #region Private Static Methods

        static int Main(string[] args)
        {
            try
            {
                // With no argument the program exits with code 1 before touching the registry or
                // any file.
                if (args == null || args.Length < 1)
                {
                    return (int)Error.ArgsError;
                }

                int result;
                switch (args[0])
                {
                    case BeforeInstall:
                        result = RegisterComForAll(true);
                        break;
                    case AfterInstall:
                        result = RegisterComForAll(false);
                        break;
                    default:
                        return (int)Error.InvalidArgs;

                }

                // A nonzero result is either an Error value or regasm's own exit code, passed
                // through unchanged, so "success" prints only when both DLLs succeeded.
                if (result != 0)
                {
                    return result;
                }

                Console.WriteLine("success");
                return 0;
            }
            catch (Exception)
            {
                // Any exception below, including a failed process start, becomes exit code 2.
                return (int)Error.UnhandledException;
            }
        }

        private static int RegisterComForAll(bool isUnregister = false)
        {
            var finalPath = string.Empty;
            var pathResult = GetOffice365BinPathPath(out finalPath);
            if (pathResult != 0)
            {
                return pathResult;
            }
            // The order matters here: if this DLL is missing or regasm fails for it,
            // SharePointCom.dll is never processed.
            var office365ComFilrPath = Path.Combine(finalPath, "Pellara.Office365.Exchange.Com.dll");
            if (!File.Exists(office365ComFilrPath))
            {
                return (int)Error.Office365ComFileNotExist;
            }
            var regResult = RegisterCom(office365ComFilrPath, isUnregister);
            if (regResult != 0)
            {
                return regResult;
            }


            var sharepointCom = Path.Combine(finalPath, "SharePointCom.dll");
            if (!File.Exists(sharepointCom))
            {
                // A missing SharePointCom.dll reports the same code 7 as the first DLL.
                return (int)Error.Office365ComFileNotExist;
            }
            return RegisterCom(sharepointCom, isUnregister);
        }


        static int GetOffice365BinPathPath(out string office365BinPath)
        {
            office365BinPath = string.Empty;
            RegistryKey localKey = Registry.LocalMachine;
            // The key is opened read-only under HKLM; a missing key gives 4, a missing RootPath
            // value gives 5, and a missing root directory gives 6.
            var UDPkey = localKey.OpenSubKey(@"SOFTWARE\Pellara\Unified Data Protection", false);
            if (UDPkey == null) return (int) Error.CantFindUDPRegister;

            var rootPathValue = UDPkey.GetValue("RootPath");
            if (rootPathValue == null) return (int) Error.CantFindRootPath;
            var rootPath = rootPathValue.ToString();
            if (!Directory.Exists(rootPath))
            {
                return (int)Error.RootPathNotExist;
            }
            // For example, RootPath "D:\UDP" gives "D:\UDP\Engine\BIN\Office365". Only the root
            // directory is checked, so a missing subfolder surfaces later as code 7.
            office365BinPath = Path.Combine(rootPath, "Engine");
            office365BinPath = Path.Combine(office365BinPath, "BIN");
            office365BinPath = Path.Combine(office365BinPath, "Office365");
            return 0;
        }


        static int RegisterCom(string comDllFilePath, bool isUnregister = false)
        {
            // This is a fixed path under %SystemRoot%; if regasm is absent there, the method
            // returns 8.
            string regasmPath = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"),
                @"Microsoft.NET\Framework64\v4.0.30319\regasm.exe");
            if (!File.Exists(regasmPath))
            {
                return (int)Error.RegAsmFileNotExist;
            }

            string command = isUnregister ? "/u" : "";
            // For example, unregistering C:\x\a.dll gives ` /u "C:\x\a.dll" /codebase`. The quotes
            // keep paths with spaces as one argument.
            var commandLine = String.Format(@" {0} ""{1}"" /codebase",command, comDllFilePath);

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = regasmPath;
            startInfo.Arguments = commandLine;
            startInfo.RedirectStandardOutput = true;
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            using (Process process = Process.Start(startInfo))
            {
                StreamReader stat = process.StandardOutput;
                // Output is read to the end before waiting so the child cannot block on a full
                // pipe, which means the 60-second limit counts only from when output closes.
                String line = stat.ReadToEnd();
                Trace.WriteLine(line);
                Console.WriteLine(line);
                Console.Out.WriteLine(line);
                if (process.WaitForExit(60000))
                {
                    return process.ExitCode;
                }
                // On timeout the method returns 9, and regasm is left running.
                return (int)Error.TimeOut;
            }
        }
        #endregion Private Static Methods

        /// <summary>
        /// These are the helper's own exit codes; 0 means success.
        /// </summary>
        private enum Error
        {
            ArgsError = 1,
            UnhandledException = 2,
            InvalidArgs = 3,
            CantFindUDPRegister = 4,
            CantFindRootPath = 5,
            RootPathNotExist = 6,
            Office365ComFileNotExist = 7,
            RegAsmFileNotExist = 8,
            TimeOut = 9,
        }
    }
}
