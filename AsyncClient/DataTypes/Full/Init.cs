using System.Collections.Generic;
using System.Runtime.InteropServices;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// Init param wrapper
    /// </summary>
    public class InitParam
    {
        public string Key;
        public string Value;

        public InitParam() { }
    }

    /// <summary>
    /// Parameters for init dll
    /// </summary>
    public class Init : IDataMarshal<mInit>
    {
        /// <summary>
        /// Buffer for container
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// Size of Data;
        /// </summary>
        public int Size
        {
            // Size is derived from Data and is 0 when Data is null.
            get 
            {
                if (Data != null)
                {
                    return Data.Length;
                }

                return 0;
            }
        }

        /// <summary>
        /// Name file
        /// </summary>
        public string Fname;

        /// <summary>
        /// Path to the work directory
        /// </summary>
        public string WorkDir;

        /// <summary>
        /// the file in the container = true, backup = false
        /// </summary>
        public bool InContainer;

        /// <summary>
        /// the file is opening without reinit structure = true
        /// </summary>
        public bool OpenExisting;

        /// <summary>
        /// Version of license (PRO1/PRO2/PRO3/CASE)
        /// </summary>
        public byte LicenseVersion;

        /// <summary>
        /// In mode without display
        /// (for communication across the Defragmentation core)
        /// </summary>
        public bool SilentMode;

        /// <summary>
        /// Scan lost clusters if structure will not be create
        /// </summary>
        public bool FullScan;

        /// <summary>
        /// Key - Value config
        /// </summary>
        public List<InitParam> InitParams = new List<InitParam>();

        /// <summary>
        /// Initialize a new instance of the @Init class.
        /// </summary>
        public Init()
        {
            Fname = "";
        }

        /// <summary>
        /// Convert object from native into managed
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool MarshalObject(ref mInit marshal)
        {
            // A native buffer is allocated only for non-empty Data. Otherwise the pointer is zero
            // and the size is 0.
            if (Size > 0)
            {
                marshal.data = Marshal.AllocHGlobal(Size);
                Marshal.Copy(Data, 0, marshal.data, Size);
            }
            else
            {
                marshal.data = System.IntPtr.Zero;
            }

            marshal.size = Size;

            marshal.fname = Fname;
            marshal.tempdir = WorkDir;
            marshal.inContainer = InContainer;
            marshal.openExisting = OpenExisting;
            marshal.licenseVersion = LicenseVersion;
            marshal.silentMode = SilentMode;
            marshal.fullScan = FullScan;

            // set add params
            List<string> arr = new List<string>();
            // Parameters are flattened into key, value pairs. For example, 3 params become 6
            // strings and addParamsSize is 6.
            foreach (InitParam param in InitParams)
            {
                arr.Add(param.Key);
                arr.Add(param.Value);
            }
            marshal.addParams = MarshalHelper.SetStringList(arr);
            marshal.addParamsSize = arr.Count;

            return true;
        }

        /// <summary>
        /// Convert object from managed into native
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool UnmarshalObject(mInit marshal)
        {
            // Data is copied only when size is positive. Otherwise Data keeps its previous value.
            if (marshal.size > 0)
            {
                Data = new byte[marshal.size];
                Marshal.Copy(marshal.data, Data, 0, marshal.size);
            }

            // Null strings from native become empty, so Fname stays non-null for Equals and
            // GetHashCode.
            Fname = marshal.fname ?? "";
            WorkDir = marshal.tempdir ?? "";
            InContainer = marshal.inContainer;
            OpenExisting = marshal.openExisting;
            LicenseVersion = marshal.licenseVersion;
            SilentMode = marshal.silentMode;
            FullScan = marshal.fullScan;

            // get add params
            string[] arr = MarshalHelper.GetStringList(
                 marshal.addParams, marshal.addParamsSize).ToArray();
            // Pairs are read as (i-1, i), so an odd trailing string is dropped. For example, 5
            // strings give 2 params. Entries are appended to InitParams, not replacing it.
            for (int i = 1; i < arr.Length; i += 2)
            {
                InitParam param = new InitParam();
                param.Key = arr[i - 1];
                param.Value = arr[i];
                InitParams.Add(param);
            }

            return true;
        }

        /// <summary>
        /// Clear all allocated memory in native struct
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if release success</returns>
        public bool ReleaseObject(ref mInit marshal)
        {
            if (marshal.size > 0
                && marshal.data != System.IntPtr.Zero)
            {
                // This frees the copy of Data made by MarshalObject with AllocHGlobal.
                Marshal.FreeHGlobal(marshal.data);
            }

            if (marshal.addParamsSize > 0
                && marshal.addParams != System.IntPtr.Zero)
            {
                // Each entry in the array is a BSTR and is freed with FreeBSTR. The pointer array
                // itself is freed afterwards.
                for (int i = 0; i < marshal.addParamsSize; i++)
                {
                    System.IntPtr data = Marshal.ReadIntPtr(marshal.addParams,
                        System.IntPtr.Size * i);
                    Marshal.FreeBSTR(data);
                }

                Marshal.FreeHGlobal(marshal.addParams);
            }
            
            return true;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            Init cmp = obj as Init;
            if (cmp == null) return false;

            // WorkDir and InitParams are not compared. Data is compared byte by byte only after
            // the sizes match.
            bool same = Fname == cmp.Fname
                        && InContainer == cmp.InContainer
                        && OpenExisting == cmp.OpenExisting
                        && LicenseVersion == cmp.LicenseVersion
                        && SilentMode == cmp.SilentMode
                        && FullScan == cmp.FullScan
                        && Size == cmp.Size;
            if (!same) return false;

            if (Size > 0)
            {
                for(int i = 0; i < Size; i++)
                    if (Data[i] != cmp.Data[i])
                        return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // This relies on Fname being non-null. The constructor and UnmarshalObject both keep
            // it so.
            return Size.GetHashCode()
                    ^ Fname.GetHashCode()
                    ^ InContainer.GetHashCode()
                    ^ OpenExisting.GetHashCode()
                    ^ LicenseVersion.GetHashCode()
                    ^ SilentMode.GetHashCode()
                    ^ FullScan.GetHashCode();
        }
    }
}
