using Pellara.Office365.Log;
using Pellara.Office365.Exchange.Common;
using Pellara.Office365.Exchange.Util.ExceptionEx;

namespace Pellara.Office365.ThreadEx
{
    public enum ThreadTerminateReason
    {
        NoTerminate = 0,
        Canceled = 1,
        Abort = 2,
        Dispose = 3,
    }
}
