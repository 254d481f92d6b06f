using System;
using System.Collections.Generic;
using Pellara.Office365.SharePoint.Model;
using Microsoft.SharePoint.Client;
using STP = Pellara.Office365.SharePoint.Model;
namespace Pellara.Office365.SharePoint.Network
{
    public partial interface IDataConvertToArc
    {
        /// <summary>
        /// Convert Web to ArcWeb
        /// </summary>
        /// <param name="web"></param>
        /// <returns></returns>
        IArcWeb Convert(Web web);

        /// <summary>
        /// Convert List to ArcList
        /// </summary>
        /// <param name="lists"></param>
        /// <returns></returns>
        IEnumerable<IArcList> Convert(IEnumerable<List> lists);

        /// <summary>
        /// Convert Web to ArcWeb
        /// </summary>
        /// <param name="webs"></param>
        /// <returns></returns>
        IEnumerable<IArcWeb> Convert(IEnumerable<Web> webs);
    }
    /// <summary>
    /// Wraps the CSOM ClientContext behind IDisposable, so a caller can scope its use with using.
    /// </summary>
    public interface ISharePointContext : IDisposable
    {
        ClientContext Context { get; }
    }
}
