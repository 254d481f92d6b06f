/*
 * Checks whether the ExchangeOnlineManagement 2.0.3 and AzureAD PowerShell modules can be found on
 * the module search path, and installs them when either is missing. Both checks scan each existing
 * PSModulePath folder recursively and stop at the first folder that holds the module manifest.
 * InstallPrequisite runs the checks before and after installing and returns 0 when both modules
 * are found, 1 otherwise. The wizard's Next handler keeps its page on a nonzero result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Text;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using WizardLayout.Resources;



namespace WizardLayout
{
    public class PrequisiteInstalltion
    {
        /// <summary>
        /// Only the first manifest found counts, and the result is true only if its full path
        /// contains "2.0.3", as in a versioned folder
        /// ...\ExchangeOnlineManagement\2.0.3\ExchangeOnlineManagement.psd1. If the first manifest
        /// found sits under a 3.0.0 folder, the answer is false even when 2.0.3 is installed in a
        /// later folder. Any exception during the search yields false.
        /// </summary>
        public bool CheckExchangePowershellVersion()
        {

            bool prerequisitesPresent = false;
            string fileName = "";
            string moduleFolders = System.Environment.GetEnvironmentVariable("PSModulePath");

            try
            {
                if (moduleFolders != null)
                {
                    string[] folders = moduleFolders.Split(';');
                    foreach (string path in folders)
                    {
                        if (System.IO.Directory.Exists(path))
                        {
                            string[] moduleFiles = System.IO.Directory.GetFiles(path, "ExchangeOnlineManagement.psd1", SearchOption.AllDirectories);
                            if (moduleFiles.Length > 0)
                            {
                                fileName = moduleFiles[0];
                                break;
                            }
                        }
                    }
                }
                if (fileName.Length > 0 && fileName.Contains("2.0.3"))
                {
                    prerequisitesPresent = true;
                }
            }
            catch (Exception)
            {
            }
            return prerequisitesPresent;
        }


        /// <summary>
        /// Uses the same search as the Exchange check but for AzureAD.psd1, and any version counts.
        /// It returns false when no manifest is found or the search throws.
        /// </summary>
        public bool CheckAzureADInstallation()
        {
            bool installed = false;
            string fileName = "";
            string moduleFolders = System.Environment.GetEnvironmentVariable("PSModulePath");

            try
            {
                if (moduleFolders != null)
                {
                    string[] folders = moduleFolders.Split(';');
                    foreach (string path in folders)
                    {
                        if (System.IO.Directory.Exists(path))
                        {
                            string[] moduleFiles = System.IO.Directory.GetFiles(path, "AzureAD.psd1", SearchOption.AllDirectories);
                            if (moduleFiles.Length > 0)
                            {
                                fileName = moduleFiles[0];
                                break;
                            }
                        }
                    }
                }

                if (fileName.Length > 0)
                {
                    installed = true;
                }
            }
            catch (Exception)
            {
            }
            return installed;
        }

        public int InstallPrequisite()
        {
            int installationResult = 0;
            Cursor.Current = Cursors.WaitCursor;
            Runspace runSpaceConfig = RunspaceFactory.CreateRunspace();
            PowerShell PowerShellInstance = PowerShell.Create();
            runSpaceConfig.Open();


            // The execution policy is set first so that the local install script and module
            // commands below may run.
            PowerShellInstance.AddScript("Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Force ");
            PowerShellInstance.Invoke();

            // Nothing is installed when both modules are already present, and 0 lets the caller
            // move on.
            if (CheckExchangePowershellVersion() && CheckAzureADInstallation())
            {
                return (0);
            }
            string args = string.Empty;
            // The install script is expected in the current working directory. The path is wrapped
            // in single quotes so that a path with spaces stays one operand of the & call
            // operator.
            args = "'" + Directory.GetCurrentDirectory() + "\\InstallPrerequisite.ps1'";

            ProcessStartInfo startinfo = new ProcessStartInfo();
            startinfo.FileName = "powershell.exe";
            startinfo.Arguments = "& " + args; ;
            startinfo.Verb = "runas";
            startinfo.RedirectStandardOutput = true;
            startinfo.RedirectStandardError = true;
            startinfo.UseShellExecute = false;
            startinfo.CreateNoWindow = false;
            Process process = new Process();
            process.StartInfo = startinfo;
            process.Start();
            process.BeginErrorReadLine();
            // Reading standard output to its end blocks until the script closes its output, so the
            // module install below starts after the script has run.
            string stdOut = process.StandardOutput.ReadToEnd();

            using (Runspace runspace = RunspaceFactory.CreateRunspace())
            {
                runspace.Open();

                Pipeline pipeline = runspace.CreatePipeline();
                StringBuilder scriptString = new StringBuilder("");
                scriptString.Append("Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Force \n");
                scriptString.Append("Install-Module -Name AzureAD -Force \n");
                scriptString.Append("Install-Module -Name ExchangeOnlineManagement -RequiredVersion 2.0.3 -Force \n");
                // Split-Path outputs the folder of the installed ExchangeOnlineManagement module,
                // and each output line is checked below.
                scriptString.Append("Split-Path -Path ( Get-Module -list -Name ExchangeOnlineManagement).path \n");
                pipeline.Commands.AddScript(scriptString.ToString());
                System.Collections.ObjectModel.Collection<PSObject> PSOutput = pipeline.Invoke();

                foreach (var item in PSOutput)
                {
                    // Only output that names an existing directory is appended, after a semicolon,
                    // to the machine-level PSModulePath. Writing the Machine target requires
                    // administrative rights.
                    if (Directory.Exists(item.ToString()))
                    {
                        string prevValue = Environment.GetEnvironmentVariable("PSModulePath");
                        string newValue = prevValue + ";" + item;
                        Environment.SetEnvironmentVariable("PSModulePath", newValue, EnvironmentVariableTarget.Machine);
                    }
                }
                runspace.Close();
            }

            // The checks are repeated after installing. Failure returns 1 and asks the user to run
            // the step again.
            if (!(CheckExchangePowershellVersion() && CheckAzureADInstallation()))
            {
                installationResult = 1;
                MessageBox.Show(Resources.Resource.RerunPrerequisite);
               
            }
            else
            {

                MessageBox.Show(Resources.Resource.PrequisiteInstalledSuccessfully);
                
            }
            Cursor.Current = Cursors.Arrow;
            return (installationResult);
        }
    }
}
