// Stand-in for SharePoint Online's file download urls, read by callers with WebClient/WebRequest next to CSOM:
//   {web}/_api/web/GetFileByServerRelativePath(decodedurl='{url}')/$value
//   {web}/_api/web/GetFileByServerRelativePath(decodedurl='{url}')/versions({id})/$value
//   {web}/_api/web/GetFileByServerRelativeUrl('{url}')/$value
//   {web}/_vti_history/{id}/{path}   and a file's or an attachment's own url.
// A ClientContext registers a WebRequest prefix for its host, so that requests to the tenant's SharePoint host are
// answered from the stand-in tenant's files (signed in with the request's SharePointOnlineCredentials or
// NetworkCredential, as the context is, or its bearer token); other hosts are not touched.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace Microsoft.SharePoint.Client.StandIn
{
    internal static class RestStandIn
    {
        static readonly object Sync = new object();
        static readonly HashSet<string> Registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return;
            string prefix = uri.Scheme + "://" + uri.Authority + "/";
            lock (Sync)
            {
                if (!Registered.Add(prefix)) return;
                WebRequest.RegisterPrefix(prefix, new Creator());
            }
        }

        class Creator : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                return StandInWebRequest.Create(uri);
            }
        }
    }

    /// <summary>
    /// A request to the tenant's SharePoint host. It is an HttpWebRequest, as the service's requests are, because Mono's
    /// WebClient hands its headers (the bearer token) only to an HttpWebRequest; HttpWebRequest has no constructor that
    /// can be called here, so the object is made without one and its members are overridden.
    /// </summary>
    internal class StandInWebRequest : HttpWebRequest
    {
        static readonly Regex ApiFile = new Regex(
            @"/_api/web/GetFileByServerRelative(?:Path\(decodedurl=|Url\()'(?<url>.*)'\)(?:/versions\((?<version>\d+)\))?/\$value$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        Uri _uri;
        WebHeaderCollection _headers;

        StandInWebRequest() : base(null, new System.Runtime.Serialization.StreamingContext())
        {
        }

        public static new StandInWebRequest Create(Uri uri)
        {
            var request = (StandInWebRequest)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(StandInWebRequest));
            request._uri = uri;
            request._headers = new WebHeaderCollection();
            request.Method = "GET";
            request.Timeout = 100000;
            return request;
        }

        public override Uri RequestUri => _uri;
        public override WebHeaderCollection Headers { get { return _headers; } set { _headers = value ?? new WebHeaderCollection(); } }
        public override ICredentials Credentials { get; set; }
        public override string Method { get; set; }
        public override int Timeout { get; set; }
        public override IWebProxy Proxy { get; set; }
        public override string ContentType { get; set; }
        public override long ContentLength { get; set; }
        public override bool PreAuthenticate { get; set; }
        public override bool UseDefaultCredentials { get; set; }
        public override string ConnectionGroupName { get; set; }

        public override Stream GetRequestStream()
        {
            throw new NotSupportedException("The stand-in SharePoint service only answers downloads.");
        }

        public override IAsyncResult BeginGetResponse(AsyncCallback callback, object state)
        {
            Func<WebResponse> get = GetResponse;
            return get.BeginInvoke(callback, state);
        }

        public override WebResponse EndGetResponse(IAsyncResult asyncResult)
        {
            var call = (System.Runtime.Remoting.Messaging.AsyncResult)asyncResult;
            return ((Func<WebResponse>)call.AsyncDelegate).EndInvoke(asyncResult);
        }

        public override WebResponse GetResponse()
        {
            var user = SignIn();
            string absolute = _uri.GetLeftPart(UriPartial.Path);
            var store = SiteStore.Find(absolute);
            if (store == null) throw ClientRuntimeContext.WebError(HttpStatusCode.NotFound, "Not Found");
            if (user != null && !user.IsAdmin && store.FindUserByUpn(user.UserPrincipalName) == null)
                throw ClientRuntimeContext.WebError(HttpStatusCode.Forbidden, "Forbidden");

            string path = Uri.UnescapeDataString(_uri.AbsolutePath);
            string fileUrl = path;
            int versionId = -1;
            var m = ApiFile.Match(path);
            if (m.Success)
            {
                fileUrl = m.Groups["url"].Value.Replace("''", "'");
                if (m.Groups["version"].Success) versionId = int.Parse(m.Groups["version"].Value);
                if (!fileUrl.StartsWith("/"))
                {
                    string web = path.Substring(0, m.Index);
                    fileUrl = UrlUtil.Combine(web, fileUrl);
                }
            }
            if (!string.Equals(Method, "GET", StringComparison.OrdinalIgnoreCase)) throw ClientRuntimeContext.WebError(HttpStatusCode.MethodNotAllowed, "Method Not Allowed");

            byte[] bytes = null;
            lock (store.Sync)
            {
                store.Refresh();
                var node = Model.ResolveUrl(store, fileUrl);
                var file = node as FileNode;
                var version = node as VersionNode;
                if (file != null && versionId >= 0)
                {
                    var v = file.Attachment == null ? file.Item.File.Versions.Find(x => x.VersionId == versionId) : null;
                    if (v != null) bytes = store.ReadContent(v);
                    else if (file.Attachment == null && SiteStore.VersionId(file.Item.File.UiVersionLabel) == versionId) bytes = store.ReadContent(file.Content);
                }
                else if (file != null) bytes = store.ReadContent(file.Content);
                else if (version != null) bytes = store.ReadContent(version.Version);
            }
            if (bytes == null) throw ClientRuntimeContext.WebError(HttpStatusCode.NotFound, "Not Found");
            var response = new StandInHttpResponse(HttpStatusCode.OK, "OK", bytes);
            response.Headers["Content-Type"] = "application/octet-stream";
            response.Headers["Content-Length"] = bytes.Length.ToString();
            return response;
        }

        TenantUser SignIn()
        {
            var spo = Credentials as SharePointOnlineCredentials;
            if (spo != null)
            {
                try
                {
                    return spo.SignIn();
                }
                catch (IdcrlException)
                {
                    throw ClientRuntimeContext.WebError(HttpStatusCode.Unauthorized, "Unauthorized");
                }
            }
            var net = Credentials as NetworkCredential;
            if (net != null)
            {
                var user = TenantDirectory.SignIn(net.UserName, net.Password);
                if (user == null) throw ClientRuntimeContext.WebError(HttpStatusCode.Unauthorized, "Unauthorized");
                return user;
            }
            TenantDirectory.CheckBearer(_headers["Authorization"], _uri.AbsoluteUri);
            return null;
        }
    }
}
