using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel.Hidden
{
    /// <summary>
    /// One row per version event of a file; the ArcFileVersionEvent members are stored here as
    /// columns.
    /// </summary>
    [Table("ArcFileVersionEventItem")]
    public class ArcFileVersionEventItem:ArcFileVersionEvent
    {
        /// <summary>
        /// This is the file id which each version event associated to file.
        /// </summary>
        [Key]
        public Guid FileId { get; set; }
        /// <summary>
        /// Together with FileId this tells apart the several events of one file.
        /// </summary>
        [Key]
        public int FileVersionEventOrder { get; set; }
    }

    /// <summary>
    /// Holds the event data shared by each file version event; it has no table of its own.
    /// </summary>
    public class ArcFileVersionEvent
    {
        /// <summary>
        /// The name of the person who edit or share document.
        /// </summary>
        public string Editor { get; set; }

        /// <summary>
        /// The e-mail of the person who edit or share document.
        /// </summary>
        [Key]
        public string EditorEmail { get; set; }

        /// <summary>
        /// The person who sharing this document. corresponds to the Editor
        /// </summary>
        [Key]
        public string SharedByUserEmail { get; set; }

        /// <summary>
        /// The person who sharing with when someone is share this document.
        /// </summary>
        public string SharedWithUserEmails { get; set; }

        /// <summary>
        /// The time that this document has been changed or shared.
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// The event type on Visual kind.
        /// </summary>
        public int EventType { get; set; }
    }

    /// <summary>
    /// Email is the key, so there is one row per address whatever the name.
    /// </summary>
    public class ArcSharedWithUser
    {
        [Key]
        public string Email { get; set; }
        public string Name{ get; set; }
    }
}
