/*
 * COM-visible page of changed-file results; with ClassInterfaceType.None, COM clients reach its
 * flags, token and file array only through ICCFTInfo.
 */
using System;
using System.Runtime.InteropServices;

namespace NutanixPlugin.helpers
{
    [Guid("d0e73b80-2d91-39db-a302-4edbf47fe768")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class CCFTInfo : ICCFTInfo
    {
        public bool isRetryPage { get; set; }
        public bool isLastPage { get; set; }
        public string nextPageToken { get; set; }
        public ICFileObject[] fileObjs { get; set; }
    }
}
