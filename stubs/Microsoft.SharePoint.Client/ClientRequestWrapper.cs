// Stand-in for SharePoint Online's client object model (CSOM): a request that was sent and can be sent again.
namespace Microsoft.SharePoint.Client
{
    public sealed class ClientRequestWrapper
    {
        public ClientRequestWrapper(string value)
        {
            Value = value;
        }

        /// <summary>The request's body, which ClientContext.RetryQuery sends again.</summary>
        public string Value { get; private set; }
    }
}
