/*
 * Pairs an Exchange Web Services item with a service response, holding no logic.
 */
using Microsoft.Exchange.WebServices.Data;

namespace Pellara.Office365.Exchange.EwsApi.Impl.Increment
{
    public class ItemWithError
    {
        public Item Item { get; set; }
        public ServiceResponse ErrorResponse { get; set; }
    }
}
