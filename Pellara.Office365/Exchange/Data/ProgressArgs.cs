using System;
using Pellara.Office365.Exchange.Manager.IF;

namespace Pellara.Office365.Exchange.Data
{
    /// <summary>
    /// Argument of IProgressManager.NewProgressEvent: the progress just added.
    /// </summary>
    public class ProgressArgs : EventArgs
    {
        public ProgressArgs(IProgressInfo progress)
        {
            Progress = progress;
        }

        public IProgressInfo Progress { get; private set; }
    }
}
