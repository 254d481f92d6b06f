using System;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using Microsoft.SharePoint.Client;
using Pellara.Office365.SharePoint.Ex;
using Pellara.Office365.SharePoint.Network;
using Xunit;

namespace Backend.Tests.SharePoint.Network
{
    /// <summary>Sign-in by user and password through SharePointContextPool, and what is retried or refused.</summary>
    [Collection("IncrementPid")]
    public class ConnectionTests : SharePointStandIn
    {
        /// <summary>
        /// Runs one query through the pool. onCall runs at the start of every attempt, so a counter
        /// in it shows how often the pool ran the body. The title is read only after ExecuteQuery,
        /// because the loaded property is filled by that call.
        /// </summary>
        private static string LoadTitle(SharePointContextPool pool, string url, Action onCall = null)
        {
            string title = null;
            pool.ExecuteQuery(url, context =>
            {
                onCall?.Invoke();
                context.Load(context.Web, w => w.Title);
                context.ExecuteQuery();
                title = context.Web.Title;
            }, "Load web [{0}] title", url);
            return title;
        }

        [Fact]
        public void AUserSignsInWithPasswordAndReadsTheSite()
        {
            Assert.Equal("Team", LoadTitle(TeamPool(), TeamUrl));
        }

        [Fact]
        public void AWrongPasswordIsRefusedAndNotRetried()
        {
            SharePointContextPool.NewSharePointPool(TeamUrl, Admin, "not-the-password");
            int calls = 0;

            // The pool wraps the failure, so the sign-in error is checked as InnerException. A
            // call count of 1 shows that a refused password is not tried again.
            var refused = Assert.ThrowsAny<Exception>(() => LoadTitle(SharePointContextPool.GetInstance(TeamUrl), TeamUrl, () => calls++));

            Assert.IsType<IdcrlException>(refused.InnerException);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void AUserWhoIsNoMemberOfTheSiteIsRefusedWithForbidden()
        {
            SharePointContextPool.NewSharePointPool("https://contoso.sharepoint.com/sites/Project", "bob@contoso.onmicrosoft.com", "Bob#2024");
            int calls = 0;

            var refused = Assert.ThrowsAny<Exception>(() => LoadTitle(SharePointContextPool.GetInstance("https://contoso.sharepoint.com/sites/Project"), "https://contoso.sharepoint.com/sites/Project", () => calls++));

            // A site the user is no member of fails with 403 as a SharePointException. Like the
            // wrong password, it is run once and not retried.
            var forbidden = Assert.IsType<SharePointException>(refused.InnerException);
            Assert.Equal(HttpStatusCode.Forbidden, forbidden.StatusCode);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void AThrottledRequestIsSentAgainAfterRetryAfter()
        {
            var pool = TeamPool();
            int calls = 0;

            string title = LoadTitle(pool, TeamUrl, () =>
            {
                // Only the first attempt throws a 429. The title is loaded on the second run, so
                // calls ends at 2.
                if (++calls == 1) throw Throttled(1);
            });

            Assert.Equal("Team", title);
            Assert.Equal(2, calls);
        }

        [Fact]
        public void AUrlIsServedByThePoolOfItsClosestRegisteredSite()
        {
            SharePointContextPool.NewSharePointPool(TeamUrl, Admin, AdminPassword);
            SharePointContextPool.NewSharePointPool(EngineeringUrl, "alice@contoso.onmicrosoft.com", "Alice#2024");
            SharePointContextPool.NewSharePointPool("https://contoso.sharepoint.com/sites/Project", "alice@contoso.onmicrosoft.com", "Alice#2024");

            // A URL below a registered site goes to that site's pool. The Engineering URL lies
            // under Team as well, yet gets its own pool, so the longest registered match is the
            // one used.
            Assert.Equal(Admin, SharePointContextPool.GetInstance(TeamUrl + "/Lists/Tasks").UserName);
            Assert.Equal("alice@contoso.onmicrosoft.com", SharePointContextPool.GetInstance(EngineeringUrl + "/Lists/Issues").UserName);
            Assert.Equal("Engineering", LoadTitle(SharePointContextPool.GetInstance(EngineeringUrl), EngineeringUrl));
        }

        /// <summary>The WebException of a 429 answer with a Retry-After header, as the service sends it.</summary>
        private static WebException Throttled(int retryAfterSeconds)
        {
            var response = new ThrottledResponse();
            // The header holds seconds. 1 keeps the wait before the second attempt short.
            response.Headers["Retry-After"] = retryAfterSeconds.ToString();
            return new WebException("The remote server returned an error: (429) Too Many Requests.", null, WebExceptionStatus.ProtocolError, response);
        }

        private class ThrottledResponse : HttpWebResponse
        {
            private readonly WebHeaderCollection _headers = new WebHeaderCollection();

            /// <summary>
            /// HttpWebResponse gives no public way to set a status and headers, so the
            /// serialization constructor is fed with Info.
            /// </summary>
            public ThrottledResponse() : base(Info(), new StreamingContext())
            {
                // GetResponseHeader reads the runtime's own header field: point it at these headers.
                foreach (var name in new[] { "webHeaders", "m_HttpResponseHeaders" })
                {
                    var field = typeof(HttpWebResponse).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                    if (field != null && field.FieldType == typeof(WebHeaderCollection)) field.SetValue(this, _headers);
                }
            }

            /// <summary>
            /// The status is cast from the number 429.
            /// </summary>
            public override HttpStatusCode StatusCode => (HttpStatusCode)429;

            public override WebHeaderCollection Headers => _headers;

            private static SerializationInfo Info()
            {
                // Each value is given under both key sets ("uri" and "m_Uri" and so on), so the
                // constructor finds the keys it reads whichever set that is. SerializationInfo
                // throws on a key it does not hold.
                var info = new SerializationInfo(typeof(HttpWebResponse), new FormatterConverter());
                var uri = new Uri(TeamUrl);
                info.AddValue("uri", uri);
                info.AddValue("contentLength", 0L);
                info.AddValue("contentType", "");
                info.AddValue("method", "POST");
                info.AddValue("statusDescription", "Too Many Requests");
                info.AddValue("cookieCollection", new CookieCollection());
                info.AddValue("version", HttpVersion.Version11);
                info.AddValue("statusCode", (HttpStatusCode)429);
                info.AddValue("m_HttpResponseHeaders", new WebHeaderCollection());
                info.AddValue("m_Uri", uri);
                info.AddValue("m_Certificate", null, typeof(System.Security.Cryptography.X509Certificates.X509Certificate));
                info.AddValue("m_Version", HttpVersion.Version11);
                info.AddValue("m_StatusCode", 429);
                info.AddValue("m_ContentLength", 0L);
                info.AddValue("m_Verb", "POST");
                info.AddValue("m_StatusDescription", "Too Many Requests");
                info.AddValue("m_MediaType", "");
                return info;
            }
        }
    }
}
