using System;
using System.Runtime.InteropServices;

namespace SharePointCom
{
    /// <summary>
    /// An observer of the agent: it is told each progress message (a key and its value) of the topic it was registered for.
    /// </summary>
    [ComVisible(true)]
    [Guid("7043d797-58c5-4ed6-bc68-918582290155")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISPObserver
    {
        /// <summary>
        /// The topic comes with each message, so one observer can be registered under several
        /// topics and tell them apart.
        /// </summary>
        void update(string topic, string key, string value);
    }
}
