namespace Pellara.Office365.SharePoint.Protect.Backup
{
    /// <summary>
    /// An object that changed: as the catalog holds it (OldData) and as it was loaded now (NewData).
    /// </summary>
    public class UpdateObj<T>
    {
        /// <summary>
        /// Both values are set only here; the private setters keep the pair fixed afterwards.
        /// </summary>
        public UpdateObj(T oldData, T newData)
        {
            this.OldData = oldData;
            this.NewData = newData;
        }

        public T OldData { get; private set; }

        public T NewData { get; private set; }
    }
}
