/*
 * Supplies a minimal PowerShell host whose user interface and lifecycle notifications are written
 * to a shared TraceLog instead of a console. The constructor builds the MyUI with the same
 * TraceLog and a fresh instance GUID, while the version comes from the executing assembly and is
 * read once by the static constructor. Nested prompts throw NotSupportedException, and
 * SetShouldExit only logs, so an exit request ends nothing here.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Globalization;
using System.Reflection;

namespace MonadMgrDlls
{
    class MyHost : PSHost
    {
        private MyUI myUI = null;
        CTraceLog.TraceLog trc = null;
        /// <summary>
        /// The same TraceLog reference is handed to the UI and kept here, so host and UI messages
        /// land in one log file.
        /// </summary>
        public MyHost(ref CTraceLog.TraceLog trc)
        {
            myUI = new MyUI(ref trc);
            this.trc = trc;
            instanceID = Guid.NewGuid();
        }
        private readonly Guid instanceID;
        /// <summary>
        /// Set once by the static constructor and reported by both Version and ServerVersion.
        /// </summary>
        private static readonly Version version;

        public override PSHostUserInterface UI
        {
            get { return myUI; }
        }

        public override void EnterNestedPrompt()
        {
            throw new NotSupportedException();
        }

        public override void ExitNestedPrompt()
        {
            throw new NotSupportedException();
        }

        public override void NotifyBeginApplication()
        {
            trc.Trace((int)CTraceLog.TraceLog.LogLevel.TRC_INFO, "MonadHost.NotifyBeginApplication()");
        }

        public override void NotifyEndApplication()
        {
            trc.Trace((int)CTraceLog.TraceLog.LogLevel.TRC_INFO, "MonadHost.NotifyEndApplication()");
        }
        static MyHost()
        {
            version = Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Only records that the request happened; the exit code is neither stored nor acted on.
        /// </summary>
        public override void SetShouldExit(int exitCode)
        {
            trc.Trace((int)CTraceLog.TraceLog.LogLevel.TRC_INFO, "MonadHost.SetShouldExit()");
        }

        public override CultureInfo CurrentCulture
        {
            get { return CultureInfo.CurrentCulture; }
        }

        public override CultureInfo CurrentUICulture
        {
            get { return CultureInfo.CurrentCulture; }
        }

        public override System.Guid InstanceId
        {
            get { return instanceID; }
        }

        public override string Name
        {
            get { return "Exchange Agent Host"; }
        }

        public static string ServerVersion
        {
            // Static, so it can be read without a host instance; the text ends with the assembly
            // version.
            get { return "Exchange Agent Host:" + version; }
        }

        public override Version Version
        {
            get { return version; }
        }
    }
}
