/*
 * Carries two stop flags, one for recovery and one for parsing, to and from the mCancel marshal
 * struct. MarshalObject copies the flags out and UnmarshalObject copies them back. ReleaseObject
 * has nothing to free because no unmanaged memory is allocated. Equals and GetHashCode both use
 * the two flags.
 */
using System;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    public class Cancel : IDataMarshal<mCancel>
    {
        public Boolean StopRecover;
        public Boolean StopParse;

        public bool MarshalObject(ref mCancel marshal)
        {
            marshal.stopRecover = StopRecover;
            marshal.stopParse = StopParse;

            return true;
        }


        public bool UnmarshalObject(mCancel marshal)
        {
            StopRecover = marshal.stopRecover;
            StopParse = marshal.stopParse;

            return true;
        }


        public bool ReleaseObject(ref mCancel marshal)
        {
            return true;
        }


        #region Equals Members
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            Cancel cn = obj as Cancel;
            if (cn == null)
            {
                return false;
            }

            return StopRecover.Equals(cn.StopRecover)
                && StopParse.Equals(cn.StopParse);
        }

        public override int GetHashCode()
        {
            // With bool hashes of 1 and 0, (true, true) and (false, false) both hash to 0; Equals
            // still tells them apart.
            return StopRecover.GetHashCode()
                    ^ StopParse.GetHashCode();
        }
        #endregion
    }
}
