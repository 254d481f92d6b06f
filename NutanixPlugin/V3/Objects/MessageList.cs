/*
 * One error entry with a message and a reason; details stays untyped as object.
 */
namespace NutanixPlugin.V3.Objects
{
    using Newtonsoft.Json;

    public class MessageList
    {
        public string message { get; set; }
        public string reason { get; set; }
        public object details { get; set; }
    }
}
