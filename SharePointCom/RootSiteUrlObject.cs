using System;
using System.Runtime.InteropServices;

namespace SharePointCom
{
    /// <summary>
    /// One site collection of a multi-site job: its url and the items selected in it (none: the whole site).
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("79e9070a-0a90-4a33-a3b8-616edb1b88c7")]
    [ProgId("SharePointCom.RootSiteUrlObject")]
    public class RootSiteUrlObject
    {
        public string RootSiteUrl { get; set; }

        /// <summary>
        /// A collection already read through GetNext keeps returning null until its ResetPosition
        /// is called.
        /// </summary>
        public ISharePointObjectCollection SharePointObjectCollection { get; set; }
    }
}
