/*
 * Checks Office 365 prerequisites and a certificate file, resolves the tenant name, and, depending
 * on the arguments, grants or checks application permissions. It then lists the tenant's mailboxes
 * and groups as a sorted GetAllMailboxResult. DoExcute turns the "1"/"0" string arguments into
 * booleans, reads an optional selection file and hands everything to GetAllMailbox, which makes up
 * to four attempts. CloudConfig.Instance is shared state: TenantName is set before the Exchange
 * calls and reset to null after the listing returns, and LicenseCheck is overwritten when its
 * argument parses. Known error messages are rethrown as localized messages, and GetErrorResultBase
 * and GetInvalidUserPsw build failure results.
 */
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.DataProtect.Impl;
using Pellara.Office365.Exchange.DataProtect.Tool.Data;
using Pellara.Office365.Exchange.DataProtect.Tool.Result;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.EwsApi.Ex;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.Resource;
using Pellara.Office365.Exchange.Tool.Framework;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;

namespace Pellara.Office365.Exchange.DataProtect.Tool.Command
{
    /// <summary>
    /// Each ArgInfo property carries a CommandArgument attribute with its name and help text; every
    /// property whose last attribute value is false is checked for null before DoExcute reads it.
    /// </summary>
    public class ConfigureAndGetAllMailboxCommand : PellaRaCommand
    {
        public const string CommandName = "ConfigureAndGetAllMailbox";
        [CommandArgument("AdminUserName", "Please specify the administartor. like: -AdminUserName:user.", true)]
        public ArgInfo AdminUserName { get; set; }

        [CommandArgument("ApplicationId", "Please specify the application/client id. like: -ApplicationId:appid.", true)]
        public ArgInfo ApplicationId { get; set; }

        [CommandArgument("Thumbprint", "Please specify the thumbprint. like: -Thumbprint:thumbprint.", true)]
        public ArgInfo Thumbprint { get; set; }

        [CommandArgument("PrivateKeyCertificatePath", "Please specify private key certificate data. like: -PrivateKeyCertificatePath:filepath.", true)]
        public ArgInfo PrivateKeyCertificatePath { get; set; }

        [CommandArgument("CertificatePassword", "Please specify private key certificate password. like: -CertificatePassword:password.", true)]
        public ArgInfo CertificatePassword { get; set; }

        /// <summary>
        /// Only the exact value "0" starts the permission step; null or any other value skips both
        /// assigning and checking permissions.
        /// </summary>
        [CommandArgument("AdminConsentGranted", "Please specify whether admin consent is granted. \"1\" Yes. \"0\" No.", false)]
        public ArgInfo AdminConsentGranted { get; set; }

        /// <summary>
        /// Read only when AdminConsentGranted is "0": "1" assigns permissions, while any other
        /// value or null runs the permission check instead.
        /// </summary>
        [CommandArgument("NeedToAssignPermissions", "Please specify whether to assign the permissions are not. \"1\" Yes. \"0\" No.", true)]
        public ArgInfo NeedToAssignPermissions { get; set; }

        /// <summary>
        /// Parsed with long.Parse for the permission calls, with 4 used when it is null; "2" ends
        /// the command with an empty list, and "0" also adds Exchange access roles.
        /// </summary>
        [CommandArgument("NodeType", "Please specify the NodeType. \"0\" Exchange. \"1\" SharePoint \"2\" OneDrive.", true)]
        public ArgInfo NodeType { get; set; }

        /// <summary>
        /// Any nonzero integer turns CloudConfig.Instance.LicenseCheck on and zero turns it off; a
        /// non-integer leaves the configured value unchanged.
        /// </summary>
        [CommandArgument("LicenseCheck", "Please specify whether LicenseCheck or not. \"1\" means include. \"0\" means exclude.", false)]
        public ArgInfo LicenseCheck { get; set; }

        /// <summary>
        /// Only the integer 1 includes public folder mailboxes; other integers exclude them, and a
        /// non-integer or null keeps CloudConfig.Instance.EnablePublicFolder.
        /// </summary>
        [CommandArgument("IncludePublicFolder", "Please specify whether include public folder mailbox. \"1\" means include. \"0\" means exclude.", false)]
        public ArgInfo IncludePublicFolder { get; set; }

        /// <summary>
        /// Only the integer 1 excludes shared mailboxes; anything else, or null, includes them.
        /// </summary>
        [CommandArgument("ExcludeShareMailbox", "Please specify whether exclude share mailbox. \"1\" means exclude. \"0\" means include.", false)]
        public ArgInfo ExcludeShareMailbox { get; set; }

        /// <summary>
        /// Holds a file path, and DoExcute reads the whole file; content "NULL" lists every
        /// mailbox, and any other content must be Base64 text that GetAllMailbox decodes into a
        /// JSON list of addresses.
        /// </summary>
        [CommandArgument("Selected", "Please specify whether include selected group and mailboxes. NULL means return all mailboxes.", false)]
        public ArgInfo Selected { get; set; }

        /// <summary>
        /// For example, "MAILBOX,MS365" turns mailbox listing on and leaves "MS365" as the group
        /// types. Only the MAILBOX token is removed, so "ShowAll" enables mailboxes and is still
        /// passed on as a group type.
        /// </summary>
        [CommandArgument("IncludeMailType", "Please specify mailbox types to be included for reslut. Possible values: MAILBOX, MS365, SECURITY, DISTRIBUTION, MAIL_ENABLED_SECURITY. Default is MAILBOX.", false)]
        public ArgInfo IncludeMailType { get; set; }

        public ConfigureAndGetAllMailboxCommand(CommandArgs args) : base(args)
        {

        }

        /// <summary>
        /// Order matters: the tenant name must be set, and permissions granted or checked, before
        /// the listing calls run.
        /// </summary>
        protected override ResultBase DoExcute()
        {
            try
            {
                // A failed prerequisite check propagates out of DoExcute, so no later step runs.
                EwsServiceExtension.CheckOffice365Prerequisites(false, true);
            }
            catch (Exception ce)
            {
                throw ce;
            }
            // A missing certificate file produces a failure result rather than an exception.
            if (!File.Exists(PrivateKeyCertificatePath.Value))
            {
                return new GetAllMailboxResult("Specified certificate file not found.");
            }
            // The certificate password is left out of this log line; a missing AdminConsentGranted
            // is logged as "0".
            LogFactory.LogInstance.WriteInfo(string.Format("Args: AdminUserName: {0}, ApplicationId: {1}, Thumbprint: {2}, PrivateKeyCertificatePath: {3}, AdminConsentGranted: {4}, IncludeMailType:{5}", AdminUserName.Value, ApplicationId.Value, Thumbprint.Value, PrivateKeyCertificatePath.Value, AdminConsentGranted != null ? AdminConsentGranted.Value : "0", IncludeMailType));
            try
            {
                // Used as bit flags: bit 1 records a failed permission check, and any nonzero
                // value leads to the No_App_Permission exception below.
                long failureReturnResult = 0;

                // The certificate file is read once, and the Base64 text is passed to every later
                // Exchange call.
                var privateKeyCertificateData = Convert.ToBase64String(File.ReadAllBytes(PrivateKeyCertificatePath.Value));
                // Stored on the shared CloudConfig singleton, so later calls in this process see
                // this tenant until it is reset to null.
                CloudConfig.Instance.TenantName = EwsServiceExtension.GetTenantName(AdminUserName.Value, ApplicationId.Value, privateKeyCertificateData, CertificatePassword.Value);

                var returnAdminConsentGrantedResult = "0";
                if (AdminConsentGranted != null && AdminConsentGranted.Value == "0")
                {
                    if (NeedToAssignPermissions != null && NeedToAssignPermissions.Value == "1")
                    {
                        EwsServiceExtension.AddApiPermissionsForOffice365(AdminUserName.Value, ApplicationId.Value, privateKeyCertificateData, CertificatePassword.Value,
                            Thumbprint.Value, NodeType != null ? long.Parse(NodeType.Value) : 4L);
                        // Only the Exchange node type "0" gets the extra access roles after API
                        // permissions are added.
                        if (NodeType.Value == "0")
                        {
                            EwsServiceExtension.AddExchangeAccessRoles(AdminUserName.Value, ApplicationId.Value, privateKeyCertificateData, CertificatePassword.Value, NodeType != null ? long.Parse(NodeType.Value) : 4L);
                        }
                        returnAdminConsentGrantedResult = "1";
                    }
                    else
                    {
                        // A nonzero result means required permissions are missing.
                        var failureResult = EwsServiceExtension.CheckApiPermissionsForOffice365(AdminUserName.Value, ApplicationId.Value, privateKeyCertificateData, CertificatePassword.Value,
                            Thumbprint.Value, NodeType != null ? long.Parse(NodeType.Value) : 4L);
                        if (failureResult != 0)
                        {
                            failureReturnResult = failureReturnResult | 1;
                        }
                    }
                }
                // A nonzero flag throws, so every result returned after this point reports consent
                // as "1", whichever branch ran above.
                if (failureReturnResult == 0)
                {
                    returnAdminConsentGrantedResult = "1";
                }
                else
                {
                    throw new Exception(Message.No_App_Permission);
                }
                // For node type "2" no mailboxes are fetched, and TenantName is left set on this
                // early return.
                if (NodeType != null && NodeType.Value == "2")
                {
                    return new GetAllMailboxResult(new MailboxList(), returnAdminConsentGrantedResult);
                }
                if (LicenseCheck != null)
                {
                    var licenseCheckResult = 0;
                    if (int.TryParse(LicenseCheck.Value, out licenseCheckResult))
                    {
                        CloudConfig.Instance.LicenseCheck = licenseCheckResult != 0;
                    }
                }
                LogFactory.LogInstance.WriteInfo(string.Format(" CloudConfig.Instance.LicenseCheck {0}", CloudConfig.Instance.LicenseCheck));
                // Starts from the configured value, so an absent or unparsable IncludePublicFolder
                // argument keeps the configuration default.
                var includePublicFolder = CloudConfig.Instance.EnablePublicFolder;
                if (IncludePublicFolder != null)
                {
                    var includePublicFolderResult = 0;
                    if (int.TryParse(IncludePublicFolder.Value, out includePublicFolderResult))
                    {
                        includePublicFolder = includePublicFolderResult == 1;
                    }
                }
                var excludeShareMailbox = false;
                if (ExcludeShareMailbox != null)
                {
                    var excludeShareMailboxResult = 0;
                    if (int.TryParse(ExcludeShareMailbox.Value, out excludeShareMailboxResult))
                    {
                        excludeShareMailbox = excludeShareMailboxResult == 1;
                    }
                }
                string selectedResult = null;
                string selectedValue = null;
                if (Selected != null)
                {
                    selectedValue = Selected.Value;
                }
                // The file content is passed unchanged as the selected value; its format is
                // handled in GetAllMailbox.
                if (selectedValue != null)
                {
                    LogFactory.LogInstance.WriteDebug(string.Format("The text file location [{0}].", selectedValue));
                    selectedResult = File.ReadAllText(selectedValue);
                    LogFactory.LogInstance.WriteDebug(string.Format("The selected mailbox/group are [{0}].", selectedResult));
                }

                // An empty or whitespace IncludeMailType falls back to "MAILBOX", which lists
                // mailboxes only and leaves no group types.
                var mailType = IncludeMailType != null && !string.IsNullOrWhiteSpace(IncludeMailType.Value)
                    ? IncludeMailType.Value
                    : "MAILBOX";
                var includeMailbox = mailType.Contains("MAILBOX") || mailType.Contains("ShowAll");
                // Both replacements are needed: "MAILBOX,SECURITY" becomes "SECURITY" through the
                // first, and "SECURITY,MAILBOX" becomes "SECURITY," through the second.
                mailType = mailType.Replace("MAILBOX,", "").Replace("MAILBOX", "");

                var mailbox = GetAllMailbox(AdminUserName.Value, ApplicationId.Value,
                    PrivateKeyCertificatePath.Value,privateKeyCertificateData, CertificatePassword.Value, Thumbprint.Value, includePublicFolder, excludeShareMailbox, selectedResult , includeMailbox, mailType, "Modern");
                // Resets the shared tenant name only after a successful listing; an exception
                // thrown above leaves it set.
                CloudConfig.Instance.TenantName = null;
                return new GetAllMailboxResult(mailbox, returnAdminConsentGrantedResult);
            }
            catch (Exception e)
            {
                // Certificate password failures are detected by message text, either the English
                // text or the localized one, and rethrown as a certificate-specific message.
                if (e.Message.Trim().Contains("The specified network password is not correct.") || e.Message.Trim().Contains(Message.Network_Password_Not_Correct))
                {
                    throw new Exception(Message.Certificate_Password_Not_Correct);
                }
                // Only this exact message, an access denial from the remote session, is mapped to
                // the missing-permission message; other errors are rethrown unchanged.
                if (e.Message == "Connecting to remote server outlook.office365.com failed with the following error message : Access is denied. For more information, see the about_Remote_Troubleshooting Help topic.")
                {
                    throw new Exception(Message.No_App_Permission);
                }
                throw e;
            }
        }

        /// <summary>
        /// With selected as "NULL" it lists every mailbox, with other text it lists the decoded
        /// addresses, and with null it uses includeMailbox and groupTypes; groupTypes must not be
        /// null because it is trimmed.
        /// </summary>
        private static MailboxList GetAllMailbox(string adminName, string appId, string certificatePath, string certificateData, string certificatePassword, string thumbprint, bool includePublicFolder = true, bool excludeShareMailbox = false, string selected = null, bool includeMailbox = true, string groupTypes = "", string authenticationMethod = "Modern")
        {
            var result = new MailboxList();
            // The adapter is bound to a new task sync context before any listing call that
            // receives it.
            var taskSyncContext = DataProtectFactory.Instance.NewDefaultTaskSyncContext();
            var ewsAdapter = EwsFactory.Instance.NewEwsAdapter();
            ewsAdapter.InitTaskSyncContext(taskSyncContext);
            LogFactory.LogInstance.WriteInfo(string.Format("Args: adminNam: {0}, appId: {1}, includePublicFolder:{2}, excludeShareMailbox:{3}, selected:{4}, EnableMemeberGroup:{5}, ShowSecurityGroup:{6}, ShowGroupStyle:{7}. includeMailbox: {8}, groupTypes: {9}", adminName, appId, includePublicFolder, excludeShareMailbox, selected, CloudConfig.Instance.EnableBackupOffice365GroupMembers, CloudConfig.Instance.ShowSecurityGroup, CloudConfig.Instance.ShowOffice365GroupStyle, includeMailbox, groupTypes));
            // Allows four attempts (i is 0 to 3); a successful attempt breaks out, and a failed
            // one either waits and retries or throws.
            for (var i = 0; i <= 3; i++)
            {
                try
                {
                    // Recreated on each attempt, so a partial list from a failed attempt never
                    // reaches result.
                    var allMailboxes = new List<Mailbox>();
                    var isGetAllMailboxes = false;
                    var isGetSelectedMailboxes = false;

                    // A null selection uses the type-based branch below, not the all-mailboxes
                    // branch.
                    if (selected != null)
                    {
                        if (selected == "NULL")
                        {
                            isGetAllMailboxes = true;
                        }
                        else
                        {
                            isGetSelectedMailboxes = true;
                        }
                    }

                    if (isGetAllMailboxes)
                    {
                        allMailboxes.AddRange(EwsServiceExtension.GetAllMailboxForExchange(adminName, authenticationMethod, appId, certificateData, certificatePassword, thumbprint, null, ewsAdapter, includePublicFolder, excludeShareMailbox, false));
                    }
                    else if (isGetSelectedMailboxes)
                    {
                        var bytes = Convert.FromBase64String(selected);
                        var mailboxAddresses = System.Text.Encoding.UTF8.GetString(bytes);
                        var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                        var selectedAddresses = js.Deserialize<List<string>>(mailboxAddresses);
                        LogFactory.LogInstance.WriteInfo(string.Format("The selected mailbox/group are [{0}].", string.Join(" ; ", selectedAddresses)));
                        // With group member backup enabled, the selected groups are expanded to
                        // their member mailboxes as well.
                        if (CloudConfig.Instance.EnableBackupOffice365GroupMembers)
                        {
                            allMailboxes.AddRange(EwsServiceExtension.GetAllMailboxAndMembersInGroups(adminName, authenticationMethod, appId, certificateData, certificatePassword, thumbprint, selectedAddresses, ewsAdapter, includePublicFolder, excludeShareMailbox, false));
                        }
                        else
                        {
                            allMailboxes.AddRange(EwsServiceExtension.GetAllMailboxForExchange(adminName, authenticationMethod, appId, certificateData, certificatePassword, thumbprint, selectedAddresses, ewsAdapter, includePublicFolder, excludeShareMailbox, false));
                        }
                    }
                    else
                    {
                        if (includeMailbox)
                        {
                            allMailboxes.AddRange(EwsServiceExtension.GetAllMailboxForExchange(adminName, authenticationMethod, appId, certificateData, certificatePassword, thumbprint, null, ewsAdapter, includePublicFolder, excludeShareMailbox, false));
                        }
                        // Group listing is skipped when no group types remain, so the default
                        // "MAILBOX" gives mailboxes only.
                        if (!string.IsNullOrWhiteSpace(groupTypes.Trim()))
                        {
                            // Unlike the other calls, this one receives the certificate file path
                            // instead of the Base64 data.
                            allMailboxes.AddRange(EwsServiceExtension.GetAllGroups(adminName, appId, certificatePath,certificatePassword, groupTypes));
                        }
                    }
                    EwsServiceExtension.WriteResultToLog(allMailboxes);
                    // Entries are ordered by MailAddress before they are appended, and only from a
                    // successful attempt.
                    result.AddRange(allMailboxes.OrderBy(o => o.MailAddress));
                    break;
                }
                catch (Exception e)
                {
                    Exception throwExc = null;
                    ExceptionEx.JudgeException(e,
                        (ex, handleData) =>
                        {
                            // A retryable error on attempts 1 to 3 is recorded and followed by a
                            // 10-second pause; on the fourth attempt, or for a non-retryable
                            // error, it is wrapped in an Office365Exception to be thrown.
                            if (handleData.IsRetry && i < 3)
                            {
                                Office365Exception.CatchOffice365Exception(e, "Get all mailbox fails", RetryStatus.CatchExceptionList);
                                Thread.Sleep(10000);
                            }
                            else
                            {
                                throwExc = Office365Exception.ThrowOffice365Exception(() => new Office365Exception(e.Message, e), RetryStatus.NoRetryReturnUnknown, "");
                            }
                        });
                    // A null throwExc means a retry was chosen, so the loop moves on to the next
                    // attempt.
                    if (throwExc != null)
                    {
                        throw throwExc;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Errors recognized as specific use their prepared message, and all others are inserted
        /// into the generic GetAllMailbox failure text.
        /// </summary>
        protected override ResultBase GetErrorResultBase(Exception e)
        {
            ResultBase rb = null;
            ExceptionEx.JudgeException(e, (ex, handleData) =>
            {
                if (handleData.IsSpecificException)
                {
                    rb = new GetAllMailboxResult(handleData.Message);
                }
                else
                {
                    rb = new GetAllMailboxResult(string.Format(Message.GetAllMailbox_Fails_With_Unhandle_Error, e.Message));
                }
            });
            return rb;
        }

        /// <summary>
        /// Invalid credentials produce a failure result carrying the invalid user name or password
        /// message.
        /// </summary>
        protected override ResultBase GetInvalidUserPsw()
        {
            return new GetAllMailboxResult(Message.Account_UserName_Or_Password_Invalid);
        }
    }
}
