/*
 * Reads SharePoint site and web data through the client object model for backup, and turns each
 * result into Arc model objects with the DataConvertToArc converter. Each loader for a web's
 * children first checks whether the wrapped Web client object already holds a valid loaded
 * collection, and if so converts it with no server call. Otherwise it takes a pooled context,
 * loads the collection with a property projection from LoadQueryExpression against the web's URL,
 * executes the query and converts the result. The converter must be assigned before any loader
 * runs, because every one of them dereferences it.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Microsoft.SharePoint.Client;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network.Model;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Util;
using Pellara.Office365.SharePoint.Service;
using Pellara.Office365.SharePoint.Network.Utils;

namespace Pellara.Office365.SharePoint.Network
{
	internal partial class DefaultArcWebServiceForBackup : DefaultArcWebServiceForTree, IArcWebServiceForClientData, IArcWebServiceForMetaData
	{
		#region Constructor

		/// <summary>
		/// The root URL goes to the base class. Most loaders below use RootUrl to pick the pooled
		/// context, then run their query against a specific web URL.
		/// </summary>
		public DefaultArcWebServiceForBackup(UriEx rootUrl)
			: base(rootUrl)
		{
		}

		#endregion

		#region Properties

		/// <summary>
		/// The converter from client objects to Arc models. It has no default value, so it must be
		/// set before any load method is called.
		/// </summary>
		public override IDataConvertToArc DataConvertToArc
		{
			get;
			set;
		}

		/// <summary>
		/// These expression sets come from LoadQueryExpression. LoadLists passes ListProperties to
		/// Load on the web before it converts Web.Lists.
		/// </summary>
		protected override Expression<Func<Web, object>>[] ListProperties
		{
			get { return LoadQueryExpression.ListProperties; }
		}

		protected override Expression<Func<Web, object>>[] SubWebProperties
		{
			get { return LoadQueryExpression.SubWebProperties; }
		}

		protected override Expression<Func<Web, object>>[] WebProperties
		{
			get { return LoadQueryExpression.WebProperties; }
		}

		#endregion

		#region Load Site

		/// <summary>
		/// Unlike the web loaders, this picks the pooled context by the site URL itself. Only the
		/// site Id and CurrentChangeToken are requested before the Site is converted.
		/// </summary>
		public IArcSite LoadSite(UriEx site)
		{
			IArcSite result = null;

			var context = SharePointContextPool.GetInstance(site);
			context.ExecuteQuery(site, (clientContext) =>
			{
				clientContext.Load(clientContext.Site, s => s.Id, s => s.CurrentChangeToken);
				clientContext.ExecuteQuery();

				result = this.DataConvertToArc.Convert(clientContext.Site);
			}, "Load site [{0}] ", site);
			// result stays null unless the callback ran and assigned it.
			return result;
		}

		#endregion

		#region Load Sub Objects

		/// <summary>
		/// parentWeb must be an ArcWebWithClientObject, because the as-cast yields null for any
		/// other type and the ClientObject access then throws. A RoleAssignments collection the
		/// wrapped Web has already loaded is converted directly.
		/// </summary>
		public IEnumerable<IArcRoleAssignments> LoadRoleAssignments(IArcWeb parentWeb)
		{
			var web = parentWeb as ArcWebWithClientObject;
			IEnumerable<IArcRoleAssignments> result = null;
			if (ClientObjectCollectionUtils.IsCollectionValid(web.ClientObject.RoleAssignments))
			{
				result = this.DataConvertToArc.Convert(web.ClientObject.RoleAssignments);
			}
			else
			{
				var context = SharePointContextPool.GetInstance(this.RootUrl);
				context.ExecuteQuery(parentWeb.Url, (clientContext) =>
				{
					// Load on the Web, unlike LoadQuery, fills clientContext.Web.RoleAssignments
					// in place, with each assignment's members set by RoleAssignmentsProperties.
					// This is why the conversion below reads the web's own collection.
					clientContext.Load(clientContext.Web, w => w.RoleAssignments.Include(LoadQueryExpression.RoleAssignmentsProperties));
					clientContext.ExecuteQuery();

					result = this.DataConvertToArc.Convert(clientContext.Web.RoleAssignments);
				}, "Load web [{0}] role assignments", parentWeb.Url);
			}
			return result;
		}

		/// <summary>
		/// The context comes from the root URL's pool, but the query targets url. The result is the
		/// web's Lists, converted after ListProperties were loaded.
		/// </summary>
		public override IEnumerable<IArcList> LoadLists(UriEx url, IArcWeb parentWeb, SelectType selectType)
		{
			IEnumerable<IArcList> result = null;

			var context = SharePointContextPool.GetInstance(this.RootUrl);
			context.ExecuteQuery(url, (clientContext) =>
			{
				clientContext.Load(clientContext.Web, ListProperties);
				clientContext.ExecuteQuery();

				result = this.DataConvertToArc.Convert(clientContext.Web.Lists);
			}, "Load web [{0}] lists", url);

			return result;
		}



		/// <summary>
		/// Follows the same cached-or-query pattern as LoadRoleAssignments. AvailableContentTypes
		/// also includes content types the web inherits from its parent webs.
		/// </summary>
		public IEnumerable<IArcContentType> LoadWebAvailableContentTypes(IArcWeb parentWeb)
		{
			var m = parentWeb as ArcWebWithClientObject;
			IEnumerable<IArcContentType> result = null;

			if (ClientObjectCollectionUtils.IsCollectionValid(m.ClientObject.AvailableContentTypes))
			{
				result = this.DataConvertToArc.Convert(m.ClientObject.AvailableContentTypes);
			}
			else
			{
				var context = SharePointContextPool.GetInstance(this.RootUrl);
				context.ExecuteQuery(parentWeb.Url, (clientContext) =>
				{
					// LoadQuery returns a separate enumerable and leaves Web.AvailableContentTypes
					// itself unloaded, so the converter receives contentTypes and not the web
					// property.
					var contentTypes = clientContext.LoadQuery(clientContext.Web.AvailableContentTypes.Include(LoadQueryExpression.ContentTypeProperties));
					clientContext.ExecuteQuery();

					result = this.DataConvertToArc.Convert(contentTypes);
				}, "Load web [{0}] available content type", parentWeb.Url);
			}

			return result;
		}

		/// <summary>
		/// ContentTypes holds only the content types defined on this web, not the inherited ones
		/// that AvailableContentTypes adds.
		/// </summary>
		public IEnumerable<IArcContentType> LoadWebContentTypes(IArcWeb parentWeb)
		{
			var m = parentWeb as ArcWebWithClientObject;
			IEnumerable<IArcContentType> result = null;

			if (ClientObjectCollectionUtils.IsCollectionValid(m.ClientObject.ContentTypes))
			{
				result = this.DataConvertToArc.Convert(m.ClientObject.ContentTypes);
			}
			else
			{
				var context = SharePointContextPool.GetInstance(this.RootUrl);
				context.ExecuteQuery(parentWeb.Url, (clientContext) =>
				{
					var contentTypes = clientContext.LoadQuery(clientContext.Web.ContentTypes.Include(LoadQueryExpression.ContentTypeProperties));
					clientContext.ExecuteQuery();

					result = this.DataConvertToArc.Convert(contentTypes);
				}, "Load web [{0}] content type", parentWeb.Url);
			}

			return result;
		}

		/// <summary>
		/// Uses the same pattern for the web's field definitions, projected with FieldProperties.
		/// </summary>
		public IEnumerable<IArcField> LoadWebFields(IArcWeb parentWeb)
		{
			var m = parentWeb as ArcWebWithClientObject;
			IEnumerable<IArcField> result = null;

			if (ClientObjectCollectionUtils.IsCollectionValid(m.ClientObject.Fields))
			{
				result = this.DataConvertToArc.Convert(m.ClientObject.Fields);
			}
			else
			{
				var context = SharePointContextPool.GetInstance(this.RootUrl);
				context.ExecuteQuery(parentWeb.Url, (clientContext) =>
				{
					var fields = clientContext.LoadQuery(clientContext.Web.Fields.Include(LoadQueryExpression.FieldProperties));
					clientContext.ExecuteQuery();

					result = this.DataConvertToArc.Convert(fields);
				}, "Load web [{0}] Fields", parentWeb.Url);
			}

			return result;
		}

		/// <summary>
		/// Folder members come from expression_Web_Folder rather than a *Properties set. Otherwise
		/// the flow matches the other loaders.
		/// </summary>
		public IEnumerable<IArcFolder> LoadWebFolders(IArcWeb parentWeb)
		{
			var m = parentWeb as ArcWebWithClientObject;
			IEnumerable<IArcFolder> result = null;

			if (ClientObjectCollectionUtils.IsCollectionValid(m.ClientObject.Folders))
			{
				result = this.DataConvertToArc.Convert(m.ClientObject.Folders);
			}
			else
			{
				var context = SharePointContextPool.GetInstance(this.RootUrl);
				context.ExecuteQuery(parentWeb.Url, (clientContext) =>
				{
					var folders = clientContext.LoadQuery(clientContext.Web.Folders.Include(LoadQueryExpression.expression_Web_Folder));
					clientContext.ExecuteQuery();

					result = this.DataConvertToArc.Convert(folders);
				}, "Load web [{0}] Folders", parentWeb.Url);
			}

			return result;
		}

		/// <summary>
		/// SiteGroups is the group list of the whole site collection, reached through this web.
		/// Webs of the same site collection therefore yield the same groups.
		/// </summary>
		public IEnumerable<IArcGroup> LoadWebGroups(IArcWeb parentWeb)
		{
			var m = parentWeb as ArcWebWithClientObject;
			IEnumerable<IArcGroup> result = null;

			if (ClientObjectCollectionUtils.IsCollectionValid(m.ClientObject.SiteGroups))
			{
				result = this.DataConvertToArc.Convert(m.ClientObject.SiteGroups);
			}
			else
			{
				var context = SharePointContextPool.GetInstance(this.RootUrl);
				context.ExecuteQuery(parentWeb.Url, (clientContext) =>
				{
					var groups = clientContext.LoadQuery(clientContext.Web.SiteGroups.Include(LoadQueryExpression.GroupProperties));
					clientContext.ExecuteQuery();

					result = this.DataConvertToArc.Convert(groups);
				}, "Load web [{0}] Groups", parentWeb.Url);
			}

			return result;
		}

		/// <summary>
		/// Unlike the other loaders, both branches hand the web wrapper to the converter along with
		/// the role definitions.
		/// </summary>
		public IEnumerable<IArcWebRoleDefinition> LoadWebRoleDefinitions(IArcWeb parentWeb)
		{
			var web = parentWeb as ArcWebWithClientObject;
			IEnumerable<IArcWebRoleDefinition> result = null;

			if (ClientObjectCollectionUtils.IsCollectionValid(web.ClientObject.RoleDefinitions))
			{
				result = this.DataConvertToArc.Convert(web, web.ClientObject.RoleDefinitions);
			}
			else
			{
				var context = SharePointContextPool.GetInstance(this.RootUrl);
				context.ExecuteQuery(parentWeb.Url, (clientContext) =>
				{
					var roleDefinitions = clientContext.LoadQuery(clientContext.Web.RoleDefinitions.Include(LoadQueryExpression.RoleDefinitionProperties));
					clientContext.ExecuteQuery();

					result = this.DataConvertToArc.Convert(web, roleDefinitions);
				}, "Load web [{0}] roleDefinitions", parentWeb.Url);
			}

			return result;
		}

		/// <summary>
		/// Like SiteGroups, SiteUsers lists the users of the whole site collection as seen through
		/// this web.
		/// </summary>
		public IEnumerable<IArcUser> LoadWebUsers(IArcWeb parentWeb)
		{
			var m = parentWeb as ArcWebWithClientObject;
			IEnumerable<IArcUser> result = null;

			if (ClientObjectCollectionUtils.IsCollectionValid(m.ClientObject.SiteUsers))
			{
				result = this.DataConvertToArc.Convert(m.ClientObject.SiteUsers);
			}
			else
			{
				var context = SharePointContextPool.GetInstance(this.RootUrl);
				context.ExecuteQuery(parentWeb.Url, (clientContext) =>
				{
					var users = clientContext.LoadQuery(clientContext.Web.SiteUsers.Include(LoadQueryExpression.UserProperties));
					clientContext.ExecuteQuery();

					// If the callback never assigns result, the caller receives null.
					result = this.DataConvertToArc.Convert(users);
				}, "Load web [{0}] users", parentWeb.Url);
			}

			return result;
		}

		#endregion
	}
}
