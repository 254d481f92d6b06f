// Stand-in for the EWS Managed API: PropertySet, the properties to load with an item. It keeps each definition
// once, in the order added, and enumerates them (one set can be added to another).
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public sealed class PropertySet : IEnumerable<PropertyDefinitionBase>
    {
        private readonly List<PropertyDefinitionBase> _properties = new List<PropertyDefinitionBase>();

        public PropertySet()
        {
        }

        public PropertySet(params PropertyDefinitionBase[] additionalProperties)
        {
            AddRange(additionalProperties);
        }

        public void AddRange(IEnumerable<PropertyDefinitionBase> properties)
        {
            if (properties == null) return;
            foreach (PropertyDefinitionBase property in properties)
            {
                if (property != null && !_properties.Contains(property)) _properties.Add(property);
            }
        }

        public IEnumerator<PropertyDefinitionBase> GetEnumerator()
        {
            return _properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
