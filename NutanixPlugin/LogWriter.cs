/*
 * Appends levelled, timestamped lines to one log file in a Logs folder next to the parent of the
 * assembly's directory. The four level methods tag each message with the calling type and method,
 * then pass it to LogWrite. LogWrite works out the folder, creates the folder and file if they are
 * absent, and opens the file for append on every call. Log formats and writes a single line.
 * Failures while opening or writing are caught inside the class.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
 
namespace NutanixPlugin
{
    public class LogWriter
    {
        /// <summary>
        /// Recomputed on every LogWrite call; it holds the directory prefix that "Logs" is appended
        /// to.
        /// </summary>
        private string m_exePath = string.Empty;
        /// <summary>
        /// The fields are timestamp, process id, level name and message, in that order.
        /// </summary>
        private string logFormat = "{0} [pid :{1}] [{2}] {3}";
        public LogWriter()
        {
        }

        public void info(string logMessage)
        {
            // Frame 1 is the method that called info, so an entry reads like
            // "NutanixPlugin.NutanixManager.connectAFS:caling connect to AFS"; error, warning and
            // debug build the same prefix.
            StackTrace stackTrace = new StackTrace();           // get call stack
            string logentry = stackTrace.GetFrame(1).GetMethod().DeclaringType + "." + stackTrace.GetFrame(1).GetMethod().Name + ":" + logMessage;
            LogWrite((int)LogLevel.INFO,logentry);
        }

        public void error(string logMessage)
        {
            StackTrace stackTrace = new StackTrace();           // get call stack
            string logentry = stackTrace.GetFrame(1).GetMethod().DeclaringType + "." + stackTrace.GetFrame(1).GetMethod().Name + ":" + logMessage;
            LogWrite((int)LogLevel.ERROR, logentry);
        }

        public void warning(string logMessage)
        {
            StackTrace stackTrace = new StackTrace();           // get call stack
            string logentry = stackTrace.GetFrame(1).GetMethod().DeclaringType + "." + stackTrace.GetFrame(1).GetMethod().Name + ":" + logMessage;
            LogWrite((int)LogLevel.WARNING, logentry);
        }

        public void debug(string logMessage)
        {
            StackTrace stackTrace = new StackTrace();           // get call stack
            string logentry = stackTrace.GetFrame(1).GetMethod().DeclaringType + "." + stackTrace.GetFrame(1).GetMethod().Name + ":" + logMessage;
            LogWrite((int)LogLevel.DEBUG, logentry);
        }
        /// <summary>
        /// The log location is worked out again on each call, so nothing carries over between calls
        /// except the overwritten m_exePath.
        /// </summary>
        public void LogWrite(int loglevel, string logMessage)
        {
            m_exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Removes a trailing backslash so the scan below starts inside the last folder name.
            if (m_exePath[m_exePath.Length-1]== '\\')
            {
                m_exePath = m_exePath.Substring(0, m_exePath.Length - 1);
            }
            // Counts characters back from the end until it meets a separator. For "C:\App\bin" it
            // sees n, i and b, then '\', giving 3. The cut then leaves "C:\App\", so the file ends
            // up at "C:\App\Logs\NutanixPlugin.log".
            int lastFolderLength = 0 ;
            for (int i = 1; m_exePath[m_exePath.Length - i] != Path.DirectorySeparatorChar; i++)
            {
                lastFolderLength++;
            }
            if (lastFolderLength>1)
            {
                m_exePath = m_exePath.Substring(0, m_exePath.Length - lastFolderLength);
            }
            try
            {
                // CreateDirectory does nothing when the folder already exists. A newly created
                // file has its handle disposed at once, so it is not held open when AppendText
                // opens it.
                Directory.CreateDirectory(m_exePath + "Logs");
                if(!File.Exists(m_exePath + "Logs\\NutanixPlugin.log"))
                    File.Create(m_exePath + "Logs\\NutanixPlugin.log").Dispose();
                // The writer is opened and closed for each entry, so every line is flushed before
                // LogWrite returns.
                using (StreamWriter w = File.AppendText(m_exePath + "Logs\\NutanixPlugin.log"))
                {
                    Log(logMessage, loglevel, w);
                }
            }
            catch (Exception ex)
            {
                // Failures to create or open the log are reported only on the console.
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Errors while writing are swallowed, so a failed line is lost without notice.
        /// </summary>
        public void Log(string logMessage, int loglevel, TextWriter txtWriter)
        {
            try
            {
                // Milliseconds follow a colon, not a dot. Enum.GetName returns null for a value
                // outside LogLevel, which leaves the level brackets empty.
                txtWriter.WriteLine(logFormat,
           DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")
         , Process.GetCurrentProcess().Id
         , Enum.GetName(typeof(LogLevel), loglevel)
         , logMessage);
            }
            catch (Exception)
            { }
        }
    }
}
