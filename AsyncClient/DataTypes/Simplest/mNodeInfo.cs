/*
 * Native node record: an inline description, a name, a count-then-pointer array of names, type,
 * icon, list mode, a one-byte count type, object count and search id. Here the array size comes
 * before its pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mNodeInfo
    {
        public mObjectInfo description;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string name;
        public Int32 specific_names_size;
        public IntPtr specific_names;
        public uint type;
        public Int32 icon_id;
        public Int32 list_mode;
        // Same EssUInt8 count_type;
        public Byte count_type;
        public Int32 objectsCount;
        public Int32 search_id;
    }
}
