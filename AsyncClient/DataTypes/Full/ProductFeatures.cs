/*
 * Holds eight on/off switches for opening and saving partitions and files and for cancelling each
 * of those four actions. SetAllEnabled and SetAllDisabled set every switch at once. MarshalObject
 * and UnmarshalObject copy each switch one to one to and from mProducFeature. ReleaseObject has
 * nothing to free, because only booleans are copied. Equals requires all eight switches to match.
 */
using System;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    public class ProductFeatures : IDataMarshal<mProducFeature>
    {
        public Boolean OpenPartition;
        public Boolean OpenFile;
        public Boolean SavePartition;
        public Boolean SaveFile;
        public Boolean CancelOpenPart;
        public Boolean CancelOpenFile;
        public Boolean CancelSavePart;
        public Boolean CancelSaveFile;

        /// <summary>
        /// Turns on all eight switches, including the four cancel switches.
        /// </summary>
        public void SetAllEnabled()
        {
            OpenPartition = true;
            OpenFile = true;
            SavePartition = true;
            SaveFile = true;
            CancelOpenPart = true;
            CancelOpenFile = true;
            CancelSavePart = true;
            CancelSaveFile = true;
        }

        /// <summary>
        /// Turns off all eight switches; a new instance already starts this way, since bool fields
        /// default to false.
        /// </summary>
        public void SetAllDisabled()
        {
            OpenPartition = false;
            OpenFile = false;
            SavePartition = false;
            SaveFile = false;
            CancelOpenPart = false;
            CancelOpenFile = false;
            CancelSavePart = false;
            CancelSaveFile = false;
        }

        #region IDataMarshal<mProducFeature> Members

        /// <summary>
        /// Each field maps to the struct field of the same meaning, so adding a switch means
        /// updating this method, UnmarshalObject, Equals, GetHashCode and both bulk setters.
        /// </summary>
        public bool MarshalObject(ref mProducFeature marshal)
        {
            marshal.openPartition = this.OpenPartition;
            marshal.openFile = this.OpenFile;
            marshal.savePartition = this.SavePartition;
            marshal.saveFile = this.SaveFile;
            marshal.cancelOpenPart = this.CancelOpenPart;
            marshal.cancelOpenFile = this.CancelOpenFile;
            marshal.cancelSavePart = this.CancelSavePart;
            marshal.cancelSaveFile = this.CancelSaveFile;

            return true;
        }

        /// <summary>
        /// Overwrites all eight switches, so nothing from earlier calls survives.
        /// </summary>
        public bool UnmarshalObject(mProducFeature marshal)
        {
            this.OpenPartition = marshal.openPartition;
            this.OpenFile = marshal.openFile;
            this.SavePartition = marshal.savePartition;
            this.SaveFile = marshal.saveFile;
            this.CancelOpenPart = marshal.cancelOpenPart;
            this.CancelOpenFile = marshal.cancelOpenFile;
            this.CancelSavePart = marshal.cancelSavePart;
            this.CancelSaveFile = marshal.cancelSaveFile;

            return true;
        }

        public bool ReleaseObject(ref mProducFeature marshal)
        {
            return true;
        }
        #endregion

        #region Equals Members
        /// <summary>
        /// Any type other than ProductFeatures, including null, compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            ProductFeatures mpf = obj as ProductFeatures;
            if (mpf == null)
            {
                return false;
            }

            // Every switch must match; one differing switch makes the objects unequal.
            return OpenPartition.Equals(mpf.OpenPartition)
                && OpenFile.Equals(mpf.OpenFile)
                && SavePartition.Equals(mpf.SavePartition)
                && SaveFile.Equals(mpf.SaveFile)
                && CancelOpenPart.Equals(mpf.CancelOpenPart)
                && CancelOpenFile.Equals(mpf.CancelOpenFile)
                && CancelSavePart.Equals(mpf.CancelSavePart)
                && CancelSaveFile.Equals(mpf.CancelSaveFile);
        }

        /// <summary>
        /// XOR of eight bool hashes of 1 or 0 yields 1 when an odd number of switches are on and 0
        /// otherwise. For example, all enabled and all disabled both give 0, and Equals separates
        /// them.
        /// </summary>
        public override int GetHashCode()
        {
            return OpenPartition.GetHashCode()
                    ^ OpenFile.GetHashCode()
                    ^ SavePartition.GetHashCode()
                    ^ SaveFile.GetHashCode()
                    ^ CancelOpenPart.GetHashCode()
                    ^ CancelOpenFile.GetHashCode()
                    ^ CancelSavePart.GetHashCode()
                    ^ CancelSaveFile.GetHashCode();
        }
        #endregion
    }
}
