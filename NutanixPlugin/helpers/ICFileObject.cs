/*
 * COM interface for one changed file, held in ICCFTInfo.fileObjs. No InterfaceType attribute is
 * given, so COM uses the default dual form.
 */
using System;
using System.Runtime.InteropServices;

namespace NutanixPlugin.helpers
{
    [ComVisible(true)]
    [Guid("890BBE1B-C84F-40D9-ABB7-38C74C8BFF04")]
    public interface ICFileObject
    {
        ulong size { get; set; }
        string changeTimeStamp { get; set; }
        ulong iNodeNumber { get; set; }
        string accessTimeStamp { get; set; }
        string operationType { get; set; }
        string path { get; set; }
        string objectType { get; set; }
        string creationTimeStamp { get; set; }
        string modificationTimeStamp { get; set; }
        string oldPath { get; set; }
    }
}
