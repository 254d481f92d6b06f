/*
 * Bit flags naming why an item changed; many names alias one value, and combined values keep the
 * Update bit.
 */
using System;

namespace Pellara.Office365.SharePoint.Protect
{
    [Flags]
    public enum ChangeReason
    {
        Ignore = 0,
        NoChange = Ignore,
        Delete = 1,
        DeleteObject = Delete,
        Add = 2,
        Insert = Add,
        New = Add,
        Create = Add,
        RestoreAdd = 4,
        RestoreUpdate = 8,
        Update = 16,
        Modify = Update,
        Rotation = Update,
        Rename = Update | 32,
        /// <summary>
        /// Update (16) OR Rename (48) gives 48, so this value equals Rename.
        /// </summary>
        SystemUpdate = Update | Rename,
        AddInPlan = 64,
        Incompleted = 128,
        FileIncompleted = 256,
        RestoreDelete = 512,
        Move = 1024,
        MoveIn = Move,
        Restore = Move,
        RenameByChangeToken = Update | 2048,
    }
}
