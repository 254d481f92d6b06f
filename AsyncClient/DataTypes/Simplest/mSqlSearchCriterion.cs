/*
 * One SQL search condition given as three UTF-16 strings: field id, condition and value.
 */
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mSqlSearchCriterion
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string fieldId; 
        [MarshalAs(UnmanagedType.LPWStr)]
        public string condition;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string value;
    };
}
