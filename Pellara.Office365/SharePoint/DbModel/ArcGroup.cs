using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pellara.Office365.SharePoint.Db.DbModel;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// A SharePoint group of a site, keyed by its SharePoint id.
    /// </summary>
    [Table("ArcGroup")]
    public class ArcGroup : IKeyOper
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Id { get; set; }

        public string Title { get; set; }

        public string LoginName { get; set; }

        public string Description { get; set; }

        public string OwnerTitle { get; set; }

        public int PrincipalType { get; set; }

        public bool IsHiddenInUI { get; set; }

        public bool AllowMembersEditMembership { get; set; }

        public bool AllowRequestToJoinLeave { get; set; }

        public bool AutoAcceptRequestToJoinLeave { get; set; }

        public bool CanCurrentUserEditMembership { get; set; }

        public bool CanCurrentUserManageGroup { get; set; }

        public bool CanCurrentUserViewMembership { get; set; }

        public bool OnlyAllowMembersViewMembership { get; set; }

        public string RequestToJoinLeaveEmailSetting { get; set; }

        public long GetKeyHashCodeOfDb()
        {
            return this.Id;
        }

        public long GetKeyHashCodeOfServer()
        {
            return this.Id;
        }

        public void SetDbKeyByOldObj(IKeyOper oldObj)
        {
            this.Id = ((ArcGroup)oldObj).Id;
        }
    }
}
