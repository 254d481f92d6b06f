/*
 * Notification severities numbered zero to three: default, error, warning, info.
 */
namespace AsyncClient.DataTypes.Enums
{
    public enum NotifyType
    {
        Default, Error, Warning, Info
    }
}
