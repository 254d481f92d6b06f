using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Pellara.Office365.SharePoint.Network
{
    /// <summary>
    /// The property sets that InitProperties builds from the lists above: a web, its lists and its sub webs
    /// (for the tree and for the backup, where a web and a list come with their metadata collections),
    /// list items, and a web for restore.
    /// The collections are loaded with the element properties that LoadQueryExpression holds when the load is sent.
    /// </summary>
    public static partial class LoadQueryExpression
    {
        private static void InitExpressionWebRestore(bool isLocalServer)
        {
            // A separate array with the same expressions as expression_SubWeb, so it has none of
            // the cloud-only additions that expression_Web gets.
            expression_web_restore = expression_SubWeb.ToArray();
        }

        private static void InitExpressionListItem(bool isLocalServer)
        {
            var exp = new List<Expression<Func<ListItem, object>>>();
            exp.AddRange(expression_listItemForFile);
            exp.Add(i => i.ParentList.Id);
            // ToArray copies, so the AttachmentFiles entry added below stays out of this set.
            // GetListItemProperties returns this set when attachments are not enabled.
            expression_listItemWithoutAttachments = exp.ToArray();

            exp.Add(i => i.AttachmentFiles);
            expression_listItem = exp.ToArray();
        }

        private static void InitExpressionList(bool isLocalServer)
        {
            var exp = new List<Expression<Func<List, object>>>();
            exp.AddRange(expression_SubList);
            exp.Add(l => l.BaseTemplate);
            exp.Add(l => l.EnableAttachments);
            // Snapshot taken before the Fields, Views and ContentTypes includes, for loading lists
            // without those collections.
            expression_listWithoutMetadata = exp.ToArray();

            // Include refers to the expression_Field, expression_View and expression_ContentType
            // members rather than copying them. Their arrays are read when the expression is
            // evaluated, not here.
            exp.Add(l => l.Fields.Include(expression_Field));
            exp.Add(l => l.Views.Include(expression_View));
            exp.Add(l => l.ContentTypes.Include(expression_ContentType));
            expression_List = exp.ToArray();
        }

        private static void InitListProperties(bool isLocalServer)
        {
            ListProperties = new Expression<Func<Web, object>>[] { w => w.Lists.Include(expression_List) };
        }

        private static void InitListPropertiesForTree(bool isLocalServer)
        {
            ListProperties_ForTree = new Expression<Func<Web, object>>[] { w => w.Lists.Include(SubListsProperties_ForTree) };
        }

        private static void InitSubWebProperties(bool isLocalServer)
        {
            SubWebProperties = new Expression<Func<Web, object>>[] { w => w.Webs.Include(expression_SubWeb) };
        }

        private static void InitSubWebPropertiesForTree(bool isLocalServer)
        {
            // Each sub web gets only the tree set, which has no Webs include, so one load reaches
            // one level down.
            SubWebProperties_ForTree = new Expression<Func<Web, object>>[] { w => w.Webs.Include(WebProperties_ForTree) };
        }

        private static void InitWebProperties(bool isLocalServer)
        {
            var exp = new List<Expression<Func<Web, object>>>();
            exp.AddRange(expression_Web);
            exp.Add(w => w.Fields.Include(FieldProperties));
            exp.Add(w => w.Folders.Include(expression_Web_Folder));
            exp.Add(w => w.AvailableContentTypes.Include(ContentTypeProperties));
            exp.Add(w => w.ContentTypes.Include(ContentTypeProperties));
            exp.Add(w => w.SiteUsers.Include(UserProperties));
            exp.Add(w => w.SiteGroups.Include(GroupProperties));
            exp.Add(w => w.RoleDefinitions.Include(RoleDefinitionProperties));
            exp.Add(w => w.RoleAssignments.Include(RoleAssignmentsProperties));
            WebProperties = exp.ToArray();
        }
    }
}
