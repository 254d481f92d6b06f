/*
 * Implements the PowerShell host user interface by sending written text, progress and diagnostic
 * lines to a TraceLog. Every input and prompt member throws NotSupportedException. Plain,
 * coloured, debug, verbose and warning output are logged at debug level, so they reach the file
 * only while the TraceLog level is TRC_DEBUG or higher; progress is logged at info level.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;

namespace MonadMgrDlls
{
    class MyUI : PSHostUserInterface, IDisposable
    {
        /// <summary>
        /// Holds no resources of its own; the TraceLog it writes to is passed in and not disposed
        /// here.
        /// </summary>
        public void Dispose()
        {

        }

        CTraceLog.TraceLog trc = null;
        public MyUI(ref CTraceLog.TraceLog trc)
        {
            this.trc = trc;
        }

        public override void WriteProgress(long value, ProgressRecord record)
        {
            // Only the activity text, id and percent are logged; the source id in value and the
            // other record fields are dropped.
            trc.Trace((int)CTraceLog.TraceLog.LogLevel.TRC_INFO, "activity:{0},activityId:{1},percent:{2}", record.Activity, record.ActivityId, record.PercentComplete);
        }

        /// <summary>
        /// Interactive input is unavailable: prompts throw rather than wait for a user.
        /// </summary>
        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            throw new NotSupportedException();
        }

        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            throw new NotSupportedException();
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            throw new NotSupportedException();
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            throw new NotSupportedException();
        }

        public override string ReadLine()
        {
            throw new NotSupportedException();
        }

        public override SecureString ReadLineAsSecureString()
        {
            throw new NotSupportedException();
        }

        public override void Write(string value)
        {
            // Passing the text as an argument to a {0} format keeps braces in it from being parsed
            // as format items.
            trc.Trace(CTraceLog.TraceLog.LEVEL_DEBUG, "{0}", value);
        }

        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            // The colours are discarded; only the text is logged.
            trc.Trace(CTraceLog.TraceLog.LEVEL_DEBUG, "{0}", value);
        }

        public override void WriteDebugLine(string message)
        {
            trc.Trace(CTraceLog.TraceLog.LEVEL_DEBUG, "{0}", message);
        }

        public override void WriteErrorLine(string message)
        {
        }

        public override void WriteLine(string value)
        {
            trc.Trace(CTraceLog.TraceLog.LEVEL_DEBUG, "{0}", value);
        }

        public override void WriteVerboseLine(string message)
        {
            trc.Trace(CTraceLog.TraceLog.LEVEL_DEBUG, "{0}", message);
        }

        /// <summary>
        /// Warnings use the same debug level as ordinary output, so any level below debug hides
        /// them too.
        /// </summary>
        public override void WriteWarningLine(string message)
        {
            trc.Trace(CTraceLog.TraceLog.LEVEL_DEBUG, "{0}", message);
        }

        public override PSHostRawUserInterface RawUI
        {
            get { return null; }
        }

    }
}
