/*
 * Holds connection settings for a cluster, with port and protocol kept as strings, as in Connect.
 */
namespace NutanixPlugin.V3 {
    public class NutanixAFSDetails {
        public string ipAddress { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string port { get; set; }
        public string protocol { get; set; }
    }
}
