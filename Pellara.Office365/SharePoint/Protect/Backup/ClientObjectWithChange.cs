namespace Pellara.Office365.SharePoint.Protect.Backup
{
    using ChangeWithReason = Pellara.Office365.SharePoint.Protect.Backup.Util.ChangeWithReason;

    /// <summary>
    /// A web, list or list item to back up, with what happened to it since the last backup.
    /// </summary>
    public abstract class ClientObjectWithChange<T>
    {
        protected ClientObjectWithChange(T clientObject, ChangeReason changeReason, ChangeWithReason change)
        {
            this.ClientObject = clientObject;
            this.ChangeReason = changeReason;
            this.Change = change;
        }

        /// <summary>
        /// Only the constructor sets ClientObject and Change. ChangeReason stays settable, and
        /// BackupForChangeWithProgress reads it when writing an incomplete record.
        /// </summary>
        public T ClientObject { get; private set; }

        /// <summary>
        /// Insert (new in the catalog), Update or NoChange.
        /// </summary>
        public ChangeReason ChangeReason { get; set; }

        /// <summary>
        /// The merged changes that gave the reason; null when nothing changed.
        /// </summary>
        public ChangeWithReason Change { get; private set; }
    }
}
