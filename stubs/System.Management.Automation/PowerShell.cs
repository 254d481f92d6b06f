// Stand-in for Windows PowerShell 5.1's System.Management.Automation: the PowerShell class, its commands
// and its error stream. The pipeline runs in a host that runs on PowerShell 7 (stubs/PowerShellHost),
// in the runspace set on Runspace, or else in one of its own that lives until Dispose().
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        private readonly PSCommand _commands = new PSCommand();
        private readonly PSDataStreams _streams = new PSDataStreams();
        private Runspace _runspace;
        private Runspace _ownRunspace;

        private PowerShell()
        {
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public Runspace Runspace
        {
            get { return _runspace; }
            set { _runspace = value; }
        }

        public PSCommand Commands
        {
            get { return _commands; }
        }

        /// <summary>The error stream keeps the errors of every Invoke() until it is read.</summary>
        public PSDataStreams Streams
        {
            get { return _streams; }
        }

        public PowerShell AddScript(string script)
        {
            _commands.AddCommand(new Command(script, true));
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            if (_runspace == null)
            {
                _ownRunspace = RunspaceFactory.CreateRunspace();
                _ownRunspace.Open();
                _runspace = _ownRunspace;
            }
            InvokeResult result = _runspace.Invoke(_commands.List, null);
            foreach (ErrorRecord error in result.Errors) _streams.Error.Add(error);
            if (result.Exception != null) throw result.Exception;
            return new Collection<PSObject>(result.Output);
        }

        public void Dispose()
        {
            if (_ownRunspace != null)
            {
                _ownRunspace.Dispose();
                _ownRunspace = null;
            }
        }
    }

    public sealed class PSCommand
    {
        private readonly List<Command> _list = new List<Command>();

        internal PSCommand()
        {
        }

        internal List<Command> List
        {
            get { return _list; }
        }

        public PSCommand AddCommand(Command command)
        {
            _list.Add(command);
            return this;
        }

        public void Clear()
        {
            _list.Clear();
        }
    }

    public sealed class PSDataStreams
    {
        private readonly PSDataCollection<ErrorRecord> _error = new PSDataCollection<ErrorRecord>();

        internal PSDataStreams()
        {
        }

        public PSDataCollection<ErrorRecord> Error
        {
            get { return _error; }
        }
    }

    /// <summary>
    /// Unlike the library's PSDataCollection&lt;T&gt;, whose constructor and Add are public, this
    /// stub makes both internal, so code outside this assembly can neither create one nor add items
    /// to it.
    /// </summary>
    public class PSDataCollection<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();

        internal PSDataCollection()
        {
        }

        public int Count
        {
            get { lock (_items) return _items.Count; }
        }

        /// <summary>Takes every item out of the collection.</summary>
        public Collection<T> ReadAll()
        {
            lock (_items)
            {
                var all = new Collection<T>(new List<T>(_items));
                _items.Clear();
                return all;
            }
        }

        internal void Add(T item)
        {
            lock (_items) _items.Add(item);
        }

        public void Clear()
        {
            lock (_items) _items.Clear();
        }

        public IEnumerator<T> GetEnumerator()
        {
            List<T> copy;
            lock (_items) copy = new List<T>(_items);
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
