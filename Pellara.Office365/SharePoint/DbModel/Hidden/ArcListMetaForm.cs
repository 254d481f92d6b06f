using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel.Hidden
{
    /// <summary>
    ///  This scheme object implemented the DispFormUrl Collection belongs to list, every instance of scheme object represent the list and DispFormUrl relation and distinguish form type of list, which definted the keys need to popup when create new view for list.
    ///  This form view alllows end user to interact with information in the current list view,the folders,rows, objects within the list or to view and edit existing list item information.
    /// </summary>
    [Table("ArcListFormCollection")]
    public class ArcListFormCollection
    {
        /// <summary>
        /// The identity of current listitem object which is related to other list object.
        /// </summary>
        [Key]
        public Guid ListId { get; set; }

        /// <summary>
        /// The refer form identity of current listitem object object which knocked out of this form. at the same time current listitem object which is related to other list object.
        /// </summary>
        [Key]
        public Guid FormId { get; set; }
    }

    /// <summary>
    /// One row per form, keyed by Id. Lists reach forms only through ArcListFormCollection, whose
    /// FormId matches this Id, so one form row can be linked to several lists. FormType is kept as
    /// a raw int.
    /// </summary>
    [Table("ArcForm")]
    public class ArcForm
    {
        /// <summary>
        /// The identity of current listitem object which is related to other list object.
        /// </summary>
        [Key]
        public Guid Id { get; set; }
 
        /// <summary>
        /// The path of display form which will be rendered as Html page.
        /// </summary>
        public string DecodedResourcePath { get; set; }

        /// <summary>
        /// Gets the root relative URL of the list Item.
        /// </summary>
        public string ServerRelativeUrl { get; set; }

        /// <summary>
        /// Gets the form type for SharePoint list item.
        /// </summary>
        public int FormType { get; set; }        
    }
}
