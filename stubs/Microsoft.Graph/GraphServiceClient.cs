// Stand-in for the Microsoft Graph .NET client 4.x: the client, its request builders (Domains, Groups and their
// Members, Directory.DeletedItems and Restore, Organization, SubscribedSkus, Users and their LicenseDetails,
// ServicePrincipals) and the requests they make (.Request(), .Filter(), .Select(), .Top(), GetAsync(), PostAsync(),
// paging through NextPageRequest/CurrentPage). A request is sent as the real client sends it: to
// https://graph.microsoft.com/v1.0/... with a bearer token that the client's Azure.Identity credential gets for its
// scopes (so through the proxy of the process, https_proxy; here the sign-in stand-in stubs/SignInService answers it
// from the stand-in tenant). The JSON answer becomes the model objects (a directory object by its @odata.type), a
// page's @odata.nextLink its NextPageRequest; an error answer throws a ServiceException with Graph's error code and
// message and the status, and a request that cannot be sent one whose Error.Code is "generalException".
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;

namespace Microsoft.Graph
{
    public class GraphServiceClient
    {
        public const string DefaultBaseUrl = "https://graph.microsoft.com/v1.0";

        /// <summary>A client that gets its tokens from an Azure.Identity credential for the given scopes.</summary>
        public GraphServiceClient(TokenCredential tokenCredential, IEnumerable<string> scopes = null)
        {
            if (tokenCredential == null) throw new ArgumentNullException("tokenCredential");
            TokenCredential = tokenCredential;
            Scopes = new List<string>(scopes ?? new[] { "https://graph.microsoft.com/.default" });
            BaseUrl = DefaultBaseUrl;
        }

        public string BaseUrl { get; private set; }

        internal TokenCredential TokenCredential { get; private set; }

        internal IList<string> Scopes { get; private set; }

        public CollectionRequestBuilder<Domain> Domains
        {
            get { return new CollectionRequestBuilder<Domain>(this, BaseUrl + "/domains"); }
        }

        public GraphServiceGroupsCollectionRequestBuilder Groups
        {
            get { return new GraphServiceGroupsCollectionRequestBuilder(this, BaseUrl + "/groups"); }
        }

        public GraphServiceUsersCollectionRequestBuilder Users
        {
            get { return new GraphServiceUsersCollectionRequestBuilder(this, BaseUrl + "/users"); }
        }

        public DirectoryRequestBuilder Directory
        {
            get { return new DirectoryRequestBuilder(this, BaseUrl + "/directory"); }
        }

        public CollectionRequestBuilder<Organization> Organization
        {
            get { return new CollectionRequestBuilder<Organization>(this, BaseUrl + "/organization"); }
        }

        public CollectionRequestBuilder<SubscribedSku> SubscribedSkus
        {
            get { return new CollectionRequestBuilder<SubscribedSku>(this, BaseUrl + "/subscribedSkus"); }
        }

        public CollectionRequestBuilder<ServicePrincipal> ServicePrincipals
        {
            get { return new CollectionRequestBuilder<ServicePrincipal>(this, BaseUrl + "/servicePrincipals"); }
        }

        static readonly HttpClient Http = new HttpClient();

        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        static readonly Dictionary<string, Type> ODataTypes = new Dictionary<string, Type>
        {
            { "#microsoft.graph.user", typeof(User) },
            { "#microsoft.graph.group", typeof(Group) },
            { "#microsoft.graph.servicePrincipal", typeof(ServicePrincipal) },
        };

        /// <summary>Sends a request with the credential's token and reads Graph's answer as a T.</summary>
        internal async Task<T> SendAsync<T>(HttpMethod method, string requestUrl, CancellationToken cancellationToken)
        {
            HttpResponseMessage response;
            string body;
            try
            {
                AccessToken token = await TokenCredential.GetTokenAsync(new TokenRequestContext(Scopes.ToArray()), cancellationToken).ConfigureAwait(false);
                var request = new HttpRequestMessage(method, requestUrl);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);
                if (method == HttpMethod.Post) request.Content = new StringContent(string.Empty, Encoding.UTF8, "application/json");
                response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                throw new ServiceException(new Error { Code = "generalException", Message = "An error occurred sending the request." }, e) { RequestUrl = method + " " + requestUrl };
            }
            using (JsonDocument document = JsonDocument.Parse(body.Length == 0 ? "{}" : body))
            {
                JsonElement root = document.RootElement;
                if (!response.IsSuccessStatusCode)
                {
                    JsonElement error;
                    root.TryGetProperty("error", out error);
                    throw new ServiceException(new Error
                    {
                        Code = error.ValueKind == JsonValueKind.Object ? error.GetProperty("code").GetString() : response.StatusCode.ToString(),
                        Message = error.ValueKind == JsonValueKind.Object ? error.GetProperty("message").GetString() : body,
                    }) { StatusCode = response.StatusCode, RequestUrl = method + " " + requestUrl };
                }
                return (T)Read(typeof(T), root);
            }
        }

        object Read(Type type, JsonElement element)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(CollectionPage<>))
            {
                Type item = type.GetGenericArguments()[0];
                var page = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (JsonElement value in element.GetProperty("value").EnumerateArray()) page.Add(Read(item, value));
                JsonElement next;
                if (element.TryGetProperty("@odata.nextLink", out next))
                    type.GetProperty("NextPageRequest").SetValue(page, Activator.CreateInstance(typeof(CollectionRequest<>).MakeGenericType(item),
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new object[] { this, next.GetString() }, null));
                return page;
            }
            JsonElement odataType;
            Type concrete;
            if (element.TryGetProperty("@odata.type", out odataType) && ODataTypes.TryGetValue(odataType.GetString(), out concrete) && type.IsAssignableFrom(concrete)) type = concrete;
            return JsonSerializer.Deserialize(element.GetRawText(), type, Options);
        }
    }

    public abstract class BaseRequestBuilder
    {
        protected BaseRequestBuilder(GraphServiceClient client, string requestUrl)
        {
            Client = client;
            RequestUrl = requestUrl;
        }

        public GraphServiceClient Client { get; private set; }

        public string RequestUrl { get; private set; }
    }

    /// <summary>A collection of entities (GET returns pages of them).</summary>
    public class CollectionRequestBuilder<T> : BaseRequestBuilder
    {
        public CollectionRequestBuilder(GraphServiceClient client, string requestUrl) : base(client, requestUrl)
        {
        }

        public CollectionRequest<T> Request()
        {
            return new CollectionRequest<T>(Client, RequestUrl);
        }
    }

    public class GraphServiceGroupsCollectionRequestBuilder : CollectionRequestBuilder<Group>
    {
        public GraphServiceGroupsCollectionRequestBuilder(GraphServiceClient client, string requestUrl) : base(client, requestUrl)
        {
        }

        public GroupRequestBuilder this[string id]
        {
            get { return new GroupRequestBuilder(Client, RequestUrl + "/" + Uri.EscapeDataString(id ?? string.Empty)); }
        }
    }

    public class GroupRequestBuilder : EntityRequestBuilder<Group>
    {
        public GroupRequestBuilder(GraphServiceClient client, string requestUrl) : base(client, requestUrl)
        {
        }

        public CollectionRequestBuilder<DirectoryObject> Members
        {
            get { return new CollectionRequestBuilder<DirectoryObject>(Client, RequestUrl + "/members"); }
        }
    }

    public class GraphServiceUsersCollectionRequestBuilder : CollectionRequestBuilder<User>
    {
        public GraphServiceUsersCollectionRequestBuilder(GraphServiceClient client, string requestUrl) : base(client, requestUrl)
        {
        }

        public UserRequestBuilder this[string id]
        {
            get { return new UserRequestBuilder(Client, RequestUrl + "/" + Uri.EscapeDataString(id ?? string.Empty)); }
        }
    }

    public class UserRequestBuilder : EntityRequestBuilder<User>
    {
        public UserRequestBuilder(GraphServiceClient client, string requestUrl) : base(client, requestUrl)
        {
        }

        public CollectionRequestBuilder<LicenseDetails> LicenseDetails
        {
            get { return new CollectionRequestBuilder<LicenseDetails>(Client, RequestUrl + "/licenseDetails"); }
        }
    }

    public class DirectoryRequestBuilder : BaseRequestBuilder
    {
        public DirectoryRequestBuilder(GraphServiceClient client, string requestUrl) : base(client, requestUrl)
        {
        }

        public DirectoryDeletedItemsCollectionRequestBuilder DeletedItems
        {
            get { return new DirectoryDeletedItemsCollectionRequestBuilder(Client, RequestUrl + "/deletedItems"); }
        }
    }

    public class DirectoryDeletedItemsCollectionRequestBuilder : CollectionRequestBuilder<DirectoryObject>
    {
        public DirectoryDeletedItemsCollectionRequestBuilder(GraphServiceClient client, string requestUrl) : base(client, requestUrl)
        {
        }

        public DirectoryObjectRequestBuilder this[string id]
        {
            get { return new DirectoryObjectRequestBuilder(Client, RequestUrl + "/" + Uri.EscapeDataString(id ?? string.Empty)); }
        }
    }

    public class DirectoryObjectRequestBuilder : EntityRequestBuilder<DirectoryObject>
    {
        public DirectoryObjectRequestBuilder(GraphServiceClient client, string requestUrl) : base(client, requestUrl)
        {
        }

        /// <summary>POST .../restore: brings a deleted directory object back.</summary>
        public DirectoryObjectRestoreRequestBuilder Restore()
        {
            return new DirectoryObjectRestoreRequestBuilder(Client, RequestUrl + "/restore");
        }
    }

    public class DirectoryObjectRestoreRequestBuilder : BaseRequestBuilder
    {
        public DirectoryObjectRestoreRequestBuilder(GraphServiceClient client, string requestUrl) : base(client, requestUrl)
        {
        }

        public DirectoryObjectRestoreRequest Request()
        {
            return new DirectoryObjectRestoreRequest(Client, RequestUrl);
        }
    }

    public class DirectoryObjectRestoreRequest
    {
        private readonly GraphServiceClient _client;
        private readonly string _requestUrl;

        internal DirectoryObjectRestoreRequest(GraphServiceClient client, string requestUrl)
        {
            _client = client;
            _requestUrl = requestUrl;
        }

        public Task<DirectoryObject> PostAsync()
        {
            return PostAsync(CancellationToken.None);
        }

        public Task<DirectoryObject> PostAsync(CancellationToken cancellationToken)
        {
            return _client.SendAsync<DirectoryObject>(HttpMethod.Post, _requestUrl, cancellationToken);
        }
    }

    /// <summary>One entity (GET returns it).</summary>
    public class EntityRequestBuilder<T> : BaseRequestBuilder
    {
        public EntityRequestBuilder(GraphServiceClient client, string requestUrl) : base(client, requestUrl)
        {
        }

        public EntityRequest<T> Request()
        {
            return new EntityRequest<T>(Client, RequestUrl);
        }
    }

    public class EntityRequest<T>
    {
        private readonly GraphServiceClient _client;
        private readonly string _requestUrl;

        internal EntityRequest(GraphServiceClient client, string requestUrl)
        {
            _client = client;
            _requestUrl = requestUrl;
        }

        public Task<T> GetAsync()
        {
            return GetAsync(CancellationToken.None);
        }

        public Task<T> GetAsync(CancellationToken cancellationToken)
        {
            return _client.SendAsync<T>(HttpMethod.Get, _requestUrl, cancellationToken);
        }
    }

    /// <summary>A GET of a collection with its OData query options ($filter, $select, $top).</summary>
    public class CollectionRequest<T>
    {
        private readonly GraphServiceClient _client;
        private readonly string _requestUrl;
        private readonly List<KeyValuePair<string, string>> _options = new List<KeyValuePair<string, string>>();

        internal CollectionRequest(GraphServiceClient client, string requestUrl)
        {
            _client = client;
            _requestUrl = requestUrl;
        }

        public CollectionRequest<T> Filter(string value)
        {
            _options.Add(new KeyValuePair<string, string>("$filter", value));
            return this;
        }

        public CollectionRequest<T> Select(string value)
        {
            _options.Add(new KeyValuePair<string, string>("$select", value));
            return this;
        }

        public CollectionRequest<T> Top(int value)
        {
            _options.Add(new KeyValuePair<string, string>("$top", value.ToString()));
            return this;
        }

        /// <summary>The URL the request is sent to, with its query options.</summary>
        public string RequestUrl
        {
            get
            {
                var parts = new List<string>();
                foreach (var option in _options) parts.Add(option.Key + "=" + Uri.EscapeDataString(option.Value ?? string.Empty));
                return parts.Count == 0 ? _requestUrl : _requestUrl + "?" + string.Join("&", parts);
            }
        }

        public Task<CollectionPage<T>> GetAsync()
        {
            return GetAsync(CancellationToken.None);
        }

        public Task<CollectionPage<T>> GetAsync(CancellationToken cancellationToken)
        {
            return _client.SendAsync<CollectionPage<T>>(HttpMethod.Get, RequestUrl, cancellationToken);
        }
    }

    /// <summary>One page of a collection; NextPageRequest is null on the last page.</summary>
    public class CollectionPage<T> : List<T>
    {
        public CollectionPage()
        {
        }

        public IList<T> CurrentPage
        {
            get { return this; }
        }

        public CollectionRequest<T> NextPageRequest { get; set; }

        public IDictionary<string, object> AdditionalData { get; set; }
    }

    public class Error
    {
        public string Code { get; set; }

        public string Message { get; set; }
    }

    public class ServiceException : Exception
    {
        public ServiceException(Error error, Exception innerException = null)
            : base(error == null ? null : string.Format("Code: {0}\nMessage: {1}\n", error.Code, error.Message), innerException)
        {
            Error = error;
        }

        public Error Error { get; private set; }

        public HttpStatusCode StatusCode { get; set; }

        public string RequestUrl { get; set; }
    }
}
