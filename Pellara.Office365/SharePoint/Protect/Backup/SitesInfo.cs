/*
 * Holds a tree of backup locations, sites containing webs containing lists, and converts it to and
 * from JSON with Json.NET. Each level records a database file name, its path and a local
 * destination folder, and SitesInfo maps string keys to SiteInfo entries. The two reading methods
 * share one body. They return null for an empty name, a missing file, a null stream or any
 * exception during reading or parsing. Once the file is found, they release its handle on every
 * exit.
 */
using System;
using System.Collections.Generic;
using Pellara.Office365.Exchange.Util;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;

namespace Pellara.Office365.SharePoint.Protect.Backup
{
    public class ListsInfo
    {
        public string ListDBFileName { get; set; }
        public string ListDBFilePath { get; set; }
        public string ListLocalDestFolder { get; set; }
    }
    public class WebsInfo
    {
        public string WebDBFileName { get; set; }
        public string WebDBFilePath { get; set; }
        public string WebLocalDestFolder { get; set; }
        public List<ListsInfo> ListsInfo { get; set; }
    }
    public class SiteInfo
    {
        public string SiteURL { get; set; }
        public string SiteDBFileName { get; set; }
        public string SiteDBFilePath { get; set; }
        public string SiteLocalDestFolder { get; set; }
        public List<WebsInfo> Webs { get; set; }
    }
    
    public class SitesInfo
    {    
        public Dictionary<string, SiteInfo> Sites { get; set; }
        public SitesInfo()
        {
            // A new instance starts with an empty map, so callers can add entries without a null
            // check.
            Sites = new Dictionary<string, SiteInfo>();
        }
        /// <summary>
        /// Serialises the argument, not this instance, so callers pass the object they want saved.
        /// </summary>
        public string JSONSerialise(SitesInfo sitesInfo)
        {
            return JsonConvert.SerializeObject(sitesInfo);
        }
        public SitesInfo JSONDeSerialise(string filename)
        {
            if (string.IsNullOrEmpty(filename) || !IOEx.FileExist(filename, false))
            {
                return null;
            }
            
            SafeFileHandle fileHandle = null;
            try
            {
                System.IO.Stream inputStream = IOEx.CreateFileStream(filename, false, out fileHandle, IOExFileMode.Open, true, false);
                if (inputStream != null)
                {
                    var fileContent = new System.IO.StreamReader(inputStream).ReadToEnd();
                    // Malformed JSON makes Json.NET throw, and the empty catch below turns that
                    // into a null result.
                    return JsonConvert.DeserializeObject<SitesInfo>(fileContent);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Also runs after the return inside try, so the handle is released on success and
                // on failure alike.
                IOEx.SafeHandleDisposal(fileHandle);
            }
            
            return null;
        }
        /// <summary>
        /// Behaves exactly like JSONDeSerialise; despite the parameter name, the file is parsed as
        /// JSON.
        /// </summary>
        public SitesInfo Deserialize(string strXMLFilePath)
        {
            if (string.IsNullOrEmpty(strXMLFilePath) || !IOEx.FileExist(strXMLFilePath, false))
            {
                return null;
            }

            SafeFileHandle fileHandle = null;
            try
            {
                System.IO.Stream inputStream = IOEx.CreateFileStream(strXMLFilePath, false, out fileHandle, IOExFileMode.Open, true, false);
                if (inputStream != null)
                {
                    var fileContent = new System.IO.StreamReader(inputStream).ReadToEnd();
                    return JsonConvert.DeserializeObject<SitesInfo>(fileContent);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                IOEx.SafeHandleDisposal(fileHandle);
            }

            return null;
        }

    }

}
