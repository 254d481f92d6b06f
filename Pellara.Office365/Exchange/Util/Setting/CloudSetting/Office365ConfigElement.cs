using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Pellara.Office365.Exchange.Util.Setting.CloudSetting
{
    /// <summary>
    /// the Office365Config element of the settings file: the EWS connection (EwsSetting) and the known exceptions (RetryExceptions).
    /// </summary>
    public class Office365ConfigElement : ParsedConfigurationElement
    {
        [ConfigurationProperty("EwsSetting")]
        public EwsSettingElement EwsSetting
        {
            get { return (EwsSettingElement)this["EwsSetting"]; }
        }

        [ConfigurationProperty("RetryExceptions")]
        public RetryExceptionElementCollection RetryExceptions
        {
            get { return (RetryExceptionElementCollection)this["RetryExceptions"]; }
        }

        /// <summary>
        /// the known exceptions of the exception's type; the caller checks the other match values.
        /// </summary>
        public IEnumerable<RetryExceptionElement> GetAllExceptionDatas(Exception ex)
        {
            if (ex == null)
            {
                return new List<RetryExceptionElement>(0);
            }
            var typeName = ex.GetType().FullName;
            return RetryExceptions.GetAllElements()
                                  .Where(m => m.ExceptionTypeFullName == typeName)
                                  .ToList();
        }
    }

    public class RetryExceptionElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new RetryExceptionElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((RetryExceptionElement)element).Key;
        }

        public IEnumerable<RetryExceptionElement> GetAllElements()
        {
            return this.Cast<RetryExceptionElement>();
        }
    }
}
