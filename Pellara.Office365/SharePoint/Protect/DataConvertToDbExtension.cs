using System;
using Microsoft.SharePoint.Client;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network.Model;

namespace Pellara.Office365.SharePoint.Protect
{
    /// <summary>
    /// The one-argument Convert of the tree backup (A): the catalog row of an object loaded from the server
    /// (an Arc*WithClientObject), by the DataConvertToDb method for its client object.
    /// </summary>
    internal static class DataConvertToDbExtension
    {
        public static object Convert(this IDataConvertToDb convert, object arcObject)
        {
            // Throws InvalidCastException if the converter is not a DataConvertToDb, because the
            // ConvertToArc* methods are called on the concrete class.
            var c = (DataConvertToDb)convert;
            if (arcObject is ClientObjectBase<Web> web) return c.ConvertToArcWeb(web.ClientObject);
            if (arcObject is ClientObjectBase<List> list) return c.ConvertToArcList(list.ClientObject);
            if (arcObject is ClientObjectBase<ListItem> item) return c.ConvertToArcListItem(item.ClientObject);
            if (arcObject is ClientObjectBase<Field> field) return c.ConvertToArcField(field.ClientObject);
            if (arcObject is ClientObjectBase<FieldLink> fieldLink) return c.ConvertToArcFieldLink(fieldLink.ClientObject);
            if (arcObject is ClientObjectBase<ContentType> contentType) return c.ConvertToArcContentType(contentType.ClientObject);
            if (arcObject is ClientObjectBase<Folder> folder) return c.ConvertToArcFolder(folder.ClientObject);
            if (arcObject is ClientObjectBase<Group> group) return c.ConvertToArcGroup(group.ClientObject);
            if (arcObject is ClientObjectBase<User> user) return c.ConvertToArcUser(user.ClientObject);
            if (arcObject is ClientObjectBase<View> view) return c.ConvertToArcView(view.ClientObject);
            // A role definition matches only if the object is also an IArcWebRoleDefinition. Its
            // parent is passed as a new ArcWeb that carries only the WebId.
            if (arcObject is ClientObjectBase<RoleDefinition> roleDefinition && arcObject is IArcWebRoleDefinition webRole)
                return c.ConvertToArcWebRoleDefinition(new ArcWeb { Id = webRole.WebId }, roleDefinition.ClientObject);
            // Null matches none of the checks above, so it ends here with "null" in the message.
            throw new ArgumentException("No catalog row for " + (arcObject == null ? "null" : arcObject.GetType().FullName));
        }
    }
}
