/*
 * Upgrade step 6.5.4175.339, which checks each Catalog.sqlite under the step's CatalogFolder. For
 * the ItemSync, FolderSync and MailboxSync tables it shifts UniqueIds that fall below the table's
 * start index. Up opens a ContextForUpgrade per matching file and calls Check with correction on,
 * and Check depends on Up having set _currentFile so a changed file is recorded for copying back.
 */
using System;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.Log;

namespace Pellara.Office365.Exchange.StorageAccess.MountSession.Upgrade
{
    public class DbVersion6_5_4175_339 : DbVersion
    {
        public static readonly Version VersionNumber = new Version(6, 5, 4175, 339);
        public static readonly string Description = "Check the database for the uniqueId";

        /// <summary>
        /// Set by Up to the file under check; Check records it as changed.
        /// </summary>
        private string _currentFile = string.Empty;
        public DbVersion6_5_4175_339() : base(VersionNumber, Description) { }

        public override DbVersion Clone()
        {
            return new DbVersion6_5_4175_339();
        }

        /// <summary>
        /// Returns true when any table was corrected; |= checks all three tables even after one
        /// reports a change, and every message ends up in checkedMessage.
        /// </summary>
        public override bool Check(ContextForUpgrade context, bool needCorrect, out string checkedMessage)
        {
            bool result = false;
            System.Text.StringBuilder sb  = new System.Text.StringBuilder();
            
            CheckItemTable itemTable = new CheckItemTable(this);
            result |= itemTable.CheckUniqueId(context, needCorrect, sb, "ItemSync", TableIncrementPid.ItemStartIndex);

            CheckFolderTable folderTable = new CheckFolderTable(this);
            result |= folderTable.CheckUniqueId(context, needCorrect, sb, "FolderSync", TableIncrementPid.FolderStartIndex);

            CheckMailboxTable mailboxTable = new CheckMailboxTable(this);
            result |= mailboxTable.CheckUniqueId(context, needCorrect, sb, "MailboxSync", TableIncrementPid.MailboxStartIndex);

            // Its outcome does not change the returned result.
            mailboxTable.CheckDataMissing(context, needCorrect, sb);

            checkedMessage = sb.ToString();

            if (result)
            {
                AddCopyFiles(_currentFile);
            }

            return result;
        }

        public override bool Up()
        {
            string checkedMessage = string.Empty;
            bool result = false;
            var catalogFiles = GetCatalogFiles();
            foreach (var item in catalogFiles)
            {
                _currentFile = item;
                // Only Catalog.sqlite files are checked; CatalogEx.sqlite and other .sqlite files
                // are skipped.
                if (IsOldDbFile(item))
                {
                    using (ContextForUpgrade context = ContextForUpgrade.CreateContext(item))
                    {
                        // The context is disposed after each file, closing its connection before
                        // the next file is opened.
                        result |= Check(context, true, out checkedMessage);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reports that this step cannot be reversed.
        /// </summary>
        public override bool Down(ContextForUpgrade context)
        {
            return false;
        }
    }
}
