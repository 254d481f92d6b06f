/*
 * Describes an indexing task, a list of object ids plus a search id and an index level, and moves
 * it to and from mIndexTask. MarshalObject records the id count and converts the ids into an
 * unmanaged list through MarshalHelper. UnmarshalObject rebuilds the list only when the struct
 * reports at least one id. ReleaseObject frees nothing here. Equals compares ids in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    public class IndexTask : IDataMarshal<mIndexTask>
    {
        public List<ObjId> Id;
        public int SearchId;
        public int IndexLevel;

        public IndexTask()
        {
            Id = new List<ObjId>();
            SearchId = 0;
            IndexLevel = 0;
        }

        #region IDataMarshal<mIndexTask> Members

        public bool MarshalObject(ref mIndexTask marshal)
        {
            marshal.idCount = Id.Count;
            marshal.id =
                MarshalHelper.SetObjIdList(MarshalDataConvert.ToList(Id));

            marshal.searchId = SearchId;
            marshal.indexLevel = IndexLevel;
            return true;
        }

        public bool UnmarshalObject(mIndexTask marshal)
        {
            // When idCount is zero or negative, Id keeps its previous contents, so a new task
            // keeps its empty list.
            if (marshal.idCount > 0)
            {
                List<mObjID> lmoid = MarshalHelper.GetObjIdList(
                    marshal.id, marshal.idCount);
                Id = MarshalDataConvert.ToList(lmoid);
            }

            SearchId = marshal.searchId;
            IndexLevel = marshal.indexLevel;

            return true;
        }

        public bool ReleaseObject(ref mIndexTask marshal)
        {
            return true;
        }
        #endregion

        #region Equals Members
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            IndexTask data = obj as IndexTask;
            if (data == null)
            {
                return false;
            }

            // SequenceEqual compares the ids pairwise in order using each ObjId's Equals.
            bool isEqual = Id.SequenceEqual(data.Id)
                            && SearchId.Equals(data.SearchId)
                            && IndexLevel.Equals(data.IndexLevel);
            if (!isEqual)
            {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Hashes only the id count, not the ids themselves, so tasks that Equals accepts,
            // which have equal-length sequences, always share a hash.
            return Id.Count.GetHashCode()
                ^ SearchId.GetHashCode()
                ^ IndexLevel.GetHashCode();
        }
        #endregion
    }
}
