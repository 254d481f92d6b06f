/*
 * Holds three settable strings: a topic, a key and a value.
 */
namespace Pellara.Office365.SharePoint.Util
{
    public class ProgressParam
    {
        public string m_topic { get; set; }
        public string m_key { get; set; }
        public string m_value { get; set; }
    }
}
