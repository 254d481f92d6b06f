/*
 * Keeps one PowerShell runspace per thread, connected to Exchange Online, and uses it to list
 * mail-enabled groups and expand their memberships. Open builds the thread's instance, which runs
 * a TLS setup script and a Connect-ExchangeOnline script using either a password or an app id and
 * certificate thumbprint. The static query methods pass their work to that instance, and Close
 * disconnects and releases it. Each query queues a script from ExchangeScriptHelper, runs it
 * through PSInvoke, checks the error stream and turns the returned PSObjects into Mailbox records.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Log;
using System.Collections.ObjectModel;


namespace Pellara.Office365.Exchange.EwsApi.Impl.Common
{
    public class ExchangeGroupExtension : IDisposable
    {
        /// <summary>
        /// Group record that also carries whether the group is security-enabled; it is converted
        /// back to a plain Mailbox before leaving the class.
        /// </summary>
        private class MailboxWithSecurity : Mailbox
        {
            public bool Security { get; set; }

            public MailboxWithSecurity(string displayName, string mailAddress) :
                base(displayName, mailAddress)
            {

            }

            /// <summary>
            /// Copies the listed properties into a new plain Mailbox; Security is not copied, so
            /// callers of GetAllGroups see the flag only through GroupTypes.
            /// </summary>
            public static Mailbox Convert(MailboxWithSecurity mailbox)
            {
                var t = new Mailbox(mailbox.DisplayName, mailbox.MailAddress);
                t.ArchiveStatus = mailbox.ArchiveStatus;
                t.DisplayName = mailbox.DisplayName;
                t.ExchangeGuid = mailbox.ExchangeGuid;
                t.Id = mailbox.Id;
                t.MailboxSize = mailbox.MailboxSize;
                t.MailboxType = mailbox.MailboxType;
                t.GroupTypes = mailbox.GroupTypes;
                t.Name = mailbox.Name;
                t.OtherMailboxAddresses = mailbox.OtherMailboxAddresses;

                return t;
            }
        }

        /// <summary>
        /// One instance per thread: Open, the query methods and Close must all run on the same
        /// thread, and a thread that never called Open sees null here.
        /// </summary>
        [ThreadStatic]
        private static ExchangeGroupExtension _instance;
        /// <summary>
        /// Set only after the connect script has run in the constructor, so Dispose sends
        /// Disconnect-ExchangeOnline only for an instance that got that far.
        /// </summary>
        private bool _connect = false;
        private object _obj = new object();

        /// <summary>
        /// Disposes the current thread's instance and clears the slot so a later Open starts with a
        /// new runspace; with no instance it only logs.
        /// </summary>
        public static void Close()
        {
            WriteInfo("Close ps start.");
            if (_instance != null)
                _instance.Dispose();

            _instance = null;
            WriteInfo("Close ps end.");
        }


        /// <summary>
        /// groupTypes is matched by substring in GetAllGroupsScript; the default empty string asks
        /// for every distribution group.
        /// </summary>
        public static List<Mailbox> GetAllGroups(string groupTypes = "")
        {
            WriteInfo("Get all group start");
            var list = _instance.GetAllGroupsInternal(groupTypes);
            WriteInfo("Get all group end. count:{0}", list.Count);
            return list;
        }

        /// <summary>
        /// Entries of groupAndMailboxes that name a known group are expanded, and the rest are
        /// passed back unchanged in selectedMailboxes. Returns the distinct non-group members found
        /// across all expanded and nested groups.
        /// </summary>
        public static List<Mailbox> GetAllMembersFromGroupsSingleThread_1(List<string> groupAndMailboxes, out List<string> selectedMailboxes)
        {
            WriteInfo("Get mailbox and group member start");
            var list = _instance.GetAllMembersFromGroupsSingleThreadInternal_1(groupAndMailboxes, out selectedMailboxes);
            WriteInfo("Get mailbox and group member end. member count:{0}", list.Count);
            return list;
        }
             
        /// <summary>
        /// Creates and connects this thread's instance with user credentials; _instance is assigned
        /// only after the constructor returns, so a throwing connect leaves it as it was.
        /// </summary>
        public static void Open(string userName, string userPassword)
        {
            WriteInfo("Open ps start.");
            InitInstance(userName, userPassword);
            WriteInfo("Open ps end.");
        }


        /// <summary>
        /// Same as the password overload, but connects to the configured tenant with an app id and
        /// certificate thumbprint.
        /// </summary>
        public static void Open(string userName, string appId, string certificateThumbprint)
        {
            WriteInfo("Open ps start.");
            InitInstance(userName, appId, certificateThumbprint);
            WriteInfo("Open ps end.");
        }

        private static void InitInstance(string userName, string userPassword)
        {
            _instance = new ExchangeGroupExtension(userName, userPassword);
        }
        private static void InitInstance(string userName, string appId, string certificateThumbprint)
        {
            _instance = new ExchangeGroupExtension(userName, appId, certificateThumbprint);
        }




        /// <summary>
        /// Shared by every script run of this instance; PSInvoke adds and clears commands around
        /// each invoke, so calls on one instance must not overlap.
        /// </summary>
        private PowerShell _ps;
        private Runspace _rs;

        private ExchangeGroupExtension(string userName, string userPassword)
        {
            // The runspace is opened before it is assigned to the PowerShell object, and the
            // connect script runs in it, so the Exchange session lives in this runspace for the
            // instance's lifetime.
            this._rs = RunspaceFactory.CreateRunspace();
            this._ps = PowerShell.Create();
            this._rs.Open();
            this._ps.Runspace = this._rs;

            ConnectExchangeOnline(userName, userPassword);

            _connect = true;
        }

        private ExchangeGroupExtension(string userName, string appId, string certificateThumbprint)
        {
            this._rs = RunspaceFactory.CreateRunspace();
            this._ps = PowerShell.Create();
            this._rs.Open();
            this._ps.Runspace = this._rs;

            ConnectExchangeOnline(userName, appId, certificateThumbprint);

            _connect = true;
        }


        #region IDisposable Members

        /// <summary>
        /// Disconnects first because the disconnect script runs through _ps, which needs the
        /// runspace still open; only then are the PowerShell object and the runspace released.
        /// </summary>
        public void Dispose()
        {
            if (this._connect)
            {
                DisconnectExchangeOnline();
            }

            if (_ps != null)
            {
                _ps.Dispose();
                _ps = null;
            }

            if (_rs != null)
            {
                _rs.Close();
                _rs.Dispose();
                _rs = null;
            }
        }

        #endregion





        /// <summary>
        /// These helpers format with string.Format, so outside text is passed as an argument, as in
        /// ("{0}", msg), so that braces in it are not read as placeholders.
        /// </summary>
        private static void WriteLog(string format, params object[] args)
        {
            LogFactory.LogInstance.WriteDebug(string.Format(format, args));
        }

        private static void WriteInfo(string format, params object[] args)
        {
            LogFactory.LogInstance.WriteInfo(string.Format(format, args));
        }

        private static void WriteError(string format, params object[] args)
        {
            LogFactory.LogInstance.WriteError(string.Format(format, args));
        }

        private static void WriteWarning(string format, params object[] args)
        {
            LogFactory.LogInstance.WriteWarning(string.Format(format, args));
        }


        /// <summary>
        /// Both scripts are queued on the same PowerShell object and run in one invoke, TLS setup
        /// first. Errors written by the connect script stay in the error stream and are not checked
        /// here.
        /// </summary>
        private void ConnectExchangeOnline(string adminUserName, string adminPassword)
        {
            var ps = this._ps;
            ps.AddScript(EwsServiceExtension.GetSecurityTypeTlsScript());
            ps.AddScript(ExchangeScriptHelper.GetConnectExchangeScript(adminUserName, adminPassword));
            PSInvoke();
        }


        private void ConnectExchangeOnline(string adminUserName, string appId, string certificateThumbprint)
        {
            var ps = this._ps;
            ps.AddScript(EwsServiceExtension.GetSecurityTypeTlsScript());
            ps.AddScript(ExchangeScriptHelper.GetConnectExchangeScript(adminUserName, appId, certificateThumbprint));
            PSInvoke();
        }

        /// <summary>
        /// Clears the error stream before invoking so callers see only errors from this run. Clears
        /// the queued commands afterwards, even on exception, so the next script does not re-run
        /// earlier ones. The error stream is left filled for the caller to inspect.
        /// </summary>
        private Collection<PSObject> PSInvoke()
        {
            try
            {
                _ps.Streams.Error.Clear();
                return _ps.Invoke();
            }
            finally
            {
                _ps.Commands.Clear();
            }
        }

        private void DisconnectExchangeOnline()
        {
            var ps = this._ps;
            ps.AddScript(ExchangeScriptHelper.GetDisconnectExchangeScript());
            PSInvoke();
        }

        /// <summary>
        /// Joins all error records one per line, logs them, and picks the exception type by
        /// searching that text: Connect-ExchangeOnline in it gives an install hint, "Authentication
        /// Failure" gives AccountErrorException, and anything else wraps the text. Each result is
        /// marked as not to be retried, and the caller throws it.
        /// </summary>
        private Exception GetException(PSDataCollection<ErrorRecord> erros)
        {
            var sb = new StringBuilder();
            foreach (var e in erros)
                sb.AppendLine(e.ToString());

            string msg = sb.ToString();

            WriteError("{0}", msg);

            Office365Exception t = null;
            if (msg.IndexOf("Connect-ExchangeOnline") > 0)
            {
                t = new Office365Exception("Please input the command line “Install-Module -Name ExchangeOnlineManagement -RequiredVersion 2.0.3-Preview -AllowPrerelease” in the powershell to install ExchangeOnlineManagement commands. And ensure the powershell version is higher than 5.0");
                t.NeedRetry = RetryStatus.Nothing;
                
            }
            else if (msg.IndexOf("Authentication Failure") > 0)
            {
                t = new AccountErrorException();
                t.NeedRetry = RetryStatus.Nothing;
            }
            else
            {
                t = new Office365Exception(msg);
                t.NeedRetry = RetryStatus.Nothing;
            }

            return t;
        }

        /// <summary>
        /// Builds a group record from a Get-DistributionGroup row by scanning its properties by
        /// name.
        /// </summary>
        private MailboxWithSecurity ConvertGroup(PSObject groupsObj)
        {
            string displayName = string.Empty;
            
            string id = string.Empty;
            string mailAddress = string.Empty;
            string recipientType = string.Empty;

            bool useDisplayNameAsAddress = true;
            bool isSecurity = false;

            foreach (var property in groupsObj.Properties)
            {
                if (property.Name == "DisplayName")
                    displayName = property.Value.ToString();
                else if (property.Name == "Id")
                {
                    id = property.Value.ToString();
                }
                else if (property.Name == "PrimarySmtpAddress")
                {
                    if (property.Value != null)
                        mailAddress = property.Value.ToString().ToLower();
                }
                else if (property.Name == "RecipientType")
                {
                    if (property.Value != null)
                    {
                        recipientType = property.Value.ToString();
                    }
                }
                else if (property.Name == "GroupType")
                {
                    if (property.Value != null)
                    {
                        // GroupType is a flags-style string: for example "Universal,
                        // SecurityEnabled" marks the group as security, while "Universal" alone
                        // leaves it a distribution group.
                        isSecurity = property.Value.ToString().Contains("SecurityEnabled");
                    }
                }
            }

            // useDisplayNameAsAddress is never cleared in this method, so the stored address is
            // always the lower-cased display name and PrimarySmtpAddress is not used; group
            // expansion also keys groups by the lower-cased display name.
            mailAddress = useDisplayNameAsAddress ? displayName.ToLower() : mailAddress;


            MailboxWithSecurity mailbox = new MailboxWithSecurity(displayName, mailAddress);
            mailbox.Id = id;
            mailbox.MailboxType = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.Group);
            mailbox.GroupTypes = isSecurity ? Office365GroupType.Security.ToString() : Office365GroupType.Distribution.ToString();
            mailbox.Security = isSecurity;
            return mailbox;
        }

        /// <summary>
        /// Get all groups from office365
        /// </summary>
        /// <returns>Group list</returns>
        private List<Mailbox> GetAllGroupsInternal(string groupTypes = "")
        {
            List<MailboxWithSecurity> result = null;

            // Runs the group query and throws on any error record. It then asks for each group's
            // member count and keeps only groups with at least one member, which costs one extra
            // PowerShell call per group; FilterGroup sorts and converts the result.
            var ps = this._ps;
            ps.AddScript(ExchangeScriptHelper.GetAllGroupsScript(groupTypes));
            var groups = PSInvoke();

            if (ps.Streams.Error != null && ps.Streams.Error.Count > 0)
            {
                throw GetException(ps.Streams.Error);
            }

            result = new List<MailboxWithSecurity>(groups.Count);
            foreach (PSObject g in groups)
            {
                // Rows without an Id property are skipped.
                var id = g.Properties.FirstOrDefault(p => p.Name == "Id");
                if (id != null)
                {
                    int count = GetGroupMemberCount(ps, (string)id.Value);

                    if (count > 0)
                    {
                        result.Add(ConvertGroup(g));
                    }             
                }
            }            

            return FilterGroup(result);
        }

        private int GetGroupMemberCount(PowerShell ps, string groupId)
        {
            StringBuilder sb = new StringBuilder();
            // EscapeSingleQuoted stops a quote inside the id from ending the PowerShell string
            // literal.
            sb.AppendFormat("$memberCount = (Get-DistributionGroupMember '{0}').Count; \n", ExchangeScriptHelper.EscapeSingleQuoted(groupId));
            sb.Append("return $memberCount; \n");

            ps.AddScript(sb.ToString());

            var output = PSInvoke();
            // Takes the first output object and casts it to int; the count script returns a single
            // value.
            return (int)output[0].BaseObject;
        }
        /// <summary>
        /// Sorts by DisplayName with string.CompareTo, which is culture-sensitive, then converts
        /// each record to a plain Mailbox in that order.
        /// </summary>
        private List<Mailbox> FilterGroup(List<MailboxWithSecurity> result)
        {
            result.Sort((m1, m2) => {
                return m1.DisplayName.CompareTo(m2.DisplayName);
            });

            List<Mailbox> mails = new List<Mailbox>(result.Count);

            foreach (var mailbox in result)
            {
                mails.Add(MailboxWithSecurity.Convert(mailbox));
            }

            return mails;
        }

        private List<Mailbox> GetAllMembersFromGroupsSingleThreadInternal_1(List<string> groupAndMailboxes, out List<string> selectedMailboxes)
        {
            // Display names of groups already taken from the queue; it stops a group from being
            // processed twice and stops groups that nest each other from looping.
            HashSet<string> allMails = new HashSet<string>();
            Queue<Mailbox> mailboxes = new Queue<Mailbox>();

            // Calls the static wrapper, so this uses the current thread's instance with the
            // default empty filter: every distribution group that has members.
            var allGroupMailboxes = GetAllGroups();
            // Keys are built from lower-cased display names; entries in groupAndMailboxes are
            // looked up as given.
            Dictionary<string, Mailbox> allGroupMailboxMap = CollectionUtil.Dic_ConvertToDictionary(allGroupMailboxes, (m) => m.DisplayName.ToLower());

            selectedMailboxes = new List<string>();

            // Keyed by display name, so a user reached through several groups is kept once, first
            // occurrence wins, and the returned list is ordered by display name.
            SortedDictionary<string, Mailbox> mailboxMemberMap = new SortedDictionary<string, Mailbox>();
            List<Mailbox> mailboxMemberList = new List<Mailbox>();

            // A null list means expand every group; an empty list expands nothing and returns no
            // members.
            if (groupAndMailboxes != null)
            {
                foreach (var mailAddress in groupAndMailboxes)
                {
                    Mailbox mb;
                    if (allGroupMailboxMap.TryGetValue(mailAddress, out mb))
                        mailboxes.Enqueue(mb);
                    else
                        selectedMailboxes.Add(mailAddress);
                }
            }
            else
            {
                foreach (var mb in allGroupMailboxes)
                {
                    mailboxes.Enqueue(mb);
                }
            }



            string groupType = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.Group);

            int groupProgress = 0;

            while (true)
            {
                Mailbox mb = null;

                #region remove the duplicate item
                // Dequeues until it finds a group whose display name has not been processed and
                // marks it; mb stays null when the queue runs dry, which ends the outer loop.
                while (true)
                {
                    if (mailboxes.Count == 0)
                    {
                        mb = null;
                        break;
                    }

                    mb = mailboxes.Dequeue();


                    if (!allMails.Contains(mb.DisplayName))
                    {
                        allMails.Add(mb.DisplayName);
                        break;
                    }
                }
                #endregion

                if (mb == null)
                    break;

                WriteInfo("Start get group [{0}][{1}]'s members.", mb.Id, mb.DisplayName);

                List<Mailbox> members = null;
                // Sub-groups found here carry ExternalDirectoryObjectId as Id, while top-level
                // groups carry the Get-DistributionGroup Id; both are passed as -Identity.
                members = GetGroupMembersEx(mb.Id);

                List<Mailbox> subGroupMembers = new List<Mailbox>();
                List<Mailbox> subUserMembers = new List<Mailbox>();

                foreach (var cm in members)
                {
                    // Members whose RecipientType maps to neither mailbox nor group get an empty
                    // MailboxType and are collected with the users here.
                    if (cm.MailboxType == groupType)
                    {
                        subGroupMembers.Add(cm);
                        WriteInfo("    Group {0} contains a sub Group {1}.", mb.DisplayName, cm.DisplayName);

                    }
                    else
                    {
                        subUserMembers.Add(cm);
                    }
                }

                foreach (var m in subUserMembers)
                {
                    if (!mailboxMemberMap.ContainsKey(m.DisplayName))
                    {
                        mailboxMemberMap.Add(m.DisplayName, m);
                    }
                }
                mailboxMemberList.AddRange(subUserMembers);

                // Example: A contains B and user u1, and B contains A and u2. A is processed and B
                // queued; when B is processed, A is already in allMails and is not queued again,
                // so the result is u1, u2.
                foreach (var m in subGroupMembers)
                {
                    if (!allMails.Contains(m.DisplayName))
                    {
                        mailboxes.Enqueue(m);
                    }
                }

                // groupProgress counts the groups processed so far and is used only in the log.
                int p = Interlocked.Increment(ref groupProgress);
                WriteInfo("End get group [{0}][{1}]'s members: count:[{2}]. Progress:[{3}].", mb.Id, mb.DisplayName, members.Count, p);

            }

            // Only mailboxMemberMap is returned, so members are unique by display name.
            return mailboxMemberMap.Values.ToList();
        }


        /// <summary>
        /// Builds a member record from a Get-DistributionGroupMember row. User mailboxes keep their
        /// lower-cased PrimarySmtpAddress; groups and any other recipient type get the lower-cased
        /// display name as address.
        /// </summary>
        private Mailbox ConvertGroupMember(PSObject groupsObj, string groupId)
        {
            string displayName = string.Empty;
            string id = string.Empty;
            string mailAddress = string.Empty;
            string gourpTypes = string.Empty;
            string mailboxType = string.Empty;

            bool useDisplayNameAsAddress = true;
            bool hasRecipientType = true;
            bool hasMailAddress = true;

            foreach (var property in groupsObj.Properties)
            {
                if (property.Name == "DisplayName")
                    displayName = property.Value.ToString();
                else if (property.Name == "ExternalDirectoryObjectId")
                {
                    id = property.Value.ToString();
                }
                else if(property.Name == "PrimarySmtpAddress")
                {
                    if (property.Value != null)
                    {
                        mailAddress = property.Value.ToString().ToLower();
                    }
                    else
                    {
                        hasMailAddress = false;
                    }
                }
                else if (property.Name == "GroupTypes")
                {
                    var groupTypeVaue = property.Value as List<string>;
                    if (groupTypeVaue != null && groupTypeVaue.Count > 0)
                    {
                        gourpTypes = string.Join(",", groupTypeVaue);
                    }
                }
                else if (property.Name == "RecipientType")
                {
                    // Only UserMailbox and the three group recipient types are recognised; any
                    // other value leaves mailboxType empty.
                    string v = property.Value.ToString();
                    if (v == "UserMailbox")
                    {
                        mailboxType = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.Mailbox);
                        useDisplayNameAsAddress = false;
                    }
                    else if (v == "Group" || v == "MailUniversalDistributionGroup" || v == "MailUniversalSecurityGroup")
                    {
                        mailboxType = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.Group);
                    }
                    else
                    {
                        hasRecipientType = false;
                    }
                    
                }

            }

            mailAddress = useDisplayNameAsAddress ? displayName.ToLower() : mailAddress;

            Mailbox mailbox = new Mailbox(displayName, mailAddress);
            mailbox.Id = id;
            mailbox.MailboxType = mailboxType;

            if (!useDisplayNameAsAddress && !hasMailAddress && !hasRecipientType)
            {
                WriteWarning("Group [{0}]'s member [{1}][{2}] not have a mail address, will skip.", groupId, displayName, id);
                return null;
            }

            return mailbox;
        }

        /// <summary>
        /// Get all members in output object.
        /// </summary>
        /// <returns>members</returns>
        /// <param name="groupId">group external id</param>
        private List<Mailbox> GetGroupMembersEx(string groupId)
        {
            // Runs the member query for one group, throws the mapped exception on any error
            // record, and drops rows for which ConvertGroupMember returns null.
            var ps = this._ps;
            ps.AddScript(ExchangeScriptHelper.GetGroupMemberScript(groupId));
            var members = PSInvoke();

            if (ps.Streams.Error != null && ps.Streams.Error.Count > 0)
            {
                throw GetException(ps.Streams.Error);
            }

            List<Mailbox> mailboxes = new List<Mailbox>(members.Count);
            foreach (PSObject g in members)
            {
                Mailbox mb = ConvertGroupMember(g, groupId);
                if (mb != null)
                    mailboxes.Add(mb);
            }

            return mailboxes;
        }
    }

    /// <summary>
    /// Builds the PowerShell script text that ExchangeGroupExtension runs; every value placed in a
    /// single-quoted literal goes through EscapeSingleQuoted.
    /// </summary>
    class ExchangeScriptHelper
    {
        /// <summary>
        /// PowerShell treats the straight and the typographic single quotes as delimiters, and a
        /// doubled quote stands for one literal quote, so "O'Neil" becomes "O''Neil". Null or empty
        /// input yields an empty string.
        /// </summary>
        internal static string EscapeSingleQuoted(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            return value.Replace("'", "''")
                .Replace("\u2018", "\u2018\u2018")
                .Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A")
                .Replace("\u201B", "\u201B\u201B");
        }

        /// <summary>
        /// The password goes into the script as plain text and is turned into a SecureString there,
        /// which builds the PSCredential passed to Connect-ExchangeOnline.
        /// </summary>
        internal static string GetConnectExchangeScript(string userName, string userPassword)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("$username = '{0}'; \n $password = convertTo-securestring '{1}'  -AsPlainText -Force; \n", EscapeSingleQuoted(userName), EscapeSingleQuoted(userPassword));

            sb.Append("$cred = new-object -typename System.Management.Automation.PSCredential -argumentlist $username, $password; \n");

            sb.Append("$exchangeInfo = Connect-ExchangeOnline -Credential $cred; \n ");

            return sb.ToString();
        }

        /// <summary>
        /// The organization comes from CloudConfig.Instance.TenantName; this overload does not use
        /// userName.
        /// </summary>
        internal static string GetConnectExchangeScript(string userName, string appId, string certificateThumbprint)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("$tenant = '{0}'; \n $appId = '{1}'; \n $cert = '{2}';", EscapeSingleQuoted(CloudConfig.Instance.TenantName), EscapeSingleQuoted(appId), EscapeSingleQuoted(certificateThumbprint));

            sb.Append("$exchangeInfo = Connect-ExchangeOnline -Organization $tenant -AppID $appId -CertificateThumbPrint $cert; \n ");

            return sb.ToString();

        }



        internal static string GetDisconnectExchangeScript()
        {
            return "Disconnect-ExchangeOnline \n";
        }

        /// <summary>
        /// groupTypes is tested by substring and must not be null.
        /// "DISTRIBUTION,MAIL_ENABLED_SECURITY" asks for universal distribution and universal
        /// security groups, one keyword asks for that kind only, and no keyword asks for every
        /// distribution group. Each variant selects the five properties ConvertGroup reads.
        /// </summary>
        internal static string GetAllGroupsScript(string groupTypes = "")
        {
            if (groupTypes.Contains("DISTRIBUTION") && groupTypes.Contains("MAIL_ENABLED_SECURITY"))
            {
                return "$result = Get-DistributionGroup -RecipientType MailUniversalDistributionGroup, MailUniversalSecurityGroup | select DisplayName, Id, PrimarySmtpAddress, RecipientType, GroupType; \n return $result; \n";
            }
            else if (groupTypes.Contains("DISTRIBUTION"))
            {
                return "$result = Get-DistributionGroup -RecipientType MailUniversalDistributionGroup | select DisplayName, Id, PrimarySmtpAddress, RecipientType, GroupType; \n return $result; \n";
            }
            else if (groupTypes.Contains("MAIL_ENABLED_SECURITY"))
            {
                return "$result = Get-DistributionGroup -RecipientType MailUniversalSecurityGroup | select DisplayName, Id, PrimarySmtpAddress, RecipientType, GroupType; \n return $result; \n";
            }
            else
            {
                return "$result = Get-DistributionGroup | select DisplayName, Id, PrimarySmtpAddress, RecipientType, GroupType; \n return $result; \n";
            }
        }

        /// <summary>
        /// Variant that connects, queries and disconnects in one script, for a runspace with no
        /// open session; the group filter follows the same rules as GetAllGroupsScript.
        /// </summary>
        internal static string GetAllGroupsScriptWithConnectExchange(string userName, string userPassword, string groupTypes = "")
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("$username = '{0}'; \n $password = convertTo-securestring '{1}'  -AsPlainText -Force; \n", EscapeSingleQuoted(userName), EscapeSingleQuoted(userPassword));

            sb.Append("$cred = new-object -typename System.Management.Automation.PSCredential -argumentlist $username, $password; \n");

            sb.Append("$exchangeInfo = Connect-ExchangeOnline -Credential $cred; \n ");

            if (groupTypes.Contains("DISTRIBUTION") && groupTypes.Contains("MAIL_ENABLED_SECURITY"))
            {
                sb.Append("$result = Get-DistributionGroup -RecipientType MailUniversalDistributionGroup, MailUniversalSecurityGroup | select DisplayName, Id, PrimarySmtpAddress, RecipientType, GroupType; \n");
            }
            else if (groupTypes.Contains("DISTRIBUTION"))
            {
                sb.Append("$result = Get-DistributionGroup -RecipientType MailUniversalDistributionGroup | select DisplayName, Id, PrimarySmtpAddress, RecipientType, GroupType; \n");
            }
            else if (groupTypes.Contains("MAIL_ENABLED_SECURITY"))
            {
                sb.Append("$result = Get-DistributionGroup -RecipientType MailUniversalSecurityGroup | select DisplayName, Id, PrimarySmtpAddress, RecipientType, GroupType; \n");
            }
            else
            {
                sb.Append("$result = Get-DistributionGroup | select DisplayName, Id, PrimarySmtpAddress, RecipientType, GroupType; \n");
            }

            // $result is captured before the session is closed, so the returned output does not
            // depend on the connection.
            sb.Append("Disconnect-ExchangeOnline; \n");
            sb.Append("return $result; \n");

            return sb.ToString();
        }


        /// <summary>
        /// Certificate-based counterpart of the overload above, with the tenant taken from
        /// CloudConfig.
        /// </summary>
        internal static string GetAllGroupsScriptWithConnectExchange(string userName, string appId, string certificateThumbprint, string groupTypes = "")
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("$tenant = '{0}'; \n $appId = '{1}'; \n $cert = '{2}';", EscapeSingleQuoted(CloudConfig.Instance.TenantName), EscapeSingleQuoted(appId), EscapeSingleQuoted(certificateThumbprint));

            sb.Append("$exchangeInfo = Connect-ExchangeOnline -Organization $tenant -AppID $appId -CertificateThumbPrint $cert; \n ");

            if (groupTypes.Contains("DISTRIBUTION") && groupTypes.Contains("MAIL_ENABLED_SECURITY"))
            {
                sb.Append("$result = Get-DistributionGroup -RecipientType MailUniversalDistributionGroup, MailUniversalSecurityGroup | select DisplayName, Id, PrimarySmtpAddress, RecipientType, GroupType; \n");
            }
            else if (groupTypes.Contains("DISTRIBUTION"))
            {
                sb.Append("$result = Get-DistributionGroup -RecipientType MailUniversalDistributionGroup | select DisplayName, Id, PrimarySmtpAddress, RecipientType, GroupType; \n");
            }
            else if (groupTypes.Contains("MAIL_ENABLED_SECURITY"))
            {
                sb.Append("$result = Get-DistributionGroup -RecipientType MailUniversalSecurityGroup | select DisplayName, Id, PrimarySmtpAddress, RecipientType, GroupType; \n");
            }
            else
            {
                sb.Append("$result = Get-DistributionGroup | select DisplayName, Id, PrimarySmtpAddress, RecipientType, GroupType; \n");
            }

            sb.Append("Disconnect-ExchangeOnline; \n");
            sb.Append("return $result; \n");

            return sb.ToString();
        }

        /// <summary>
        /// Selects the columns ConvertGroupMember reads, for the group given by its escaped
        /// identity.
        /// </summary>
        internal static string GetGroupMemberScript(string groupObjectId)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("$result = Get-DistributionGroupMember -Identity '{0}' | Select DisplayName, RecipientType, ExternalDirectoryObjectId, PrimarySmtpAddress, WindowsLiveID; \n", EscapeSingleQuoted(groupObjectId));
            sb.Append("return $result; \n");

            return sb.ToString();
        }
        /// <summary>
        /// Member query preceded by a credential connect, for a runspace with no session; the
        /// script ends without a disconnect, so the session stays open in that runspace.
        /// </summary>
        internal static string GetGroupMembersScriptWithConnectExchange(string userName, string userPassword, string groupObjectId)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("$username = '{0}'; \n $password = convertTo-securestring '{1}'  -AsPlainText -Force; \n", EscapeSingleQuoted(userName), EscapeSingleQuoted(userPassword));

            sb.Append("$cred = new-object -typename System.Management.Automation.PSCredential -argumentlist $username, $password; \n");

            sb.Append("$exchangeInfo = Connect-ExchangeOnline -Credential $cred; \n ");

            sb.AppendFormat("$result = Get-DistributionGroupMember -Identity '{0}' | Select DisplayName, RecipientType, ExternalDirectoryObjectId, PrimarySmtpAddress, WindowsLiveID; \n", EscapeSingleQuoted(groupObjectId));
            sb.Append("return $result; \n");

            return sb.ToString();
        }

        /// <summary>
        /// Certificate-based counterpart of the overload above, with the tenant taken from
        /// CloudConfig.
        /// </summary>
        internal static string GetGroupMembersScriptWithConnectExchange(string userName, string appId, string certificateThumbprint, string groupObjectId)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("$tenant = '{0}'; \n $appId = '{1}'; \n $cert = '{2}';", EscapeSingleQuoted(CloudConfig.Instance.TenantName), EscapeSingleQuoted(appId), EscapeSingleQuoted(certificateThumbprint));

            sb.Append("$exchangeInfo = Connect-ExchangeOnline -Organization $tenant -AppID $appId -CertificateThumbPrint $cert; \n ");

            sb.AppendFormat("$result = Get-DistributionGroupMember -Identity '{0}' | Select DisplayName, RecipientType, ExternalDirectoryObjectId, PrimarySmtpAddress, WindowsLiveID; \n", EscapeSingleQuoted(groupObjectId));
            sb.Append("return $result; \n");

            return sb.ToString();
        }
    }
}
