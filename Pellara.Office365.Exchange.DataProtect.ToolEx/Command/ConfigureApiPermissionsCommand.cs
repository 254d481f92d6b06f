/*
 * Checks or grants the app permissions an application needs in a tenant, authenticating with a PFX
 * file read from disk. It checks that the file exists and runs the prerequisite check,
 * base64-encodes the PFX, and stores the resolved tenant name in the shared CloudConfig.Instance.
 * It then either adds permissions or only checks them, and for NodeType "0" it also adds or checks
 * Exchange access roles. Any missing permission becomes an exception carrying
 * Message.No_App_Permission. Otherwise the result value is "1".
 */
using Pellara.Office365.Exchange.DataProtect.Tool.Result;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Exchange.Resource;
using Pellara.Office365.Exchange.Tool.Framework;
using Pellara.Office365.Exchange.Util.Setting;
using System;
using System.IO;

namespace Pellara.Office365.Exchange.DataProtect.Tool.Command
{
    public class ConfigureApiPermissionsCommand : PellaRaCommand
    {
        public const string CommandName = "ConfigureApiPermissions";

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

        [CommandArgument("NeedToAssignPermissions", "Please specify whether to assign the permissions are not. \"1\" Yes. \"0\" No.", true)]
        public ArgInfo NeedToAssignPermissions { get; set; }

        [CommandArgument("NodeType", "Please specify the NodeType. \"0\" Exchange. \"1\" SharePoint \"2\" OneDrive.", true)]
        public ArgInfo NodeType { get; set; }

        public ConfigureApiPermissionsCommand(CommandArgs args) : base(args)
        { }

        protected override ResultBase DoExcute()
        {
            // A missing file returns a failure result straight away, before any service call is
            // made.
            if (!File.Exists(PrivateKeyCertificatePath.Value))
            {
                return new ConfigureApiPermissionResult("Specified certificate file not found.");
            }

            try
            {
                EwsServiceExtension.CheckOffice365Prerequisites(false, true);
            }
            catch (Exception e)
            {
                throw e;
            }

            // The whole PFX is read once, and the same base64 string is passed to every later
            // EwsServiceExtension call.
            string base64Pfxdata = Convert.ToBase64String(File.ReadAllBytes(PrivateKeyCertificatePath.Value));
            // TenantName is shared singleton state. It is reset to null further down only on paths
            // that reach that line, so an exception from any call in between leaves the resolved
            // name set.
            CloudConfig.Instance.TenantName = EwsServiceExtension.GetTenantName(AdminUserName.Value, ApplicationId.Value, base64Pfxdata, CertificatePassword.Value);

            // retValue starts as "0", but the code returns only "1" or throws, so "0" never
            // reaches the result.
            string retValue = "0";
            // Bit flags of failed checks. Both checks set bit 1, so any single failure makes the
            // value 1.
            long permission_Error = 0;

            // Only the exact string "1" grants permissions. A null argument or any other value,
            // such as "yes", takes the check-only branch.
            if (NeedToAssignPermissions != null && NeedToAssignPermissions.Value == "1")
            {
                // NodeType goes through Int64.Parse, so a non-numeric value such as "x" throws
                // FormatException. A null NodeType falls back to 4.
                EwsServiceExtension.AddApiPermissionsForOffice365(AdminUserName.Value, ApplicationId.Value, base64Pfxdata, CertificatePassword.Value, Thumbprint.Value,
                                                                  NodeType != null ? Int64.Parse(NodeType.Value) : 4L);
                // Exchange roles are handled only when NodeType is "0". For "1" or "2", only API
                // permissions are added.
                if (NodeType.Value == "0")
                {
                    EwsServiceExtension.AddExchangeAccessRoles(AdminUserName.Value, ApplicationId.Value, base64Pfxdata, CertificatePassword.Value,
                                                               NodeType != null ? Int64.Parse(NodeType.Value) : 4L);
                }
                // The grant branch never sets permission_Error, so it always ends in success
                // unless one of the calls throws.
                retValue = "1";
            }
            else
            {
                // Any nonzero return from the check counts as missing permissions.
                if (EwsServiceExtension.CheckApiPermissionsForOffice365(AdminUserName.Value, ApplicationId.Value, base64Pfxdata, CertificatePassword.Value, Thumbprint.Value,
                                                                     NodeType != null ? Int64.Parse(NodeType.Value) : 4L) != 0)
                {
                    permission_Error = permission_Error | 1L;
                }
                if(NodeType.Value == "0")
                {
                    // A false return means the roles are missing, and it sets the same bit as the
                    // API check.
                    if (!EwsServiceExtension.CheckExchangeAccessRoles(AdminUserName.Value, ApplicationId.Value, base64Pfxdata, CertificatePassword.Value,
                                                               NodeType != null ? Int64.Parse(NodeType.Value) : 4L))
                    {
                        permission_Error = permission_Error | 1L;
                    }
                }
            }
            CloudConfig.Instance.TenantName = null;
            // A permission_Error of 0 means every check that ran returned success.
            if (permission_Error == 0)
            {
                retValue = "1";
            }
            else
            {
                // Missing permissions are reported by throwing, not by returning a failure result.
                throw new Exception(Message.No_App_Permission);
            }
            
            return new ConfigureApiPermissionResult(retValue, ResultStatus.Success);
        }

        protected override ResultBase GetErrorResultBase(Exception e)
        {
            // Only the exception message is kept in the failure result.
            return new ConfigureApiPermissionResult(e.Message);
        }

        protected override ResultBase GetInvalidUserPsw()
        {
            return new ConfigureApiPermissionResult(Message.Account_UserName_Or_Password_Invalid);
        }
    }
}
