/*
 * Extra properties kept as a raw string, along with a read-only OtherPropertyValues form.
 */
using Newtonsoft.Json;
using Pellara.Office365.Exchange.Util;

namespace Pellara.Office365.Exchange.Data.Increment
{
    public interface IOtherProperty
    {
        string OtherProperties { get; set; }
        OtherPropertyValues OtherPropertyValue { get; }
    }
}
