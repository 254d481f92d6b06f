// Stand-in for Windows PowerShell 5.1's System.Management.Automation: ErrorRecord and the exceptions the
// callers catch. Errors come from a host that runs on PowerShell 7 (stubs/PowerShellHost); Wire.cs maps
// each PowerShell 7 exception to the nearest of these by its type chain (a CommandNotFoundException or a
// ParameterBindingException becomes a RuntimeException), and a terminating error in a remote (WSMan)
// runspace to a RemoteException, as Windows PowerShell does.

namespace System.Management.Automation
{
    public class ErrorRecord
    {
        private readonly Exception _exception;
        private readonly string _fullyQualifiedErrorId;
        private readonly string _text;

        internal ErrorRecord(Exception exception, string fullyQualifiedErrorId, string text)
        {
            _exception = exception;
            _fullyQualifiedErrorId = fullyQualifiedErrorId;
            _text = text;
        }

        internal Exception Exception
        {
            get { return _exception; }
        }

        public string FullyQualifiedErrorId
        {
            get { return _fullyQualifiedErrorId; }
        }

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(_text)) return _text;
            return _exception != null ? _exception.Message : _fullyQualifiedErrorId ?? base.ToString();
        }
    }

    public class RuntimeException : SystemException
    {
        private ErrorRecord _errorRecord;

        public RuntimeException(string message) : base(message)
        {
        }

        internal RuntimeException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>The error record of the error; one naming the exception type when none came with it.</summary>
        public ErrorRecord ErrorRecord
        {
            get { return _errorRecord ?? (_errorRecord = new ErrorRecord(this, GetType().Name, Message)); }
            internal set { _errorRecord = value; }
        }
    }

    public class CmdletInvocationException : RuntimeException
    {
        internal CmdletInvocationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>A terminating error of a remote (WSMan) runspace.</summary>
    public class RemoteException : RuntimeException
    {
        internal RemoteException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>A snap-in that is not there (RunspaceConfiguration.AddPSSnapIn).</summary>
    public class PSSnapInException : RuntimeException
    {
        internal PSSnapInException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

namespace System.Management.Automation.Remoting
{
    /// <summary>A remote (WSMan) runspace that could not be opened, or whose connection broke.</summary>
    public class PSRemotingTransportException : RuntimeException
    {
        internal PSRemotingTransportException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
