/*
 * Shared constants: two icon codes, the command and message numbers the client uses, and query
 * states. QueryCmdConsts is laid out in blocks starting at 1, 16, 32 and 64, and a few values are
 * fixed. Within a block each member is one more than the previous, so inserting a member shifts
 * every later value in that block.
 */
namespace AsyncClient
{
    public static class DataConst
    {
        /// <summary>
        /// Same values as IconID.AutoFolder (-10) and IconID.AutoFile (-20).
        /// </summary>
        public const int IconSysFolder = -10;
        public const int IconSysFile = -20;
    }

    internal enum QueryCmdConsts
    {
        // Основные команды:
        CmdInit = 1,
        /// <summary>
        /// First block runs from CmdInit at 1 to CmdSetFilter at 5.
        /// </summary>
        CmdReinit = CmdInit + 1,
        CmdCancel = CmdReinit + 1,
        CmdCancelInternal = CmdCancel + 1,
        CmdSetFilter = CmdCancelInternal + 1,
        // Команды заполнения:
        CmdGetRootLayer = 16,
        /// <summary>
        /// This block runs from 16 to CmdGetItemSearch at 26.
        /// </summary>
        CmdGetSubLayer = CmdGetRootLayer + 1,
        CmdGetSubCnt = CmdGetSubLayer + 1,
        CmdRecover = CmdGetSubCnt + 1,
        CmdGetItems = CmdRecover + 1,
        CmdGetItemsCnt = CmdGetItems + 1,
        CmdGetDataNode = CmdGetItemsCnt + 1,
        CmdGetDataItem = CmdGetDataNode + 1,
        CmdGetNode = CmdGetDataItem + 1,
        CmdGetItem = CmdGetNode + 1,
        CmdGetItemSearch = CmdGetItem + 1,
        // Новые команды
        CmdGetIconList = 32,
        /// <summary>
        /// This block runs from 32 to GetItemsPageLast at 45.
        /// </summary>
        CmdGetTreeRoot = CmdGetIconList + 1,
        CmdIndex = CmdGetTreeRoot + 1,
        CmdStartSearch = CmdIndex + 1,
        CmdEndSearch = CmdStartSearch + 1,
        CmdShowForm = CmdEndSearch + 1,
        GetItemsPageFirst = CmdShowForm + 1,
        GetItemsPageNext = GetItemsPageFirst + 1,
        GetItemsPagePrev = GetItemsPageNext + 1,
        CmdGetPath = GetItemsPagePrev + 1,
        CmdShowDeferredForm = CmdGetPath + 1,
        CmdSetTimeout = CmdShowDeferredForm + 1,
        CmdBackIndex = CmdSetTimeout + 1,
        GetItemsPageLast = CmdBackIndex + 1,
        // Внутренние меседжи
        InfProgress = 64,
        /// <summary>
        /// The messages run from 64 to InfNdrForm at 77, one below the fixed CmdSilentNdr at 78, so
        /// one more member here would take the value 78.
        /// </summary>
        InfCorruption = InfProgress + 1,
        InfNotify = InfCorruption + 1,
        InfNodesRead = InfNotify + 1,
        InfItemsRead = InfNodesRead + 1,
        InfIndex = InfItemsRead + 1,
        InfBubbleClick = InfIndex + 1,
        InfItemsPageRead = InfBubbleClick + 1,
        InfParseComplete = InfItemsPageRead + 1,
        InfShortStatus = InfParseComplete + 1,
        InfSilentNdr = InfShortStatus + 1,
        InfNdr = InfSilentNdr + 1,
        InfNdrWithForm = InfNdr + 1,
        InfNdrForm = InfNdrWithForm + 1,

        // Информация в режиме silentNdr
        CmdSilentNdr = 78,
        CmdOpenDiscForm = 79,

        CmdExtendedLogging = 86
    }

    public enum QueryState
    {
        /// <summary>
        /// Busy is 1 and the rest count up to Freeze at 8; Sys and SysInternal are 254 and 255.
        /// </summary>
        Busy = 1,
        Wait,
        Incorrect,
        Ready,
        Free,
        Active,
        Sent,
        Freeze,

        Sys = 254,
        SysInternal
    }
}
