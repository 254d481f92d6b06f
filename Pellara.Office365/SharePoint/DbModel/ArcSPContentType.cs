/*
 * Maps SharePoint content types and their field and field-link memberships to three tables through
 * Entity Framework data annotations. ArcContentType stores a database Int64 PID next to the
 * server's string ContentTypeId, and its key methods expose both so a stored row and a freshly
 * fetched server object can be matched. The field-link table builds both of its keys by hashing a
 * "parent_child" string and takes the parent PID from an older row when a server object replaces
 * it. Within these classes, PID is written only by SetIncrementUniqueId and SetDbKeyByOldObj.
 */
namespace Pellara.Office365.SharePoint.DbModel
{
    using Pellara.Office365.Exchange.DbUtil;
    using Pellara.Office365.SharePoint.Db.DbModel;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.ComponentModel.DataAnnotations;

    [Table("ArcContentType")]
    public class ArcContentType : IKey, IKeyOper, ISetIncrementUniqueId
    {
        [Key]
        public System.Int64 PID { get; set; }
        public System.Boolean Sealed { get; set; }
        public System.String Scope { get; set; }
        public System.String SchemaXmlWithResourceTokens { get; set; }
        public System.String SchemaXml { get; set; }
        public System.Boolean ReadOnly { get; set; }
        public System.String ParentContentTypeId { get; set; }
        public System.String NewFormUrl { get; set; }
        public System.String NewFormTemplateName { get; set; }
        public System.String Name { get; set; }
        public System.String MobileNewFormUrl { get; set; }
        public System.String MobileEditFormUrl { get; set; }
        public System.String MobileDisplayFormUrl { get; set; }
        public System.String JSLink { get; set; }
        public System.String StringId { get; set; }
        /// <summary>
        /// Indexed; this is the server-side identity that GetKeyHashCodeOfServer hashes.
        /// </summary>
        [Index]
        public System.String ContentTypeId { get; set; }
        public System.String Group { get; set; }
        public System.String FieldCollectionSchameXml { get; set; }
        public System.String EditFormUrl { get; set; }
        public System.String EditFormTemplateName { get; set; }
        public System.String DocumentTemplateUrl { get; set; }
        public System.String DocumentTemplate { get; set; }
        public System.String DisplayFormUrl { get; set; }
        public System.String DisplayFormTemplateName { get; set; }
        public System.String Description { get; set; }
        public System.Boolean Hidden { get; set; }

        /// <summary>
        /// The database-side key is the PID itself, so two rows give the same value here only when
        /// they share a PID.
        /// </summary>
        public long GetKeyHashCodeOfDb()
        {
            return this.PID;
        }

        /// <summary>
        /// The server-side key is the string hash of ContentTypeId widened to long, so it stays
        /// within Int32 range; a null ContentTypeId throws NullReferenceException here.
        /// </summary>
        public long GetKeyHashCodeOfServer()
        {
            return this.ContentTypeId.GetHashCode();
        }

        /// <summary>
        /// Adopts the database key of a previously stored row by asking that row for
        /// GetKeyHashCodeOfDb; for an ArcContentType that is its PID, so the replacement keeps the
        /// same row identity.
        /// </summary>
        public void SetDbKeyByOldObj(IKeyOper oldObj)
        {
            this.PID = oldObj.GetKeyHashCodeOfDb();
        }

        /// <summary>
        /// Sets PID from a counter value supplied by the caller, e.g. 42 makes both PID and
        /// GetKeyHashCodeOfDb return 42.
        /// </summary>
        public void SetIncrementUniqueId(long incrementId)
        {
            this.PID = incrementId;
        }
    }

    /// <summary>
    /// Join rows between a content type and its fields, keyed by the pair (ContentTypePId,
    /// FieldPId) in that column order; ContentTypeId and FieldId carry the server identities but
    /// are not part of the key.
    /// </summary>
    [Table("ArcContentTypeFieldCollection")]
    public class ArcContentTypeFieldCollection
    {
        [Key]
        [Column(Order = 0)]
        public System.Int32 ContentTypePId { get; set; }

        public string ContentTypeId { get; set; }

        [Key]
        [Column(Order = 1)]
        public System.Int32 FieldPId { get; set; }

        public System.Guid FieldId { get; set; }
    }

    /// <summary>
    /// Only ContentTypePId is declared as a key column here; the link's own columns, including the
    /// Id used in both key hashes, come from ArcFieldLink.
    /// </summary>
    [Table("ArcContentTypeFieldLinkCollection")]
    public class ArcContentTypeFieldLinkCollection : ArcFieldLink, IKeyOper
    {
        [Key]
        [Column(Order = 0)]
        public System.Int64 ContentTypePId { get; set; }

        public string ContentTypeId { get; set; }

        /// <summary>
        /// Hashes "{ContentTypePId}_{Id}", e.g. ContentTypePId 7 gives "7_" followed by the link
        /// Id; the underscore keeps pairs such as (1, 23) and (12, 3) from producing the same
        /// string.
        /// </summary>
        public long GetKeyHashCodeOfDb()
        {
            return string.Format("{0}_{1}", this.ContentTypePId, this.Id).GetHashCode();
        }

        public long GetKeyHashCodeOfServer()
        {
            return string.Format("{0}_{1}", this.ContentTypeId, this.Id).GetHashCode();
        }

        /// <summary>
        /// Copies only the parent ContentTypePId from the older row; the as cast yields null for
        /// any other IKeyOper type, and the next line then throws.
        /// </summary>
        public void SetDbKeyByOldObj(IKeyOper oldObj)
        {
            var parentKeyObj = oldObj as ArcContentTypeFieldLinkCollection;
            this.ContentTypePId = parentKeyObj.ContentTypePId;
        }
    }
}
