/*
 * Sends one HTTP request built from its properties and returns the response body as a string.
 * Callers set EndPoint, Method, UserName and Password, plus PostData for writes, before calling
 * MakeRequest. The credentials are sent as a Basic Authorization header on every request.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace NutanixPlugin.V3
{
    public class RestClient
    {
        private NutanixAFSDetails afsDetails;
        public string EndPoint { get; set; }
        public HttpVerb Method { get; set; }
        public string ContentType { get; set; }
        public string PostData { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public RestClient()
        {
        }

        public RestClient(NutanixAFSDetails afsCredentials)
        {
            afsDetails = afsCredentials;
        }
        public string MakeRequest()
        {
            return MakeRequest("");
        }
        public string MakeRequest(string parameters)
        {
            // These ServicePointManager settings apply to the whole process and are set again on
            // every request, so they affect every other HTTP call in the process; TLS 1.0 through
            // 1.2 are allowed.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.DefaultConnectionLimit = 9999;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                       | SecurityProtocolType.Tls11
                                       | SecurityProtocolType.Tls12;
            var responseValue = string.Empty;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(EndPoint);
            request.Method = Method.ToString();
            // Stays zero unless a body is written below.
            request.ContentLength = 0;
            request.ContentType = "application/json";
            request.Accept = "application/json";

            // "user:password" is turned into ISO-8859-1 bytes and then Base64, so characters
            // outside that set are not sent intact.
            string encoded = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(UserName + ":" + Password));
            request.Headers.Add("Authorization", "Basic " + encoded);
            // A body is sent only for POST or PUT with non-empty PostData; every other request
            // goes out without one.
            if (!string.IsNullOrEmpty(PostData) && (Method == HttpVerb.POST || Method == HttpVerb.PUT))
            {
                var bytes = Encoding.UTF8.GetBytes(PostData);
                // Uses the UTF-8 byte count rather than the character count, so non-ASCII text
                // gets the correct length.
                request.ContentLength = bytes.Length;
                using (var writeStream = request.GetRequestStream())
                {
                    writeStream.Write(bytes, 0, bytes.Length);
                }
            }
            // GetResponse throws WebException for error statuses such as 404 or 500. The check
            // below therefore rejects only other statuses that reach it, such as 201 or 204.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (!((response.StatusCode == HttpStatusCode.OK) || (response.StatusCode == HttpStatusCode.Accepted)))
                {
                    throw new ApplicationException(String.Format(
                    "Request failed. Received HTTP {0}", response.StatusCode));
                }
                using (var responseStream = response.GetResponseStream())
                {
                        if (responseStream != null)
                    {
                        using (var reader = new StreamReader(responseStream))
                        {
                            // Reads the whole body into memory; if there is no stream, the result
                            // stays empty.
                            responseValue = reader.ReadToEnd();

                        }
                    }
                }
            }

            return responseValue;
        }
    }
}
