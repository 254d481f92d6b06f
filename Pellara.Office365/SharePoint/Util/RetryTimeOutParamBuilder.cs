/*
 * Holds the retry count and the timeout in seconds for one call, both defaulting from CloudConfig
 * at construction.
 */
using Pellara.Office365.Exchange.Util.Setting;

namespace Pellara.Office365.SharePoint.Util
{
    public class RetryTimeOutParamBuilder
    {
        public int RetryCount { get; set; }

        public int TimeOutInSeconds { get; set; }

        public RetryTimeOutParamBuilder()
        {
            RetryCount = CloudConfig.Instance.SharePointRetryMaxCount;
            TimeOutInSeconds = CloudConfig.Instance.SharePointNormalRequestTimeOutInSecond;
        }

        /// <summary>
        /// Returns a new instance on each read, so changing it never alters another caller's
        /// defaults.
        /// </summary>
        public static RetryTimeOutParamBuilder Default { get { return new RetryTimeOutParamBuilder(); } }
    }
}
