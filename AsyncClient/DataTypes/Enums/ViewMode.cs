/*
 * View modes as single-bit flags, apart from Hide at -1 and None at zero.
 */
namespace AsyncClient.DataTypes.Enums
{
    public enum ViewMode
    {
        Hide = -1, None = 0, RtfA = 1, RtfW = 2, Html = 4,
        Text = 8, Table = 16, File = 32, Hex = 64,
        Image = 128, XML = 256
    };

}
