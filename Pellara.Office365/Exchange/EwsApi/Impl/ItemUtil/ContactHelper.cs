/*
 * Reads Exchange contact items into display records for browsing and restore. The constructor
 * builds the property set to fetch: the common item properties plus the contact name, company, job
 * title and extended MAPI properties for up to three email addresses and three phone numbers.
 * NewItemDataSync creates a ContactDataSync and fills it through SetProperties, which runs the
 * base mapping first and then gathers the extended values into semicolon-joined strings.
 * DoGetSenderForRestoreBrowser reads those contact fields back and joins them into one five-part
 * string. The ShowColumn1 to ShowColumn5 overrides of ContactDataSync hold the same values under
 * the column names given by the constants above.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Increment.Com;

namespace Pellara.Office365.Exchange.EwsApi.Impl.ItemUtil
{
    /// <summary>
    /// ----Contact helper
    /// </summary>
    public class ContactHelper : CommonItemHelper
    {

        #region Field Names
        /// <summary>
        /// The contact's display name name.
        /// </summary>
        public const string ContactDisplayNameFieldName = @"ShowColumn1";

        /// <summary>
        /// Contact's company name.
        /// </summary>
        public const string CompanyFieldName = @"ShowColumn2";

        /// <summary>
        /// Contact's job title.
        /// </summary>
        public const string JobTitleFieldName = @"ShowColumn3";

        /// <summary>
        /// String with all email addresses for the contact.
        /// </summary>
        public const string EmailAddressFieldName = @"ShowColumn4";

        /// <summary>
        /// String with all phone numbers for the contact.
        /// </summary>
        public const string PhoneNumberFieldName = @"ShowColumn5";

        #endregion

        #region Properties
        /// <summary>
        /// Named properties in the Address property set, identified by numeric ids, with string
        /// values; the three Address entries are the ones requested and read below.
        /// </summary>
        static ExtendedPropertyDefinition PidLidEmail1DisplayName = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 32896, MapiPropertyType.String);
        static ExtendedPropertyDefinition PidLidEmail1AddressType = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 32898, MapiPropertyType.String);
        static ExtendedPropertyDefinition PidLidEmail1Address = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 32899, MapiPropertyType.String);
        static ExtendedPropertyDefinition PidLidEmail2DisplayName = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 32912, MapiPropertyType.String);
        static ExtendedPropertyDefinition PidLidEmail2AddressType = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 32914, MapiPropertyType.String);
        static ExtendedPropertyDefinition PidLidEmail2Address = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 32915, MapiPropertyType.String);
        static ExtendedPropertyDefinition PidLidEmail3DisplayName = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 32928, MapiPropertyType.String);
        static ExtendedPropertyDefinition PidLidEmail3AddressType = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 32930, MapiPropertyType.String);
        static ExtendedPropertyDefinition PidLidEmail3Address = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 32931, MapiPropertyType.String);
        /// <summary>
        /// Tagged properties are identified by tag alone, with no property set.
        /// </summary>
        static ExtendedPropertyDefinition PidTagMobileTelephoneNumber = new ExtendedPropertyDefinition(0x3a1c, MapiPropertyType.String);
        static ExtendedPropertyDefinition PidTagBusinessTelephoneNumber = new ExtendedPropertyDefinition(0x3a08, MapiPropertyType.String);
        static ExtendedPropertyDefinition PidTagBusiness2TelephoneNumber = new ExtendedPropertyDefinition(0x3a1b, MapiPropertyType.String);
        /// <summary>
        /// Shared by all instances; each constructor copies its definitions into its own instance
        /// set.
        /// </summary>
        static PropertySet _customerPropertySet = new PropertySet(ContactSchema.DisplayName, ContactSchema.CompanyName, ContactSchema.JobTitle, PidLidEmail1Address, PidLidEmail2Address, PidLidEmail3Address,
            PidTagMobileTelephoneNumber, PidTagBusinessTelephoneNumber, PidTagBusiness2TelephoneNumber);
        /// <summary>
        /// The order of this list sets the order of addresses in the joined EmailAddress string.
        /// </summary>
        static List<ExtendedPropertyDefinition> _mailAddressProperties = new List<ExtendedPropertyDefinition>() { PidLidEmail1Address, PidLidEmail2Address, PidLidEmail3Address };
        /// <summary>
        /// The order of this list sets the order of numbers in the joined PhoneNumber string.
        /// </summary>
        static List<ExtendedPropertyDefinition> _mailPhonesProperties = new List<ExtendedPropertyDefinition>() { PidTagMobileTelephoneNumber, PidTagBusinessTelephoneNumber, PidTagBusiness2TelephoneNumber };
        static List<EmailAddressKey> _addressKeys = new List<EmailAddressKey>(3) { EmailAddressKey.EmailAddress1, EmailAddressKey.EmailAddress2, EmailAddressKey.EmailAddress3 };
        #endregion
        /// <summary>
        /// constructor
        /// </summary>
        public ContactHelper()
        {
            // The base set is copied into a new PropertySet, so the set built by the base
            // constructor is replaced rather than extended in place.
            PropertySet tmpSet = _propertySet;
            _propertySet = new PropertySet();
            _propertySet.AddRange(tmpSet);

            // Add the custom properties of the inherited class.
            _propertySet.AddRange(_customerPropertySet);
        }

        /// <summary>
        /// get ItemPropertySet value
        /// </summary>
        public override PropertySet ItemPropertySet
        {
            get { return _propertySet; }
        }

        /// <summary>
        /// New the corresponding type of item dataSync object according to different types of the item
        /// </summary>
        /// <param name="item"> an item of Exchange </param>
        /// <param name="parentFolder"> parent folder </param>
        /// <returns>The corresponding type of item dataSync object</returns>
        public override IItemDataSync NewItemDataSync(Item item, IFolderDataSync parentFolder)
        {
            ContactDataSync itemDataSync = new ContactDataSync();
            SetProperties(itemDataSync, item, parentFolder);
            return itemDataSync;
        }

        /// <summary>
        /// Save the properties of Exchange of contact item into the itemDataSync object 
        /// </summary>
        /// <param name="itemDataSync"></param>
        /// <param name="item"></param>
        /// <param name="parentFolder"></param>
        public override void SetProperties(IItemDataSync itemDataSync, Microsoft.Exchange.WebServices.Data.Item item, IFolderDataSync parentFolder)
        {
            base.SetProperties(itemDataSync, item, parentFolder);

            // Relies on the caller passing a ContactDataSync, as NewItemDataSync does; any other
            // type makes the cast null and the next line throws.
            ContactDataSync contactDataSync = itemDataSync as ContactDataSync;
            contactDataSync.ContactDisplayName = GetItemValue<string>(item, ContactSchema.DisplayName, string.Empty);
            contactDataSync.Company = GetItemValue<string>(item, ContactSchema.CompanyName, string.Empty);
            contactDataSync.JobTitle = GetItemValue<string>(item, ContactSchema.JobTitle, string.Empty);
            // Each of the six keys starts as an empty string, so the lookups below never miss even
            // when the item returned none of these properties.
            Dictionary<PropertyDefinitionBase, string> map = new Dictionary<PropertyDefinitionBase, string>()
            {
                {PidLidEmail1Address,string.Empty},
                {PidLidEmail2Address,string.Empty},
                {PidLidEmail3Address,string.Empty},
                {PidTagMobileTelephoneNumber,string.Empty},
                {PidTagBusinessTelephoneNumber,string.Empty},
                {PidTagBusiness2TelephoneNumber,string.Empty}
            };
            if (item.ExtendedProperties.Count>0)
            {
                // Any extended property is written into the map, but only values whose definition
                // equals one of the six static keys are read later.
                foreach (ExtendedProperty extendedProperty in item.ExtendedProperties)
                {
                    // Null values are skipped, so the key keeps its empty default.
                    if (extendedProperty.Value!=null)
                        map[extendedProperty.PropertyDefinition] = extendedProperty.Value.ToString();
                }
            }
            var mailAdreess = new List<string>(3);
            foreach (ExtendedPropertyDefinition property in _mailAddressProperties)
            {
                string tmpStr = map[property];
                // Empty entries are dropped, so no empty segments appear in the joined string.
                if (!string.IsNullOrEmpty(tmpStr))
                {
                    mailAdreess.Add(tmpStr);
                }
            }
            var mailPhones = new List<string>(3);
            foreach (ExtendedPropertyDefinition property in _mailPhonesProperties)
            {
                string tmpStr = map[property];
                if (!string.IsNullOrEmpty(tmpStr))
                {
                    mailPhones.Add(tmpStr);
                }
            }
            // EmailAddress and PhoneNumber are set only for Contact items; for other item types
            // they stay null.
            var itemBase = item as Contact;
            if (itemBase != null)
            {
                if (mailAdreess.Count > 0)
                {
                    // For example, addresses "a@x" and "b@y" in slots 1 and 3 with slot 2 empty
                    // give "a@x;b@y".
                    contactDataSync.EmailAddress = string.Join(";", mailAdreess.ToArray());
                }
                // With no phone numbers the property is left unset rather than set to an empty
                // string.
                if (mailPhones.Count > 0)
                {
                    contactDataSync.PhoneNumber = string.Join(";", mailPhones.ToArray());
                }
            }
        }

        /// <summary>
        /// Get the sender information of item
        /// </summary>
        /// <param name="itemDataSync">itemDataSync object</param>
        /// <param name="parentTypes">type of outlook item of Exchange</param>
        protected override string DoGetSenderForRestoreBrowser(IItemDataSync itemDataSync, ItemTypes parentTypes)
        {
            // A new ContactDataSync is filled by CloneItemDataSync, and the contact fields are
            // read from it rather than through the interface members of the argument.
            var o365Data = new ContactDataSync();
            o365Data.CloneItemDataSync(itemDataSync, true);
            string displayName = o365Data.ContactDisplayName;
            string company = o365Data.Company;
            string jobTitle = o365Data.JobTitle;
            string mailAddress = o365Data.EmailAddress;
            string phoneNumber = o365Data.PhoneNumber;
            // The order here sets the position of each field in the result: name, company, job
            // title, addresses, phones.
            var values = new string[] { displayName, company, jobTitle, mailAddress, phoneNumber };
            // string.Join writes null elements as empty strings, so there are always five parts
            // and four separators, for example "Ann[{|}{|}]Acme[{|}{|}]Dev[{|}{|}]a@x;b@y[{|}{|}]"
            // when no phone number is set.
            return string.Join("[{|}{|}]", values);
        }

        #region Inner class

        /// <summary>
        /// Adds the contact fields and exposes them through the generic ShowColumn slots of the
        /// common record.
        /// </summary>
        class ContactDataSync : CommonItemDataSync
        {
            public string ContactDisplayName { get; set; }
            public string Company { get; set; }
            public string JobTitle { get; set; }
            public string EmailAddress { get; set; }
            public string PhoneNumber { get; set; }
            /// <summary>
            /// Each ShowColumn override reads and writes the matching contact field, so assigning
            /// either one changes both.
            /// </summary>
            public override string ShowColumn1 { get { return ContactDisplayName; } set { ContactDisplayName = value; } }
            public override string ShowColumn2 { get { return Company; } set { Company = value; } }
            public override string ShowColumn3 { get { return JobTitle; } set { JobTitle = value; } }
            public override string ShowColumn4 { get { return EmailAddress; } set { EmailAddress = value; } }
            public override string ShowColumn5 { get { return PhoneNumber; } set { PhoneNumber = value; } }
        }
        #endregion
    }

   
}
