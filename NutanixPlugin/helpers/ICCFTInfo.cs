/*
 * COM interface for a changed-file page, the type that GetNextChangedFilesList returns; its
 * nextPageToken has the same form as that method's token parameter.
 */
using System;
using System.Runtime.InteropServices;

namespace NutanixPlugin.helpers
{
    [ComVisible(true)]
    [Guid("890BBE1B-C84F-40D9-ABB7-38C74C8BFE05")]
    public interface ICCFTInfo
    {
        bool isRetryPage { get; set; }
        bool isLastPage { get; set; }
        string nextPageToken { get; set; }
        ICFileObject[] fileObjs { get; set; }
    }
}
