/*
 * Maps each LogLevel value to the one-letter code used in the log prefix.
 */
namespace Pellara.Office365.Log
{
    using System.Collections.Generic;
    public class LogLevelHelper
    {
        static readonly Dictionary<LogLevel, string> Dic;
        static LogLevelHelper()
        {
            Dic = new Dictionary<LogLevel, string>(8);
            Dic[LogLevel.C]= "C";
            Dic[LogLevel.E] = "E";
            Dic[LogLevel.W] = "W";
            Dic[LogLevel.I] = "I";
            Dic[LogLevel.D] = "D";
            Dic[LogLevel.P] = "P";
        }

        public static string GetLevelString(LogLevel level)
        {
            // A level not added in the static constructor makes the indexer throw
            // KeyNotFoundException.
            return Dic[level];
        }
    }
}
