using System;
using System.Configuration;

namespace Pellara.Office365.Exchange.Util.Setting
{
    /// <summary>
    /// One known exception of the settings file and how a job treats it.
    /// An exception matches when its type is ExceptionTypeFullName and each of the other match values that is set agrees:
    /// ExceptionHResult (the HResult as a decimal number), ErrorCode (its ErrorCode property),
    /// OtherPropertyName/OtherPropertyValue (any other property) and SubErrorMessage (a part of its message).
    /// </summary>
    public class RetryExceptionElement : ParsedConfigurationElement
    {
        #region [Config Property]
        [ConfigurationProperty("ExceptionTypeFullName", DefaultValue = "")]
        public string ExceptionTypeFullName
        {
            get { return GetValue("ExceptionTypeFullName"); }
            set { SetValue("ExceptionTypeFullName", value); }
        }

        /// <summary>
        /// the assembly that holds the exception type, when the type name alone does not find it.
        /// </summary>
        [ConfigurationProperty("ExceptionTypeAssembly", DefaultValue = "")]
        public string ExceptionTypeAssembly
        {
            get { return GetValue("ExceptionTypeAssembly"); }
            set { SetValue("ExceptionTypeAssembly", value); }
        }

        [ConfigurationProperty("ExceptionHResult", DefaultValue = "")]
        public string ExceptionHResult
        {
            get { return GetValue("ExceptionHResult"); }
            set { SetValue("ExceptionHResult", value); }
        }

        [ConfigurationProperty("ErrorCode", DefaultValue = "")]
        public string ErrorCode
        {
            get { return GetValue("ErrorCode"); }
            set { SetValue("ErrorCode", value); }
        }

        [ConfigurationProperty("OtherPropertyName", DefaultValue = "")]
        public string OtherPropertyName
        {
            get { return GetValue("OtherPropertyName"); }
            set { SetValue("OtherPropertyName", value); }
        }

        [ConfigurationProperty("OtherPropertyValue", DefaultValue = "")]
        public string OtherPropertyValue
        {
            get { return GetValue("OtherPropertyValue"); }
            set { SetValue("OtherPropertyValue", value); }
        }

        [ConfigurationProperty("SubErrorMessage", DefaultValue = "")]
        public string SubErrorMessage
        {
            get { return GetValue("SubErrorMessage"); }
            set { SetValue("SubErrorMessage", value); }
        }

        /// <summary>
        /// key of the text in Pellara.Office365.Exchange.Resource.Message shown for this exception; empty: the exception's own message.
        /// </summary>
        [ConfigurationProperty("ResMessageKey", DefaultValue = "")]
        public string ResMessageKey
        {
            get { return GetValue("ResMessageKey"); }
            set { SetValue("ResMessageKey", value); }
        }

        [ConfigurationProperty("IsRetry", DefaultValue = true)]
        public bool IsRetryBool
        {
            get { return GetBoolValue("IsRetry", true); }
            set { SetBoolValue("IsRetry", value); }
        }

        [ConfigurationProperty("IsSuspendAllRequest", DefaultValue = false)]
        public bool IsSuspendAllRequestBool
        {
            get { return GetBoolValue("IsSuspendAllRequest", false); }
            set { SetBoolValue("IsSuspendAllRequest", value); }
        }

        [ConfigurationProperty("IsToActivityLog", DefaultValue = false)]
        public bool IsToActivityLogBool
        {
            get { return GetBoolValue("IsToActivityLog", false); }
            set { SetBoolValue("IsToActivityLog", value); }
        }
        #endregion

        /// <summary>
        /// the match values together: two elements of one list must differ in at least one of them.
        /// </summary>
        internal string Key
        {
            get
            {
                return string.Join("|", ExceptionTypeFullName, ExceptionHResult, ErrorCode, OtherPropertyName, OtherPropertyValue, SubErrorMessage);
            }
        }

        #region [Serialization]
        public override string ToString()
        {
            return String.Format("ExceptionTypeFullName:{0}, ExceptionHResult:{1}, ErrorCode:{2}, {3}:{4}, SubErrorMessage:{5}, IsRetry:{6}, IsSuspendAllRequest:{7}, IsToActivityLog:{8}, ResMessageKey:{9}",
                ExceptionTypeFullName, ExceptionHResult, ErrorCode, OtherPropertyName, OtherPropertyValue, SubErrorMessage,
                IsRetryBool, IsSuspendAllRequestBool, IsToActivityLogBool, ResMessageKey);
        }
        #endregion
    }
}
