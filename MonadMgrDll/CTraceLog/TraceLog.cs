/*
 * Writes timestamped, level-tagged trace lines to a UTF-8 log file opened for append. The
 * constructor picks the folder from an install path read from the local-machine registry, or else
 * a Logs folder next to the running executable, and names the file after the executing assembly's
 * first module with its extension replaced by log. Trace drops messages above the instance level,
 * reopens the file if needed, and writes under a static mutex shared by every instance in the
 * process. Dispose and the finalizer close the file stream and clear the initialized flag; a later
 * Trace call reopens it.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

namespace CTraceLog
{
    public class TraceLog : IDisposable
    {
        public enum LogLevel
        {
            TRC_ERROR = 0,
            TRC_WARNING = 1,
            TRC_INFO = 2,
            TRC_DEBUG = 3
        };
        /// <summary>
        /// Integer shortcuts for callers passing a plain int level; there is no INFO shortcut, so
        /// callers cast LogLevel.TRC_INFO instead.
        /// </summary>
        public const int LEVEL_ERROR = (int)LogLevel.TRC_ERROR, LEVEL_WARN = (int)LogLevel.TRC_WARNING, LEVEL_DEBUG = (int)LogLevel.TRC_DEBUG;

        private const string sD2DInstallPathRegKey = @"SOFTWARE\CA\CA PellaRa D2D\InstallPath";
        private bool m_bInitialzied = false;
        private static Mutex m_WriteMutex = new Mutex();
        /// <summary>
        /// Once set it always ends with a backslash, because the file name is appended to it
        /// directly.
        /// </summary>
        private string m_sLogFilePath = "";  // D2DInstalPath + "\\Logs\\"
        private string m_sLogFileName = "";
        private FileStream m_FileStream = null ;
        private StreamWriter m_StreamWriter = null ;
        /// <summary>
        /// Messages whose level number is higher than this are dropped; the default of TRC_DEBUG
        /// lets every defined level through.
        /// </summary>
        private int m_iLogLevel = (int)LogLevel.TRC_DEBUG;

        public TraceLog()
        {
            Initialize();
        }

        ~TraceLog()
        {
            UnInitialize();
        }

        public void Dispose()
        {
            UnInitialize();
        }

        private long Initialize()
        {
            // The guard makes repeated calls cheap, which matters because Trace calls this before
            // every write so that a disposed instance reopens its file.
            if (!m_bInitialzied)
            {
                // Get D2Dinstall path and config from reg table
                GetLogConfigFromRegistryTable();

                // Get module name
                string sFullPath = Process.GetCurrentProcess().MainModule.FileName;
                int iPos = 0;
                // Empty here means the registry lookup found nothing, so the executable's folder
                // is used, e.g. C:\App\host.exe gives C:\App\Logs\.
                if (m_sLogFilePath.Length == 0)
                {
                    iPos = sFullPath.LastIndexOf('\\');
                    m_sLogFilePath = sFullPath.Substring(0, iPos + 1);
                    m_sLogFilePath += "Logs\\";
                }
                
                Module module = Assembly.GetExecutingAssembly().GetModules()[0];
                m_sLogFileName = module.Name;
                if (m_sLogFileName == null)
                    m_sLogFileName = "MonadMgrDll.log";
                else
                {
                    // Keeps everything up to and including the first dot, so Foo.Bar.dll becomes
                    // Foo.log; with no dot IndexOf gives -1 and the name becomes just log.
                    iPos = m_sLogFileName.IndexOf('.');
                    m_sLogFileName = m_sLogFileName.Substring(0, iPos+1) + "log";
                }

                if (!Directory.Exists(m_sLogFilePath))
                    Directory.CreateDirectory(m_sLogFilePath);
                
                try
                {
                    // FileShare.ReadWrite lets other instances and readers open the same file
                    // while this handle is held.
                    m_FileStream = new FileStream(m_sLogFilePath + m_sLogFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    m_StreamWriter = new StreamWriter(m_FileStream, Encoding.UTF8);
                    m_StreamWriter.AutoFlush = true;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                    // The initialized flag stays false here, so the next Trace call tries to open
                    // the file again.
                    return -1;
                }
                m_bInitialzied = true;
            }

            return 0;
        }

        private void UnInitialize()
        {
            if (m_bInitialzied)
            {
                if (m_StreamWriter != null)
                {
                    m_StreamWriter = null;
                }
                if (m_FileStream != null)
                {
                    m_FileStream.Close();
                    m_FileStream = null;
                }
                m_bInitialzied = false;
            }
        }

        public void SetLogLevel(int iLogLevel)
        {
            m_iLogLevel = iLogLevel;
        }

        /// <summary>
        /// Leaves m_sLogFilePath untouched when the key or its Path value is missing, and always
        /// returns 0.
        /// </summary>
        public long GetLogConfigFromRegistryTable()
        {
            RegistryKey regKeyLocalMachine = Registry.LocalMachine;
            if(regKeyLocalMachine != null)
            {
                RegistryKey regKeyD2DInstallPath = regKeyLocalMachine.OpenSubKey(sD2DInstallPathRegKey);
                if(regKeyD2DInstallPath != null)
                {
                    String sD2DInstallPath = (string)regKeyD2DInstallPath.GetValue("Path");
                    if(sD2DInstallPath != null)
                    {
                        int iPos = sD2DInstallPath.LastIndexOf('\\');
                        // Adds a separator only when the path lacks a trailing backslash, so
                        // D:\Tool and D:\Tool\ both give D:\Tool\Logs\.
                        if((iPos + 1) == sD2DInstallPath.Length)
                            m_sLogFilePath = sD2DInstallPath + "Logs\\";
                        else
                            m_sLogFilePath = sD2DInstallPath + "\\Logs\\";
                    }
                }
            }
            
            return 0;
        }

        public long Trace(int iLogLevel, string sFormat, params object[] objs)
        {
            // Filtering happens before the lock and the file open, so suppressed levels cost
            // neither.
            if (iLogLevel > m_iLogLevel)
                return 0;

            Initialize(); 
            // Serialises writes from every TraceLog instance in the process; the finally block
            // releases the mutex even when formatting or writing throws.
            m_WriteMutex.WaitOne();
            
            try
            {
                string sLogLevel = "";
                switch ((LogLevel)iLogLevel)
                {
                    case LogLevel.TRC_ERROR:
                        sLogLevel = "[ERR]";
                        break;
                    case LogLevel.TRC_WARNING:
                        sLogLevel = "[WRN]";
                        break;
                    case LogLevel.TRC_INFO:
                        sLogLevel = "[INF]";
                        break;
                    case LogLevel.TRC_DEBUG:
                        sLogLevel = "[DBG]";
                        break;
                    // A level outside the enum that still passes the filter, such as -1, is
                    // written with an empty tag.
                    default:
                        break;
                }

                // A format string that references a missing argument throws here and is turned
                // into a -1 return below.
                string sLog = string.Format(sFormat, objs);
                string sTrace = DateTime.Now.ToString("yyy-MM-dd ") + DateTime.Now.ToString("T") + ", " + sLogLevel + ", " + sLog;
                // Seeking to the end before each write keeps lines appended even if another handle
                // has grown the file meanwhile.
                m_FileStream.Seek(0, SeekOrigin.End);
                m_StreamWriter.WriteLine(sTrace);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                // Failures are reported only through the -1 return and a console message; the
                // caller sees no exception.
                return -1;
            }
            finally
            {
                m_WriteMutex.ReleaseMutex();
            } 

            return 0;
        }
    }
}
