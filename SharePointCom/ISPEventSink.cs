using System;
using System.Runtime.InteropServices;

namespace SharePointCom
{
    /// <summary>
    /// Where the agent registers its observers, per topic (the progress of a job comes on the topic "JobCommand").
    /// </summary>
    [ComVisible(true)]
    [Guid("4ffccbb1-7aab-4ce7-9447-178f94ef08ec")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISPEventSink
    {
        /// <summary>
        /// Register before a job starts so its progress messages on "JobCommand" reach this
        /// observer.
        /// </summary>
        void addObserver(string topic, ISPObserver observer);

        void removeObserver(string topic, ISPObserver observer);

        /// <summary>
        /// the observers registered for the topic (none: an empty array).
        /// </summary>
        ISPObserver[] getObserver(string topic);
    }
}
