using System.Collections.Generic;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Increment.Com;



namespace Pellara.Office365.Exchange.EwsApi.Impl.ItemUtil
{
    /// <summary>
    /// ---contact group helper
    /// </summary>
    public class ContactGroupHelper : CommonItemHelper
    {
        /// <summary>
        /// Shared by every instance and appended to the base property set in the constructor, so
        /// group items also load their display name.
        /// </summary>
        static PropertySet _customerPropertySet = new PropertySet(ContactGroupSchema.DisplayName);

        /// <summary>
        /// constructor
        /// </summary>
        public ContactGroupHelper()
        {
            // The base set is copied into a fresh PropertySet before the group property is added,
            // so the object the base assigned is not changed by this subclass.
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
            // SetProperties needs a ContactGroupDataSync, so the object is built here with that
            // type.
            ContactGroupDataSync itemDataSync = new ContactGroupDataSync();
            SetProperties(itemDataSync, item, parentFolder);
            return itemDataSync;
        }

        /// <summary>
        /// Save the properties of Exchange of contact group item into the itemDataSync object 
        /// </summary>
        /// <param name="itemDataSync"></param>
        /// <param name="item"></param>
        /// <param name="parentFolder"></param>
        public override void SetProperties(IItemDataSync itemDataSync, Item item, IFolderDataSync parentFolder)
        {
            base.SetProperties(itemDataSync, item, parentFolder);
            // The caller must pass a ContactGroupDataSync; any other type makes the cast null and
            // the next line throws.
            ContactGroupDataSync contactGroupDataSync = itemDataSync as ContactGroupDataSync;
            // A group without a display name stores an empty string, not null.
            contactGroupDataSync.ContactGroupDisplayName = GetItemValue<string>(item, ContactGroupSchema.DisplayName, string.Empty);
        }

        /// <summary>
        /// Get the sender information of item
        /// </summary>
        /// <param name="itemDataSync">itemDataSync object</param>
        /// <param name="parentFolderTypes">type of outlook item of Exchange</param>
        protected override string DoGetSenderForRestoreBrowser(IItemDataSync itemDataSync, ItemTypes parentFolderTypes)
        {
            var o365Data = new ContactGroupDataSync();
            o365Data.CloneItemDataSync(itemDataSync, true);
            string displayName = o365Data.ContactGroupDisplayName;
            // Groups have no company, title, address or phone, but the empty slots keep the same
            // five-field layout as contacts. For example, "Team" becomes
            // "Team[{|}{|}][{|}{|}][{|}{|}][{|}{|}]".
            string company = string.Empty;
            string jobTitle = string.Empty;
            string mailAddress = string.Empty;
            string phoneNumber = string.Empty;
            var values = new string[] { displayName, company, jobTitle, mailAddress, phoneNumber };
            return string.Join("[{|}{|}]", values);
        }

        #region Inner class

        class ContactGroupDataSync : CommonItemDataSync
        {
            public string ContactGroupDisplayName { get; set; }
            /// <summary>
            /// Column 1 holds the display name, the same column contacts use for theirs.
            /// </summary>
            public override string ShowColumn1 { get { return ContactGroupDisplayName; } set { ContactGroupDisplayName = value; } }
        }
        #endregion
    }

}
