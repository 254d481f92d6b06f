/*
 * Models a search request made of field conditions, the object ids to search in and two flags, and
 * converts it to and from mFindQuery. MarshalObject writes each list's count and converts its
 * elements with MarshalDataConvert. MarshalHelper then stores them in an unmanaged block.
 * UnmarshalObject reads the two lists back using the counts stored in the struct. ReleaseObject
 * frees both blocks with Marshal.FreeHGlobal, so it belongs after the marshalled struct is no
 * longer used. Clone gives the copy new FindField objects.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{   
    /// <summary>
    /// Запрос поиска
    /// </summary>
    public class FindQuery : IDataMarshal<mFindQuery>
    {
        public List<FindField> FindFields;
        public List<ObjId> FindIn;
        public Boolean DateOrder;
        public Boolean FindWholeWords;

        public FindQuery() 
        {
            this.FindFields = new List<FindField>();
            this.FindIn = new List<ObjId>();
            this.DateOrder = false;
            this.FindWholeWords = false;
        }

        /// <summary>
        /// True when FindFields is null, empty, or every FindString in it is null or empty; one
        /// field with "abc" makes it false, whatever FieldName holds.
        /// </summary>
        public Boolean IsEmptyQuery
        {
            get
            {
                if (FindFields != null)
                {
                    foreach (FindField findField in FindFields)
                    {
                        if (!String.IsNullOrEmpty(findField.FindString))
                            return false;
                    }
                }
                return true;
            }
        }

        #region IDataMarshal<mFindQuery> Members

        public bool MarshalObject(ref mFindQuery marshal)
        {
            // The counts travel with the pointers so the receiver and ReleaseObject know each
            // list's length.
            marshal.findFieldsCount = FindFields.Count;
            marshal.findInCount = FindIn.Count;

            marshal.findFields =
                MarshalHelper.SetFindFieldList(MarshalDataConvert.ToList(FindFields));

            marshal.findIn =
                MarshalHelper.SetObjIdList(MarshalDataConvert.ToList(FindIn));

            marshal.dateOrder = DateOrder;
            marshal.findWholeWords = FindWholeWords;

            return true;
        }

        
        /// <summary>
        /// Both lists are replaced with new ones built from the struct rather than merged into the
        /// existing ones.
        /// </summary>
        public bool UnmarshalObject(mFindQuery marshal)
        {
            List<mFindField> lf = MarshalHelper.GetFindFieldList(
                marshal.findFields, marshal.findFieldsCount);
            FindFields = MarshalDataConvert.ToList(lf);

            List<mObjID> lroi = MarshalHelper.GetObjIdList(
                marshal.findIn, marshal.findInCount);
            FindIn = MarshalDataConvert.ToList(lroi);

            this.DateOrder = marshal.dateOrder;
            this.FindWholeWords = marshal.findWholeWords;

            return true;
        }


        /// <summary>
        /// Each pointer is freed only when its count is positive and the pointer is non-zero.
        /// </summary>
        public bool ReleaseObject(ref mFindQuery marshal)
        {
            if (marshal.findFieldsCount > 0
                && marshal.findFields != new IntPtr(0))
            {
                Marshal.FreeHGlobal(marshal.findFields);
            }

            if (marshal.findInCount > 0
                && marshal.findIn != new IntPtr(0))
            {
                Marshal.FreeHGlobal(marshal.findIn);
            }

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

            FindQuery data = obj as FindQuery;
            if (data == null)
            {
                return false;
            }

            // Counts and flags are checked first, then elements pairwise by index, so the same
            // items in a different order make the queries unequal.
            bool isEqual = FindFields.Count.Equals(data.FindFields.Count)
                && FindIn.Count.Equals(data.FindIn.Count);
            if (!isEqual)
            {
                return false;
            }
            if (!DateOrder.Equals(data.DateOrder))
            {
                return false;
            }
            if (!FindWholeWords.Equals(data.FindWholeWords))
            {
                return false;
            }

            for (int i = 0; i < FindFields.Count; i++)
            {
                if (!FindFields[i].Equals(data.FindFields[i]))
                {
                    return false;
                }
            }

            for (int i = 0; i < FindIn.Count; i++)
            {
                if (!FindIn[i].Equals(data.FindIn[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Only counts and flags are hashed, so equal queries always hash alike. The 16-bit
            // shift keeps counts (1, 0) and (0, 1) apart, giving 1 and 65536 before the flags are
            // mixed in.
            return FindFields.Count.GetHashCode()
                ^ (FindIn.Count.GetHashCode() << 16)
                ^ DateOrder.GetHashCode()
                ^ FindWholeWords.GetHashCode();
        }
        #endregion

        /// <summary>
        /// FindFields are copied through the FindField copy constructor, while FindIn items are
        /// added as they are.
        /// </summary>
        public Object Clone()
        {
            FindQuery fq = new FindQuery();
            this.FindFields.ForEach(item => fq.FindFields.Add(new FindField(item)));
            this.FindIn.ForEach(item => fq.FindIn.Add(item));
            fq.DateOrder = this.DateOrder;
            fq.FindWholeWords = this.FindWholeWords;

            return fq;
        }

        /// <summary>
        /// Builds "name: text;" for each field, for example "Title: foo;Author: bar;". FindIn and
        /// the flags are left out, and an empty list gives "".
        /// </summary>
        public String Dump()
        {
            String outStr = "";

            foreach (FindField ff in FindFields)
            {
                outStr += String.Format("{0}: {1};", ff.FieldName, ff.FindString);
            }
            return outStr;
        }
    }
}
