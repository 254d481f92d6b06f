// Stand-in for Windows PowerShell 5.1's System.Management.Automation: PSObject and its members, as the
// callers read them. The objects come from a host that runs on PowerShell 7 (stubs/PowerShellHost);
// Wire.cs turns its answers into these. Member names are looked up without regard to case.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace System.Management.Automation
{
    public class PSObject
    {
        private readonly object _baseObject;
        private readonly string _text;
        private List<PSPropertyInfo> _properties;

        internal PSObject(object obj)
        {
            _baseObject = obj;
        }

        /// <summary>An object made of properties only (a PSCustomObject or a deserialized object).</summary>
        internal PSObject(List<PSPropertyInfo> properties, string text)
        {
            _properties = properties;
            _text = text;
        }

        /// <summary>A base object whose ToString() was computed on the far side.</summary>
        internal PSObject(object obj, string text)
        {
            _baseObject = obj;
            _text = text;
        }

        public object BaseObject
        {
            get { return _baseObject ?? this; }
        }

        public PSMemberInfoCollection<PSPropertyInfo> Properties
        {
            get { return new PSMemberInfoCollection<PSPropertyInfo>(GetProperties()); }
        }

        public PSMemberInfoCollection<PSMemberInfo> Members
        {
            get { return new PSMemberInfoCollection<PSMemberInfo>(GetProperties()); }
        }

        internal bool IsPropertyBag
        {
            get { return _baseObject == null; }
        }

        public override string ToString()
        {
            if (_text != null) return _text;
            return _baseObject == null ? string.Empty : _baseObject.ToString();
        }

        internal List<PSPropertyInfo> GetProperties()
        {
            if (_properties == null)
            {
                var list = new List<PSPropertyInfo>();
                if (_baseObject != null)
                {
                    foreach (PropertyInfo p in _baseObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (p.GetIndexParameters().Length > 0 || !p.CanRead) continue;
                        object value;
                        try { value = p.GetValue(_baseObject, null); }
                        catch (Exception) { value = null; }
                        list.Add(new PSPropertyInfo(p.Name, value));
                    }
                }
                _properties = list;
            }
            return _properties;
        }
    }

    public class PSMemberInfo
    {
        private readonly string _name;
        private readonly object _value;

        internal PSMemberInfo(string name, object value)
        {
            _name = name;
            _value = value;
        }

        public string Name
        {
            get { return _name; }
        }

        public object Value
        {
            get { return _value; }
        }
    }

    public class PSPropertyInfo : PSMemberInfo
    {
        internal PSPropertyInfo(string name, object value) : base(name, value)
        {
        }
    }

    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSMemberInfo
    {
        private readonly List<T> _members;

        internal PSMemberInfoCollection(IEnumerable<T> members)
        {
            _members = members.ToList();
        }

        /// <summary>The member of that name (any case), or null.</summary>
        public T this[string name]
        {
            get { return _members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _members.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
