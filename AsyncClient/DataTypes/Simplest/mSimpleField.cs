/*
 * Field cell read into FieldTable rows. m_columnMask points to m_columnMaskCount entries, and
 * m_time uses the FILETIME layout.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mSimpleField
    {
        public Int32 m_icon;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string m_text;
        public Int32 m_type;
        public FILETIME m_time;
        public Int32 m_digit;
        public IntPtr m_columnMask;
        public Int32 m_columnMaskCount;
    }
}
