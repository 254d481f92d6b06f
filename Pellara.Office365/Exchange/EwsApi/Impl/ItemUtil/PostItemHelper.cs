/*
 * Maps EWS post items to PostItemDataSync records on top of CommonItemHelper, adding sender, from
 * address and read state. The constructor extends the property set that ItemPropertySet returns so
 * requests made with it include these fields, and SetProperties fills them after the base fields.
 * Teams chat messages get a display name taken from their HTML body.
 */
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Exchange.Data;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Increment.Com;
using Com = Pellara.Office365.Exchange.Data.Increment.Com;

namespace Pellara.Office365.Exchange.EwsApi.Impl.ItemUtil
{
    public class PostItemHelper : CommonItemHelper
    {
        private static PropertySet _customerPropertySet = new PropertySet(PostItemSchema.Sender, PostItemSchema.From,
                                                            PostItemSchema.IsRead);

        public PostItemHelper()
        {
            // Copies the base properties into a new set and adds Sender, From and IsRead, so the
            // object _propertySet held before is not modified.
            PropertySet originalPropertySet = _propertySet;
            _propertySet = new PropertySet();
            _propertySet.AddRange(originalPropertySet);
            _propertySet.AddRange(_customerPropertySet);
        }

        public override PropertySet ItemPropertySet
        {
            get
            {
                return _propertySet;
            }
        }

        public override IItemDataSync NewItemDataSync(Item item, IFolderDataSync parentFolder)
        {
            PostItemDataSync itemDataSync = new PostItemDataSync();
            SetProperties(itemDataSync, item, parentFolder);
            return itemDataSync;
        }

        public override void SetProperties(IItemDataSync itemDataSync, Item item, IFolderDataSync parentFolder)
        {
            base.SetProperties(itemDataSync, item, parentFolder);
            // Placed after the base call so the extracted body text replaces the display name set
            // there; other item classes keep the base value.
            if (item.ItemClass != null && item.ItemClass == "IPM.SkypeTeams.Message") 
            {
                itemDataSync.DisplayName = GetTheStringsFromHTML(item.Body.Text.ToString(), item.HasAttachments); ;

            }

            itemDataSync.IsRead = ItemHelperBase.GetItemValue<bool>(item, PostItemSchema.IsRead, true);
            itemDataSync.Sender = ItemHelperBase.GetItemValue<EmailAddress>(item, PostItemSchema.Sender,
                m => ItemHelperBase.GetNameFromEmailAddress(m), string.Empty);
            // The From address is stored in Receiver, beside Sender; both reduce an address to a
            // name and fall back to an empty string.
            itemDataSync.Receiver = ItemHelperBase.GetItemValue<EmailAddress>(item, PostItemSchema.From,
                m => ItemHelperBase.GetNameFromEmailAddress(m), string.Empty);
        }

        /// <summary>
        /// The restore browser shows the stored Sender for every parent folder type.
        /// </summary>
        protected override string DoGetSenderForRestoreBrowser(IItemDataSync itemDataSync, Com.ItemTypes parentFolderTypes)
        {
            return itemDataSync.Sender;
        }
        
        internal class PostItemDataSync : CommonItemDataSync
        {
        }
    }
}
