/*
 * Pairs a client identifier with a count, without the uuid list.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;

    public class IdempotenceObject
    {
        public string client_identifier { get; set; }
        public long count { get; set; }
    }
}
