using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.SharePoint.Db.DbModel;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// A folder of a web (web catalog). PID is given by the application.
    /// </summary>
    [Table("ArcFolder")]
    public class ArcFolder : IKey, IKeyOper, ISetIncrementUniqueId
    {
        [Key]
        public long PID { get; set; }

        [Index]
        public Guid UniqueId { get; set; }

        public string Name { get; set; }

        public string ServerRelativeUrl { get; set; }

        public string DecodedServerRelativePath { get; set; }

        public Guid ParentFolderId { get; set; }

        public string ProgID { get; set; }

        public int ItemCount { get; set; }

        public bool Exists { get; set; }

        public bool IsWOPIEnabled { get; set; }

        public string WelcomePage { get; set; }

        public DateTime TimeCreated { get; set; }

        public DateTime TimeLastModified { get; set; }

        public long GetKeyHashCodeOfDb()
        {
            return this.PID;
        }

        public long GetKeyHashCodeOfServer()
        {
            return this.UniqueId.GetHashCode();
        }

        public void SetDbKeyByOldObj(IKeyOper oldObj)
        {
            this.PID = ((ArcFolder)oldObj).PID;
        }

        public void SetIncrementUniqueId(long incrementId)
        {
            this.PID = incrementId;
        }
    }
}
