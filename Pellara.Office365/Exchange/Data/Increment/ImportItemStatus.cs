namespace Pellara.Office365.Exchange.Data.Increment
{
    /// <summary>
    /// One item of an import (restore) batch, as an import error reports it.
    /// </summary>
    public class ImportItemStatus
    {
        public ImportItemStatus(IImportItem importItem)
        {
            ImportItem = importItem;
        }

        public IImportItem ImportItem { get; private set; }
    }
}
