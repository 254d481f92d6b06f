using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.SharePoint.Db.DbModel;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// A field (site column or list column) of a web or a list. PID is given by the application.
    /// </summary>
    [Table("ArcField")]
    public class ArcField : IKey, IKeyOper, ISetIncrementUniqueId
    {
        [Key]
        public long PID { get; set; }

        [Index]
        public Guid Id { get; set; }

        public string Title { get; set; }

        public string InternalName { get; set; }

        public string StaticName { get; set; }

        public string EntityPropertyName { get; set; }

        public int FieldTypeKind { get; set; }

        public string TypeAsString { get; set; }

        public string TypeDisplayName { get; set; }

        public string TypeShortDescription { get; set; }

        public string SchemaXml { get; set; }

        public string SchemaXmlWithResourceTokens { get; set; }

        public string Scope { get; set; }

        public string Group { get; set; }

        public string Description { get; set; }

        public string Direction { get; set; }

        public string JSLink { get; set; }

        public string DefaultValue { get; set; }

        public string DefaultFormula { get; set; }

        public string ValidationFormula { get; set; }

        public string ValidationMessage { get; set; }

        public string CustomFormatter { get; set; }

        public Guid ClientSideComponentId { get; set; }

        public string ClientSideComponentProperties { get; set; }

        public int ShowInFiltersPane { get; set; }

        public bool Indexed { get; set; }

        public bool AutoIndexed { get; set; }

        public bool NoCrawl { get; set; }

        public bool PinnedToFiltersPane { get; set; }

        public bool ReadOnlyField { get; set; }

        public bool Required { get; set; }

        public bool Sortable { get; set; }

        public bool Filterable { get; set; }

        public bool Sealed { get; set; }

        public bool Hidden { get; set; }

        public bool FromBaseType { get; set; }

        public bool CanBeDeleted { get; set; }

        public bool EnforceUniqueValues { get; set; }

        public long GetKeyHashCodeOfDb()
        {
            return this.PID;
        }

        public long GetKeyHashCodeOfServer()
        {
            return this.Id.GetHashCode();
        }

        public void SetDbKeyByOldObj(IKeyOper oldObj)
        {
            this.PID = ((ArcField)oldObj).PID;
        }

        public void SetIncrementUniqueId(long incrementId)
        {
            this.PID = incrementId;
        }
    }
}
