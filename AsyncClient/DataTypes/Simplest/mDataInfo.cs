/*
 * Pointer and count for an array of views, followed by an inline mObjectInfo description.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mDataInfo
    {
        public IntPtr m_views;
        public Int32 m_viewsCount;
        public mObjectInfo description;
    }
}
