using System;

namespace Pellara.Office365.Exchange.Manager.IF
{
    public class JobStatusChangedEventArgs : EventArgs
    {
        public JobStatusChangedEventArgs(ArcJobStatus oldStatus, ArcJobStatus newStatus)
        {
            OldStatus = oldStatus;
            NewStatus = newStatus;
        }

        public ArcJobStatus OldStatus { get; private set; }

        public ArcJobStatus NewStatus { get; private set; }
    }
}
