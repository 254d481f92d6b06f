/*
 * Ranks log severity from ERROR at zero up to DEBUG at three.
 */
using Newtonsoft.Json;

namespace NutanixPlugin
{
    internal enum LogLevel
    {
        ERROR = 0,
        WARNING,
        INFO,
        DEBUG,
    }
}
