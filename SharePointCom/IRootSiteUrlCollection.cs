using System;
using System.Runtime.InteropServices;

namespace SharePointCom
{
    /// <summary>
    /// The site collections of a multi-site job, each with its selection, read one after the other:
    /// ResetPosition, then GetNext GetCount times.
    /// </summary>
    [ComVisible(true)]
    [Guid("83050b5d-fbaf-42fb-88e0-1ed64855ff8d")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IRootSiteUrlCollection
    {
        int GetCount();

        /// <summary>
        /// Call before every pass over the items. GetNext only moves forward, so a second pass
        /// without this yields null.
        /// </summary>
        void ResetPosition();

        /// <summary>
        /// the site at the position, which moves on; null past the end.
        /// </summary>
        RootSiteUrlObject GetNext();

        void AddItem(RootSiteUrlObject item);
    }
}
