/*
 * Key contracts for SharePoint database models: IKeyOper gives server and database key hash codes
 * and copies the database key from an older object, and IKey carries a PID.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using Pellara.Office365.SharePoint.DbModel;

namespace Pellara.Office365.SharePoint.Db.DbModel
{
    public interface IKeyOper
    {
        long GetKeyHashCodeOfServer();

        long GetKeyHashCodeOfDb();

        void SetDbKeyByOldObj(IKeyOper oldObj);
    }
}

namespace Pellara.Office365.SharePoint.DbModel
{
    public interface IKey
        {
        Int64 PID { get; set; }
        }
}
