using System;

namespace Pellara.Office365.Exchange.DataProtect.Tool.Result
{
    /// <summary>
    /// An application's access token: the token, its lifetime and extended lifetime in seconds, its expiry and the
    /// time it was read (UTC).
    /// </summary>
    public class GetAccessTokenResult : ResultBase
    {
        /// <summary>
        /// The sign-in was refused.
        /// </summary>
        public GetAccessTokenResult() : base(Resource.Message.Account_UserName_Or_Password_Invalid) { }

        public GetAccessTokenResult(Exception e) : base(e.Message) { }

        public GetAccessTokenResult(string accessToken, string expiresIn, string expiresOn, string extExpiresIn, string utcNow)
        {
            Status = ResultStatus.Success;
            AccessToken = accessToken;
            ExpiresIn = expiresIn;
            ExpiresOn = expiresOn;
            ExtExpiresIn = extExpiresIn;
            UtcNow = utcNow;
        }

        public string AccessToken { get; set; }

        public string ExpiresIn { get; set; }

        public string ExpiresOn { get; set; }

        public string ExtExpiresIn { get; set; }

        public string UtcNow { get; set; }
    }
}
