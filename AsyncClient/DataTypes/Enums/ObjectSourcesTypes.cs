/*
 * Kinds of object source, numbered from zero (Dll) to three.
 */
namespace AsyncClient.DataTypes.Enums
{
    public enum ObjectSourcesTypes
    {
        Dll,
        EsWrapper,
        SqlWrapper,
        O365Wrapper
    }
}
