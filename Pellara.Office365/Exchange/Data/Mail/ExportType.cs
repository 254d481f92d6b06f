/*
 * Formats an item can be exported in, numbered from 1.
 */
namespace Pellara.Office365.Exchange.Data.Mail
{
    public enum ExportType : byte
    {
        TransferBin = 1,
        Eml = 2,
        Msg = 3
    }
}
