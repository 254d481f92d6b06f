using System.Collections.Generic;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Increment.Com;
using Pellara.Office365.Exchange.Data;
using Pellara.Office365.Exchange.EwsApi.Interface;

namespace Pellara.Office365.Exchange.EwsApi.Impl.ItemUtil
{
    /// <summary>
    /// ---- email message helper
    /// </summary>
    public class EmailMessageHelper : CommonItemHelper
    {
        /// <summary>
        /// Static sets shared by all instances and only read; each constructor copies them into the
        /// instance set.
        /// </summary>
        static PropertySet _customerPropertySet = new PropertySet(EmailMessageSchema.Sender, EmailMessageSchema.ToRecipients, EmailMessageSchema.IsRead);
        /// <summary>
        /// The body is requested only for Teams helpers, since only Teams messages have their
        /// display name built from it.
        /// </summary>
        static PropertySet _TeamsPropertySet = new PropertySet(ItemSchema.Body);

        /// <summary>
        /// constructor
        /// </summary>
        public EmailMessageHelper(bool isTeams)
        {
            // The new set holds the common properties, then sender, recipients and read flag, then
            // the body when isTeams is true.
            PropertySet tmpSet = _propertySet;
            _propertySet = new PropertySet();
            _propertySet.AddRange(tmpSet);

            // Add the custom properties of the inherited class.
            _propertySet.AddRange(_customerPropertySet);
            if (isTeams)
            { //To capture Body for Teams Chat
                _propertySet.AddRange(_TeamsPropertySet);
            }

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
            EmailItemDataSync itemDataSync = new EmailItemDataSync();
            SetProperties(itemDataSync, item, parentFolder);
            return itemDataSync;
        }

        /// <summary>
        /// Save the email properties of Exchange of email item into the itemDataSync object 
        /// </summary>
        /// <param name="itemDataSync"></param>
        /// <param name="item"></param>
        /// <param name="parentFolder"></param>
        public override void SetProperties(IItemDataSync itemDataSync, Item item, IFolderDataSync parentFolder)
        {
            // The base runs first, so the values set below replace whatever it stored for the same
            // fields.
            base.SetProperties(itemDataSync, item, parentFolder);

            if ((item.ItemClass != null) && item.ItemClass == "IPM.SkypeTeams.Message")
            {
                //Display name of a Teams message is built from the text of the message
                itemDataSync.DisplayName = GetTheStringsFromHTML(item.Body.Text.ToString(), item.HasAttachments);
            }

            // An item without IsRead counts as read, and a missing sender becomes an empty string.
            itemDataSync.IsRead = GetItemValue<bool>(item, EmailMessageSchema.IsRead, true);
            itemDataSync.Sender = GetItemValue<EmailAddress>(item, EmailMessageSchema.Sender, email => { return ItemHelperBase.GetNameFromEmailAddress(email); }, string.Empty);
            // Receiver is built from the To recipients only; Cc and Bcc are not part of the
            // property set.
            itemDataSync.Receiver = GetCollectionValue<EmailAddress>(item, EmailMessageSchema.ToRecipients, email =>
            {
                return GetNameFromEmailAddress(email);
            });
        }

        /// <summary>
        /// Get the sender information of item
        /// </summary>
        /// <param name="itemDataSync">itemDataSync object</param>
        /// <param name="parentFolderTypes">type of outlook item of Exchange</param>
        protected override string DoGetSenderForRestoreBrowser(IItemDataSync itemDataSync, ItemTypes parentFolderTypes)
        {
            return itemDataSync.Sender;
        }

        #region Inner class

        /// <summary>
        /// Adds no members; it only marks items built by this helper.
        /// </summary>
        internal class EmailItemDataSync : CommonItemDataSync
        {

        }
        #endregion

    }

  
}
