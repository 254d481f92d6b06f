/*
 * Declares converting an IArcWeb into an ArcWebChangeToken record.
 */
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;

namespace Pellara.Office365.SharePoint.Protect
{
    interface IDataConvertToDb
    {
        ArcWebChangeToken ConvertToWebChangeToken(IArcWeb web);
    }
}
