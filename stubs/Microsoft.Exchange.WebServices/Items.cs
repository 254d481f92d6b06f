// Stand-in for the EWS Managed API: items and folders as the service returns them. An object holds the
// properties that were loaded (a schema property, or an extended property by its definition); reading a typed
// property that was not loaded throws ServiceObjectPropertyException, and TryGetProperty answers false for it,
// as in the real API. The stand-in service fills them (the internal members).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class ServiceObject
    {
        private readonly Dictionary<PropertyDefinition, object> _properties = new Dictionary<PropertyDefinition, object>();
        private readonly ExtendedPropertyCollection _extendedProperties = new ExtendedPropertyCollection();

        internal ServiceObject()
        {
        }

        internal ServiceObject(ExchangeService service)
        {
            if (service == null) throw new ArgumentNullException("service");
            Service = service;
        }

        /// <summary>The service the object was bound with or made for.</summary>
        public ExchangeService Service { get; internal set; }

        internal ExtendedPropertyCollection ExtendedPropertyBag
        {
            get { return _extendedProperties; }
        }

        internal void SetProperty(PropertyDefinition property, object value)
        {
            _properties[property] = value;
        }

        internal T GetLoadedProperty<T>(PropertyDefinition property)
        {
            object value;
            if (!_properties.TryGetValue(property, out value))
            {
                throw new ServiceObjectPropertyException("You must load or assign this property before you can read its value.", property);
            }
            return value == null ? default(T) : (T)value;
        }

        /// <summary>
        /// The value of a loaded property, as T: false when it was not loaded; ArgumentException when its type does
        /// not fit T.
        /// </summary>
        public bool TryGetProperty<T>(PropertyDefinitionBase propertyDefinition, out T propertyValue)
        {
            if (propertyDefinition == null) throw new ArgumentNullException("propertyDefinition");
            object value;
            bool found;
            var extended = propertyDefinition as ExtendedPropertyDefinition;
            if (extended != null) found = _extendedProperties.TryGetValue(extended, out value);
            else found = _properties.TryGetValue((PropertyDefinition)propertyDefinition, out value);
            if (!found)
            {
                propertyValue = default(T);
                return false;
            }
            if (value == null)
            {
                propertyValue = default(T);
                return true;
            }
            if (!(value is T))
            {
                throw new ArgumentException(string.Format("Property definition type '{0}' and type parameter '{1}' aren't compatible.",
                    propertyDefinition.Type, typeof(T)));
            }
            propertyValue = (T)value;
            return true;
        }
    }

    public class Item : ServiceObject
    {
        internal Item()
        {
        }

        internal Item(ExchangeService service) : base(service)
        {
        }

        /// <summary>Binds the item of the id (with its class, subject, parent folder and MIME content).</summary>
        public static Item Bind(ExchangeService service, ItemId id)
        {
            StandInMailbox mailbox = StandInMailbox.OpenHolding(service, id.UniqueId, ServiceError.ErrorItemNotFound);
            StandInItem data = mailbox.Items.FirstOrDefault(m => m.Id == id.UniqueId);
            if (data == null)
            {
                throw new ServiceResponseException(new ServiceResponse(ServiceError.ErrorItemNotFound, "The specified object was not found in the store."));
            }
            var item = new Item(service);
            item.SetProperty(ItemSchema.Id, new ItemId(data.Id));
            item.SetProperty(ItemSchema.ParentFolderId, new FolderId(data.FolderId));
            item.SetProperty(ItemSchema.ItemClass, data.ItemClass);
            item.SetProperty(ItemSchema.Subject, data.Subject);
            item.SetProperty(ItemSchema.MimeContent, new MimeContent("utf-8", Encoding.UTF8.GetBytes(data.MimeContent ?? string.Empty)));
            return item;
        }

        public ItemId Id
        {
            get { return GetLoadedProperty<ItemId>(ItemSchema.Id); }
        }

        public string ItemClass
        {
            get { return GetLoadedProperty<string>(ItemSchema.ItemClass); }
            set { SetProperty(ItemSchema.ItemClass, value); }
        }

        public string Subject
        {
            get { return GetLoadedProperty<string>(ItemSchema.Subject); }
            set { SetProperty(ItemSchema.Subject, value); }
        }

        public MimeContent MimeContent
        {
            get { return GetLoadedProperty<MimeContent>(ItemSchema.MimeContent); }
            set { SetProperty(ItemSchema.MimeContent, value); }
        }

        public MessageBody Body
        {
            get { return GetLoadedProperty<MessageBody>(ItemSchema.Body); }
        }

        public bool HasAttachments
        {
            get { return GetLoadedProperty<bool>(ItemSchema.HasAttachments); }
        }

        public ExtendedPropertyCollection ExtendedProperties
        {
            get { return ExtendedPropertyBag; }
        }

        /// <summary>Creates the new item in the folder from its MIME content (its class, IPM.Note unless set); it gets its id.</summary>
        public void Save(FolderId parentFolderId)
        {
            MimeContent mime;
            if (!TryGetProperty(ItemSchema.MimeContent, out mime) || mime == null || mime.Content == null)
            {
                throw new ServiceResponseException(new ServiceResponse(ServiceError.ErrorMimeContentInvalid, "The MIME content is invalid."));
            }
            StandInMailbox mailbox = StandInMailbox.OpenHolding(Service, parentFolderId.UniqueId, ServiceError.ErrorParentFolderNotFound);
            if (!mailbox.Folders.Any(m => m.Id == parentFolderId.UniqueId))
            {
                throw new ServiceResponseException(new ServiceResponse(ServiceError.ErrorParentFolderNotFound, "The parent folder could not be found."));
            }
            string text = mime.ToString();
            string itemClass;
            var data = new StandInItem
            {
                Id = StandInMailbox.NewId("AAMkAD"),
                FolderId = parentFolderId.UniqueId,
                ItemClass = TryGetProperty(ItemSchema.ItemClass, out itemClass) && !string.IsNullOrEmpty(itemClass) ? itemClass : "IPM.Note",
                Subject = GetMimeHeader(text, "Subject"),
                MimeContent = text,
            };
            mailbox.Items.Add(data);
            mailbox.Save();
            SetProperty(ItemSchema.Id, new ItemId(data.Id));
            SetProperty(ItemSchema.ParentFolderId, new FolderId(data.FolderId));
        }

        public void Delete(DeleteMode deleteMode)
        {
            StandInMailbox mailbox = StandInMailbox.OpenHolding(Service, Id.UniqueId, ServiceError.ErrorItemNotFound);
            mailbox.Items.RemoveAll(m => m.Id == Id.UniqueId);
            mailbox.Save();
        }

        /// <summary>The value of a header of the MIME text (before its first empty line); empty when it has none.</summary>
        private static string GetMimeHeader(string mime, string name)
        {
            foreach (string line in mime.Split('\n'))
            {
                string text = line.TrimEnd('\r');
                if (text.Length == 0) break;
                if (text.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)) return text.Substring(name.Length + 1).Trim();
            }
            return string.Empty;
        }
    }

    /// <summary>A new e-mail message (an item of any class made from its MIME content).</summary>
    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService service) : base(service)
        {
        }
    }

    public class Contact : Item
    {
        internal Contact()
        {
        }
    }

    public class Folder : ServiceObject
    {
        public Folder(ExchangeService service) : base(service)
        {
        }

        public static Folder Bind(ExchangeService service, WellKnownFolderName name)
        {
            StandInMailbox mailbox = name == WellKnownFolderName.PublicFoldersRoot ? StandInMailbox.OpenPublicFolders(service) : StandInMailbox.Open(service);
            return FromStandIn(service, mailbox.GetFolder(name));
        }

        public static Folder Bind(ExchangeService service, FolderId id)
        {
            StandInMailbox mailbox = StandInMailbox.OpenHolding(service, id.UniqueId, ServiceError.ErrorFolderNotFound);
            return FromStandIn(service, mailbox.Folders.First(m => m.Id == id.UniqueId));
        }

        public FolderId Id
        {
            get { return GetLoadedProperty<FolderId>(FolderSchema.Id); }
        }

        public string DisplayName
        {
            get { return GetLoadedProperty<string>(FolderSchema.DisplayName); }
            set { SetProperty(FolderSchema.DisplayName, value); }
        }

        public string FolderClass
        {
            get { return GetLoadedProperty<string>(FolderSchema.FolderClass); }
            set { SetProperty(FolderSchema.FolderClass, value); }
        }

        /// <summary>Creates the new folder under the parent folder; it gets its id. A child of that name must not exist (ErrorFolderExists).</summary>
        public void Save(FolderId parentFolderId)
        {
            string name;
            if (!TryGetProperty(FolderSchema.DisplayName, out name) || string.IsNullOrEmpty(name))
            {
                throw new ServiceResponseException(new ServiceResponse(ServiceError.ErrorInvalidName, "The folder name is invalid."));
            }
            StandInMailbox mailbox = StandInMailbox.OpenHolding(Service, parentFolderId.UniqueId, ServiceError.ErrorParentFolderNotFound);
            if (mailbox.Folders.Any(m => m.ParentId == parentFolderId.UniqueId && string.Equals(m.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ServiceResponseException(new ServiceResponse(ServiceError.ErrorFolderExists, "A folder with the specified name already exists."));
            }
            string folderClass;
            var data = new StandInFolder
            {
                Id = StandInMailbox.NewId("AQMkAD"),
                ParentId = parentFolderId.UniqueId,
                DisplayName = name,
                FolderClass = TryGetProperty(FolderSchema.FolderClass, out folderClass) ? folderClass : null,
            };
            mailbox.Folders.Add(data);
            mailbox.Save();
            SetProperty(FolderSchema.Id, new FolderId(data.Id));
        }

        internal static Folder FromStandIn(ExchangeService service, StandInFolder data)
        {
            var folder = new Folder(service);
            folder.SetProperty(FolderSchema.Id, new FolderId(data.Id));
            folder.SetProperty(FolderSchema.DisplayName, data.DisplayName);
            folder.SetProperty(FolderSchema.FolderClass, data.FolderClass);
            return folder;
        }
    }
}
