using System.Text;
using Pellara.Office365.Exchange.Util.Setting;

namespace Pellara.Office365.Exchange.EwsApi.Impl.Common
{
    /// <summary>
    /// The Azure AD PowerShell (AzureAD module) scripts that AzureGroupExtension runs in its runspace, in the form of
    /// ExchangeScriptHelper. Each script returns its objects with the properties the caller reads.
    /// </summary>
    internal static class ScriptHelper
    {
        private const string GroupProperties = "Id, DisplayName, Mail, GroupTypes, SecurityEnabled, MailEnabled";

        private static string Quote(string value)
        {
            return "'" + ExchangeScriptHelper.EscapeSingleQuoted(value) + "'";
        }

        internal static string GetConnectAzureScript(string userName, string userPassword)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("$username = {0}; \n $password = ConvertTo-SecureString {1} -AsPlainText -Force; \n", Quote(userName), Quote(userPassword));
            sb.Append("$cred = New-Object -TypeName System.Management.Automation.PSCredential -ArgumentList $username, $password; \n");
            sb.Append("$azureInfo = Connect-AzureAD -Credential $cred; \n");
            return sb.ToString();
        }

        /// <summary>
        /// Signs the application in with its certificate: the certificate file is opened with its password and put in
        /// the CurrentUser\My store, where Connect-AzureAD looks for the thumbprint.
        /// </summary>
        internal static string GetConnectAzureScript(string userName, string appId, string certificateFilePath, string certificatePassword)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("$tenant = {0}; \n $appId = {1}; \n", Quote(CloudConfig.Instance.TenantName), Quote(appId));
            sb.AppendFormat("$cert = New-Object System.Security.Cryptography.X509Certificates.X509Certificate2({0}, {1}, 'UserKeySet, PersistKeySet'); \n",
                Quote(certificateFilePath), Quote(certificatePassword));
            sb.Append("$store = New-Object System.Security.Cryptography.X509Certificates.X509Store('My', 'CurrentUser'); \n");
            sb.Append("$store.Open('ReadWrite'); $store.Add($cert); $store.Close(); \n");
            sb.Append("$azureInfo = Connect-AzureAD -TenantId $tenant -ApplicationId $appId -CertificateThumbprint $cert.Thumbprint; \n");
            return sb.ToString();
        }

        internal static string GetDisconnectAzureScript()
        {
            return "Disconnect-AzureAD \n";
        }

        /// <summary>
        /// The groups of a type: MS365 (Unified groups), DISTRIBUTION (mail-enabled, not security-enabled),
        /// SECURITY (security-enabled without mail), MAIL_ENABLED_SECURITY (both); any other value, all groups.
        /// </summary>
        internal static string GetAllGroupsScript(string groupType)
        {
            string filter = null;
            switch ((groupType ?? string.Empty).Trim())
            {
                case "MS365":
                    filter = "groupTypes/any(c:c eq 'Unified')";
                    break;
                case "DISTRIBUTION":
                    filter = "mailEnabled eq true and securityEnabled eq false";
                    break;
                case "SECURITY":
                    filter = "mailEnabled eq false and securityEnabled eq true";
                    break;
                case "MAIL_ENABLED_SECURITY":
                    filter = "mailEnabled eq true and securityEnabled eq true";
                    break;
            }
            StringBuilder sb = new StringBuilder("$result = Get-AzureADMSGroup -All $true");
            if (filter != null) sb.Append(" -Filter ").Append(Quote(filter));
            sb.AppendFormat(" | Select-Object {0}; \n return $result; \n", GroupProperties);
            return sb.ToString();
        }

        internal static string GetGroupIdScripts(string groupName)
        {
            string filter = "displayName eq '" + (groupName ?? string.Empty).Replace("'", "''") + "'";
            return string.Format("$result = Get-AzureADMSGroup -All $true -Filter {0} | Select-Object Id, DisplayName; \n return $result; \n", Quote(filter));
        }

        /// <summary>The direct members of a group: users and groups, with ObjectId, ObjectType, DisplayName and Mail.</summary>
        internal static string GetGroupMemberScript(string groupId)
        {
            return string.Format("$result = Get-AzureADGroupMember -All $true -ObjectId {0} | Select-Object ObjectId, ObjectType, DisplayName, Mail, UserPrincipalName; \n return $result; \n", Quote(groupId));
        }

        internal static string Get_AzureADDomain()
        {
            return "$result = Get-AzureADDomain | Select-Object Name, IsInitial; \n return $result; \n";
        }

        internal static string Get_TenantId()
        {
            return "$result = Get-AzureADTenantDetail | Select-Object ObjectId; \n return $result; \n";
        }

        /// <summary>One row per licence of each user: UserPrincipalName and SkuID.</summary>
        internal static string Get_UserList()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("$result = foreach ($user in Get-AzureADUser -All $true) { \n");
            sb.Append("  foreach ($license in $user.AssignedLicenses) { [pscustomobject]@{ UserPrincipalName = $user.UserPrincipalName; SkuID = $license.SkuId } } \n");
            sb.Append("}; \n return $result; \n");
            return sb.ToString();
        }

        /// <summary>The subscribed SKUs: ObjectId (tenant id and SKU id) and SkuPartNumber, in the order Get_FeaturePresentInsidePlan counts them.</summary>
        internal static string Get_SubscriptionList()
        {
            return "$result = Get-AzureADSubscribedSku | Select-Object ObjectId, SkuPartNumber; \n return $result; \n";
        }

        /// <summary>The service plans (ServicePlanName) of the subscribed SKU at the index.</summary>
        internal static string Get_FeaturePresentInsidePlan(int index)
        {
            return string.Format("$result = @(Get-AzureADSubscribedSku)[{0}].ServicePlans | Select-Object ServicePlanName; \n return $result; \n", index);
        }

        /// <summary>Restores a deleted group; a refusal (an unknown id, no administrator) fails the pipeline.</summary>
        internal static string RestoreGroupIdScripts(string id)
        {
            return string.Format("$result = Restore-AzureADMSDeletedDirectoryObject -Id {0} -ErrorAction Stop; \n return $result; \n", Quote(id));
        }
    }
}
