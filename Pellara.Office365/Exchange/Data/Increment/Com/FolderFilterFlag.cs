/*
 * Bit flags that choose which mailbox folders a backup covers. Each exclude value is its own bit
 * from 1 to 16384, and the two include bits sit far above them, so values combine with bitwise OR;
 * for example, Exclude_Calendar | Exclude_Drafts = 1 + 32 = 33.
 */
using System;

namespace Pellara.Office365.Exchange.Data.Increment.Com
{
    [Flags]
    public enum FolderFilterFlag
    {
        /// <summary>
        /// Because this value is zero, HasFlag reports it as set on every value, so test it with
        /// equality instead.
        /// </summary>
        OFFICE365_BACKUP_FILTER_Protect_All = 0,
        OFFICE365_BACKUP_FILTER_Exclude_Calendar = 1,
        OFFICE365_BACKUP_FILTER_Exclude_Clutter = 2,
        OFFICE365_BACKUP_FILTER_Exclude_Contacts = 4,
        OFFICE365_BACKUP_FILTER_Exclude_ConversationHistory = 8,
        OFFICE365_BACKUP_FILTER_Exclude_DeletedItems = 16,
        OFFICE365_BACKUP_FILTER_Exclude_Drafts = 32,
        OFFICE365_BACKUP_FILTER_Exclude_Inbox = 64,
        OFFICE365_BACKUP_FILTER_Exclude_Journal = 128,
        OFFICE365_BACKUP_FILTER_Exclude_JunkEmail = 256,
        OFFICE365_BACKUP_FILTER_Exclude_Notes = 512,
        OFFICE365_BACKUP_FILTER_Exclude_Outbox = 1024,
        OFFICE365_BACKUP_FILTER_Exclude_SentItems = 2048,
        OFFICE365_BACKUP_FILTER_Exclude_SyncIssues = 4096,
        OFFICE365_BACKUP_FILTER_Exclude_Tasks = 8192,
        OFFICE365_BACKUP_FILTER_Exclude_TeamsMessges = 16384,
        OFFICE365_BACKUP_FILTER_Include_RecoveryItems = 536870912,
        OFFICE365_BACKUP_FILTER_Include_Archive = 268435456
    }
}
