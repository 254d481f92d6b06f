/*
 * Carries a type code, a root URL, an object Guid and a current URL, and converts them to and from
 * JSON with Json.NET.
 */
using Newtonsoft.Json;
using System;

namespace Pellara.Office365.SharePoint.CSOM.Business
{
    public class UrlAndGuid
    {
        /// <summary>
        /// Lets Json.NET create an instance and fill the properties through their setters.
        /// </summary>
        public UrlAndGuid()
        {

        }
        public UrlAndGuid(int type, string rootUrl, Guid guid, string currentUrl)
        {
            RootUrl = rootUrl;
            Guid = guid;
            CurrentUrl = currentUrl;
            Type = type;

        }

        public int Type { get; set; }
        public string RootUrl { get; set; }
        public Guid Guid { get; set; }
        public string CurrentUrl { get; set; }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static UrlAndGuid Deserialize(string serializeStr)
        {
            // Deserializing the JSON text "null" yields null rather than an instance.
            return JsonConvert.DeserializeObject<UrlAndGuid>(serializeStr);
        }
    }
}
