using System.Configuration;

namespace Pellara.Office365.Exchange.Util.Setting
{
    /// <summary>
    /// Base of the setting elements: typed access to the element's attributes by name.
    /// A missing attribute gives the property's DefaultValue; a value that is not of the wanted type gives the default passed in.
    /// </summary>
    public abstract class ParsedConfigurationElement : ConfigurationElement
    {
        protected string GetValue(string name)
        {
            var value = this[name];
            return value == null ? string.Empty : value.ToString();
        }

        protected void SetValue(string name, string value)
        {
            this[name] = value;
        }

        protected bool GetBoolValue(string name, bool defaultValue)
        {
            var value = this[name];
            if (value is bool)
            {
                return (bool)value;
            }
            bool result;
            return value != null && bool.TryParse(value.ToString(), out result) ? result : defaultValue;
        }

        protected void SetBoolValue(string name, bool value)
        {
            this[name] = value;
        }

        protected int GetIntValue(string name, int defaultValue)
        {
            var value = this[name];
            if (value is int)
            {
                return (int)value;
            }
            int result;
            return value != null && int.TryParse(value.ToString(), out result) ? result : defaultValue;
        }

        protected void SetIntValue(string name, int value)
        {
            this[name] = value;
        }
    }
}
