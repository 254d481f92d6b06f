/*
 * Checks that every mailbox address used in the foldersync table also has a row in mailboxsync,
 * within an upgrade context. CheckDataMissing collects the distinct addresses from each table as
 * string sets. It then removes from the folder set every address that mailboxsync has. Any address
 * left over is written to the caller's StringBuilder and to the error log. CorrectMailbox can
 * rebuild such rows from the live Exchange mailbox list, so EwsServiceAdapter and AdminInfo must
 * be set before it runs.
 */
using Pellara.Office365.Exchange.Data;
using Pellara.Office365.Data.Account;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.StorageAccess.MountSession.EF;
using Pellara.Office365.Exchange.StorageAccess.MountSession.EF.Data;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Text;

namespace Pellara.Office365.Exchange.StorageAccess.MountSession.Upgrade
{
    /// <summary>
    /// Checker for the mailbox table; it only overrides the unique-id and missing-data checks of
    /// CheckTable.
    /// </summary>
    class CheckMailboxTable : CheckTable
    {
        /// <summary>
        /// Used only by CorrectMailbox to list live mailboxes and to bind their root folder; it
        /// must be set before that runs.
        /// </summary>
        public IEwsServiceAdapter<IJobProgress> EwsServiceAdapter { get; set; }
        /// <summary>
        /// Supplies the admin user name and password for the live mailbox lookup, and the identity
        /// for GetExchangeService.
        /// </summary>
        public OrganizationAdminInfo AdminInfo { get; set; }

        internal CheckMailboxTable(DbVersion version)
            :base(version)
        {

        }
        /// <summary>
        /// Every argument is ignored, so callers get false for any table name and start index, and
        /// nothing is written to sb.
        /// </summary>
        public override bool CheckUniqueId(ContextForUpgrade context, bool needCorrect, StringBuilder sb, string tableName, long tableStartIndex)
        {
            // no unique id in mailbox table
            return false;
        }
        /// <summary>
        /// Example: foldersync has addresses a, b and c, and mailboxsync has b and d; b is removed,
        /// d is ignored, and "[a,c]" is reported. The sets use the default case-sensitive string
        /// comparison, so "A@x" and "a@x" count as different mailboxes.
        /// </summary>
        public override void CheckDataMissing(ContextForUpgrade context, bool needCorrect, StringBuilder sb)
        {
            string sql = "select distinct mailboxaddress from foldersync";
            var mailboxesInFolder = GetMailboxHash(context, sql);
            sql = "select mailaddress from mailboxsync";
            var mailboxInMailboxAll = GetMailboxHash(context, sql);
            // After this loop the set holds only the addresses that appear in foldersync and not
            // in mailboxsync.
            foreach (var mail in mailboxInMailboxAll)
            {
                if (mailboxesInFolder.Contains(mail))
                {
                    mailboxesInFolder.Remove(mail);
                }
            }
            if (mailboxesInFolder.Count>0)
            {
                // Addresses are joined with a bare comma and no spaces; the order follows the
                // set's enumeration.
                string error = string.Format("the following mailbox [{0}] is in folder table, not in mailbox table.", string.Join(",", mailboxesInFolder));
                sb.AppendLine(error);
                LogFactory.LogInstance.WriteLog (LogLevel.Error, error);
            }
        }

        /// <summary>
        /// Does nothing unless needCorrect is true. Each address in mailboxesInFolder is either
        /// reported as not found live, or gets a new mailboxsync row built from the live mailbox
        /// data.
        /// </summary>
        private void CorrectMailbox(HashSet<string> mailboxesInFolder, ContextForUpgrade context, bool needCorrect, StringBuilder sb)
        {
            if (needCorrect)
            {
                string error = string.Empty;
                // Fetches the live mailbox list with the admin credentials; whether public folders
                // are included follows CloudConfig.EnablePublicFolder.
                var mailboxFromLive=EwsServiceAdapter.GetAllMailboxes(AdminInfo.UserName, AdminInfo.UserPassword, null, CloudConfig.Instance.EnablePublicFolder, false, false);
                var liveMailboxsDict=new  Dictionary<string, IMailboxDataSync>();
                foreach (var mail in mailboxFromLive)
                {
                    // Dictionary.Add throws ArgumentException if two live mailboxes share a
                    // MailAddress. Lookups are case-sensitive, so an address stored with a
                    // different case is treated as not found.
                    liveMailboxsDict.Add(mail.MailAddress, mail);
                }
                foreach(var mailbox in mailboxesInFolder)
                {
                    if(!liveMailboxsDict.ContainsKey(mailbox))
                    {
                        error = string.Format("the mailbox [{0}] is in mailbox table, not in folder table and cannot correct the data.", mailbox);
                        sb.AppendLine(error);
                        LogFactory.LogInstance.WriteLog(LogLevel.Error, error);
                    }
                    else
                    {
                        var mailinfo=liveMailboxsDict[mailbox];
                        // The return value is discarded. FolderBind on the next line takes no
                        // mailbox argument, so it relies on the adapter state that this call
                        // leaves, and the two calls must stay in this order.
                        this.EwsServiceAdapter.GetExchangeService(mailbox, this.AdminInfo);
                        // The MsgFolderRoot UniqueId becomes the RootFolderId written to the new
                        // mailboxsync row.
                        mailinfo.RootFolderId = EwsServiceAdapter.FolderBind(WellKnownFolderName.MsgFolderRoot).Id.UniqueId;
                        string sqlfolderall = "select * from foldersync where mailboxaddress = @mailboxaddress";
                        List<IFolderDataSync> list = new List<IFolderDataSync>(0);
                        using (SQLiteCommand command = context.NewCommand(sqlfolderall))
                        {
                            command.Parameters.AddWithValue("@mailboxaddress", mailbox);
                            using (SQLiteDataReader reader = command.ExecuteReader()){
                                while (reader.Read())
                                {
                                    // NULL columns become empty strings, or 0 for the count and
                                    // UniqueId columns, so the model never carries DBNull.
                                    var foldersync = new FolderSyncModel
                                    {
                                        ChangeKey = Convert.IsDBNull(reader["ChangeKey"])?string.Empty:reader["ChangeKey"].ToString(),
                                ChildFolderCount = Convert.IsDBNull(reader["ChildFolderCount"])?0:Convert.ToInt32(reader["ChildFolderCount"]),
                                ChildItemCount = Convert.IsDBNull(reader["ChildItemCount"])?0:Convert.ToInt32(reader["ChildItemCount"]),
                                DisplayName = Convert.IsDBNull(reader["DisplayName"])?string.Empty:reader["DisplayName"].ToString(),
                                FolderId = Convert.IsDBNull(reader["FolderId"])?string.Empty:reader["FolderId"].ToString(),
                                FolderType = Convert.IsDBNull(reader["FolderType"])?string.Empty:reader["FolderType"].ToString(),
                                Location = Convert.IsDBNull(reader["Location"])?string.Empty:reader["Location"].ToString(),
                                MailboxAddress = Convert.IsDBNull(reader["MailboxAddress"])?string.Empty:reader["MailboxAddress"].ToString(),
                                MailboxId = Convert.IsDBNull(reader["MailboxId"])?string.Empty:reader["MailboxId"].ToString(),
                                OtherProperties = Convert.IsDBNull(reader["OtherProperties"])?string.Empty:reader["OtherProperties"].ToString(),
                                ParentFolderId = Convert.IsDBNull(reader["ParentFolderId"])?string.Empty:reader["ParentFolderId"].ToString(),
                                SyncStatus = Convert.IsDBNull(reader["SyncStatus"])?string.Empty:reader["SyncStatus"].ToString(),
                                TempColumn1 = Convert.IsDBNull(reader["TempColumn1"])?string.Empty:reader["TempColumn1"].ToString(),
                                TempColumn2 = Convert.IsDBNull(reader["TempColumn2"])?string.Empty:reader["TempColumn2"].ToString(),
                                WellknowName = Convert.IsDBNull(reader["WellknowName"])?string.Empty:reader["WellknowName"].ToString(),
                                UniqueId = Convert.IsDBNull(reader["UniqueId"])?0:Convert.ToInt64(reader["UniqueId"])
                            };
                                    // Only folders whose FolderId has more than five characters
                                    // are kept; rows with a NULL FolderId have length 0 and are
                                    // dropped.
                                    if (foldersync.FolderId.Length > 5)
                                    {
                                        list.Add(foldersync);
                                    }
                                }
                            }
                        }
                        // keys and values are parallel arrays: values[i] is bound to the parameter
                        // "@" + keys[i], so the two must keep the same order and length.
                        string[] keys={"DisplayName", "FolderTree", "MailAddress", "MailboxSize", "Name", "OtherProperties", "RootFolderId", "SyncStatus", "TotalItemCount", "UniqueId","Id"};
                        string[] values={mailinfo.DisplayName,mailinfo.FolderTreeEx,mailinfo.MailAddress,mailinfo.MailboxSize.ToString (),mailinfo.Name, mailinfo.OtherProperties,mailinfo.RootFolderId,mailinfo.SyncStatus,mailinfo.TotalItemCount.ToString (),mailinfo.UniqueId.ToString (),mailinfo.Id};
                        // Produces "insert into mailboxsync(DisplayName,FolderTree,...,Id)
                        // values(@DisplayName,@FolderTree,...,@Id)".
                        string insertsql = string.Format("insert into mailboxsync({0}) values(@{1})", string.Join(",", keys), string.Join(",@", keys));
                        using (SQLiteCommand command = context.NewCommand(insertsql))
                        {
                            for (int index = 0; index < keys.Length; index++)
                            {
                                // Null strings are stored as empty strings. Numeric fields were
                                // turned into strings above and are bound as text.
                                command.Parameters.AddWithValue("@" + keys[index], values[index] ?? string.Empty);
                            }
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads only the first column of each row. NULLs are skipped and duplicates collapse, so
        /// the result holds each distinct non-null address once.
        /// </summary>
        private HashSet<string> GetMailboxHash(ContextForUpgrade context, string sql)
        {
            using (SQLiteDataReader reader = context.ExecuteSqlQuery(sql))
            {
                var mailboxSet = new HashSet<string>();
                while (reader.Read())
                {
                    object mailAddress = reader[0];
                    if(!Convert.IsDBNull(mailAddress))
                    {
                        mailboxSet.Add(mailAddress.ToString());
                    }
                }
                return mailboxSet;
            }
        }

    }
}
