/*
 * Holds one file system entry: its path, whether it is a directory, and its byte size, which can
 * be built from two 32-bit halves.
 */
using Pellara.Office365.Exchange.Resource;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Pellara.Office365.Exchange.Ex;
using System.Security.Principal;

namespace Pellara.Office365.Exchange.Util {
	#region Info
	/// <summary>
	/// 文件夹信息
	/// </summary>
	public class DirInfo {
		public bool IsDir { get; set; }
		public string FullPath { get; set; }
		public long FileSize { get; set; }

		public void SetFileSize(uint high, uint low) {
			// Shifts the high half up 32 bits and adds the low half, so high=1, low=5 gives
			// 4294967301.
			FileSize = ((long)high << 32) + (long)low;
		}

		public DirInfo() { }
		public DirInfo(string path, bool isDir) {
			this.IsDir = isDir;
			this.FullPath = path;
		}

		public override string ToString() {
			return FullPath;
		}
	}
	#endregion
}
