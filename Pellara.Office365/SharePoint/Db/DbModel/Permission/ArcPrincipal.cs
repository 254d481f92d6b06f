/*
 * Entity Framework table mapping for a SharePoint principal, with PrincipalPId as the primary key
 * and the Id and PrincipalType columns indexed separately from it.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Pellara.Office365.SharePoint.Db.DbModel.Permission
{
    [Table("ArcPrincipal")]
    public class ArcPrincipal
    {
        [Key]
        public Int32 PrincipalPId { get; set; }
        [Index]
        [Column(Order = 1)]
        public Int32 Id { get; set; }
        public Boolean IsHiddenInUI { get; set; }
        public String LoginName { get; set; }
        public String Title { get; set; }
        [Index]
        [Column(Order = 2)]
        public Int32 PrincipalType { get; set; }
    }
}
