// Stand-in for the EWS Managed API: the values of item properties the project reads (addresses, body, enums)
// and an item's extended properties.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public class EmailAddress
    {
        internal EmailAddress(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; private set; }

        public string Address { get; private set; }

        public override string ToString()
        {
            if (string.IsNullOrEmpty(Name)) return Address ?? string.Empty;
            return string.IsNullOrEmpty(Address) ? Name : Name + " <" + Address + ">";
        }
    }

    public sealed class EmailAddressCollection : IEnumerable<EmailAddress>
    {
        private readonly List<EmailAddress> _items;

        internal EmailAddressCollection(IEnumerable<EmailAddress> items)
        {
            _items = items == null ? new List<EmailAddress>() : new List<EmailAddress>(items);
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public IEnumerator<EmailAddress> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The three e-mail addresses of a contact.</summary>
    public enum EmailAddressKey
    {
        EmailAddress1,
        EmailAddress2,
        EmailAddress3,
    }

    public enum Importance
    {
        Low,
        Normal,
        High,
    }

    public enum TaskStatus
    {
        NotStarted,
        InProgress,
        Completed,
        WaitingOnOthers,
        Deferred,
    }

    public sealed class MessageBody
    {
        internal MessageBody(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }

        public override string ToString()
        {
            return Text ?? string.Empty;
        }
    }

    public sealed class ExtendedProperty
    {
        internal ExtendedProperty(ExtendedPropertyDefinition propertyDefinition, object value)
        {
            PropertyDefinition = propertyDefinition;
            Value = value;
        }

        public ExtendedPropertyDefinition PropertyDefinition { get; private set; }

        public object Value { get; private set; }
    }

    public sealed class ExtendedPropertyCollection : IEnumerable<ExtendedProperty>
    {
        private readonly List<ExtendedProperty> _items = new List<ExtendedProperty>();

        internal ExtendedPropertyCollection()
        {
        }

        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>Sets the value of the property of that definition (definitions compare by value).</summary>
        internal void Set(ExtendedPropertyDefinition definition, object value)
        {
            _items.RemoveAll(p => p.PropertyDefinition.Equals(definition));
            _items.Add(new ExtendedProperty(definition, value));
        }

        internal bool TryGetValue(ExtendedPropertyDefinition definition, out object value)
        {
            ExtendedProperty found = _items.Find(p => p.PropertyDefinition.Equals(definition));
            value = found == null ? null : found.Value;
            return found != null;
        }

        public IEnumerator<ExtendedProperty> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
