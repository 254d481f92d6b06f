/*
 * Bit-flag change kinds where composites keep their base bit: Rename (48) and ListItemFileNotExist
 * (144) both include Update.
 */
using System;

namespace Pellara.Office365.SharePoint.Model
{
    [FlagsAttribute]
    public enum ChangeReason
    {
        Ignore = 0,
        Delete = 1,
        Add = 2,
        AddInPlan = 2 | 4,
        AddInMoveIn = 2 | 8,

        Update = 16,

        Rename = 32 | 16,

        Restore = 64,

        ListItemFileNotExist = Update | 128,
    }
}
