using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    /// <summary>
    /// Reads and writes the native lists that pass between the client and the engine:
    /// a list is one block of structs (or of ints, or of string pointers) and its count
    /// </summary>
    public static class MarshalHelper
    {
        public static int GetInt(IntPtr ptr)
        {
            // A null pointer reads as 0.
            return ptr == IntPtr.Zero ? 0 : Marshal.ReadInt32(ptr);
        }

        public static string GetString(IntPtr ptr)
        {
            // A null pointer reads as "". Strings are read as UTF-16.
            return ptr == IntPtr.Zero ? "" : Marshal.PtrToStringUni(ptr);
        }

        public static List<IntPtr> GetPtrList(IntPtr ptr, int count)
        {
            // A null pointer or a negative count yields an empty list instead of a read.
            IntPtr[] ret = new IntPtr[ptr == IntPtr.Zero ? 0 : Math.Max(count, 0)];
            if (ret.Length > 0)
                Marshal.Copy(ptr, ret, 0, ret.Length);
            return new List<IntPtr>(ret);
        }

        public static List<int> GetIntList(IntPtr ptr, int count)
        {
            int[] ret = new int[ptr == IntPtr.Zero ? 0 : Math.Max(count, 0)];
            if (ret.Length > 0)
                Marshal.Copy(ptr, ret, 0, ret.Length);
            return new List<int>(ret);
        }

        public static IntPtr SetIntArray(List<int> list)
        {
            // An empty list allocates nothing and returns a null pointer. Release code must accept
            // that.
            if (list.Count == 0)
                return IntPtr.Zero;
            IntPtr ret = Marshal.AllocHGlobal(sizeof(int) * list.Count);
            Marshal.Copy(list.ToArray(), 0, ret, list.Count);
            return ret;
        }

        /// <summary>
        /// Lengths of the rows of a table
        /// </summary>
        public static List<int> CountList2<T>(List<List<T>> rows)
        {
            // One length per row, in row order. Rows of 3, 0 and 2 fields give [3, 0, 2].
            return rows.Select(row => row.Count).ToList();
        }

        public static List<string> GetStringList(IntPtr ptr, int count)
        {
            // Null entries read as "".
            return GetPtrList(ptr, count).Select(s => s == IntPtr.Zero ? "" : Marshal.PtrToStringUni(s)).ToList();
        }

        /// <summary>
        /// Strings go to the engine as BSTRs; FreeStringArray releases them
        /// </summary>
        public static IntPtr SetStringList(List<string> list)
        {
            if (list.Count == 0)
                return IntPtr.Zero;
            // Each string is its own BSTR, and the block holds only pointers to them.
            // FreeStringArray frees both.
            IntPtr[] strings = list.Select(Marshal.StringToBSTR).ToArray();
            IntPtr ret = Marshal.AllocHGlobal(IntPtr.Size * strings.Length);
            Marshal.Copy(strings, 0, ret, strings.Length);
            return ret;
        }

        public static void FreeStringArray(IntPtr ptr, int count)
        {
            if (ptr == IntPtr.Zero)
                return;
            // Strings are freed before the block, because their pointers are read from it.
            foreach (IntPtr s in GetPtrList(ptr, count))
                Marshal.FreeBSTR(s);
            Marshal.FreeHGlobal(ptr);
        }

        /// <summary>
        /// Frees the strings held by a row of fields; the row itself is freed by the caller
        /// </summary>
        public static void FreeSimpleFieldArray(IntPtr ptr, int count)
        {
            int size = Marshal.SizeOf(typeof(mSimpleField));
            // DestroyStructure frees what each field holds, not the block itself.
            for (int i = 0; ptr != IntPtr.Zero && i < count; i++)
                Marshal.DestroyStructure(new IntPtr(ptr.ToInt64() + i * size), typeof(mSimpleField));
        }

        private static List<T> GetList<T>(IntPtr ptr, int count)
        {
            List<T> ret = new List<T>();
            int size = Marshal.SizeOf(typeof(T));
            for (int i = 0; ptr != IntPtr.Zero && i < count; i++)
                ret.Add((T)Marshal.PtrToStructure(new IntPtr(ptr.ToInt64() + i * size), typeof(T)));
            return ret;
        }

        private static IntPtr SetList<T>(List<T> list)
        {
            // An empty list returns a null pointer. Otherwise the caller owns the block and frees
            // it with FreeHGlobal.
            if (list.Count == 0)
                return IntPtr.Zero;
            int size = Marshal.SizeOf(typeof(T));
            IntPtr ret = Marshal.AllocHGlobal(size * list.Count);
            for (int i = 0; i < list.Count; i++)
                Marshal.StructureToPtr(list[i], new IntPtr(ret.ToInt64() + i * size), false);
            return ret;
        }

        public static List<mObjID> GetObjIdList(IntPtr ptr, int count) { return GetList<mObjID>(ptr, count); }
        public static IntPtr SetObjIdList(List<mObjID> list) { return SetList(list); }
        public static List<mNodeInfo> GetNodeInfoList(IntPtr ptr, int count) { return GetList<mNodeInfo>(ptr, count); }
        public static IntPtr SetNodeInfoList(List<mNodeInfo> list) { return SetList(list); }
        public static List<mField> GetFieldList(IntPtr ptr, int count) { return GetList<mField>(ptr, count); }
        public static IntPtr SetFieldList(List<mField> list) { return SetList(list); }
        public static List<mSimpleField> GetSimpleFieldList(IntPtr ptr, int count) { return GetList<mSimpleField>(ptr, count); }
        public static IntPtr SetSimpleFieldList(List<mSimpleField> list) { return SetList(list); }
        public static List<mFileInfo> GetFileInfoList(IntPtr ptr, int count) { return GetList<mFileInfo>(ptr, count); }
        public static IntPtr SetFileInfoList(List<mFileInfo> list) { return SetList(list); }
        public static List<mData> GetDataList(IntPtr ptr, int count) { return GetList<mData>(ptr, count); }
        public static IntPtr SetDataList(List<mData> list) { return SetList(list); }
        public static List<mFindField> GetFindFieldList(IntPtr ptr, int count) { return GetList<mFindField>(ptr, count); }
        public static IntPtr SetFindFieldList(List<mFindField> list) { return SetList(list); }
        public static List<mControl> GetControlsList(IntPtr ptr, int count) { return GetList<mControl>(ptr, count); }
        public static IntPtr SetControlsList(List<mControl> list) { return SetList(list); }
        public static List<mReportRow> GetReportList(IntPtr ptr, int count) { return GetList<mReportRow>(ptr, count); }
        public static IntPtr SetReportList(List<mReportRow> list) { return SetList(list); }
        public static IntPtr SetSqlSearchCriterionsList(List<mSqlSearchCriterions> list) { return SetList(list); }
        public static IntPtr SetSqlSearchCriterionList(List<mSqlSearchCriterion> list) { return SetList(list); }
    }
}
