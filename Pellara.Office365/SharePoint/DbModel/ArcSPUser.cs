/*
 * Maps SharePoint site users and their group, alert and identity links to four tables. ArcUser is
 * keyed directly by the server's Int32 user Id, so its database and server keys are the same
 * number. The link tables refer to users by that same UserId.
 */
namespace Pellara.Office365.SharePoint.DbModel
{
    using Pellara.Office365.SharePoint.Db.DbModel;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.ComponentModel.DataAnnotations;
    using System;

    [Table("ArcUser")]
    public class ArcUser : IKeyOper
    {
        public System.String Email { get; set; }

        public System.Boolean IsShareByEmailGuestUser { get; set; }

        public System.Boolean IsSiteAdmin { get; set; }

        [Key]
        public System.Int32 Id { get; set; }

        public System.Boolean IsHiddenInUI { get; set; }

        public System.String LoginName { get; set; }

        public System.String Title { get; set; }

        public System.Int32 PrincipalType { get; set; }

        /// <summary>
        /// Both key methods return Id, e.g. user 15 gives 15 on either side, so a stored row and a
        /// server user match whenever their Ids agree.
        /// </summary>
        public long GetKeyHashCodeOfDb()
        {
            return Id;
        }

        public long GetKeyHashCodeOfServer()
        {
            return Id;
        }

        /// <summary>
        /// Narrows the other object's database key back to int; for an ArcUser that value came from
        /// an int Id, so it round-trips unchanged.
        /// </summary>
        public void SetDbKeyByOldObj(IKeyOper oldObj)
        {
            this.Id = (int)oldObj.GetKeyHashCodeOfDb();
        }
    }

    [Table("ArcUserGroupCollection")]
    public class ArcUserGroupCollection
    {
        [Key]
        [Column(Order = 0)]
        public System.Int32 UserId { get; set; }

        [Key]
        [Column(Order = 1)]
        public System.Int32 GroupId { get; set; }
    }

    [Table("ArcUserAlertCollection")]
    public class ArcUserAlertCollection
    {
        [Key]
        [Column(Order = 0)]
        public System.Int32 UserId { get; set; }

        [Key]
        [Column(Order = 1)]
        public System.Guid AlertId { get; set; }
    }

    /// <summary>
    /// Holds one row per user, keyed by UserId alone, with the NameId and its issuer.
    /// </summary>
    [Table("ArcUserUserIdInfo")]
    public class ArcUserUserIdInfo
    {
        [Key]
        public int UserId { get; set; }

        public string NameId { get; set; }
        public string NameIdIssuer { get; set; }
    }
}
