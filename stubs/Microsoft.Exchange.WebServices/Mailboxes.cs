// Stand-in for Exchange Online's mailboxes behind EWS: the folders and items of the stand-in tenant's mailboxes.
// The stand-in root is O365_STANDIN_ROOT, else the folder `standin` next to the running program. Each mailbox is one
// file, <root>/exchange/<mail address>.json (camelCase keys):
//   { "folders": [ { "id", "parentId" (null for the root), "displayName", "folderClass", "wellKnownName" } ],
//     "items":   [ { "id", "folderId", "itemClass", "subject", "mimeContent" (the item's MIME text) } ] }
// A mailbox of tenant.json without a file is empty: only its root, "Top of Information Store" (MsgFolderRoot), or
// "IPM_SUBTREE" (PublicFoldersRoot) for a PublicFolderMailbox; the file is written at the first change. Each request
// reads the file again and a change writes it back. The public folders (PublicFoldersRoot and the folders and items
// below it) are those of the tenant's first PublicFolderMailbox.
// A request is signed in as the EWS service does it: WebCredentials of a user of tenant.json (enabled, with that
// password), or OAuthCredentials with an access token of the sign-in stand-in (stubs/SignInService) for the tenant and
// Exchange Online (AccessTokenCheck, the check every receiving stand-in makes), else "(401) Unauthorized"
// (ServiceRequestException). It reaches the impersonated mailbox (an address or
// user principal name of tenant.json's mailboxes, else ErrorNonExistentMailbox), or the user's own; a user who is not
// an administrator may not impersonate another mailbox (ErrorImpersonateUserDenied).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Exchange.WebServices.Data
{
    internal class StandInFolder
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string DisplayName { get; set; }
        public string FolderClass { get; set; }
        public string WellKnownName { get; set; }
    }

    internal class StandInItem
    {
        public string Id { get; set; }
        public string FolderId { get; set; }
        public string ItemClass { get; set; }
        public string Subject { get; set; }
        public string MimeContent { get; set; }
    }

    internal class StandInMailbox
    {
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Formatting = Formatting.Indented,
        };

        private string _file;

        public List<StandInFolder> Folders { get; set; }

        public List<StandInItem> Items { get; set; }

        private static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("O365_STANDIN_ROOT");
                if (string.IsNullOrEmpty(root)) root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standin");
                return Path.GetFullPath(root);
            }
        }

        /// <summary>The mailbox a request of the service reaches (signed in, impersonation allowed).</summary>
        public static StandInMailbox Open(ExchangeService service)
        {
            return Open(service, ReadTenant());
        }

        private static StandInMailbox Open(ExchangeService service, JObject tenant)
        {
            JObject user = SignIn(service, tenant);
            string target = service.ImpersonatedUserId != null ? service.ImpersonatedUserId.Id : user == null ? null : (string)user["userPrincipalName"];
            JObject mailbox = FindMailbox(tenant, target);
            if (mailbox == null)
            {
                throw new ServiceResponseException(new ServiceResponse(ServiceError.ErrorNonExistentMailbox, "The SMTP address has no mailbox associated with it."));
            }
            if (user != null && user.Value<bool?>("isAdmin") != true
                && !string.Equals((string)mailbox["userPrincipalName"], (string)user["userPrincipalName"], StringComparison.OrdinalIgnoreCase))
            {
                throw new ServiceResponseException(new ServiceResponse(ServiceError.ErrorImpersonateUserDenied, "The account does not have permission to impersonate the requested user."));
            }
            return Load(mailbox);
        }

        /// <summary>The public folders: the tenant's first public folder mailbox, for a signed-in request.</summary>
        public static StandInMailbox OpenPublicFolders(ExchangeService service)
        {
            JObject tenant = ReadTenant();
            Open(service, tenant);
            JObject mailbox = FindPublicFolderMailbox(tenant);
            if (mailbox == null)
            {
                throw new ServiceResponseException(new ServiceResponse(ServiceError.ErrorFolderNotFound, "The organization has no public folders."));
            }
            return Load(mailbox);
        }

        /// <summary>The mailbox of the request, or the public folders, whichever holds the folder or item of the id.</summary>
        public static StandInMailbox OpenHolding(ExchangeService service, string id, ServiceError notFound)
        {
            JObject tenant = ReadTenant();
            StandInMailbox mailbox = Open(service, tenant);
            if (mailbox.Holds(id)) return mailbox;
            JObject publicFolders = FindPublicFolderMailbox(tenant);
            if (publicFolders != null && (mailbox = Load(publicFolders)).Holds(id)) return mailbox;
            throw new ServiceResponseException(new ServiceResponse(notFound, notFound == ServiceError.ErrorItemNotFound
                ? "The specified object was not found in the store." : "The specified folder could not be found in the store."));
        }

        public static string NewId(string prefix)
        {
            return prefix + Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('/', '_').Replace('+', '-');
        }

        public StandInFolder GetFolder(WellKnownFolderName name)
        {
            StandInFolder folder = Folders.FirstOrDefault(m => string.Equals(m.WellKnownName, name.ToString(), StringComparison.OrdinalIgnoreCase));
            if (folder == null)
            {
                throw new ServiceResponseException(new ServiceResponse(ServiceError.ErrorFolderNotFound, "The specified folder could not be found in the store."));
            }
            return folder;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            File.WriteAllText(_file, JsonConvert.SerializeObject(this, JsonSettings));
        }

        private bool Holds(string id)
        {
            return Folders.Any(m => m.Id == id) || Items.Any(m => m.Id == id);
        }

        /// <summary>The user of the request's password, or null for an application's token (it may reach every mailbox).</summary>
        private static JObject SignIn(ExchangeService service, JObject tenant)
        {
            var oauth = service.Credentials as OAuthCredentials;
            if (oauth != null && SignInStandIn.AccessTokenCheck.Check(oauth.Token, (string)tenant["tenantId"], IsExchangeOnline) == null)
            {
                return null;
            }
            var web = service.Credentials as WebCredentials;
            if (web != null)
            {
                var credential = (NetworkCredential)web.Credentials;
                JObject user = tenant["users"].Children<JObject>().FirstOrDefault(u =>
                    string.Equals((string)u["userPrincipalName"], credential.UserName, StringComparison.OrdinalIgnoreCase));
                if (user != null && user.Value<bool?>("enabled") != false && (string)user["password"] == credential.Password)
                {
                    return user;
                }
            }
            throw new ServiceRequestException("The request failed. The remote server returned an error: (401) Unauthorized.");
        }

        private static bool IsExchangeOnline(string audience)
        {
            string resource = (audience ?? string.Empty).TrimEnd('/');
            return resource == "https://outlook.office.com" || resource == "https://outlook.office365.com" || resource == "00000002-0000-0ff1-ce00-000000000000";
        }

        private static JObject FindMailbox(JObject tenant, string address)
        {
            return tenant["mailboxes"].Children<JObject>().FirstOrDefault(m =>
                string.Equals((string)m["address"], address, StringComparison.OrdinalIgnoreCase)
                || string.Equals((string)m["userPrincipalName"], address, StringComparison.OrdinalIgnoreCase));
        }

        private static JObject ReadTenant()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(Root, "tenant.json")));
        }

        private static JObject FindPublicFolderMailbox(JObject tenant)
        {
            return tenant["mailboxes"].Children<JObject>().FirstOrDefault(m => (string)m["type"] == "PublicFolderMailbox");
        }

        private static StandInMailbox Load(JObject mailbox)
        {
            string file = Path.Combine(Root, "exchange", ((string)mailbox["address"]).ToLowerInvariant() + ".json");
            StandInMailbox result = File.Exists(file) ? JsonConvert.DeserializeObject<StandInMailbox>(File.ReadAllText(file), JsonSettings) : new StandInMailbox();
            result._file = file;
            if (result.Items == null) result.Items = new List<StandInItem>();
            if (result.Folders == null || result.Folders.Count == 0)
            {
                bool isPublic = (string)mailbox["type"] == "PublicFolderMailbox";
                result.Folders = new List<StandInFolder>
                {
                    new StandInFolder
                    {
                        Id = "AQMkAD" + Convert.ToBase64String(Encoding.UTF8.GetBytes(file.Substring(Root.Length))).TrimEnd('=').Replace('/', '_').Replace('+', '-'),
                        DisplayName = isPublic ? "IPM_SUBTREE" : "Top of Information Store",
                        WellKnownName = (isPublic ? WellKnownFolderName.PublicFoldersRoot : WellKnownFolderName.MsgFolderRoot).ToString(),
                    },
                };
            }
            return result;
        }
    }
}
