/*
 * Exposes a settable map from string keys to SharePoint list Field objects.
 */
using System.Collections.Generic;
using Microsoft.SharePoint.Client;

namespace Pellara.Office365.SharePoint.Protect.Backup.Util
{
    public interface IListChangeFieldParameter
    {
        Dictionary<string, Field> ListFieldDics { get; set; }
    }
}
