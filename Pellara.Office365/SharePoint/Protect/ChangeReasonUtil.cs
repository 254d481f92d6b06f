/*
 * Extension checks on ChangeReason bit flags: each test passes only when every bit of the given
 * flag is set, and IsAdd treats a plain add, an add from a plan change and a restored add alike.
 */
namespace Pellara.Office365.SharePoint.Protect
{
    public static class ChangeReasonUtil
    {
        public static bool IsFlag(this ChangeReason reason, ChangeReason flag)
        {
            return (reason & flag) == flag;
        }

        public static bool IsAdd(this ChangeReason reason)
        {
            return reason.IsFlag(ChangeReason.Add) || reason.IsFlag(ChangeReason.AddInPlan) || reason.IsFlag(ChangeReason.RestoreAdd);
        }

        public static bool IsDelete(this ChangeReason reason)
        {
            return (reason & ChangeReason.Delete) == ChangeReason.Delete;
        }

        public static bool IsIncompleted(this ChangeReason reason)
        {
            return (reason & ChangeReason.Incompleted) == ChangeReason.Incompleted;
        }
    }
}
