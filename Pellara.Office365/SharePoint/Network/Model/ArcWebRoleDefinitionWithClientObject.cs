using Pellara.Office365.SharePoint.Model;
using Microsoft.SharePoint.Client;
using System;

namespace Pellara.Office365.SharePoint.Network.Model
{
    /// <summary>
    /// A role definition as the web it was read from has it.
    /// </summary>
    internal class ArcWebRoleDefinitionWithClientObject : ClientObjectBase<RoleDefinition>, IArcWebRoleDefinition
    {
        private readonly RoleDefinition _roleDefinition = null;

        public ArcWebRoleDefinitionWithClientObject(Guid webId, RoleDefinition clientObject) : base(clientObject)
        {
            _roleDefinition = clientObject;
            WebId = webId;
        }

        public Guid WebId
        {
            get; private set;
        }

        public int Id
        {
            get { return _roleDefinition.Id; }
        }

        public string Name
        {
            get { return _roleDefinition.Name; }
        }

        public int Order
        {
            get { return _roleDefinition.Order; }
        }

        public int RoleTypeKind
        {
            get { return (int)_roleDefinition.RoleTypeKind; }
        }
    }
}
