/*
 * Kinds of queued work; RunTask starts Normal tasks before Download ones.
 */
namespace Pellara.Office365.Concurrent
{
    public enum TaskType
    {
        Normal,
        Download
    }
}
