/*
 * Describes one page of a paged item listing for an object: its id, whether pages exist before and
 * after it, the item count and the page number. These are copied to and from mItemPage, with the
 * object id handled by ObjId's own marshalling. ObjectSource is neither marshalled nor compared.
 * Equals checks every marshalled field, while GetHashCode uses only the id.
 */
using System;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    public class ItemPage : IDataMarshal<mItemPage>
    {
        public ObjId Id;
        public Boolean HavePrev;
        public Boolean HaveNext;
        public UInt32 ItemsQnt;
        public UInt32 PageNum;
        public Enums.ObjectSourcesTypes ObjectSource;

        public ItemPage()
        {
            Id = new ObjId();
        }

        #region IDataMarshal<mItemPage> Members

        public bool MarshalObject(ref mItemPage marshal)
        {
            Id.MarshalObject(ref marshal.objId);

            marshal.have_prev = HavePrev;
            marshal.have_next = HaveNext;
            // The struct holds 16-bit values, so larger counts lose their high bits in an
            // unchecked context; 70000 becomes 4464.
            marshal.items_qnt = (UInt16)ItemsQnt;
            marshal.page_num = (UInt16)PageNum;

            return true;
        }


        public bool UnmarshalObject(mItemPage marshal)
        {
            // Fills the existing Id in place, which the constructor guarantees exists.
            Id.UnmarshalObject(marshal.objId);

            HavePrev = marshal.have_prev;
            HaveNext = marshal.have_next;
            ItemsQnt = marshal.items_qnt;
            PageNum = marshal.page_num;

            return true;
        }

        

        public bool ReleaseObject(ref mItemPage marshal)
        {
            Id.ReleaseObject(ref marshal.objId);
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

            ItemPage data = obj as ItemPage;
            if (data == null)
            {
                return false;
            }

            return Id.Equals(data.Id)
                && HavePrev.Equals(data.HavePrev)
                && HaveNext.Equals(data.HaveNext)
                && ItemsQnt.Equals(data.ItemsQnt)
                && PageNum.Equals(data.PageNum);
        }

        /// <summary>
        /// Hashing only Id keeps equal pages hashing alike, because Equals requires equal Ids.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
        #endregion
    }
}
