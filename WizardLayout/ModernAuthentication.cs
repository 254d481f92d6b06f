/*
 * Runs an application-registration PowerShell script, parses its output, and keeps the product's
 * tenant configuration XML in step with the wizard's choices. The XML files are found through two
 * registry keys in the 64-bit view, for the engine and the management console. Each key's Path
 * value is the base for BIN\Office365. Data moves through static fields: a successful registration
 * sets GlobalModernAuth.UserName and link, and EncryptPassword then finds that user by UserName.
 * tenantExists is set when a configured tenant name matches. The constructor sets the thread
 * culture from a registry language value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using System.Text;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Globalization;
using WizardLayout.Resources;



namespace WizardLayout
{
    public class ModernAuth
    {
        /// <summary>
        /// Maps registry Language codes to cultures; the two Chinese codes use an underscore. A
        /// code not listed here makes CultureInReg return null.
        /// </summary>
        private static Dictionary<string, CultureInfo> vecSupportedLanguages = new Dictionary<string, CultureInfo>()
        {
            {"en",new CultureInfo("en-US")},
            {"ja",new CultureInfo("ja-JP")},
            {"de",new CultureInfo("de-DE")},
            {"it",new CultureInfo("it-IT")},
            {"es",new CultureInfo("es-ES")},
            {"pt",new CultureInfo("pt-BR")},
            {"fr",new CultureInfo("fr-FR")},
            {"zh_TW",new CultureInfo("zh-TW")},
            {"zh_CN",new CultureInfo("zh-CN")},
            {"ko",new CultureInfo("ko-KR")}
        };
        /// <summary>
        /// Without a usable registry language, only the defaults for new threads are set, to the
        /// current UI culture. Otherwise the current thread, and later threads that set no culture
        /// of their own, use the registry culture for both formatting and resources.
        /// </summary>
        public ModernAuth()
        {
            CultureInfo usedLanguage = CultureInReg;
            if (null == usedLanguage)
            {
                CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentUICulture;
                CultureInfo.DefaultThreadCurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            }
            else
            {
                Thread.CurrentThread.CurrentUICulture = usedLanguage;
                Thread.CurrentThread.CurrentCulture = usedLanguage;
                CultureInfo.DefaultThreadCurrentCulture = usedLanguage;
                CultureInfo.DefaultThreadCurrentUICulture = usedLanguage;
            }

        }


        /// <summary>
        /// Reads the Language value under the product's key in HKLM\SOFTWARE; for example, "ja"
        /// gives ja-JP. A missing key or value throws a NullReferenceException, and an unlisted
        /// code throws a KeyNotFoundException. Both are caught and give null.
        /// </summary>
        public static CultureInfo CultureInReg
        {
            get
            {
                try 
                {
                    RegistryKey localMachince =  Registry.LocalMachine;
                    RegistryKey softwareKey = localMachince.OpenSubKey("SOFTWARE", false);
                    RegistryKey pellaraKey = softwareKey.OpenSubKey("Pellara", false);
                    RegistryKey subKey = pellaraKey.OpenSubKey("Unified Data Protection", false);
                    string currentCulture = subKey.GetValue("Language").ToString();
                    return vecSupportedLanguages[currentCulture];
                }
                catch(Exception)
                {
                    return null;
                }
            }
        }

        public int ExecuteCommandForAutoCreate(string argument)
        {
            string args = string.Empty;
            // The argument goes into a single-quoted PowerShell string with each ' doubled, so
            // O'Brien arrives as 'O''Brien' and the script receives the text unchanged. Null
            // becomes an empty string.
            args = "'" + Directory.GetCurrentDirectory() + "\\RegisterAppWithMFAUserAndCertAuth_Office365.ps1' -CommandName '" + (argument ?? "").Replace("'", "''") + "'";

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
            // Standard error is drained asynchronously while standard output is read to its end.
            // Reading both synchronously could stall if the script filled the error pipe while
            // this thread waited on output.
            var stdErrorTask = process.StandardError.ReadToEndAsync();
            string stdOut = process.StandardOutput.ReadToEnd();
            string stdError = stdErrorTask.Result;
            //when output contains more than 0 
            if (stdError.Length > 0 || stdOut.Length > 0)
            {
                //various exception messages
                if (stdOut.Contains("Application is registered successfully"))
                {
                    // The user name is what follows the last "for " in the output. For output
                    // ending "...assigned for A\r\n", the substring is "A\r\n", and the trims
                    // leave "A".
                    int lastindex = stdOut.LastIndexOf("for ");
                    string result = stdOut.Substring((lastindex + 4));
                    // trim the leading and trailing destination result
                    result = result.ToString().TrimEnd(new char[] { '\r', '\n' });
                    result = result.ToString().TrimStart(new char[] { '\r', '\n' });

                    // Removing the two fixed phrases leaves the place the user is sent to grant
                    // permissions, with any surrounding spaces, line breaks and other output still
                    // attached.
                    string result1 = stdOut.Replace("Application is registered successfully. Please navigate to", "");
                    string finalresult = result1.Replace("and grant the permissions assigned for " + result, "");

                    // UserName must be set before EncryptPassword runs, because that method finds
                    // the user node by this name.
                    GlobalModernAuth.UserName = result;
                    GlobalModernAuth.link = finalresult;

                    // Each configuration file that exists, engine and console, gets the encrypted
                    // certificate password; a missing file is skipped.
                    string enginecfg = getCfgFile(RegUDP.EngineInstallPath);
                    if (File.Exists(enginecfg))
                    {
                        EncryptPassword(enginecfg);
                    }
                    string consolecfg = getCfgFile(RegUDP.MgtConsolePath);
                    if (File.Exists(consolecfg))
                    {
                        EncryptPassword(consolecfg);
                    }
                    MessageBox.Show(Resources.Resource.AppRegSuccess);
                    // Success returns 0. Every other path returns -1 after a message chosen by the
                    // first marker string found, in the order tested below, or the generic
                    // configuration-failure message when no marker matches.
                    return(0);
                }
                else if (stdOut.Contains("OneDrive_Can_Not_Connect_Azure"))
                {
                    MessageBox.Show(Resources.Resource.CancelledAction);
                }

                else if (stdOut.Contains("Server_busy_Exception_try_again"))
                {
                    MessageBox.Show(Resources.Resource.ServerBusyException);
                }

                else if (stdOut.Contains("Cannot_get_compliace_role"))
                {
                    MessageBox.Show(Resources.Resource.Compliance_Admin_role_not_assigned);
                }

                else if (stdOut.Contains("Cannot_get_company_role"))
                {
                    MessageBox.Show(Resources.Resource.Company_Admin_role_not_assigned);
                }
                else
                {
                    MessageBox.Show(Resources.Resource.BackupConfigurationFailed);

                }

            }
            else
            {
                // Empty output on both streams shows the execution-failed message.
                MessageBox.Show(Resources.Resource.ExecutionFailed);
            }
            return(-1);
        }


        /// <summary>
        /// The password comes from the new-certificate page when Frm1Global.CreateCert is set,
        /// otherwise from the existing-certificate page. Each Tenant's child at index 2 holds the
        /// user nodes. In each tenant, the first user whose UserName matches
        /// GlobalModernAuth.UserName, ignoring case, gets the encrypted password in
        /// CertificatePassword, and the file is saved at once. Later tenants are still searched.
        /// Every user node must have UserName and CertificatePassword children, or InnerText is
        /// read on null and throws.
        /// </summary>
        private void EncryptPassword(string filePath)
        {
            string configFilePath = filePath;
            string certPswd = "";

            if (Frm1Global.CreateCert)
            {
                certPswd = Frm3Global.password1;
                
            }
            else
            {
                certPswd = Frm4Global.password1;
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(configFilePath);
            XmlNodeList TenantUserDetails = doc.SelectNodes("/CTenants/Tenants/Tenant");

            if (TenantUserDetails != null)
            {
                foreach (XmlNode nd in TenantUserDetails)
                {
                    if (nd.ChildNodes[2] != null)
                    {
                        //find the usernode and save the account
                        foreach (XmlNode userNameNode in nd.ChildNodes[2])
                        {
                            if (userNameNode["UserName"].InnerText.Equals(GlobalModernAuth.UserName, StringComparison.InvariantCultureIgnoreCase))
                            {
                                //Encoding
                                String key = "<certificate-secret-key>"; //Encryption Key
                                string encryptedString = AES256.Encrypt(certPswd, key);

                                userNameNode["CertificatePassword"].InnerText = encryptedString;
                                doc.Save(configFilePath);
                                break;
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Sets ModernAuthEnabled to false for the tenant entered on the basic-authentication page,
        /// in each configuration file that exists. The outcome depends on tenantExists, which
        /// updateCfgFile sets on a tenant-name match. Without a match, the invalid-tenant message
        /// is shown and 1 is returned, which keeps the wizard open.
        /// </summary>
        public int setBasicAuthInConfig()
        {
            string filePath = getCfgFile(RegUDP.EngineInstallPath);
            if (File.Exists(filePath))
            {
                updateCfgFile(filePath);
            }
            filePath = getCfgFile(RegUDP.MgtConsolePath);
            if (File.Exists(filePath))
            {
                updateCfgFile(filePath);
            }
            if(GlobalModernAuth.tenantExists)
            {
                MessageBox.Show(Resources.Resource.ChangeToBasicDone);
            }
            else
            {
                MessageBox.Show(string.Format(Resources.Resource.InvalidTenantName, Frm2Global.tenantName));
                return (1);
            }
            return(0);
        }


        /// <summary>
        /// Reads the key's Path value in the 64-bit view and appends the folder and file name. A
        /// Path of P gives P + "BIN\Office365\ModernAuthenticationConfiguration.xml", so P must end
        /// with a separator. A missing key gives "", which every caller's File.Exists check
        /// rejects.
        /// </summary>
        private string getCfgFile(string regPath)
        {
            string filePath = "";
            using (RegistryKey localMachince = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey pellaraKey = localMachince.OpenSubKey(regPath))
                {
                    if (!ReferenceEquals(pellaraKey, null))
                    {
                        filePath = (string)pellaraKey.GetValue(RegUDP.Path);
                    }
                }
            }
            if (filePath.Length != 0)
            {
                filePath = filePath + RegUDP.Office365 + RegUDP.ModernAuthXML;
            }
            return (filePath);
        }


        /// <summary>
        /// Copies a certificate file into BIN\Office365\Certificate under each install Path whose
        /// registry key exists, creating the folder when needed and overwriting a file of the same
        /// name. The copy is skipped when the source already is the destination (compared ignoring
        /// case), since File.Copy onto itself throws. Returns the console destination when that key
        /// exists, else the engine one, else "".
        /// </summary>
        public string setCertificatepath(string orgFilePath)
        {
            string destFilePath = "";
            string certificatePath = "";
            using (RegistryKey localMachince =
              RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey subKey =
                    localMachince.OpenSubKey(RegUDP.EngineInstallPath))
                {
                    if (!ReferenceEquals(subKey, null))
                    {
                        certificatePath = (string)subKey.GetValue(RegUDP.Path);
                        certificatePath = certificatePath + RegUDP.Office365 + RegUDP.Certificate;
                        if (!Directory.Exists(certificatePath))
                        {
                            Console.WriteLine("That path not exists already.");
                            // Try to create the directory.
                            DirectoryInfo di = Directory.CreateDirectory(certificatePath);
                        }
                        string fileName = Path.GetFileName(orgFilePath);
                        string destCertificatePath = Path.Combine(certificatePath, fileName);
                        if (orgFilePath.ToLower().CompareTo(destCertificatePath.ToLower()) != 0)
                        {
                            File.Copy(orgFilePath, destCertificatePath, true);
                        }
                        destFilePath = destCertificatePath;
                    }
                }
                certificatePath = string.Empty;
                using (RegistryKey subKey =
                    localMachince.OpenSubKey(RegUDP.MgtConsolePath))
                {
                    if (!ReferenceEquals(subKey, null))
                    {
                        certificatePath = (string)subKey.GetValue(RegUDP.Path);
                        certificatePath = certificatePath + RegUDP.Office365 + RegUDP.Certificate;
                        if (!Directory.Exists(certificatePath))
                        {
                            Console.WriteLine("That path not exists already.");
                            // Try to create the directory.
                            DirectoryInfo di = Directory.CreateDirectory(certificatePath);
                        }
                        string fileName = Path.GetFileName(orgFilePath);
                        string destCertificatePath = Path.Combine(certificatePath, fileName);
                        if (orgFilePath.ToLower().CompareTo(destCertificatePath.ToLower()) != 0)
                        {
                            File.Copy(orgFilePath, destCertificatePath, true);
                        }
                        destFilePath = destCertificatePath;
                    }
                }
            }
            return (destFilePath);
        }


        /// <summary>
        /// Reads the engine configuration, or the console one when the engine's is absent, and
        /// returns "" when neither exists. userName must contain an '@', because its domain part,
        /// index 1 of the split, is compared with each TenantName.
        /// </summary>
        public string getTenantName(string userName)
        {
            string filePath = getCfgFile(RegUDP.EngineInstallPath);
            if (!File.Exists(filePath))
            {
                filePath = getCfgFile(RegUDP.MgtConsolePath);
                if (!File.Exists(filePath))
                {
                    return ("");
                }
            }
            string[] usrname = userName.Split('@');
            XmlDocument doc = new XmlDocument();
            doc.Load(filePath);
            XmlNodeList TenantUserDetails = doc.SelectNodes("/CTenants/Tenants/Tenant");
            string tenantName = ""; ;
            if (TenantUserDetails != null)
            {
                foreach (XmlNode nd in TenantUserDetails)
                {
                    // A tenant named like the domain sets tenantExists and is returned as soon as
                    // it has at least one user node. With no user nodes, the search falls through
                    // to the user check below.
                    if (nd["TenantName"].InnerText.Equals(usrname[1], StringComparison.InvariantCultureIgnoreCase))
                    {
                        GlobalModernAuth.tenantExists = true;
                        foreach (XmlNode userNameNode in nd.ChildNodes[2])
                        {
                            tenantName = nd["TenantName"].InnerText.ToString();
                            return (tenantName);
                        }
                    }
                    // Otherwise a tenant is returned when one of its users has this exact user
                    // name, ignoring case, so a user stored under a differently named tenant is
                    // still found.
                    if (nd.ChildNodes[2] != null)
                    {
                        foreach (XmlNode userNameNode in nd.ChildNodes[2])
                        {
                            string cfgUserName = userNameNode["UserName"].InnerText;
                            if (cfgUserName.Equals(userName, StringComparison.InvariantCultureIgnoreCase))
                            {
                                tenantName = nd["TenantName"].InnerText.ToString();
                                return (tenantName);
                            }
                        }
                    }

                }
            }
            return ("");
        }
        /// <summary>
        /// Turns ModernAuthEnabled off for the tenant named on the basic-authentication page. A
        /// tenant whose name matches gets every user updated, the file saved and the search ended.
        /// In tenants visited before it, each user whose part after '@' equals the name is updated,
        /// with a save after each, so every stored user name must contain an '@'.
        /// </summary>
        private void updateCfgFile(string filePath)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(filePath);
            XmlNodeList TenantUserDetails = doc.SelectNodes("/CTenants/Tenants/Tenant");

            if (TenantUserDetails != null)
            {
                foreach (XmlNode nd in TenantUserDetails)
                {
                    if(nd["TenantName"].InnerText.Equals(Frm2Global.tenantName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        GlobalModernAuth.tenantExists = true;
                        foreach (XmlNode userNameNode in nd.ChildNodes[2])
                        {
                            userNameNode["ModernAuthEnabled"].InnerText = "false";
                        }
                        doc.Save(filePath);
                        break;
                    }
                    if (nd.ChildNodes[2] != null)
                    {
                        //find the usernode and save the account
                        foreach (XmlNode userNameNode in nd.ChildNodes[2])
                        {
                            string cfgUserName = userNameNode["UserName"].InnerText;
                            string[] usrname = cfgUserName.Split('@');
                            string cfgTenant = usrname[1].ToLower();
                            string newTenant = Frm2Global.tenantName.ToLower();
                            if (cfgTenant.Equals(newTenant, StringComparison.InvariantCultureIgnoreCase))
                            {
                                userNameNode["ModernAuthEnabled"].InnerText = "false";
                                doc.Save(filePath);
                            }

                        }
                    }


                }
            }
        }
    }
    
}
