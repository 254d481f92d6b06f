using System.ComponentModel.DataAnnotations.Schema;
using Pellara.Office365.Exchange.Util;

namespace Pellara.Office365.Exchange.Data.Increment
{
    /// <summary>
    /// The OtherProperties column of a catalog record (a JSON object of extra named values) and its parsed form.
    /// The parsed values are read again when the column is set; changes to them are written back to the column
    /// when it is read.
    /// </summary>
    public abstract class OtherPropertyBase : IOtherProperty
    {
        private string _otherProperties = string.Empty;
        private OtherPropertyValues _values;

        public string OtherProperties
        {
            get
            {
                if (_values != null)
                {
                    _otherProperties = _values.Count == 0 ? string.Empty : _values.ToString();
                }
                return _otherProperties;
            }
            set
            {
                _otherProperties = value ?? string.Empty;
                _values = null;
            }
        }

        [NotMapped]
        public OtherPropertyValues OtherPropertyValue
        {
            get
            {
                if (_values == null)
                {
                    _values = OtherPropertyValues.Parse(_otherProperties);
                }
                return _values;
            }
        }
    }
}
