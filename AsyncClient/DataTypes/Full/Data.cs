using System;
using System.Collections.Generic;
using AsyncClient.DataTypes.Simplest;
using System.Text;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// Data struct for data container
    /// </summary>
	public class Data : IDataMarshal<mData>
	{
		/// <summary>
		/// Object files info
		/// </summary>
        public List<FileInfo> Files;

		/// <summary>
		/// Data for Tables
		/// </summary>
		public Table Table;

		/// <summary>
		/// Type view mode for Objects
		/// </summary>
		public Enums.ViewMode Type;

		/// <summary>
		/// Enable view(List, icons, detailed list) for item
		/// </summary>
		public bool AvailableItem = true;

		/// <summary>
		/// General content
		/// </summary>
		private FileInfo _content;

		/// <summary>
		/// Name of object
		/// </summary>
		public string Caption
		{
			// Caption reads and writes the name stored in the shared content record. It does not
			// use a separate field.
			get { return _content.Name; }
			set { _content.Name = value; }
		}

        /// <summary>
        /// Get data from body in string format
        /// </summary>
        public string StringValue
        {
            get
            {
                // Body is treated as UTF-16 here, two bytes per character. For example, "ab" is
                // stored as 4 bytes.
                return Encoding.Unicode.GetString(_content.Body);
            }
            set
            {
                _content.Body = Encoding.Unicode.GetBytes(value);
            }
        }

        /// <summary>
        /// Get data from body in ansi(ASCII) string format
        /// </summary>
        public string AnsiStringValue
        {
            get
            {
                return Encoding.ASCII.GetString(_content.Body);
            }
            set
            {
                // ASCII stores one byte per character. Characters outside ASCII are written as
                // '?', so they do not survive a round trip.
                _content.Body = Encoding.ASCII.GetBytes(value);
            }
        }

        /// <summary>
        /// Get bytes from body
        /// </summary>
        public byte[] ByteValue
        {
            get { return _content.Body; }
            set { _content.Body = value; }
        }

        /// <summary>
        /// Size of body
        /// </summary>
        public int DataSize
        {
            // This reads the Size held by the content record. It does not measure Body here.
            get { return _content.Size; }
        }

        /// <summary>
		/// Initialize a new instance of the @Data class.
		/// </summary>
		public Data()
		{
			Files = new List<FileInfo>();
			Table = new Table();

			_content = new FileInfo();
		}

        /// <summary>
        /// Convert object from native into managed
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool MarshalObject(ref mData marshal)
        {
            // The native struct is filled in this order: view mode, table, content, then the file
            // list with its count.
            marshal.m_type = (int)Type;
            Table.MarshalObject(ref marshal.m_table);

            _content.MarshalObject(ref marshal.m_data);

            // The count travels with the pointer so the receiver knows how many file entries to
            // read from m_file.
            marshal.m_fileCount = Files.Count;
            marshal.m_file = MarshalHelper.SetFileInfoList(MarshalDataConvert.ToList(Files));

            return true;
        }

        /// <summary>
        /// Convert object from managed into native
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool UnmarshalObject(mData marshal)
        {
            Type = (Enums.ViewMode)marshal.m_type;
            Table.UnmarshalObject(marshal.m_table);

            _content.UnmarshalObject(marshal.m_data);

            // Exactly m_fileCount entries are read from m_file. Files is replaced with a new list,
            // not merged.
            List<mFileInfo> listMFileInfo = MarshalHelper.GetFileInfoList(
                marshal.m_file, marshal.m_fileCount);
            Files = MarshalDataConvert.ToList(listMFileInfo);


            return true;
        }

        /// <summary>
        /// Clear all allocated memory in native struct
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if release success</returns>
        public bool ReleaseObject(ref mData marshal)
        {
            _content.ReleaseObject(ref marshal.m_data);
            Table.ReleaseObject(ref marshal.m_table);

            // Only the outer file block is freed here. It is skipped when the count is zero or the
            // pointer is null.
            if (marshal.m_fileCount > 0
                && marshal.m_file != System.IntPtr.Zero)
            {
                Marshal.FreeHGlobal(marshal.m_file);
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            Data cmp = obj as Data;
            if (cmp == null) return false;

            // Files are compared in order, so the same files in a different order are unequal.
            // AvailableItem and UserOptionsIsLoaded are not compared.
            bool same = Table.Equals(cmp.Table)
                        && Type == cmp.Type
                        && _content.Equals(cmp._content)
                        && Files.Count == cmp.Files.Count;

            if (!same) return false;

            for (int i = 0; i < Files.Count; i++)
                if (!Files[i].Equals(cmp.Files[i]))
                    return false;

            return true;
        }

        public override int GetHashCode()
        {
            // The hash uses the file count rather than each file. Objects that are equal still
            // share a hash.
            return _content.GetHashCode()
                    ^ Files.Count
                    ^ Table.GetHashCode();
        }

        /// <summary>
        /// Data for container is loaded
        /// </summary>
        public bool UserOptionsIsLoaded;
	}
}
