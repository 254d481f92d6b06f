/*
 * Plain settable holder for an organization's admin sign-in details: authentication method, user
 * name, password and domain, organization name, app id, tenant, and certificate data, password and
 * thumbprint. It has no logic or validation.
 */
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;

namespace Pellara.Office365.Data.Account
{
    public class OrganizationAdminInfo
    {
        public string AuthenticationMethod { get; set; }

        public string UserName { get; set; }

        public string UserPassword { get; set; }

        public string UserDomain { get; set; }

        public string OrganizationName { get; set; }

        public string AppId { get; set; }

        public string Tenant { get; set; }

        public string CertificateData { get; set; }

        public string CertificatePassword { get; set; }

        public string CertificateThumbprint { get; set; }

    }
}
