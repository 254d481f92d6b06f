// Stand-in for SharePoint Online's client object model (CSOM): the client context and its request cycle.
// Load/LoadQuery queue work, ExecuteQuery runs the queue against the stand-in tenant's files (see Store.cs): it raises
// ExecutingWebRequest (so the callers' header handlers run), signs in (SharePointOnlineCredentials against tenant.json,
// a refused sign-in is an IdcrlException as the service's sign-in gives; an application's bearer token must be one the
// sign-in stand-in issued, TenantDirectory.CheckBearer), checks that the site exists (else a 404
// WebException) and that the user may open it (else a 403 WebException), then loads and writes, and saves the site
// collection file when something changed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.SharePoint.Client.StandIn;

namespace Microsoft.SharePoint.Client
{
    public class ClientRuntimeContext : IDisposable
    {
        readonly List<PendingAction> _pending = new List<PendingAction>();
        readonly Dictionary<string, List<PendingAction>> _failed = new Dictionary<string, List<PendingAction>>();
        SiteStore _store;
        TenantUser _signedIn;

        public ClientRuntimeContext(string webFullUrl)
        {
            if (string.IsNullOrEmpty(webFullUrl)) throw new ArgumentNullException("webFullUrl");
            Uri uri;
            if (!Uri.TryCreate(webFullUrl, UriKind.Absolute, out uri)) throw new ArgumentException("Invalid URL: " + webFullUrl, "webFullUrl");
            Url = webFullUrl.TrimEnd('/');
            RequestTimeout = 180000;
            FormDigestHandlingEnabled = true;
            RestStandIn.Register(Url);
        }

        public string Url { get; private set; }

        public ICredentials Credentials { get; set; }

        public object Tag { get; set; }

        public int RequestTimeout { get; set; }

        public bool FormDigestHandlingEnabled { get; set; }

        public string ApplicationName { get; set; }

        public bool HasPendingRequest
        {
            get { return _pending.Count > 0; }
        }

        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            if (clientObject == null) throw new ArgumentNullException("clientObject");
            var filters = LoadFilter.FromRetrievals(clientObject, retrievals);
            _pending.Add(new PendingAction(scope =>
            {
                clientObject.Invalidate();
                foreach (var f in filters) f();
                clientObject.EnsureExists();
                var collection = clientObject as ClientObjectCollection;
                if (collection != null) collection.Fill();
            }));
        }

        public IEnumerable<T> LoadQuery<T>(ClientObjectCollection<T> clientObjects) where T : ClientObject
        {
            return LoadQuery((IQueryable<T>)clientObjects);
        }

        public IEnumerable<T> LoadQuery<T>(IQueryable<T> clientObjects) where T : ClientObject
        {
            if (clientObjects == null) throw new ArgumentNullException("clientObjects");
            var result = new QueryResult<T>(clientObjects);
            _pending.Add(new PendingAction(scope => result.Evaluate(true)));
            return result;
        }

        public virtual void ExecuteQuery()
        {
            var batch = _pending.ToList();
            _pending.Clear();
            Run(batch);
        }

        /// <summary>Sends again a request that failed (the value of the ClientRequestWrapper of its WebException).</summary>
        public void RetryQuery(string request)
        {
            List<PendingAction> batch;
            if (request == null || !_failed.TryGetValue(request, out batch)) batch = new List<PendingAction>();
            _failed.Remove(request ?? "");
            Run(batch);
        }

        void Run(List<PendingAction> batch)
        {
            string requestId = Guid.NewGuid().ToString();
            try
            {
                OnExecutingWebRequest();
                var store = Store;
                if (store == null)
                {
                    Authenticate(null);
                    if (!IsAdminUrl(Url)) throw WebError(HttpStatusCode.NotFound, "Not Found");
                    RunActions(batch, null);
                    return;
                }
                lock (store.Sync)
                {
                    store.Refresh();
                    if (store.Data == null || store.Data.Deleted.HasValue)
                    {
                        _store = null;
                        throw WebError(HttpStatusCode.NotFound, "Not Found");
                    }
                    Authenticate(store);
                    if (store.FindWebByServerRelativeUrl(UrlUtil.ServerRelative(Url)) == null) throw WebError(HttpStatusCode.NotFound, "Not Found");
                    RunActions(batch, store);
                }
            }
            catch (WebException e)
            {
                _failed[requestId] = batch;
                e.Data["ClientRequest"] = new ClientRequestWrapper(requestId);
                throw;
            }
        }

        void RunActions(List<PendingAction> batch, SiteStore store)
        {
            var scope = new ExecutionScope(this, store);
            try
            {
                foreach (var action in batch) action.Run(scope);
            }
            finally
            {
                scope.SaveChanges();
            }
        }

        void OnExecutingWebRequest()
        {
            var handler = ExecutingWebRequest;
            if (handler == null) return;
            var executor = new WebRequestExecutor(Url + "/_vti_bin/client.svc/ProcessQuery");
            LastRequestExecutor = executor;
            handler(this, new WebRequestEventArgs(executor));
        }

        internal WebRequestExecutor LastRequestExecutor { get; private set; }

        /// <summary>Signs in with the context's credentials and checks that the user may open the site.</summary>
        internal void Authenticate(SiteStore store)
        {
            bool app = false;
            var spo = Credentials as SharePointOnlineCredentials;
            var net = Credentials as NetworkCredential;
            if (spo != null) _signedIn = spo.SignIn();
            else if (net != null)
            {
                _signedIn = TenantDirectory.SignIn(net.UserName, net.Password);
                if (_signedIn == null) throw WebError(HttpStatusCode.Unauthorized, "Unauthorized");
            }
            else
            {
                TenantDirectory.CheckBearer(LastRequestExecutor == null ? null : LastRequestExecutor.RequestHeaders["Authorization"], Url);
                app = true;
                _signedIn = null;
            }
            IsApp = app;
            if (app) return;
            if (store == null)
            {
                if (IsAdminUrl(Url) && !_signedIn.IsAdmin)
                    throw new ServerUnauthorizedAccessException("Access denied. You do not have permission to perform this action or access this resource.");
                return;
            }
            if (_signedIn.IsAdmin) return;
            if (store.FindUserByUpn(_signedIn.UserPrincipalName) == null) throw WebError(HttpStatusCode.Forbidden, "Forbidden");
        }

        internal bool IsApp { get; private set; }

        internal TenantUser SignedInUser
        {
            get { return _signedIn; }
        }

        /// <summary>The site user who makes the changes of this context (added to the site when missing).</summary>
        internal UserData CurrentSiteUser(SiteStore store)
        {
            if (_signedIn == null)
            {
                var app = store.Data.Users.FirstOrDefault(u => u.LoginName == AppLoginName);
                if (app == null)
                {
                    app = new UserData { Id = store.Data.Users.Select(u => u.Id).Concat(store.Data.Groups.Select(g => g.Id)).DefaultIfEmpty(10).Max() + 1, LoginName = AppLoginName, Title = "SharePoint App", Email = "", PrincipalType = "User" };
                    store.Data.Users.Add(app);
                }
                return app;
            }
            return store.EnsureUser(_signedIn);
        }

        const string AppLoginName = "i:0i.t|00000003-0000-0ff1-ce00-000000000000|app@sharepoint";

        internal static bool IsAdminUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Host.Split('.')[0].EndsWith("-admin", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The site collection of the context's url (null for the tenant admin site or an unknown url).</summary>
        internal SiteStore Store
        {
            get
            {
                if (_store == null && !IsAdminUrl(Url)) _store = SiteStore.Find(Url);
                return _store;
            }
        }

        /// <summary>The site collection, or the 404 the service answers for a url that holds no site.</summary>
        internal SiteStore RequireStore()
        {
            var store = Store;
            if (store == null || store.Data == null) throw WebError(HttpStatusCode.NotFound, "Not Found");
            return store;
        }

        internal void AddAction(Action<ExecutionScope> action)
        {
            _pending.Add(new PendingAction(action));
        }

        internal static WebException WebError(HttpStatusCode status, string description)
        {
            return new WebException(string.Format("The remote server returned an error: ({0}) {1}.", (int)status, description),
                null, WebExceptionStatus.ProtocolError, new StandInHttpResponse(status, description));
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            _pending.Clear();
        }
    }

    public class ClientContext : ClientRuntimeContext
    {
        Web _web;
        Site _site;

        public ClientContext(string webFullUrl) : base(webFullUrl)
        {
        }

        public ClientContext(Uri webFullUrl) : base(webFullUrl == null ? null : webFullUrl.ToString())
        {
        }

        public Web Web
        {
            get
            {
                if (_web == null)
                {
                    string sru = UrlUtil.ServerRelative(Url);
                    _web = new Web(this, () =>
                    {
                        // the tenant admin site (the admin center) has a root web of its own and no site file
                        if (IsAdminUrl(Url)) return AdminWeb ?? (AdminWeb = new WebData { Id = StandInRoot.NameGuid("web:" + Url), Title = "SharePoint admin center", ServerRelativeUrl = "/", WebTemplate = "TENANTADMIN", Lists = new List<ListData>(), Webs = new List<WebData>() });
                        var store = RequireStore();
                        var w = store.FindWebByServerRelativeUrl(sru);
                        if (w == null) throw WebError(HttpStatusCode.NotFound, "Not Found");
                        return w;
                    });
                }
                return _web;
            }
        }

        WebData AdminWeb;

        public Site Site
        {
            get
            {
                if (_site == null) _site = new Site(this, () => RequireStore().Data);
                return _site;
            }
        }
    }

    /// <summary>What ExecuteQuery runs one batch with: the site collection and the files it changed.</summary>
    internal class ExecutionScope
    {
        readonly HashSet<SiteStore> _dirty = new HashSet<SiteStore>();

        public ExecutionScope(ClientRuntimeContext context, SiteStore store)
        {
            Context = context;
            Store = store;
        }

        public ClientRuntimeContext Context { get; private set; }

        public SiteStore Store { get; private set; }

        public void Changed(SiteStore store)
        {
            _dirty.Add(store);
        }

        public void SaveChanges()
        {
            foreach (var s in _dirty) s.Save();
            _dirty.Clear();
        }
    }

    internal class PendingAction
    {
        readonly Action<ExecutionScope> _run;

        public PendingAction(Action<ExecutionScope> run)
        {
            _run = run;
        }

        public void Run(ExecutionScope scope)
        {
            _run(scope);
        }
    }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestEventArgs(WebRequestExecutor webRequestExecutor)
        {
            WebRequestExecutor = webRequestExecutor;
        }

        public WebRequestExecutor WebRequestExecutor { get; private set; }
    }

    /// <summary>The request a query would be sent with; handlers set its headers (user agent, bearer token).</summary>
    public class WebRequestExecutor
    {
        readonly HttpWebRequest _request;

        internal WebRequestExecutor(string url)
        {
            _request = System.Net.WebRequest.CreateHttp(url);
            _request.Method = "POST";
        }

        public HttpWebRequest WebRequest
        {
            get { return _request; }
        }

        public WebHeaderCollection RequestHeaders
        {
            get { return _request.Headers; }
        }

        public string RequestContentType
        {
            get { return _request.ContentType; }
            set { _request.ContentType = value; }
        }

        public string RequestMethod
        {
            get { return _request.Method; }
            set { _request.Method = value; }
        }
    }

    /// <summary>SharePoint Online's user name and password sign-in; checked against the stand-in tenant's users.</summary>
    public sealed class SharePointOnlineCredentials : ICredentials
    {
        readonly SecureString _password;

        public SharePointOnlineCredentials(string username, SecureString password)
        {
            if (string.IsNullOrEmpty(username)) throw new ArgumentNullException("username");
            if (password == null) throw new ArgumentNullException("password");
            UserName = username;
            _password = password.Copy();
            _password.MakeReadOnly();
        }

        public string UserName { get; private set; }

        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            return null;
        }

        internal TenantUser SignIn()
        {
            var user = TenantDirectory.SignIn(UserName, PlainPassword());
            if (user == null)
                throw new IdcrlException("The sign-in name or password does not match one in the Microsoft account system.", IdcrlErrorCodes.BadMemberNameOrPassword);
            return user;
        }

        string PlainPassword()
        {
            IntPtr p = IntPtr.Zero;
            try
            {
                p = Marshal.SecureStringToGlobalAllocUnicode(_password);
                return Marshal.PtrToStringUni(p);
            }
            finally
            {
                if (p != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(p);
            }
        }
    }

    internal static class IdcrlErrorCodes
    {
        /// <summary>PPCRL_REQUEST_E_BAD_MEMBER_NAME_OR_PASSWORD.</summary>
        public const int BadMemberNameOrPassword = unchecked((int)0x80048821);
    }

    /// <summary>A refused sign-in (wrong user name or password).</summary>
    public class IdcrlException : Exception
    {
        public IdcrlException(string message) : base(message)
        {
        }

        public IdcrlException(string message, int errorCode) : base(message)
        {
            ErrorCode = errorCode;
            HResult = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    /// <summary>An error the service reported for a request.</summary>
    public class ServerException : Exception
    {
        public ServerException(string message) : this(message, 0, "Microsoft.SharePoint.SPException")
        {
        }

        public ServerException(string message, int serverErrorCode, string serverErrorTypeName) : base(message)
        {
            ServerErrorCode = serverErrorCode;
            ServerErrorTypeName = serverErrorTypeName;
            ServerErrorValue = "";
            ServerStackTrace = "";
            ServerErrorTraceCorrelationId = Guid.NewGuid().ToString();
        }

        public int ServerErrorCode { get; private set; }

        public string ServerErrorTypeName { get; private set; }

        public string ServerErrorValue { get; private set; }

        public string ServerStackTrace { get; private set; }

        public string ServerErrorTraceCorrelationId { get; private set; }

        public string ServerErrorDetails { get; private set; }

        internal static ServerException FileNotFound(string url)
        {
            return new ServerException("File Not Found.", unchecked((int)0x80070002), "System.IO.FileNotFoundException");
        }

        internal static ServerException ListNotFound()
        {
            return new ServerException("List does not exist.\n\nThe page you selected contains a list that does not exist.  It may have been deleted by another user.",
                -2130575322, "System.ArgumentException");
        }

        internal static ServerException ItemNotFound()
        {
            return new ServerException("Item does not exist. It may have been deleted by another user.", -2130575338, "System.ArgumentException");
        }

        internal static ServerException NotFound(string what)
        {
            return new ServerException(what + " does not exist.", -2146232832, "Microsoft.SharePoint.SPException");
        }
    }

    public class ServerUnauthorizedAccessException : ServerException
    {
        public ServerUnauthorizedAccessException(string message) : base(message, -2147024891, "System.UnauthorizedAccessException")
        {
        }
    }

    /// <summary>A property read before it was loaded.</summary>
    public class PropertyOrFieldNotInitializedException : InvalidOperationException
    {
        public PropertyOrFieldNotInitializedException()
            : base("The property or field has not been initialized. It has not been requested or the request has not been executed. It may need to be explicitly requested.")
        {
        }
    }

    /// <summary>The HTTP answer of the stand-in service (carried by its WebExceptions, or a download's content).</summary>
    internal class StandInHttpResponse : HttpWebResponse
    {
        readonly HttpStatusCode _status;
        readonly string _description;
        readonly WebHeaderCollection _headers = new WebHeaderCollection();
        readonly byte[] _body;

        public StandInHttpResponse(HttpStatusCode status, string description, byte[] body = null)
            : base(Info(status, description), new StreamingContext())
        {
            _status = status;
            _description = description;
            _body = body ?? new byte[0];
            // The runtime's GetResponseHeader reads its own header field: point it at these headers.
            foreach (var name in new[] { "webHeaders", "m_HttpResponseHeaders" })
            {
                var field = typeof(HttpWebResponse).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(WebHeaderCollection)) field.SetValue(this, _headers);
            }
        }

        /// <summary>What HttpWebResponse's serialization constructor reads (the names of both runtimes).</summary>
        static SerializationInfo Info(HttpStatusCode status, string description)
        {
            var info = new SerializationInfo(typeof(HttpWebResponse), new FormatterConverter());
            var uri = new Uri("https://sharepoint.invalid/");
            info.AddValue("uri", uri);
            info.AddValue("contentLength", 0L);
            info.AddValue("contentType", "");
            info.AddValue("method", "GET");
            info.AddValue("statusDescription", description);
            info.AddValue("cookieCollection", new CookieCollection());
            info.AddValue("version", HttpVersion.Version11);
            info.AddValue("statusCode", status);
            info.AddValue("m_HttpResponseHeaders", new WebHeaderCollection());
            info.AddValue("m_Uri", uri);
            info.AddValue("m_Certificate", null, typeof(System.Security.Cryptography.X509Certificates.X509Certificate));
            info.AddValue("m_Version", HttpVersion.Version11);
            info.AddValue("m_StatusCode", (int)status);
            info.AddValue("m_ContentLength", 0L);
            info.AddValue("m_Verb", "GET");
            info.AddValue("m_StatusDescription", description);
            info.AddValue("m_MediaType", "");
            return info;
        }

        public override HttpStatusCode StatusCode
        {
            get { return _status; }
        }

        public override string StatusDescription
        {
            get { return _description; }
        }

        public override WebHeaderCollection Headers
        {
            get { return _headers; }
        }

        public override long ContentLength
        {
            get { return _body.LongLength; }
        }

        public override string ContentType
        {
            get { return _headers["Content-Type"] ?? ""; }
        }

        public override Stream GetResponseStream()
        {
            return new MemoryStream(_body, false);
        }

        public override void Close()
        {
        }
    }
}
