/*
 * Native data record: an inline mFileInfo and mTable, a pointer with its count, and a type value.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mData
    {
        public mFileInfo m_data;
        public IntPtr m_file;
        public Int32 m_fileCount;
        public mTable m_table;
        public Int32 m_type;
    }
}
