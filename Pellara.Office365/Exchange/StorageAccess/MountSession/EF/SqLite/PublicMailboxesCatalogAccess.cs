using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.Exchange.StorageAccess.MountSession.EF.Data;

namespace Pellara.Office365.Exchange.StorageAccess.MountSession.EF.SqLite
{
    /// <summary>The mailboxes of the session in its public catalog file (MailboxSync of CatalogEx.sqlite), by mailbox id.</summary>
    public class PublicMailboxesCatalogAccess
    {
        private readonly CatalogContextPool _pool;

        private PublicMailboxesCatalogAccess(CatalogContextPool pool)
        {
            _pool = pool;
        }

        /// <summary>The mailboxes of the pool's catalog (CatalogContextPool.InitPool).</summary>
        public static PublicMailboxesCatalogAccess Instance
        {
            get { return new PublicMailboxesCatalogAccess(CatalogContextPool.Instance); }
        }

        public IEnumerable<IMailboxDataSync> GetMailboxesFromLatestCatalog()
        {
            using (var context = _pool.GetPublicContext())
            {
                return context.Mailboxes.AsNoTracking().ToList();
            }
        }

        /// <summary>Adds the mailbox (it gets its UniqueId) or updates the row of its id.</summary>
        public void UpdateMailbox(IMailboxDataSync mailbox)
        {
            using (var context = _pool.GetPublicContext())
            {
                var model = MailboxSyncModel.NewMailboxModel(mailbox);
                var exist = context.Mailboxes.AsNoTracking().FirstOrDefault(m => m.Id == mailbox.Id);
                if (exist == null)
                {
                    context.Database.BatchInsert(ExchangeTableInformation.MailboxTableName, ExchangeTableInformation.DbName, new List<MailboxSyncModel> { model });
                    mailbox.UniqueId = model.UniqueId;
                }
                else
                {
                    model.UniqueId = exist.UniqueId;
                    mailbox.UniqueId = exist.UniqueId;
                    context.Database.BatchUpdate(ExchangeTableInformation.MailboxTableName, ExchangeTableInformation.DbName, new List<MailboxSyncModel> { model });
                }
            }
        }

        /// <summary>Updates the mailbox with the UniqueIds of all its folders.</summary>
        public void UpdateMailbox(IMailboxDataSync mailbox, List<long> folderUniqueIds)
        {
            mailbox.AllFolderUniqueIds = folderUniqueIds.GetFolderUniqueIds();
            UpdateMailbox(mailbox);
        }

        public void DeleteMailbox(IMailboxDataSync mailbox)
        {
            using (var context = _pool.GetPublicContext())
            {
                context.Database.Delete(ExchangeTableInformation.MailboxTableName, ExchangeTableInformation.DbName,
                    new Dictionary<string, object> { { "Id", mailbox.Id } }, typeof(MailboxSyncModel));
            }
        }
    }
}
