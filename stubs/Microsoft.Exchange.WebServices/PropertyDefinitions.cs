// Stand-in for the EWS Managed API: property definitions, the keys of the properties an item carries.
// A PropertyDefinition is one of the schema fields (Schemas.cs) and is compared by reference, as there is one
// object per property. An ExtendedPropertyDefinition (a MAPI property, by property set and id or by tag) is
// made by the caller and equals every other definition of the same property (set, id or tag, and type), so
// that it can be a dictionary key and find the item's extended property of that definition.
using System;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class PropertyDefinitionBase
    {
        internal PropertyDefinitionBase()
        {
        }

        /// <summary>The .NET type of the property's value.</summary>
        public abstract Type Type { get; }
    }

    public sealed class PropertyDefinition : PropertyDefinitionBase
    {
        private readonly string _name;
        private readonly Type _type;

        internal PropertyDefinition(string name, Type type)
        {
            _name = name;
            _type = type;
        }

        public string Name
        {
            get { return _name; }
        }

        public override Type Type
        {
            get { return _type; }
        }

        public override string ToString()
        {
            return _name;
        }
    }

    /// <summary>The named property sets of MAPI (only those the project names).</summary>
    public enum DefaultExtendedPropertySet
    {
        Address,
    }

    /// <summary>MAPI property types (only those the project names).</summary>
    public enum MapiPropertyType
    {
        String,
    }

    public sealed class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        private readonly DefaultExtendedPropertySet? _propertySet;
        private readonly int? _id;
        private readonly int? _tag;
        private readonly MapiPropertyType _mapiType;

        /// <summary>A named property: its property set and its id in that set.</summary>
        public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, int id, MapiPropertyType mapiType)
        {
            _propertySet = propertySet;
            _id = id;
            _mapiType = mapiType;
        }

        /// <summary>A tagged property: its tag (0x0001 to 0x7FFF).</summary>
        public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType)
        {
            if (tag < 0 || tag > ushort.MaxValue) throw new ArgumentOutOfRangeException("tag", "The extended property tag value must be in the range of 0 to 65,535.");
            _tag = tag;
            _mapiType = mapiType;
        }

        public override Type Type
        {
            get
            {
                switch (_mapiType)
                {
                    case MapiPropertyType.String:
                        return typeof(string);
                    default:
                        return typeof(object);
                }
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as ExtendedPropertyDefinition;
            return other != null && other._propertySet == _propertySet && other._id == _id && other._tag == _tag && other._mapiType == _mapiType;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = _mapiType.GetHashCode();
                hash = hash * 31 + (_propertySet.HasValue ? (int)_propertySet.Value + 1 : 0);
                hash = hash * 31 + (_id ?? -1);
                hash = hash * 31 + (_tag ?? -1);
                return hash;
            }
        }

        public override string ToString()
        {
            if (_tag.HasValue) return string.Format("PropertyTag: 0x{0:X4}, PropertyType: {1}", _tag.Value, _mapiType);
            return string.Format("PropertySet: {0}, PropertyId: {1}, PropertyType: {2}", _propertySet, _id, _mapiType);
        }
    }
}
