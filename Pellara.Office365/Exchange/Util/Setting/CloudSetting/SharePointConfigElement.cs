using System;
using System.Configuration;
using System.Linq;

namespace Pellara.Office365.Exchange.Util.Setting.CloudSetting
{
    /// <summary>
    /// the SharePointConfig element of the settings file: the class that handles the errors of a SharePoint job (ExceptionHandler).
    /// </summary>
    public class SharePointConfigElement : ParsedConfigurationElement
    {
        [ConfigurationProperty("ExceptionHandler")]
        public ExceptionHandlerElementCollection ExceptionHandler
        {
            get { return (ExceptionHandlerElementCollection)this["ExceptionHandler"]; }
        }
    }

    /// <summary>
    /// the exception handler classes that can be loaded; Default names the one to use.
    /// </summary>
    public class ExceptionHandlerElementCollection : ConfigurationElementCollection
    {
        [ConfigurationProperty("Default", DefaultValue = "")]
        public string Default
        {
            get { return (string)this["Default"]; }
            set { this["Default"] = value; }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new ExceptionHandlerElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ExceptionHandlerElement)element).Name;
        }

        /// <summary>
        /// the element named by Default, else the first one, else the built-in default class.
        /// </summary>
        public ExceptionHandlerElement GetDefaultElement()
        {
            var all = this.Cast<ExceptionHandlerElement>().ToList();
            var element = all.FirstOrDefault(m => string.Equals(m.Name, Default, StringComparison.OrdinalIgnoreCase));
            return element ?? all.FirstOrDefault() ?? new ExceptionHandlerElement();
        }
    }

    /// <summary>
    /// an exception handler class (an IExceptionHandler) by its assembly file, relative to the folder of the libraries, and its full name.
    /// The defaults name the handler of the SharePoint jobs.
    /// </summary>
    public class ExceptionHandlerElement : ParsedConfigurationElement
    {
        [ConfigurationProperty("Name", IsKey = true, DefaultValue = "Default")]
        public string Name
        {
            get { return GetValue("Name"); }
            set { SetValue("Name", value); }
        }

        [ConfigurationProperty("Assembly", DefaultValue = "Pellara.Office365.dll")]
        public string Assembly
        {
            get { return GetValue("Assembly"); }
            set { SetValue("Assembly", value); }
        }

        [ConfigurationProperty("TypeFullName", DefaultValue = "Pellara.Office365.SharePoint.Protect.Utils.DefaultExceptionHandler")]
        public string TypeFullName
        {
            get { return GetValue("TypeFullName"); }
            set { SetValue("TypeFullName", value); }
        }

        public override string ToString()
        {
            return String.Format("Name:{0}, Assembly:{1}, TypeFullName:{2}", Name, Assembly, TypeFullName);
        }
    }
}
