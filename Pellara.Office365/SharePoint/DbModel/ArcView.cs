using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.SharePoint.Db.DbModel;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// A view of a list (list catalog). PID is given by the application.
    /// </summary>
    [Table("ArcView")]
    public class ArcView : IKey, IKeyOper, ISetIncrementUniqueId
    {
        [Key]
        public long PID { get; set; }

        [Index]
        public Guid Id { get; set; }

        public string Title { get; set; }

        public string ServerRelativeUrl { get; set; }

        public string DecodedServerRelativePath { get; set; }

        public string ViewType { get; set; }

        public string ViewQuery { get; set; }

        public string ViewData { get; set; }

        public string ViewJoins { get; set; }

        public string ViewProjectedFields { get; set; }

        /// <summary>
        /// The internal names of the view's fields, in order.
        /// </summary>
        public string ViewFields { get; set; }

        public string ViewFieldsSchemaXml { get; set; }

        public string HtmlSchemaXml { get; set; }

        public string ListViewXml { get; set; }

        public string BaseViewId { get; set; }

        public string ContentTypeId { get; set; }

        public long RowLimit { get; set; }

        public int Scope { get; set; }

        public int PageRenderType { get; set; }

        public string StyleId { get; set; }

        public string Toolbar { get; set; }

        public string ToolbarTemplateName { get; set; }

        public string Method { get; set; }

        public string Aggregations { get; set; }

        public string AggregationsStatus { get; set; }

        public string Formats { get; set; }

        public string ImageUrl { get; set; }

        public string JSLink { get; set; }

        public bool DefaultView { get; set; }

        public bool DefaultViewForContentType { get; set; }

        public bool MobileView { get; set; }

        public bool MobileDefaultView { get; set; }

        public bool EditorModified { get; set; }

        public bool Hidden { get; set; }

        public bool IncludeRootFolder { get; set; }

        public bool OrderedView { get; set; }

        public bool Paged { get; set; }

        public bool PersonalView { get; set; }

        public bool ReadOnlyView { get; set; }

        public bool RequiresClientIntegration { get; set; }

        public bool ModerationType { get; set; }

        public bool TabularView { get; set; }

        public bool Threaded { get; set; }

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
            this.PID = ((ArcView)oldObj).PID;
        }

        public void SetIncrementUniqueId(long incrementId)
        {
            this.PID = incrementId;
        }
    }
}
