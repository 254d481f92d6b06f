/*
 * Public entry point for a list database. It passes isList true, so the base wraps an
 * ArcSharePointListDbContextInternal over the list's List_ SQLite file.
 */
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.Util;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace Pellara.Office365.SharePoint.Db
{
    public class ArcSharePointListDbContext: ArcSharePointDbContextBase
    {
        public ArcSharePointListDbContext(string dbFolder, Guid listId)
            : base(dbFolder, listId, true)
        {
        }
    }
}
