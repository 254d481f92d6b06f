using System;
using System.Runtime.InteropServices;

namespace SharePointCom
{
    /// <summary>
    /// What the COM class PellaraSharePoint hands its calls to: the implementation for the catalog version in use
    /// (PellaraSharePointNew, or PellaraSharePointOld for the old catalog). It has all the calls of ISharePoint and ISPEventSink.
    /// </summary>
    [ComVisible(false)]
    public interface IPellaraSharePointBase : ISharePoint, ISPEventSink
    {
    }
}
