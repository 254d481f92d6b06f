/*
 * Extends FieldTable with a selected column and row, and marshals to mTableEx. That struct has the
 * same header, row and column-count members plus two selection ints. The marshalling methods
 * repeat the conversion for the wider struct instead of calling the FieldTable versions. Equality
 * and hashing combine the base comparison with the two selection values.
 */
using System;
using System.Runtime.InteropServices;
using AsyncClient.DataTypes.Simplest;
using System.Collections.Generic;

namespace AsyncClient.DataTypes.Full
{
    public class TableEx : FieldTable, IDataMarshal<mTableEx>
    {
        public int SelectedColumn { get; set; }
        public int SelectedRow { get; set; }

        public TableEx()
        {
            SelectedColumn = 0;
            SelectedRow = 0;
        }

        /// <summary>
        /// Builds every row's field array into a managed pointer array first, then copies all of
        /// them into the Rows buffer with one Marshal.Copy.
        /// </summary>
        public bool MarshalObject(ref mTableEx marshal)
        {
            marshal.HeadersCount = this.Headers.Count;
            marshal.Headers = MarshalHelper.SetStringList(this.Headers);
            marshal.RowCount = Rows.Count;
            marshal.Rows = Marshal.AllocHGlobal(marshal.RowCount * IntPtr.Size);
            marshal.ColCount = MarshalHelper.SetIntArray(MarshalHelper.CountList2<SimpleField>(Rows));
            IntPtr[] rows = new IntPtr[marshal.RowCount];
            for (int i = 0; i < marshal.RowCount; i++)
            {
                rows[i] = MarshalHelper.SetSimpleFieldList(MarshalDataConvert.ToList(this.Rows[i]));
            }
            // Copies rows.Length pointers, which equals RowCount, so every slot of the Rows buffer
            // is filled.
            Marshal.Copy(rows, 0, marshal.Rows, rows.Length);
            marshal.m_selectedColumn = SelectedColumn;
            marshal.m_selectedRow = SelectedRow;
            return true;
        }

        /// <summary>
        /// Rebuilds headers and rows the same way as the base class, then takes both selection
        /// values from the struct.
        /// </summary>
        public bool UnmarshalObject(mTableEx marshal)
        {
            this.Headers.Clear();
            this.Headers = MarshalHelper.GetStringList(marshal.Headers, marshal.HeadersCount);
            Rows.Clear();
            List<int> colCounts = MarshalHelper.GetIntList(marshal.ColCount, marshal.RowCount);
            List<IntPtr> rows = MarshalHelper.GetPtrList(marshal.Rows, marshal.RowCount);
            for (int i = 0; i < marshal.RowCount; i++)
            {
                List<mSimpleField> temp = MarshalHelper.GetSimpleFieldList(rows[i], colCounts[i]);
                Rows.Add(MarshalDataConvert.ToList(temp));
            }
            SelectedColumn = marshal.m_selectedColumn;
            SelectedRow = marshal.m_selectedRow;
            return true;
        }

        /// <summary>
        /// Frees the header strings if present. It reads the row pointers and column counts before
        /// freeing each row buffer, then the ColCount and Rows arrays.
        /// </summary>
        public bool ReleaseObject(ref mTableEx marshal)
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
                    Marshal.FreeHGlobal(temp[i]);
                }
                Marshal.FreeHGlobal(marshal.ColCount);
                Marshal.FreeHGlobal(marshal.Rows);
            }
            return true;
        }

        /// <summary>
        /// obj must be a TableEx, so a plain FieldTable with identical cells is never equal to this
        /// object.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            TableEx temp = obj as TableEx;
            if (temp == null)
            {
                return false;
            }
            return base.Equals(obj)
                && SelectedColumn == temp.SelectedColumn
                && SelectedRow == temp.SelectedRow;
        }

        /// <summary>
        /// XORs the base count hash with both selection values. For example, base 1, column 2 and
        /// row 3 give 1 ^ 2 ^ 3 = 0.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() 
                ^ SelectedColumn.GetHashCode()
                ^ SelectedRow.GetHashCode();
            
        }
    }
}
