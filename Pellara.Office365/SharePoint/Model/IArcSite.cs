/*
 * Site collection view holding its Guid and a change token string.
 */
using System;

namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcSite : IClientObject
    {
        Guid Id
        {
            get;
        }
        string ChangeToken
        {
            get;
        }
    }
}
