/*
 * Node type codes: Root is zero, low values name mail nodes, and the 0x100 range holds the DrSql
 * object types.
 */
namespace AsyncClient.DataTypes.Full
{
    public enum NodeTypes
    {
        Root = 0,
        Mailbox = 0x00000001,
        Folder = 0x00000002,
        DrSqlTable = 0x00000101,
        DrSqlUserType = 0x00000102,
        DrSqlSP = 0x00000103,
        DrSqlView = 0x00000104,
        DrSqlFunc = 0x00000105,
        DrSqlTrigger = 0x00000106,
        DrSqlFK = 0x00000107,
        DrSqlDefault = 0x00000109,
        DrSqlSearchNode = 0x0000010b,
    }

}
