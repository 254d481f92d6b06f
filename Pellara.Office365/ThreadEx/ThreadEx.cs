/*
 * Reasons a thread stops; Normal, Close and KillProcess only alias NoTerminate, Dispose and Abort.
 */
using Pellara.Office365.Log;

namespace Pellara.Office365.ThreadEx
{
    public enum ThreadTerminateReason
    {
        NoTerminate = 0,
        Canceled = 1,
        Abort = 2,
        Dispose = 3,
        Normal = NoTerminate,
        Close = Dispose,
        KillProcess = Abort,
    }
}
