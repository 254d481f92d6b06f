/*
 * Holds one search condition, a field name and the text to look for in it, and copies it to and
 * from the mFindField marshal struct. Both strings start empty, and UnmarshalObject turns null
 * strings into empty ones. An instance built through a constructor or UnmarshalObject therefore
 * holds non-null strings, which GetHashCode needs. FindQuery.Clone uses the copy constructor to
 * give each clone its own FindField objects.
 */
using System;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    public class FindField : IDataMarshal<mFindField>
    {
        public String FieldName;
        public String FindString;

        public FindField()
        {
            FieldName = "";
            FindString = "";
        }

        /// <summary>
        /// Copies both string references from ff, which must not be null.
        /// </summary>
        public FindField(FindField ff)
        {
            this.FieldName = ff.FieldName;
            this.FindString = ff.FindString;
        }

        #region IDataMarshal<mFindField> Members

        public bool MarshalObject(ref mFindField marshal)
        {
            marshal.field_name = FieldName;
            marshal.find_string = FindString;
            return true;
        }

        /// <summary>
        /// A null field_name or find_string becomes "", so a struct with both null unmarshals to
        /// ("", "").
        /// </summary>
        public bool UnmarshalObject(mFindField marshal)
        {
            FieldName =
                marshal.field_name != null ? marshal.field_name : "";
            FindString =
                marshal.find_string != null ? marshal.find_string : "";
            return true;
        }

        public bool ReleaseObject(ref mFindField marshal)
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

            FindField ff = obj as FindField;
            if (ff == null)
            {
                return false;
            }

            // String == compares by value, so two separate instances with the same texts are
            // equal.
            return FieldName == ff.FieldName
                && FindString == ff.FindString;
        }

        public override int GetHashCode()
        {
            return FieldName.GetHashCode()
                ^ FindString.GetHashCode();
        }
        #endregion
    }
}
