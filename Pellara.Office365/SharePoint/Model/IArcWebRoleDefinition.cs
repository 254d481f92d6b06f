/*
 * Role definition that also carries a WebId Guid.
 */
using System;

namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcWebRoleDefinition : IArcRoleDefinition
    {
        Guid WebId
        {
            get;
        }
    }
}
