/*
 * Binds the attributes of one configuration element to typed properties for reaching Exchange Web
 * Services: endpoint and scope, autodiscovery, timeouts, certificate and timezone handling, proxy
 * and credential options, and the user-agent string. Most getters go through the base-class
 * Get*Value helpers with a fallback, while the string proxy and user-agent parts read the element
 * indexer directly. The user agent is built on each read from two stored parts and a version that
 * GetProductVersion reads from the local machine registry. ToString dumps the public properties by
 * reflection for logging, leaving out the proxy password.
 */
using System;
using System.Configuration;
using System.Text;
using Microsoft.Win32;

namespace Pellara.Office365.Exchange.Util.Setting
{
    /// <summary>
    /// Classname:  EWSSettingElement
    /// Description:  config setting for EWS services
    /// </summary>
    public class EwsSettingElement : ParsedConfigurationElement
    {
        #region [Config Property]
        [ConfigurationProperty("OverrideCertValidation", DefaultValue = true)]
        public bool OverrideCertValidation
        {
            // The fallback passed here matches the DefaultValue in the attribute above, so the two
            // must change together; the same pairing holds for the other Get*Value calls in this
            // element.
            get { return GetBoolValue("OverrideCertValidation", true); }
            set { SetBoolValue("OverrideCertValidation", value); }
        }

        [ConfigurationProperty("EnableSslDetailLogging", DefaultValue = false)]
        public bool EnableSslDetailLogging
        {
            get { return GetBoolValue("EnableSslDetailLogging", false); }
            set { SetBoolValue("EnableSslDetailLogging", value); }
        }

        [ConfigurationProperty("AllowAutodiscoverRedirect", DefaultValue = true)]
        public bool AllowAutodiscoverRedirect
        {
            get { return GetBoolValue("AllowAutodiscoverRedirect", true); }
            set { SetBoolValue("AllowAutodiscoverRedirect", value); }
        }

        [ConfigurationProperty("OverrideTimezone", DefaultValue = false)]
        public bool OverrideTimezone
        {
            get { return GetBoolValue("OverrideTimezone", false); }
            set { SetBoolValue("OverrideTimezone", value); }
        }

        [ConfigurationProperty("SelectedTimeZoneId", DefaultValue = "")]
        public string SelectedTimeZoneId
        {
            get { return GetValue("SelectedTimeZoneId"); }
            set { SetValue("SelectedTimeZoneId", value); }
        }

        [ConfigurationProperty("WsUrl", DefaultValue = "https://outlook.office365.com/EWS/Exchange.asmx")]
        public string WsUrl
        {
            get { return GetValue("WsUrl"); }
            set { SetValue("WsUrl", value); }
        }

        [ConfigurationProperty("EwsScope", DefaultValue = "https://outlook.office.com/.default")]
        public string EwsScope
        {
            get { return GetValue("EwsScope"); }
            set { SetValue("EwsScope", value); }
        }

        [ConfigurationProperty("EnableAutodiscovery", DefaultValue = false)]
        public bool EnableAutodiscovery
        {
            get { return GetBoolValue("EnableAutodiscovery", false); }
            set { SetBoolValue("EnableAutodiscovery", value); }
        }

        [ConfigurationProperty("EnableScpLookups", DefaultValue = true)]
        public bool EnableScpLookups
        {
            get { return GetBoolValue("EnableScpLookups", true); }
            set { SetBoolValue("EnableScpLookups", value); }
        }

        [ConfigurationProperty("PreAuthenticate", DefaultValue = false)]
        public bool PreAuthenticate
        {
            get { return GetBoolValue("PreAuthenticate", false); }
            set { SetBoolValue("PreAuthenticate", value); }
        }

        [ConfigurationProperty("OverrideTimeout", DefaultValue = false)]
        public bool OverrideTimeout
        {
            get { return GetBoolValue("OverrideTimeout", false); }
            set { SetBoolValue("OverrideTimeout", value); }
        }

        //Exchange2013_SP1=5
        [ConfigurationProperty("RequestedExchangeVersion", DefaultValue = 5)]
        public int RequestedExchangeVersion
        {
            get { return GetIntValue("RequestedExchangeVersion", 5); }
            set { SetIntValue("RequestedExchangeVersion", value); }
        }

        [ConfigurationProperty("Timeout", DefaultValue = 600000)]
        public int Timeout
        {
            get { return GetIntValue("Timeout", 600000); }
            set { SetIntValue("Timeout", value); }
        }

        [ConfigurationProperty("UserAgent", DefaultValue = "Pellara UDP/7.0.2 pid-00000000-0000-0000-0000-000000000000")]
        public string UserAgent
        {
            get
            {
                // The result is built fresh on every read from UserAgentProduct, the registry
                // version and UserAgentPID, rather than from the UserAgent attribute. With product
                // "P", registry version 7.0.2 and PID "abc", it is "P/7.0.2 pid-abc". If the
                // registry key is absent, the version is empty and the result is "P/ pid-abc".
                var sb = new StringBuilder();
                sb.Append(this["UserAgentProduct"].ToString());
                sb.Append("/");
                sb.Append(GetProductVersion());
                sb.Append(" pid-");
                sb.Append(this["UserAgentPID"].ToString());
                return sb.ToString();
            }
            set
            {
                this["UserAgent"] = value;
            }
        }

        [ConfigurationProperty("UserAgentProduct", DefaultValue = "Pellara UDP")]
        public string UserAgentProduct
        {
            // The indexer is read directly. Because a DefaultValue is declared, an attribute
            // absent from the file yields that default rather than null.
            get { return this["UserAgentProduct"].ToString(); }
            set { this["UserAgentProduct"] = value; }
        }

        [ConfigurationProperty("UserAgentPID", DefaultValue = "00000000-0000-0000-0000-000000000000")]
        public string UserAgentPID
        {
            get { return this["UserAgentPID"].ToString(); }
            set { this["UserAgentPID"] = value; }
        }

        [ConfigurationProperty("SetDefaultProxy", DefaultValue = false)]
        public bool SetDefaultProxy
        {
            get { return GetBoolValue("SetDefaultProxy", false); }
            set { SetBoolValue("SetDefaultProxy", value); }
        }

        [ConfigurationProperty("BypassProxyForLocalAddress", DefaultValue = false)]
        public bool BypassProxyForLocalAddress
        {
            get { return GetBoolValue("BypassProxyForLocalAddress", false); }
            set { SetBoolValue("BypassProxyForLocalAddress", value); }
        }

        [ConfigurationProperty("SpecifyProxySettings", DefaultValue = false)]
        public bool SpecifyProxySettings
        {
            get { return GetBoolValue("SpecifyProxySettings", false); }
            set { SetBoolValue("SpecifyProxySettings", value); }
        }

        [ConfigurationProperty("ProxyServerName", DefaultValue = "127.0.0.1")]
        public string ProxyServerName
        {
            get { return this["ProxyServerName"].ToString(); }
            set { this["ProxyServerName"] = value; }
        }

        [ConfigurationProperty("ProxyServerPort", DefaultValue = 8888)]
        public int ProxyServerPort
        {
            get { return GetIntValue("ProxyServerPort", 8888); }
            set { SetIntValue("ProxyServerPort", value); }
        }

        [ConfigurationProperty("OverrideProxyCredentials", DefaultValue = false)]
        public bool OverrideProxyCredentials
        {
            get { return GetBoolValue("OverrideProxyCredentials", false); }
            set { SetBoolValue("OverrideProxyCredentials", value); }
        }

        [ConfigurationProperty("ProxyServerUser", DefaultValue = "")]
        public string ProxyServerUser
        {
            get { return this["ProxyServerUser"].ToString(); }
            set { this["ProxyServerUser"] = value; }
        }

        [ConfigurationProperty("ProxyServerPassword", DefaultValue = "")]
        public string ProxyServerPassword
        {
            get
            {
                // The stored attribute is expected to hold Base64 of UTF-8 bytes, so a stored
                // "YWJj" yields "abc". An empty or missing value returns an empty string before
                // any decoding, and text that is not valid Base64 makes Convert.FromBase64String
                // throw FormatException.
                string base64Pwd = GetValue("ProxyServerPassword");
                if (string.IsNullOrEmpty(base64Pwd))
                {
                    return string.Empty;
                }
                else
                {
                    return Encoding.UTF8.GetString(Convert.FromBase64String(base64Pwd));
                }
            }
            // The value is stored unchanged, with no encoding, so callers must pass the Base64
            // form for the getter to decode it back.
            set { this["ProxyServerPassword"] = value; }
        }

        [ConfigurationProperty("ProxyServerDomain", DefaultValue = "")]
        public string ProxyServerDomain
        {
            get { return this["ProxyServerDomain"].ToString(); }
            set { this["ProxyServerDomain"] = value; }
        }

        [ConfigurationProperty("SetXAnchorMailbox", DefaultValue = false)]
        public bool SetXAnchorMailbox
        {
            get { return GetBoolValue("SetXAnchorMailbox", false); }
            set { SetBoolValue("SetXAnchorMailbox", value); }
        }

        [ConfigurationProperty("XAnchorMailbox", DefaultValue = "")]
        public string XAnchorMailbox
        {
            get { return this["XAnchorMailbox"].ToString(); }
            set { this["XAnchorMailbox"] = value; }
        }
        #endregion

        #region [Serialization]
        public override string ToString()
        {
            // The runtime type is used, so public properties added by a subclass are listed too,
            // along with public properties inherited from ConfigurationElement.
            var attncfg_type = this.GetType();
            var member_list = attncfg_type.GetProperties();

            var sb = new StringBuilder();
            foreach (var minfo in member_list)
            {
                var configProperties = minfo.GetCustomAttributes(false);
                if (configProperties == null)
                {
                    continue;
                }

                // Each getter runs here, so the UserAgent entry triggers a registry read. A getter
                // that throws surfaces as a TargetInvocationException.
                var val = minfo.GetValue(this);
                var name = minfo.Name;

                // The name is compared in lower case to keep the password out of the output. Its
                // getter has already run on the line above, so a stored value that is not valid
                // Base64 still throws at this point.
                if (name.ToLower() == "ProxyServerPassword".ToLower())
                {
                    continue;
                }

                // Each property becomes one "Name:value" entry followed by four spaces and a line
                // break. Null values print as the word null.
                if (val != null)
                {
                    sb.Append(name).Append(":").Append(val.ToString());
                }
                else
                {
                    sb.Append(name).Append(":").Append("null");
                }
                sb.AppendLine("    ");
            }
            // A trailing blank line closes the dump.
            sb.AppendLine();
            return sb.ToString();
        }
        #endregion

        #region [private function]
        public string GetProductVersion()
        {
            string productVendor = "Pellara";
            string productName = "Unified Data Protection";

            // Registry.LocalMachine follows the registry view of the running process, so a 32-bit
            // process on 64-bit Windows is redirected to the 32-bit branch for this path.
            var key_path = new StringBuilder();
            key_path.Append(@"SOFTWARE\");
            var version_info = new StringBuilder();
            //HKLM\SOFTWARE\Pellara\\Unified Data Protection\\Engine\Version
            key_path.Append(productVendor);
            key_path.Append(@"\");
            key_path.Append(productName);
            key_path.Append(@"\");
            key_path.Append(@"Engine\Version");
            // The key is opened read-only. A missing key gives null, and the method then returns
            // an empty string.
            var key = Registry.LocalMachine.OpenSubKey(key_path.ToString(), false);
            if (key != null)
            {
                object value_major = key.GetValue("Major");
                object value_minor = key.GetValue("Minor");
                object valuem_update = key.GetValue("UpdateVersionNumber");

                // Each part is appended only if present, and the first two carry a trailing dot.
                // Major 7, Minor 0 and UpdateVersionNumber 2 give "7.0.2". A missing update value
                // leaves "7.0.", and a missing Major with Minor 0 and update 2 gives "0.2".
                if (value_major != null)
                {
                    version_info.Append(value_major.ToString());
                    version_info.Append(".");
                }
                if (value_minor != null)
                {
                    version_info.Append(value_minor.ToString());
                    version_info.Append(".");
                }
                if (valuem_update != null)
                {
                    version_info.Append(valuem_update.ToString());
                }
            }
            return version_info.ToString();
        }
        #endregion
    }
}
