using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data;
using System.Text.RegularExpressions;
using Pellara.Office365.Exchange.Data.Increment.Com;
using Pellara.Office365.Exchange.EwsApi.Interface;

namespace Pellara.Office365.Exchange.EwsApi.Impl.ItemUtil
{
    /// <summary>
    /// ----Common helper of item
    /// </summary>
    public class CommonItemHelper : ItemHelperBase
    {
        /// <summary>
        /// EWS property set.
        /// </summary>
        protected PropertySet _propertySet;

        /// <summary>
        /// constructor
        /// </summary>
        public CommonItemHelper()
        {
            // Instantiate the common PropertySet that contains the basic item properties. 
            _propertySet = new PropertySet(ItemSchema.Subject, ItemSchema.DateTimeCreated, ItemSchema.ParentFolderId, ItemSchema.ItemClass, ItemSchema.Size,
                ItemSchema.DateTimeSent, ItemSchema.DateTimeReceived, ItemSchema.HasAttachments, ItemSchema.Importance, ItemSchema.DisplayTo);


        }

        /// <summary>
        /// get email content
        /// </summary>
        /// <param name="htmlbody"></param>
        /// <param name="hasAttachements"></param>
        /// <returns></returns>
        public string GetTheStringsFromHTML(string htmlbody, bool hasAttachements)
        {
           //Regex body tag and Replace with empty string
            string regResult_ALL = "<body.*?>(?<Content>([^<]|<[^/]|</[^b]|</b[^o])*)";

            // Captures everything after the opening body tag up to the first "</bo", which is the
            // closing body tag. With no body tag the match fails and the method returns an empty
            // string.
            Match m = Regex.Match(htmlbody, regResult_ALL);
            string bMessage = string.Empty;
            if (m.Success) bMessage = m.Groups["Content"].Value;

            //Remove out external html tags other tags remove only with Text
            string ae = Regex.Replace(bMessage, @"\s*<.*?>\s*", "", RegexOptions.Singleline);
            Console.WriteLine("bMessage : " + ae);

            


            // Links are taken from bMessage, which still has its tags, not from the stripped text
            // in ae.
            MatchCollection matchList = Regex.Matches(bMessage, @"(<a.*?>.*?</a>)", RegexOptions.Singleline);

            StringBuilder sb1 = new StringBuilder();

            foreach (Match match in matchList)
            {
                string value = match.Groups[1].Value;
                //Remove inner Html Tags
                string text = Regex.Replace(value, @"\s*<.*?>\s*", "", RegexOptions.Singleline); ;
                Console.WriteLine("text : " + text);
                sb1.Append(text + "; ");

                // Removes the first ordinal occurrence of the link text anywhere in ae. If the
                // same text also appears earlier, outside the link, that earlier occurrence is the
                // one removed.
                int linkIndex = ae.IndexOf(text, StringComparison.Ordinal);
                if (linkIndex >= 0) ae = ae.Remove(linkIndex, text.Length);
                Console.WriteLine("bMessage        " + ae);
            }

            Console.WriteLine("final string        " + ae + "; " + sb1);


            // The result is the text outside links, then "; ", then each link text followed by ";
            // ". Example: "<body><p>Hi</p><a href=x>Docs</a></body>" gives ae "HiDocs" and link
            // text "Docs", so the result is "Hi; Docs; ".
            StringBuilder sb2 = new StringBuilder();

            //Combine all Final strings with each other
            if (ae.Length > 0)
            {
                sb2.Append(ae);
                if (sb1.ToString().Length > 0)
                {
                    sb2.Append("; ");
                    sb2.Append(sb1.ToString());
                }
            }
            else
            {
                if (sb1.ToString().Length > 0)
                {
                    sb2.Append(sb1.ToString());
                }

            }

            return sb2.ToString();
           

        }

        /// <summary>
        /// get ItemPropertySet value
        /// </summary>
        public override PropertySet ItemPropertySet
        {
            // Derived constructors replace _propertySet with an extended copy. The set built here
            // holds only the common item properties that EWS loads for every item type, so
            // removing one here removes it everywhere.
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
            // Filled through SetProperties, which derived helpers override to add their own
            // fields.
            CommonItemDataSync itemDataSync = new CommonItemDataSync();
            SetProperties(itemDataSync, item, parentFolder);
            return itemDataSync;
        }

        /// <summary>
        /// Get the sender information of item
        /// </summary>
        /// <param name="itemDataSync">itemDataSync object</param>
        /// <param name="parentFolderTypes">type of outlook item of Exchange</param>
        protected override string DoGetSenderForRestoreBrowser(IItemDataSync itemDataSync, ItemTypes parentFolderTypes)
        {
            // The sender is whatever SetProperties stored; the folder type is not consulted.
            return itemDataSync.Sender;
        }

        #region Inner class

        /// <summary>
        /// Plain property bag for one item, filled by the helpers through IItemDataSync. It holds
        /// no logic of its own.
        /// </summary>
        internal class CommonItemDataSync : OtherPropertyBase, IItemDataSync
        {
            #region IItemDataSync members

            public int ActualSize { get; set; }

            public string ChangeKey { get; set; }

            public DateTime? CreateTime { get; set; }

            public object Data { get; set; }

            public string DisplayName { get; set; }

            public bool? HasAttachment { get; set; }

            public string Id { get; set; }

            public byte? Important { get; set; }

            public bool? IsRead { get; set; }

            public string ItemClass { get; set; }

            public string ItemId { get; set; }

            public ItemKind ItemKind { get; set; }

            public string Location { get; set; }

            public string MailboxAddress { get; set; }

            public string ParentFolderId { get; set; }

            public string Receiver { get; set; }

            public DateTime? ReceiveTime { get; set; }

            public string Sender { get; set; }

            public DateTime? SendTime { get; set; }

            /// <summary>
            /// The ShowColumn properties are virtual, so a derived data-sync type can compute them
            /// instead of storing them.
            /// </summary>
            public virtual string ShowColumn1 { get; set; }

            public virtual string ShowColumn2 { get; set; }

            public virtual string ShowColumn3 { get; set; }

            public virtual string ShowColumn4 { get; set; }

            public virtual string ShowColumn5 { get; set; }

            public virtual string ShowColumn6 { get; set; }

            public virtual string ShowColumn7 { get; set; }

            public virtual string ShowColumn8 { get; set; }

            public int Size { get; set; }

            public string SyncStatus { get; set; }

            public long UniqueId { get; set; }
            public int ItemStoreType { get; set; }

            #endregion
        }

        #endregion
    }
}
