/*
 * Maps a client identifier together with a count and a list of uuids.
 */
namespace NutanixPlugin.V3.Objects
{
    public class IdempotenceIdentifierStatusDefinition
    {
        public string client_identifier { get; set; }
        public long count { get; set; }
        public string[] uuid_list { get; set; }
    }
}
