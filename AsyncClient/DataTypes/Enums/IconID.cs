/*
 * Icon numbers. The negative AutoFile and AutoFolder have the same values as DataConst.IconSysFile
 * and IconSysFolder.
 */
namespace AsyncClient.DataTypes.Enums
{
    public enum IconID
    {
        AutoFile = -20,
        AutoFolder = -10,
        Unknown = 0,
        Attach,
        Calendar,
        Checkmark,
        Checkmark2,
        Contact,
        Database,
        Folder,
        Journal,
        Mailbox,
        Message,
        Sticky,
        SysFolder,
        Task,
        OrClassic,
        FKey,
        Function,
        SP,
        Table,
        Trigger,
        UType,
        View,
        CDDisc,
        LogDisc,
        DbUser,
        DbAdmin,
        PF,
        /// <summary>
        /// Pinned to 35, so 27 to 34 stay unnamed and Post and RSS become 36 and 37.
        /// </summary>
        DistList = 35,
        Post,
        RSS
    }
}
