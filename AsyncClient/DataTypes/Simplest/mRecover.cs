using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mRecover
    {
        // name of file
        [MarshalAs(UnmanagedType.LPWStr)]
        public string fname;
        // ids of nodes & items for recovery
        public IntPtr items;
        // variable that keeps length of "nodes_items" array
        public Int32 itemsCount;
        // array of additional items for recovery
        public IntPtr additional;
        // length of "additional" array
        public Int32 ad_size;
        /// <summary>
        /// The exclusion pair follows the additional pair; as in the pairs above, the pointer comes
        /// before its Int32 count, the reverse of mHighlightedWords.
        /// </summary>
        public IntPtr excludeItems;
        public Int32 excludeItemsCount;
    };
}
