/*
 * Wraps a database entity alongside service-facing properties: DbModelBase<T> holds the entity in
 * DbModel, and ArcListWithDb pairs a DbModel.ArcList entity with its own list fields so it can be
 * passed as IArcList and IClientObject.
 */
using System;

using Pellara.Office365.SharePoint.Model;

namespace Pellara.Office365.SharePoint.Db
{
    public class DbModelBase<T>
    {
        public T DbModel { get; set; }
    }

    /// <summary>
    /// service ArcList & model ArcList
    /// </summary>
    public class ArcListWithDb : DbModelBase<global::Pellara.Office365.SharePoint.DbModel.ArcList>, IArcList, IClientObject
    {

        #region Model ArcList member property

        public Guid Id { get; set; }

        public Guid ParentWebId { get; set; }

        public string Title { get; set; }

        public int BaseTemplate { get; set; }

        public long PID { get; set; }

        public bool Hidden { get; set; }

        public int ItemCount { get; set; }

        public bool EnableAttachment { get; set; }

        #endregion
    }
}
