/*
 * Group kinds, and mailbox kinds numbered 0 to 6 with later names as aliases; because aliases
 * share values, converting 4 to a name may give GroupMailbox, Group or Office365Group.
 */
namespace Pellara.Office365.Exchange.Data.Mail
{
    public enum Office365GroupType
    {
        Distribution = 0,
        EmailEnabledSecurity = 1,
        Microsoft365 = 2,
        Security = 3
    }

    public enum Office365MailboxType
    {
        User = 0,
        UserAchive = 1,
        PublicFolder = 2,
        GroupMember = 3,
        GroupMailbox = 4,
        RoomMailbox = 5,
        EquipmentMailbox = 6,
        Mailbox = User,
        Archive = UserAchive,
        Public = PublicFolder,
        Group = GroupMailbox, Office365Group = GroupMailbox,
        Room = RoomMailbox,
        Equipment = EquipmentMailbox,
    }
}
