using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// A table view: column names and rows of text cells
    /// </summary>
    public class Table : IDataMarshal<mTable>
    {
        public List<string> Columns = new List<string>();
        public List<List<string>> Data = new List<List<string>>();

        public bool MarshalObject(ref mTable marshal)
        {
            marshal.ColumnsCount = Columns.Count;
            marshal.Columns = MarshalHelper.SetStringList(Columns);
            marshal.DataRowCount = Data.Count;
            marshal.DataColCount = MarshalHelper.SetIntArray(MarshalHelper.CountList2(Data));
            IntPtr[] rows = Data.Select(MarshalHelper.SetStringList).ToArray();
            marshal.Data = IntPtr.Zero;
            if (rows.Length > 0)
            {
                marshal.Data = Marshal.AllocHGlobal(rows.Length * IntPtr.Size);
                Marshal.Copy(rows, 0, marshal.Data, rows.Length);
            }
            return true;
        }

        public bool UnmarshalObject(mTable marshal)
        {
            Columns = MarshalHelper.GetStringList(marshal.Columns, marshal.ColumnsCount);
            List<int> colCounts = MarshalHelper.GetIntList(marshal.DataColCount, marshal.DataRowCount);
            List<IntPtr> rows = MarshalHelper.GetPtrList(marshal.Data, marshal.DataRowCount);
            Data = new List<List<string>>();
            for (int i = 0; i < rows.Count; i++)
            {
                Data.Add(MarshalHelper.GetStringList(rows[i], colCounts[i]));
            }
            return true;
        }

        public bool ReleaseObject(ref mTable marshal)
        {
            MarshalHelper.FreeStringArray(marshal.Columns, marshal.ColumnsCount);
            List<int> colCounts = MarshalHelper.GetIntList(marshal.DataColCount, marshal.DataRowCount);
            List<IntPtr> rows = MarshalHelper.GetPtrList(marshal.Data, marshal.DataRowCount);
            for (int i = 0; i < rows.Count; i++)
            {
                MarshalHelper.FreeStringArray(rows[i], colCounts[i]);
            }
            if (marshal.Data != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(marshal.Data);
            }
            if (marshal.DataColCount != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(marshal.DataColCount);
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            Table cmp = obj as Table;
            return cmp != null && Columns.SequenceEqual(cmp.Columns)
                && Data.Count == cmp.Data.Count
                && Data.Zip(cmp.Data, (a, b) => a.SequenceEqual(b)).All(same => same);
        }

        public override int GetHashCode()
        {
            return Columns.Count ^ Data.Count;
        }
    }
}
