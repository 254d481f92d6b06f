/*
 * One search term: a field name and the string to find, both as UTF-16 pointers.
 */
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{ 
    [StructLayout(LayoutKind.Sequential)]
    public struct mFindField
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string field_name;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string find_string;
    };
}
