/*
 * GUI command names, numbered from zero (None) to eight in declared order.
 */
namespace AsyncClient.DataTypes.Enums
{
    public enum GuiCommand
    {
        None,
        Clear,
        Reopen,
        Ndr,
        NoOpen,
        RecoverRoot,
        NoRecover,
        HideBubble,
        Reinit
    }
}
