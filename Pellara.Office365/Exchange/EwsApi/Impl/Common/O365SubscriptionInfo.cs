/*
 * Plain data holders for Office 365 subscriptions: each subscription's object id and SKU part
 * number, plus a set of feature names.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Pellara.Office365.Exchange.EwsApi.Interface;

namespace Pellara.Office365.Exchange.EwsApi.Impl.Common
{
    public  class O365Subscription
    {
        public string ObjectId;
        public string SkuPartNumber;
    }
    public class O365SubscriptionInfo
    {
        public List<O365Subscription> subscriptionList;
        public HashSet<string> subscriptionFeatureFromPlanList;
    }
}
