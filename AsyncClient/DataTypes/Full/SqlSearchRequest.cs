using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Full
{
    public class SqlSearchRequest : Simplest.IDataMarshal<Simplest.mSqlSearchRequest>
    {
        public ObjId Id;
        public int SqlRequestId;
        public string SqlRequest;
        public List<SqlSearchCriterion> SqlSearchСriterions;

        public SqlSearchRequest()
        {
        }

        public SqlSearchRequest(ObjId id, List<SqlSearchCriterion> sqlSearchСriterions, string sqlRequest)
        {
            Id = id;
            SqlRequest = sqlRequest;
            this.SqlSearchСriterions = sqlSearchСriterions;
        }

        #region IDataMarshal<mSqlSearchRequest> Members

        public bool MarshalObject(ref Simplest.mSqlSearchRequest marshal)
        {
            Id.MarshalObject(ref marshal.objId);
            marshal.sqlRequest = SqlRequest;
            marshal.sqlRequestId = SqlRequestId;
            marshal.sqlSearchСriterions =
                Simplest.MarshalHelper.SetSqlSearchСriterionsList(
                Simplest.MarshalDataConvert.ToList(SqlSearchСriterions));
            marshal.count = SqlSearchСriterions.Count;

            return true;
        }

        public bool UnmarshalObject(Simplest.mSqlSearchRequest marshal)
        {
            return true;
        }

        public bool ReleaseObject(ref Simplest.mSqlSearchRequest marshal)
        {
            Id.ReleaseObject(ref marshal.objId);
            if (marshal.count > 0
                && marshal.sqlSearchСriterions != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(marshal.sqlSearchСriterions);
            }
            return true;
        }
        #endregion

        public bool IsNull()
        {
            if (this.SqlSearchСriterions == null)
            {
                return true;
            }
            
            foreach (var criterion in this.SqlSearchСriterions)
            {
                if (criterion.Сriterions != null
                    && criterion.Сriterions.Count > 0)
                {
                    return false;
                }
            }

            return true;
        }
    }

    public class SqlSearchCriterion : Simplest.IDataMarshal<Simplest.mSqlSearchCriterions>
    {
        public List<Simplest.mSqlSearchСriterion> Сriterions;

        public SqlSearchCriterion()
        {
        }

        public SqlSearchCriterion(List<Simplest.mSqlSearchСriterion> criterions)
        {
            Сriterions = criterions;
        }

        #region IDataMarshal<mSqlSearchCriterion> Members

        public bool MarshalObject(ref Simplest.mSqlSearchCriterions marshal)
        {
            marshal.criterions = Simplest.MarshalHelper.SetSqlSearchСriterionList(Сriterions);
            marshal.count = Сriterions.Count;

            return true;
        }

        public bool UnmarshalObject(Simplest.mSqlSearchCriterions marshal)
        {
            return true;
        }

        public bool ReleaseObject(ref Simplest.mSqlSearchCriterions marshal)
        {
            if (marshal.count > 0
                && marshal.criterions != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(marshal.criterions);
            }
            return true;
        }
        #endregion
    }
}
