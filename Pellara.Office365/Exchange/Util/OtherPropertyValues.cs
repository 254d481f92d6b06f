using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Pellara.Office365.Exchange.Util
{
    /// <summary>
    /// The parsed form of an OtherProperties column: a JSON object of extra named values
    /// (names compared ignoring case). ToString gives the JSON back.
    /// </summary>
    public class OtherPropertyValues : Dictionary<string, string>
    {
        public OtherPropertyValues() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// Reads the JSON object of an OtherProperties column; an empty text gives no values.
        /// </summary>
        public static OtherPropertyValues Parse(string otherProperties)
        {
            var result = new OtherPropertyValues();
            if (!string.IsNullOrWhiteSpace(otherProperties))
            {
                var values = JsonConvert.DeserializeObject<Dictionary<string, string>>(otherProperties);
                if (values != null)
                {
                    foreach (var pair in values)
                    {
                        result[pair.Key] = pair.Value;
                    }
                }
            }
            return result;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
