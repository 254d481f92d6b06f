using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mInit
    {
        public IntPtr data;
        public Int32 size;
        /// <summary>
        /// This is BStr, not LPWStr: the native side gets a length-prefixed BSTR, which is freed
        /// with SysFreeString.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string fname;
        [MarshalAs(UnmanagedType.U1)]
        public bool inContainer;// in container pst/ost modules, else as oab
        [MarshalAs(UnmanagedType.U1)]
        public bool openExisting; //make restore for existing storage (do not create new storage)
        /// <summary>
        /// A single Byte, so no padding separates it from the U1 bools around it.
        /// </summary>
        public Byte licenseVersion;
        [MarshalAs(UnmanagedType.U1)]
        public bool silentMode;
        [MarshalAs(UnmanagedType.U1)]
        public bool fullScan;
        [MarshalAs(UnmanagedType.BStr)]
        public string tempdir;
        public IntPtr addParams;
        public Int32 addParamsSize;
    };
}
