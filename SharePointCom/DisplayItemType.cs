using System;
using System.Runtime.InteropServices;

namespace SharePointCom
{
    /// <summary>
    /// How the agent shows a SharePointObject; SharePointObject.Type holds the number (DisplayItemTypeEx.GetTypeString).
    /// </summary>
    [ComVisible(true)]
    [Guid("c663061d-bd8d-4e9b-8fe6-134690a0f588")]
    public enum DisplayItemType
    {
        /// <summary>
        /// These numbers cross COM as SharePointObject.Type, so renumbering changes what callers
        /// read.
        /// </summary>
        RootSite = 0,
        SubSite = 1,
        Folder = 2,
        DocLib = 3,
        Other = 4,
    }
}
