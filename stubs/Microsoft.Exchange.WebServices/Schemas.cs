// Stand-in for the EWS Managed API: the schemas, one PropertyDefinition per item property the project asks for
// (with the .NET type of its value). A derived schema has its parent's properties too (EmailMessageSchema.Subject
// is ItemSchema.Subject); a property that two kinds of item share is one definition (PostItemSchema.Sender is
// EmailMessageSchema.Sender), as in the real schemas.
using System;

namespace Microsoft.Exchange.WebServices.Data
{
    public class ItemSchema
    {
        internal ItemSchema()
        {
        }

        /// <summary>The item's id; Item.Id reads it.</summary>
        internal static readonly PropertyDefinition Id = new PropertyDefinition("Id", typeof(ItemId));

        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject", typeof(string));
        public static readonly PropertyDefinition DateTimeCreated = new PropertyDefinition("DateTimeCreated", typeof(DateTime));
        public static readonly PropertyDefinition ParentFolderId = new PropertyDefinition("ParentFolderId", typeof(FolderId));
        public static readonly PropertyDefinition ItemClass = new PropertyDefinition("ItemClass", typeof(string));
        public static readonly PropertyDefinition Size = new PropertyDefinition("Size", typeof(int));
        public static readonly PropertyDefinition DateTimeSent = new PropertyDefinition("DateTimeSent", typeof(DateTime));
        public static readonly PropertyDefinition DateTimeReceived = new PropertyDefinition("DateTimeReceived", typeof(DateTime));
        public static readonly PropertyDefinition HasAttachments = new PropertyDefinition("HasAttachments", typeof(bool));
        public static readonly PropertyDefinition Importance = new PropertyDefinition("Importance", typeof(Importance));
        public static readonly PropertyDefinition DisplayTo = new PropertyDefinition("DisplayTo", typeof(string));
        public static readonly PropertyDefinition Body = new PropertyDefinition("Body", typeof(MessageBody));
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition("MimeContent", typeof(MimeContent));
    }

    public class EmailMessageSchema : ItemSchema
    {
        internal EmailMessageSchema()
        {
        }

        public static readonly PropertyDefinition Sender = new PropertyDefinition("Sender", typeof(EmailAddress));
        public static readonly PropertyDefinition From = new PropertyDefinition("From", typeof(EmailAddress));
        public static readonly PropertyDefinition ToRecipients = new PropertyDefinition("ToRecipients", typeof(EmailAddressCollection));
        public static readonly PropertyDefinition IsRead = new PropertyDefinition("IsRead", typeof(bool));
    }

    public class PostItemSchema : ItemSchema
    {
        internal PostItemSchema()
        {
        }

        public static readonly PropertyDefinition Sender = EmailMessageSchema.Sender;
        public static readonly PropertyDefinition From = EmailMessageSchema.From;
        public static readonly PropertyDefinition IsRead = EmailMessageSchema.IsRead;
    }

    public class ContactSchema : ItemSchema
    {
        internal ContactSchema()
        {
        }

        public static readonly PropertyDefinition DisplayName = new PropertyDefinition("DisplayName", typeof(string));
        public static readonly PropertyDefinition CompanyName = new PropertyDefinition("CompanyName", typeof(string));
        public static readonly PropertyDefinition JobTitle = new PropertyDefinition("JobTitle", typeof(string));
    }

    public class ContactGroupSchema : ItemSchema
    {
        internal ContactGroupSchema()
        {
        }

        public static readonly PropertyDefinition DisplayName = ContactSchema.DisplayName;
    }

    public class TaskSchema : ItemSchema
    {
        internal TaskSchema()
        {
        }

        public static readonly PropertyDefinition StartDate = new PropertyDefinition("StartDate", typeof(DateTime?));
        public static readonly PropertyDefinition DueDate = new PropertyDefinition("DueDate", typeof(DateTime?));
        public static readonly PropertyDefinition Status = new PropertyDefinition("Status", typeof(TaskStatus));
        public static readonly PropertyDefinition Owner = new PropertyDefinition("Owner", typeof(string));
    }

    public class AppointmentSchema : ItemSchema
    {
        internal AppointmentSchema()
        {
        }

        public static readonly PropertyDefinition Start = new PropertyDefinition("Start", typeof(DateTime));
        public static readonly PropertyDefinition End = new PropertyDefinition("End", typeof(DateTime));
        public static readonly PropertyDefinition Location = new PropertyDefinition("Location", typeof(string));
        public static readonly PropertyDefinition Organizer = new PropertyDefinition("Organizer", typeof(EmailAddress));
    }
}
