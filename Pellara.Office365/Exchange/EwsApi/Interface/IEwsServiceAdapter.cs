using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;
using Pellara.Office365.Data.Account;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Progress;

namespace Pellara.Office365.Exchange.EwsApi.Interface
{
    /// <summary>
    /// The EWS connection of a job (EwsFactory.NewEwsAdapter): it takes the job's task context and opens the
    /// ExchangeService of a mailbox for an organization's administrator.
    /// </summary>
    public interface IEwsServiceAdapter<ProgressType> : ITaskSyncContext<ProgressType>
    {
        /// <summary>
        /// Opens the EWS connection of the mailbox with the administrator's account (password, or application
        /// certificate when AuthenticationMethod is "Modern"); later calls of the adapter use it.
        /// </summary>
        ExchangeService GetExchangeService(string mailbox, OrganizationAdminInfo adminInfo);

        /// <summary>The EWS id of the public folder whose entry id (hexadecimal, as Get-PublicFolder gives it) is given.</summary>
        string GetFolderIdFromEntryId(string entryId);

        /// <summary>Binds a well-known folder on the connection that GetExchangeService opened.</summary>
        Folder FolderBind(WellKnownFolderName folderName);

        /// <summary>The organization's mailboxes (EwsServiceExtension.GetAllMailboxForExchange), as catalog mailboxes.</summary>
        IEnumerable<IMailboxDataSync> GetAllMailboxes(string adminName, string adminPassword, IEnumerable<string> selectedMailbox, bool includePublicFolder,
            bool excludeShareMailbox, bool isGetMailboxSize);
    }

    /// <summary>The EWS connection of a job for the export and import of whole items (EwsFactory.NewEwsAdpaterExtension).</summary>
    public interface IEwsServiceAdapterExtension<ProgressType> : ITaskSyncContext<ProgressType>
    {
    }
}
