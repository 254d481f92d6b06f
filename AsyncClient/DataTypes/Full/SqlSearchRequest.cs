/*
 * Sends a search request to the unmanaged side: an object id, a request id, the request text and a
 * list of criterion groups. Each SqlSearchCriterion wraps a list of mSqlSearchCriterion structs
 * and marshals it into an unmanaged block with a count. Data only goes outward, because both
 * UnmarshalObject methods return true without reading the struct. ReleaseObject frees each class's
 * own block.
 */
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
        public List<SqlSearchCriterion> SqlSearchCriterions;

        /// <summary>
        /// Leaves Id, SqlRequest and SqlSearchCriterions null; Id and SqlSearchCriterions must be
        /// set before MarshalObject or ReleaseObject.
        /// </summary>
        public SqlSearchRequest()
        {
        }

        /// <summary>
        /// SqlRequestId is not set here and stays 0.
        /// </summary>
        public SqlSearchRequest(ObjId id, List<SqlSearchCriterion> sqlSearchCriterions, string sqlRequest)
        {
            Id = id;
            SqlRequest = sqlRequest;
            this.SqlSearchCriterions = sqlSearchCriterions;
        }

        #region IDataMarshal<mSqlSearchRequest> Members

        public bool MarshalObject(ref Simplest.mSqlSearchRequest marshal)
        {
            Id.MarshalObject(ref marshal.objId);
            marshal.sqlRequest = SqlRequest;
            marshal.sqlRequestId = SqlRequestId;
            // MarshalDataConvert converts each group, and MarshalHelper stores the results in one
            // unmanaged block whose length is recorded next.
            marshal.sqlSearchCriterions =
                Simplest.MarshalHelper.SetSqlSearchCriterionsList(
                Simplest.MarshalDataConvert.ToList(SqlSearchCriterions));
            marshal.count = SqlSearchCriterions.Count;

            return true;
        }

        public bool UnmarshalObject(Simplest.mSqlSearchRequest marshal)
        {
            return true;
        }

        /// <summary>
        /// Releases the id, then frees the group block only when count is positive and the pointer
        /// is non-zero.
        /// </summary>
        public bool ReleaseObject(ref Simplest.mSqlSearchRequest marshal)
        {
            Id.ReleaseObject(ref marshal.objId);
            if (marshal.count > 0
                && marshal.sqlSearchCriterions != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(marshal.sqlSearchCriterions);
            }
            return true;
        }
        #endregion

        /// <summary>
        /// True when the list is null or no group has at least one criterion; two groups with empty
        /// or null Criterions give true.
        /// </summary>
        public bool IsNull()
        {
            if (this.SqlSearchCriterions == null)
            {
                return true;
            }
            
            foreach (var criterion in this.SqlSearchCriterions)
            {
                if (criterion.Criterions != null
                    && criterion.Criterions.Count > 0)
                {
                    return false;
                }
            }

            return true;
        }
    }

    public class SqlSearchCriterion : Simplest.IDataMarshal<Simplest.mSqlSearchCriterions>
    {
        public List<Simplest.mSqlSearchCriterion> Criterions;

        public SqlSearchCriterion()
        {
        }

        public SqlSearchCriterion(List<Simplest.mSqlSearchCriterion> criterions)
        {
            Criterions = criterions;
        }

        #region IDataMarshal<mSqlSearchCriterion> Members

        /// <summary>
        /// Criterions must not be null, because its Count is read right after the block is built.
        /// </summary>
        public bool MarshalObject(ref Simplest.mSqlSearchCriterions marshal)
        {
            marshal.criterions = Simplest.MarshalHelper.SetSqlSearchCriterionList(Criterions);
            marshal.count = Criterions.Count;

            return true;
        }

        public bool UnmarshalObject(Simplest.mSqlSearchCriterions marshal)
        {
            return true;
        }

        /// <summary>
        /// Frees the criterion block only when count is positive and the pointer is non-zero.
        /// </summary>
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
