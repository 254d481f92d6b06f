/*
 * Holds a table of header strings and rows of SimpleField cells, and converts it to and from the
 * native mFieldTable layout. MarshalObject fills the struct with newly allocated unmanaged memory:
 * a header string array, a row-pointer array, one column count per row and one field array per
 * row. ReleaseObject must later be given that same struct to free it. UnmarshalObject rebuilds
 * Headers and Rows from such a struct. Equality compares every header and cell in order.
 */
using AsyncClient.DataTypes.Simplest;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Full
{
    public class FieldTable : IDataMarshal<mFieldTable>
    {
        public List<string> Headers;
        /// <summary>
        /// Rows may differ in length; each row's own count goes into ColCount when marshalled.
        /// </summary>
        public List<List<SimpleField>> Rows;

        public FieldTable()
        {
            Headers = new List<string>();
            Rows = new List<List<SimpleField>>();
        }

        /// <summary>
        /// The caller owns the memory placed in marshal until ReleaseObject is called with it. For
        /// 3 rows, Rows gets 3 * IntPtr.Size bytes, which is 24 in a 64-bit process.
        /// </summary>
        public bool MarshalObject(ref mFieldTable marshal)
        {
            marshal.HeadersCount = this.Headers.Count;
            marshal.Headers = MarshalHelper.SetStringList(this.Headers);
            marshal.RowCount = Rows.Count;
            marshal.Rows = Marshal.AllocHGlobal(marshal.RowCount * IntPtr.Size);
            // ColCount holds one int per row, so a row of 4 fields puts 4 at that row's index.
            marshal.ColCount = MarshalHelper.SetIntArray(MarshalHelper.CountList2<SimpleField>(Rows));
            for (int i = 0; i < marshal.RowCount; i++)
            {
                IntPtr add = MarshalHelper.SetSimpleFieldList(MarshalDataConvert.ToList(this.Rows[i]));
                // Stores row i's field-array pointer in slot i of the Rows buffer, at byte offset
                // i * IntPtr.Size.
                Marshal.WriteIntPtr(new IntPtr(marshal.Rows.ToInt64() + i * IntPtr.Size), add);
            }                
            return true;
        }

        public bool UnmarshalObject(mFieldTable marshal)
        {
            // Headers is then replaced by a new list, so this Clear only affects other references
            // that still hold the old list.
            this.Headers.Clear();
            this.Headers = MarshalHelper.GetStringList(marshal.Headers, marshal.HeadersCount);
            Rows.Clear();
            // Reads RowCount entries from both ColCount and Rows; row i is then read as
            // colCounts[i] fields.
            List<int> colCounts = MarshalHelper.GetIntList(marshal.ColCount, marshal.RowCount);
            List<IntPtr> rows = MarshalHelper.GetPtrList(marshal.Rows, marshal.RowCount);
            for (int i = 0; i < marshal.RowCount; i++)
            {
                List<mSimpleField> temp = MarshalHelper.GetSimpleFieldList(rows[i], colCounts[i]);
                Rows.Add(MarshalDataConvert.ToList(temp));
            }
            return true;
        }

        /// <summary>
        /// Frees the header strings if present. When Rows is non-zero, it then frees each row's
        /// field contents and buffer, followed by the ColCount and Rows arrays. ColCount is freed
        /// only when Rows is non-zero.
        /// </summary>
        public bool ReleaseObject(ref mFieldTable marshal)
        {
            if (marshal.Headers != IntPtr.Zero)
            {
                MarshalHelper.FreeStringArray(marshal.Headers, marshal.HeadersCount);
            }
            if (marshal.Rows != IntPtr.Zero)
            {
                List<IntPtr> temp = MarshalHelper.GetPtrList(marshal.Rows, marshal.RowCount);
                List<int> colCounts = MarshalHelper.GetIntList(marshal.ColCount, marshal.RowCount);
                for (int i = 0; i < marshal.RowCount; i++)
                {
                    MarshalHelper.FreeSimpleFieldArray(temp[i], colCounts[i]);
                    Marshal.FreeHGlobal(temp[i]);
                }
                Marshal.FreeHGlobal(marshal.ColCount);
                Marshal.FreeHGlobal(marshal.Rows);
            }
            return true;
        }

        /// <summary>
        /// Value equality: the same header text in order, and for each row the same length and
        /// Equals on each SimpleField. The as-cast also accepts a TableEx.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            FieldTable ft = obj as FieldTable;
            if (ft == null)
            {
                return false;
            }
            if (Headers.Count != ft.Headers.Count || Rows.Count != ft.Rows.Count)
            {
                return false;
            }
            for (int i = 0; i < Headers.Count; i++)
            {
                if (Headers[i] != ft.Headers[i])
                {
                    return false;
                }
            }
            for(int i = 0; i < Rows.Count; i++)
            {
                int count = Rows[i].Count;
                if (count != ft.Rows[i].Count)
                {
                    return false;
                }
                for(int k = 0; k < count; k++)
                {
                    if (!Rows[i][k].Equals(ft.Rows[i][k]))
                    {
                        return false;
                    }
                }
            }            
            return true;
        }

        /// <summary>
        /// Uses only the two counts, so equal tables always hash alike. Different tables of the
        /// same size collide: 3 headers and 2 rows give 3 ^ 2 = 1.
        /// </summary>
        public override int GetHashCode()
        {
            return Headers.Count ^ Rows.Count;
        }
    }
}
