// Stand-in for the EWS Managed API: items and folders as the service returns them. An object holds the
// properties that were loaded (a schema property, or an extended property by its definition); reading a typed
// property that was not loaded throws ServiceObjectPropertyException, and TryGetProperty answers false for it,
// as in the real API. The stand-in service fills them (the internal members).
using System;
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class ServiceObject
    {
        private readonly Dictionary<PropertyDefinition, object> _properties = new Dictionary<PropertyDefinition, object>();
        private readonly ExtendedPropertyCollection _extendedProperties = new ExtendedPropertyCollection();

        internal ServiceObject()
        {
        }

        internal ExtendedPropertyCollection ExtendedPropertyBag
        {
            get { return _extendedProperties; }
        }

        internal void SetProperty(PropertyDefinition property, object value)
        {
            _properties[property] = value;
        }

        internal T GetLoadedProperty<T>(PropertyDefinition property)
        {
            object value;
            if (!_properties.TryGetValue(property, out value))
            {
                throw new ServiceObjectPropertyException("You must load or assign this property before you can read its value.", property);
            }
            return value == null ? default(T) : (T)value;
        }

        /// <summary>
        /// The value of a loaded property, as T: false when it was not loaded; ArgumentException when its type does
        /// not fit T.
        /// </summary>
        public bool TryGetProperty<T>(PropertyDefinitionBase propertyDefinition, out T propertyValue)
        {
            if (propertyDefinition == null) throw new ArgumentNullException("propertyDefinition");
            object value;
            bool found;
            var extended = propertyDefinition as ExtendedPropertyDefinition;
            if (extended != null) found = _extendedProperties.TryGetValue(extended, out value);
            else found = _properties.TryGetValue((PropertyDefinition)propertyDefinition, out value);
            if (!found)
            {
                propertyValue = default(T);
                return false;
            }
            if (value == null)
            {
                propertyValue = default(T);
                return true;
            }
            if (!(value is T))
            {
                throw new ArgumentException(string.Format("Property definition type '{0}' and type parameter '{1}' aren't compatible.",
                    propertyDefinition.Type, typeof(T)));
            }
            propertyValue = (T)value;
            return true;
        }
    }

    public class Item : ServiceObject
    {
        internal Item()
        {
        }

        public ItemId Id
        {
            get { return GetLoadedProperty<ItemId>(ItemSchema.Id); }
        }

        public string ItemClass
        {
            get { return GetLoadedProperty<string>(ItemSchema.ItemClass); }
        }

        public MessageBody Body
        {
            get { return GetLoadedProperty<MessageBody>(ItemSchema.Body); }
        }

        public bool HasAttachments
        {
            get { return GetLoadedProperty<bool>(ItemSchema.HasAttachments); }
        }

        public ExtendedPropertyCollection ExtendedProperties
        {
            get { return ExtendedPropertyBag; }
        }
    }

    public class Contact : Item
    {
        internal Contact()
        {
        }
    }

    public class Folder : ServiceObject
    {
        internal Folder()
        {
        }
    }
}
