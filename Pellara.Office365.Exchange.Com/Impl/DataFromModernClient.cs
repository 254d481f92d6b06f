/*
 * Parses the restore request XML sent by a client into an ExGrtRestoreModern object and exposes
 * its settings as the data source that the restore flow reads. The constructor does all the work.
 * It wraps the repeated Item elements in an Items element, deserializes the text, copies the
 * account and certificate fields, and derives the location type, name-collision option and
 * alternate mailbox. Folder, mailbox and item lookups go to an ItemRestoreUtilForCom built from
 * the parsed items. Those lookups read CatalogForRestore, so it must be set before any of them is
 * called.
 */
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Exchange.Data;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.StorageAccess.MountSession.Restore;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.DataProtect.Interface;
using Pellara.Office365.Exchange.DataProtect.Interface.Restore;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.EwsApi;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Linq;

namespace Pellara.Office365.Exchange.Com.Impl
{
    public class DataFromModernClient : IDataFromClientForRestore<IJobProgress>
    {
        /// <summary>
        /// Separator for TargetServer, which carries the alternate mailbox address and id in one
        /// semicolon-joined string.
        /// </summary>
        private static char[] splitAlterAddress = ";".ToCharArray();
        /// <summary>
        /// Built once in the constructor from the parsed item list; every plan query below goes
        /// through it.
        /// </summary>
        private ItemRestoreUtilForCom _utilForCom;
        /// <summary>
        /// Received from client.
        /// </summary>
        public ExGrtRestoreModern ExRestoreDetail { get; set; }

        /// <summary>
        /// Received from client.
        /// </summary>
        public string RestoreAdminUser { get; set; }

        public string RestoreAppId { get; set; }

        public string RestoreCertificateData { get; set; }

        public string RestoreCertificatePassword { get; set; }

        public string RestoreCertificateThumbprint { get; set; }

        public string Organization { get; set; }

        public ICatalogAccessForRestore<IJobProgress> CatalogForRestore { get; set; }

        /// <summary>
        /// Set only by the constructor, from the PathType value of RestoredItems.
        /// </summary>
        public RestoreLocationType RestoreLocationType { get; private set; }

        /// <summary>
        /// Set only by the constructor, from NameCollision and the location type.
        /// </summary>
        public RestoreOperationForExistItem SkipOrOverwriteOption { get; private set; }

        /// <summary>
        /// When restore to alternate location, this var is the mail address of to account.
        /// </summary>
        private string AlternateMailId { get; set; }

        /// <summary>
        /// Set only for an alternate-server restore; it stays null for the original server.
        /// </summary>
        public string AlternateMailAddress { get; private set; }

        /// <summary>
        /// restoreXml must contain an "&lt;Item&gt;" element. Without one, IndexOf returns -1 and
        /// Insert throws ArgumentOutOfRangeException.
        /// </summary>
        public DataFromModernClient(string restoreXml)
        {
            int i = restoreXml.IndexOf("<Item>");
            // The items are wrapped so XmlSerializer can bind them as one collection. For example,
            // "<RestoredItems><Item/><Item/></RestoredItems>" becomes
            // "<RestoredItems><Items><Item/><Item/></Items></RestoredItems>". Insert acts only
            // before the first "<Item>", while Replace changes every closing RestoredItems tag.
            var xmlContent = restoreXml.Insert(i, "<Items>").Replace("</RestoredItems>", "</Items></RestoredItems>");
            XmlSerializer serializer = new XmlSerializer(typeof(ExGrtRestoreModern));

            using (StringReader reader = new StringReader(xmlContent))
            {
                this.ExRestoreDetail = serializer.Deserialize(reader) as ExGrtRestoreModern;
            }

            // Destination and its RestoredItems must be present in the XML, since this line and
            // those below dereference them without checks.
            _utilForCom = new ItemRestoreUtilForCom(ExRestoreDetail.Destination.RestoreItems.Items);

            this.RestoreAdminUser = ExRestoreDetail.Destination.RestoreAccount;
            this.RestoreAppId = ExRestoreDetail.Destination.AppId;

            this.RestoreCertificateData = ExRestoreDetail.Destination.CertificateData;
            this.RestoreCertificatePassword = ExRestoreDetail.Destination.CertificatePassword;
            this.RestoreCertificateThumbprint = ExRestoreDetail.Destination.CertificateThumprint;


            string pathType = ExRestoreDetail.Destination.RestoreItems.PathType;
            string skipOrExists = ExRestoreDetail.Destination.RestoreItems.NameCollision;

            // Any PathType other than exactly "original_server", including a missing one, counts
            // as an alternate server.
            this.RestoreLocationType = pathType == "original_server" ?
                RestoreLocationType.OriginalServer : RestoreLocationType.AlternateServer;
            if (this.RestoreLocationType == RestoreLocationType.OriginalServer)
            {
                // A NameCollision of "0" skips existing items; any other value, including null,
                // overwrites them.
                this.SkipOrOverwriteOption = skipOrExists == "0" ? RestoreOperationForExistItem.Skip : RestoreOperationForExistItem.Overwrite;
            }
            else
            {
                // A restore to another mailbox always overwrites, whatever NameCollision says.
                this.SkipOrOverwriteOption = RestoreOperationForExistItem.Overwrite;
            }

            if (this.RestoreLocationType == RestoreLocationType.AlternateServer)
            {
                // TargetServer must split into at least two non-empty parts. "A;B" gives address A
                // and id B, and ";A;;B" gives the same because empty entries are dropped. "A"
                // alone throws IndexOutOfRangeException on arr[1], and parts after the second are
                // ignored.
                var arr = ExRestoreDetail.Destination.TargetServer.Split(splitAlterAddress, StringSplitOptions.RemoveEmptyEntries);
                this.AlternateMailAddress = arr[0];
                this.AlternateMailId = arr[1];
            }
            else
            {
                this.AlternateMailId = null;
            }

            Log.LogFactory.LogInstance.WriteLog(Log.LogLevel.Information
    , string.Format(" Restore options:{0}, {1}, RestoreUser:{2}, Alternate address:{3}.", this.RestoreLocationType
    , this.SkipOrOverwriteOption, this.RestoreAdminUser, this.AlternateMailId));

            Log.LogFactory.LogInstance.WriteLog(Log.LogLevel.Information
    , string.Format("ItemInformation:{0}.", RestoreItemCollection.GetItemString(ExRestoreDetail.Destination.RestoreItems))
    );
        }

        public CancellationToken CancelToken { get; set; }

        /// <summary>
        /// Progress
        /// </summary>
        public IJobProgress Progress { get; set; }

        public TaskScheduler Scheduler { get; set; }


        /// <summary>
        /// Get all folders which user select to restore from client.
        /// </summary>
        public IEnumerable<IFolderDataSync> GetAllFoldersFromPlan(IMailboxDataSync mailboxInfo)
        {
            // Reads CatalogForRestore, which RestoreForComMFA assigns after construction and
            // before the restore flow runs.
            return _utilForCom.GetAllNeedRestoreFolders(mailboxInfo, this.CatalogForRestore);
        }

        /// <summary>
        /// Return a enumerator, because catalog size is too big.
        /// </summary>
        public IEnumerable<IMailboxDataSync> GetAllMailboxFromPlan()
        {
            return _utilForCom.GetAllMailboxes(this.CatalogForRestore);
        }

        /// <summary>
        /// Only the mailbox Id is passed on; offset and pageCount page through the folder's items
        /// in the catalog.
        /// </summary>
        public ItemList GetFolderItems(IMailboxDataSync mailboxDataSync, IFolderDataSync folder, int offset, int pageCount)
        {
            return _utilForCom.GetFolderItems(mailboxDataSync.Id, folder, CatalogForRestore, offset, pageCount);
        }

        public void InitTaskSyncContext(ITaskSyncContext<IJobProgress> mainContext)
        {
            // RestoreForComMFA calls this with the same context it gives the catalog, EWS adapter
            // and restore position.
            this.CloneSyncContext(mainContext);
        }

        internal void Init(CatalogAccess catalogAccess)
        {

        }
    }

    /// <summary>
    /// Root element ExGrtRestore holds a header element and a DestinationMFA element. The
    /// constructor above requires DestinationMFA to be present.
    /// </summary>
    [XmlRoot(ElementName = "ExGrtRestore", IsNullable = false)]
    public class ExGrtRestoreModern
    {
        [XmlElement(ElementName = "header")]
        public RestoreHeader Head { get; set; }

        [XmlElement(ElementName = "DestinationMFA")]
        public DestinationNew Destination { get; set; }
    }

    /// <summary>
    /// Each property maps to the child element named in its attribute. Renaming a property leaves
    /// the XML unchanged, but changing an ElementName breaks existing requests.
    /// </summary>
    [XmlRoot(ElementName = "DestinationMFA")]
    public class DestinationNew
    {
        [XmlElement(ElementName = "restoreaccount")]
        public string RestoreAccount { get; set; }

        [XmlElement(ElementName = "ApplicationId")]
        public string AppId { get; set; }
        [XmlElement(ElementName = "CertificateData")]
        public string CertificateData { get; set; }
        [XmlElement(ElementName = "CertificatePassword")]
        public string CertificatePassword { get; set; }
        [XmlElement(ElementName = "CertificateThumprint")]
        public string CertificateThumprint { get; set; }

        /// <summary>
        /// Read only for alternate-server restores, in the form address;id.
        /// </summary>
        [XmlElement(ElementName = "TargetServer")]
        public string TargetServer { get; set; }
        [XmlElement(ElementName = "ServerVersion")]
        public string ServerVersion { get; set; }

        [XmlElement(ElementName = "RestoredItems")]
        public RestoreItemCollection RestoreItems { get; set; }
    }

}
