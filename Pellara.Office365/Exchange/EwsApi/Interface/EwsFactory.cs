/*
 * Creates a new EWS service adapter or adapter extension on each call, reached through the single
 * Instance built in the static constructor.
 */
using Pellara.Office365.Exchange.EwsApi.Extension;
using Pellara.Office365.Exchange.EwsApi.Impl.Increment;
using Pellara.Office365.Exchange.Progress;

namespace Pellara.Office365.Exchange.EwsApi.Interface
{
    public class EwsFactory
    {

        /// <summary>
        /// Public, writable field, assigned once in the static constructor.
        /// </summary>
        public static EwsFactory Instance;

        static EwsFactory()
        {
            EwsFactory.Instance = new EwsFactory();
        }

        public IEwsServiceAdapter<IJobProgress> NewEwsAdapter()
        {
            return new EwsServiceAdapter();
        }

        public IEwsServiceAdapterExtension<IJobProgress> NewEwsAdpaterExtension()
        {
            return new EwsServiceAdapterExtension();
        }
    }

}
