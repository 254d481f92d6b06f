/*
 * Eight feature flags, each marshalled as one byte, in fixed order: open, save and cancel switches
 * for partitions and files. Reordering them changes which byte the native side reads for each
 * flag.
 */
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mProducFeature
    {
        //Partition
        [MarshalAs(UnmanagedType.U1)]
        public bool openPartition;
        [MarshalAs(UnmanagedType.U1)]
        public bool openFile;
        [MarshalAs(UnmanagedType.U1)]
        public bool savePartition;
        [MarshalAs(UnmanagedType.U1)]
        public bool saveFile;
        [MarshalAs(UnmanagedType.U1)]
        public bool cancelOpenPart;
        [MarshalAs(UnmanagedType.U1)]
        public bool cancelOpenFile;
        [MarshalAs(UnmanagedType.U1)]
        public bool cancelSavePart;
        [MarshalAs(UnmanagedType.U1)]
        public bool cancelSaveFile;
    }
}
