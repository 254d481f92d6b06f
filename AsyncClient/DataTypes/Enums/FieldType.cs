/*
 * Bit flags for a field's content and sort order; each value is a distinct bit, so flags can be
 * combined.
 */
namespace AsyncClient.DataTypes.Enums
{
    // Defines type of field
    public enum FieldType
    {
        Text = 0x01,
        Checkable = 0x02,
        Icon = 0x04,
        Time = 0x08,
        Digit = 0x10,
        Prefix = 0x20,
        DefaultSort = 0x100,
        ReverseSort = 0x200
    }
}
