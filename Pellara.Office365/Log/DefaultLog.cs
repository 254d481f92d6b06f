using System;
using System.IO;
using System.Text;

namespace Pellara.Office365.Log.Impl
{
    /// <summary>
    /// Writes the log lines (prefix by <see cref="LogHelper.GetPrefixMessage"/>) to a file per day in the log folder
    /// (<see cref="LogFolder"/>, or else the one <see cref="LogHelper.GetLogFolder"/> computes): Office365_yyyyMMdd.log,
    /// then Office365_yyyyMMdd_1.log, ... each time <see cref="LogMaxRecordCount"/> records are written.
    /// Exceptions written with isWriteToExceptionFile go to log_error_yyyyMMdd.log as well.
    /// Writing a log never throws into the caller.
    /// </summary>
    public class DefaultLog : ILog
    {
        const string LogFileName = "Office365";
        const string ExceptionFileName = "log_error_";
        static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        // A log written while a log is written (for example by a helper that computes the folder) is dropped.
        [ThreadStatic]
        static bool _isWriting;

        readonly object _lockObj = new object();
        string _logFolder;
        string _folderInUse;
        DateTime _fileDate = DateTime.MinValue;
        int _fileIndex;
        int _recordCount;

        public DefaultLog()
        {
            EnableLog = true;
            LogMaxRecordCount = 100000;
        }

        public event EventHandler<string> WriteLogMsgEvent;

        public string CurrentLogLocation { get; private set; }

        public string LogFolder
        {
            get { return _logFolder; }
            set
            {
                lock (_lockObj)
                {
                    _logFolder = value;
                    _folderInUse = null;
                    _fileDate = DateTime.MinValue;
                }
            }
        }

        public bool EnableLog { get; set; }

        public int LogMaxRecordCount { get; set; }

        public void WriteLog(LogLevel level, string message)
        {
            Write(null, level, message, null, null, null, false, false);
        }

        public void WriteLog(LogLevel level, string message, string format, params object[] args)
        {
            Write(null, level, message, format, args, null, false, false);
        }

        public void WriteLog(string module, LogLevel level, string message)
        {
            Write(module, level, message, null, null, null, false, false);
        }

        public void WriteLog(string module, LogLevel level, string message, string format, params object[] args)
        {
            Write(module, level, message, format, args, null, false, false);
        }

        public void WriteInfo(string message)
        {
            Write(null, LogLevel.INFO, message, null, null, null, false, false);
        }

        public void WriteError(string message)
        {
            Write(null, LogLevel.ERR, message, null, null, null, false, false);
        }

        public void WriteWarning(string message)
        {
            Write(null, LogLevel.WARN, message, null, null, null, false, false);
        }

        public void WriteDebug(string message)
        {
            Write(null, LogLevel.DEBUG, message, null, null, null, false, false);
        }

        public void WriteProg(string message)
        {
            Write(null, LogLevel.ForProgrammer, message, null, null, null, false, false);
        }

        public void WriteInfo(string message, string detailFormat, params object[] args)
        {
            Write(null, LogLevel.INFO, message, detailFormat, args, null, false, false);
        }

        public void WriteError(string message, string detailFormat, params object[] args)
        {
            Write(null, LogLevel.ERR, message, detailFormat, args, null, false, false);
        }

        public void WriteWarning(string message, string detailFormat, params object[] args)
        {
            Write(null, LogLevel.WARN, message, detailFormat, args, null, false, false);
        }

        public void WriteDebug(string message, string detailFormat, params object[] args)
        {
            Write(null, LogLevel.DEBUG, message, detailFormat, args, null, false, false);
        }

        public void WriteProg(string message, string detailFormat, params object[] args)
        {
            Write(null, LogLevel.ForProgrammer, message, detailFormat, args, null, false, false);
        }

        public void WriteException(LogLevel level, string message, Exception exception, bool isLogExceptionDetail = true, bool isWriteToExceptionFile = false)
        {
            Write(null, level, message, null, null, exception, isLogExceptionDetail, isWriteToExceptionFile);
        }

        public void WriteException(string module, LogLevel level, string message, Exception exception, bool isLogExceptionDetail = true)
        {
            Write(module, level, message, null, null, exception, isLogExceptionDetail, false);
        }

        /// <summary>
        /// Each write opens and closes the file, so nothing is held.
        /// </summary>
        public void Dispose()
        {
        }

        void Write(string module, LogLevel level, string message, string format, object[] args, Exception exception,
            bool isLogExceptionDetail, bool isWriteToExceptionFile)
        {
            if (!EnableLog || _isWriting)
            {
                return;
            }
            _isWriting = true;
            try
            {
                var text = GetLine(module, level, message, format, args);
                if (exception != null)
                {
                    text = text + Environment.NewLine + (isLogExceptionDetail
                        ? exception.GetExceptionDetail().TrimEnd()
                        : exception.GetType().FullName + ": " + exception.Message);
                }
                lock (_lockObj)
                {
                    try
                    {
                        var folder = GetFolder();
                        AppendText(GetLogFile(folder), text);
                        if (isWriteToExceptionFile)
                        {
                            AppendText(Path.Combine(folder, ExceptionFileName + DateTime.Now.ToString("yyyyMMdd") + ".log"), text);
                        }
                    }
                    catch (Exception)
                    {
                        // the folder is computed again for the next line (it may have been removed).
                        _folderInUse = null;
                        _fileDate = DateTime.MinValue;
                    }
                }
                var handler = WriteLogMsgEvent;
                if (handler != null)
                {
                    handler(this, text);
                }
            }
            catch (Exception)
            {
                // a log must never break the caller.
            }
            finally
            {
                _isWriting = false;
            }
        }

        static string GetLine(string module, LogLevel level, string message, string format, object[] args)
        {
            try
            {
                return LogHelper.GetPrefixMessage(level, message, module, null, format, args);
            }
            catch (FormatException)
            {
                // the format does not fit its arguments: write them one after the other.
                var all = args == null ? format : format + " " + string.Join(" ", args);
                return LogHelper.GetPrefixMessage(level, message, module, null, all);
            }
            catch (Exception)
            {
                return string.Join(LogHelper.blank, DateTime.Now.ToString(LogHelper.TimeFormat), level.ToString(), module, message, format);
            }
        }

        string GetFolder()
        {
            if (_folderInUse == null)
            {
                var folder = LogHelper.GetLogFolder(_logFolder);
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                _folderInUse = folder;
            }
            return _folderInUse;
        }

        string GetLogFile(string folder)
        {
            var today = DateTime.Today;
            if (today != _fileDate)
            {
                _fileDate = today;
                _fileIndex = 0;
                _recordCount = 0;
            }
            else if (LogMaxRecordCount > 0 && _recordCount >= LogMaxRecordCount)
            {
                _fileIndex++;
                _recordCount = 0;
            }
            _recordCount++;
            var name = LogFileName + "_" + today.ToString("yyyyMMdd") + (_fileIndex > 0 ? "_" + _fileIndex : "") + ".log";
            CurrentLogLocation = Path.Combine(folder, name);
            return CurrentLogLocation;
        }

        static void AppendText(string file, string text)
        {
            using (var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            using (var writer = new StreamWriter(stream, Utf8NoBom))
            {
                writer.WriteLine(text);
            }
        }
    }
}
