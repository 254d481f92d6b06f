using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// A field link of a content type. It has no table of its own: ArcContentTypeFieldLinkCollection
    /// stores it with the content type it belongs to.
    /// </summary>
    public class ArcFieldLink
    {
        [Key]
        [Column(Order = 1)]
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public bool Hidden { get; set; }

        public bool ReadOnly { get; set; }

        public bool Required { get; set; }

        public bool ShowInDisplayForm { get; set; }

        public int OrderN { get; set; }
    }
}
