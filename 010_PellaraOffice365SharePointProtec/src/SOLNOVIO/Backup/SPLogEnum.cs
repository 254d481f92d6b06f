using System;

namespace Pellara.Office365.SharePoint.Protect
{
    [Flags]
    public enum ChangeReason
    {
        Ignore = 0,
        Delete = 1,
        Add = 2,
        RestoreAdd = 4,
        RestoreUpdate = 8,
        Update = 16,
        Rename = 32,
        AddInPlan = 64,
        Incompleted = 128,
        FileIncompleted = 256,
    }
}
