using Pellara.Office365.Exchange.Util;
using System;

namespace Pellara.Office365.Log
{
    /// <summary>
    /// Logging sink. The overloads that take a module argument are the ones grouped for the UI.
    /// </summary>
    public interface ILog : IDisposable
    {
        // Do not modify this log interface.
        // O365 must have two log interface!
        // One for error only. another for error and info.
        /// <summary>
        /// Write log
        /// </summary>
        void WriteLog(LogLevel level,string message);

        //change type:message -> LogLevel(info)
        void WriteInfo(string message);

        //change type:message -> LogLevel(error)
        void WriteError(string message);

        //change type:message -> LogLevel(warning)
        void WriteWarning(string message);

        //change type:message -> LogLevel(debug)
        void WriteDebug(string message);

        //change type:message -> LogLevel(prog)
        void WriteProg(string message);

        void WriteInfo(string message, string detailFormat, params object[] args);

        void WriteError(string message, string detailFormat, params object[] args);

        void WriteWarning(string message, string detailFormat, params object[] args);

        void WriteDebug(string message, string detailFormat, params object[] args);

        void WriteProg(string message, string detailFormat, params object[] args);

        /// <summary>
        /// will write log to file: log_error_yyyyMMdd.log
        /// 
        /// </summary>
        /// <param name="level"></param>
        /// <param name="exception">cannot be null</param>
        [Obsolete("Please use other api which contains module paramter.")]
        void WriteException(LogLevel level, string message, Exception exception, bool isLogExceptionDetail = true, bool isWriteToExceptionFile = false);

        /// <summary>
        /// no timestamp needed in message.
        /// sample: WriteLog(LogLevel.INFO, "Login remote mailbox: ", UserId)
        /// this leve for internal use.
        /// </summary>
        void WriteLog(LogLevel level, string message, string format, params object[] args);

        #region For UI needed interface
        event EventHandler<string> WriteLogMsgEvent;

        void WriteLog(string module, LogLevel level, string message);

        void WriteException(string module, LogLevel level, string message, Exception exception, bool isLogExceptionDetail = true);

        void WriteLog(string module, LogLevel level, string message, string format, params object[] args);
        #endregion For UI needed interface

        string CurrentLogLocation { get; }

        /// <summary>
        /// log file store in, if not exist will using default LogDefaultFolder
        /// </summary>
        string LogFolder { get; set; }

        /// <summary>
        /// disable will not write log.
        /// </summary>
        bool EnableLog { get; set; }

        int LogMaxRecordCount { get; set; }
    }

    internal interface ILogException
    {
        void WriteException(LogLevel level, string message, Exception exception, bool isLogExceptionDetail = true);

        void WriteExceptionToFile(LogLevel level, string message, Exception exception, bool isLogExceptionDetail = true);
    }

    /// <summary>
    /// Stored in one byte. The values are COM 0, ERR 1, WARN 2, INFO 3, DEBUG 4 and ForProgrammer
    /// 99. The range is not contiguous, so a check for values up to DEBUG excludes ForProgrammer.
    /// </summary>
    public enum LogLevel : byte
    {
        /// <summary>
        /// Message for operation of command on product.
        /// </summary>
        COM = 0,

        /// <summary>
        /// Error
        /// </summary>
        ERR,

        /// <summary>
        /// warning
        /// </summary>
        WARN,

        /// <summary>
        /// for release
        /// </summary>
        INFO,

        /// <summary>
        /// for debug and development. only logged in dev mode
        /// </summary>
        DEBUG,

        /// <summary>
        /// designed for Web Console and CLI UIs. No need to consider the language issue!
        /// </summary>
        ForProgrammer = 0x63,

        // Other names the callers use for the levels above.
        C = COM,
        /// <summary>
        /// These aliases share values with the levels above. Enum.ToString on such a value may
        /// return any of its names, and Enum.Parse accepts every name.
        /// </summary>
        E = ERR, Error = ERR, ERROR = ERR, LOG_ERROR = ERR, Fatal = ERR, Critical = ERR, Chief = ERR,
        W = WARN, Warning = WARN, Warn = WARN, LOG_WARNING = WARN,
        I = INFO, Info = INFO, Information = INFO, INFORMATION = INFO, GRENERAL = INFO,
        D = DEBUG, Debug = DEBUG, Verbose = DEBUG, Raw = DEBUG, LL_DETAIL = DEBUG, LL_ALLINFO = DEBUG,
        P = ForProgrammer, Progress = ForProgrammer, PROGRESS = ForProgrammer,
    }

}
