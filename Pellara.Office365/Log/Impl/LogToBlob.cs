/*
 * Declares LogToBlob as an internal DefaultLog subclass with no members.
 */
namespace Pellara.Office365.Log.Impl
{
    internal class LogToBlob: DefaultLog
    {
    }
}
