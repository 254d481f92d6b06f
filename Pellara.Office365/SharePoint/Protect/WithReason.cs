/*
 * Pairs a SharePoint client change with its merged reason. Both fields are readonly, and the
 * protected constructor leaves Change null.
 */
namespace Pellara.Office365.SharePoint.Protect
{
    public class ChangeWithReason
    {
        public readonly Microsoft.SharePoint.Client.Change Change;
        public readonly ChangeReason Reason;

        protected ChangeWithReason(ChangeReason reason)
        {
            this.Reason = reason;
        }

        public ChangeWithReason(Microsoft.SharePoint.Client.Change change, ChangeReason reason)
        {
            Change = change;
            Reason = reason;
        }
    }
}
