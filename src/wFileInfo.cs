/*
 * Reads attributes, times and size for a file or folder through kernel32, and writes attributes
 * and times back. The constructor resolves the full path and takes a snapshot through refresh.
 * Every getter reads that snapshot, while setters write to disk at once and leave the snapshot
 * stale until refresh is called again. The time setters open a handle through
 * createFileForSetFileTime, which also reads the snapshot to choose its flags.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace norveRio {
	public class wFileInfo {
		public string fileName;
		/// <summary>
		/// Null when the path was not found at the last refresh. Getters then return
		/// default(DateTime), attributes 0 and length -1.
		/// </summary>
		WIN32_FILE_ATTRIBUTE_DATA? fileAttributeData;

		const uint FILE_WRITE_ATTRIBUTES = 0x00000100;
		const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

		[DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
		static extern bool CloseHandle(IntPtr hObject);

		[DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode)]
		static extern IntPtr CreateFileW(string fileName, uint access, [MarshalAs(UnmanagedType.U4)]FileShare share, IntPtr securityAttributes, [MarshalAs(UnmanagedType.U4)]FileMode creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

		[DllImport("kernel32.dll", EntryPoint = "GetFileAttributesEx", CharSet = CharSet.Unicode)]
		static extern bool GetFileAttributesEx(string lpFileName, GET_FILEEX_INFO_LEVELS fInfoLevelId, out WIN32_FILE_ATTRIBUTE_DATA fileData);

		[DllImport("kernel32.dll", EntryPoint = "GetFullPathName", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern uint GetFullPathName(string lpFileName, int nBufferLength, [Out]StringBuilder lpBuffer, IntPtr lpFilePart);

		[DllImport("kernel32.dll", EntryPoint = "SetFileAttributes", CharSet = CharSet.Unicode)]
		static extern bool SetFileAttributes(string lpFileName, uint dwFileAttributes);

		[DllImport("kernel32.dll", EntryPoint = "SetFileTime", CharSet = CharSet.Unicode)]
		static extern bool SetFileCreationTime(IntPtr hFile, ref long lpCreationTime, IntPtr lpLastAccessTime, IntPtr lpLastWriteTime);

		[DllImport("kernel32.dll", EntryPoint = "SetFileTime", CharSet = CharSet.Unicode)]
		static extern bool SetFileLastAccessTime(IntPtr hFile, IntPtr lpCreationTime, ref long lpLastAccessTime, IntPtr lpLastWriteTime);

		[DllImport("kernel32.dll", EntryPoint = "SetFileTime", CharSet = CharSet.Unicode)]
		static extern bool SetFileLastWriteTime(IntPtr hFile, IntPtr lpCreationTime, IntPtr lpLastAccessTime, ref long lpLastWriteTime);

		public wFileInfo(string fileName) {
			var sb = new StringBuilder(32768);
			GetFullPathName(fileName, sb.Capacity, sb, IntPtr.Zero);
			this.fileName = sb.ToString();
			refresh();
		}

		public DateTime creationTime {
			get { return fileAttributeData.HasValue ? DateTime.FromFileTimeUtc(((long)fileAttributeData.Value.ftCreationTime_dwHighDateTime << 32) | fileAttributeData.Value.ftCreationTime_dwLowDateTime).ToLocalTime() : default(DateTime); }
			// ToFileTime converts to UTC first, so setting creationTime or creationTimeUtc to the
			// same instant stores the same value; the same holds for the other time pairs.
			set { setFileCreationTime(fileName, value.ToFileTime()); }
		}

		public DateTime creationTimeUtc {
			get { return fileAttributeData.HasValue ? DateTime.FromFileTimeUtc(((long)fileAttributeData.Value.ftCreationTime_dwHighDateTime << 32) | fileAttributeData.Value.ftCreationTime_dwLowDateTime) : default(DateTime); }
			set { setFileCreationTime(fileName, value.ToFileTimeUtc()); }
		}

		public FileAttributes fileAttributes {
			get { return fileAttributeData == null ? 0 : fileAttributeData.Value.dwFileAttributes; }
			set {
				// Like the other kernel32 calls in this class except GetFullPathName, this adds
				// the \\?\ prefix unless the path already starts with two backslashes.
				var path = fileName.StartsWith(@"\\") ? fileName : @"\\?\" + fileName;
				SetFileAttributes(path, (uint)value);
			}
		}

		public bool exists { get { return fileAttributeData.HasValue; } }

		public bool existsAndIsDirectory { get { return fileAttributeData.HasValue && fileAttributeData.Value.dwFileAttributes.HasFlag(FileAttributes.Directory); } }

		public bool existsAndIsFile { get { return fileAttributeData.HasValue && !fileAttributeData.Value.dwFileAttributes.HasFlag(FileAttributes.Directory); } }

		/// <summary>
		/// Replaces the snapshot and returns whether the path exists; when the call fails, the
		/// snapshot becomes null.
		/// </summary>
		public bool refresh() {
			bool found = GetFileAttributesEx(fileName.StartsWith(@"\\") ? fileName : @"\\?\" + fileName, GET_FILEEX_INFO_LEVELS.GetFileExInfoStandard, out var data);
			fileAttributeData = found ? new Nullable<WIN32_FILE_ATTRIBUTE_DATA>(data) : null;
			return found;
		}

		public DateTime lastAccessTime {
			get { return fileAttributeData.HasValue ? DateTime.FromFileTimeUtc(((long)fileAttributeData.Value.ftLastAccessTime_dwHighDateTime << 32) | fileAttributeData.Value.ftLastAccessTime_dwLowDateTime).ToLocalTime() : default(DateTime); }
			set { setFileLastAccessTime(fileName, value.ToFileTime()); }
		}

		public DateTime lastAccessTimeUtc {
			get { return fileAttributeData.HasValue ? DateTime.FromFileTimeUtc(((long)fileAttributeData.Value.ftLastAccessTime_dwHighDateTime << 32) | fileAttributeData.Value.ftLastAccessTime_dwLowDateTime) : default(DateTime); }
			set { setFileLastAccessTime(fileName, value.ToFileTimeUtc()); }
		}

		public DateTime lastWriteTime {
			get { return fileAttributeData.HasValue ? DateTime.FromFileTimeUtc(((long)fileAttributeData.Value.ftLastWriteTime_dwHighDateTime << 32) | fileAttributeData.Value.ftLastWriteTime_dwLowDateTime).ToLocalTime() : default(DateTime); }
			set { setFileLastWriteTime(fileName, value.ToFileTime()); }
		}

		public DateTime lastWriteTimeUtc {
			get { return fileAttributeData.HasValue ? DateTime.FromFileTimeUtc(((long)fileAttributeData.Value.ftLastWriteTime_dwHighDateTime << 32) | fileAttributeData.Value.ftLastWriteTime_dwLowDateTime) : default(DateTime); }
			set { setFileLastWriteTime(fileName, value.ToFileTimeUtc()); }
		}

		public long length {
			// Folders and missing paths give -1. Otherwise the two size halves are combined, so
			// high 2 and low 0 give 8589934592 bytes.
			get { return !existsAndIsFile ? -1 : ((long)fileAttributeData.Value.nFileSizeHigh << 32) | fileAttributeData.Value.nFileSizeLow; }
		}

		IntPtr createFileForSetFileTime(string fileName) {
			// Opens the handle for attribute writes only, sharing read, write and delete so other
			// open handles do not block it. Opening a folder needs FILE_FLAG_BACKUP_SEMANTICS, and
			// the flag is chosen from the snapshot, so whether the path is treated as a folder
			// depends on the last refresh.
			return CreateFileW(fileName.StartsWith(@"\\") ? fileName : @"\\?\" + fileName, FILE_WRITE_ATTRIBUTES, FileShare.Read | FileShare.Write | FileShare.Delete, IntPtr.Zero, FileMode.Open, existsAndIsDirectory ? FILE_FLAG_BACKUP_SEMANTICS : 0, IntPtr.Zero);
		}

		void setFileCreationTime(string fileName, long creationTime) {
			IntPtr handle = createFileForSetFileTime(fileName);
			// If the open fails, the method returns quietly and the time is left unchanged.
			if (handle == IntPtr.Zero || handle.ToInt64() == -1) return;
			// Passing null pointers for the other two times leaves them untouched, so only the
			// creation time changes.
			SetFileCreationTime(handle, ref creationTime, IntPtr.Zero, IntPtr.Zero);
			CloseHandle(handle);
		}

		void setFileLastAccessTime(string fileName, long lastAccessTime) {
			IntPtr handle = createFileForSetFileTime(fileName);
			if (handle == IntPtr.Zero || handle.ToInt64() == -1) return;
			SetFileLastAccessTime(handle, IntPtr.Zero, ref lastAccessTime, IntPtr.Zero);
			CloseHandle(handle);
		}

		void setFileLastWriteTime(string fileName, long lastWriteTime) {
			IntPtr handle = createFileForSetFileTime(fileName);
			if (handle == IntPtr.Zero || handle.ToInt64() == -1) return;
			SetFileLastWriteTime(handle, IntPtr.Zero, IntPtr.Zero, ref lastWriteTime);
			CloseHandle(handle);
		}

		/// <summary>
		/// Only GetFileExInfoStandard is passed; with it, GetFileAttributesEx fills a
		/// WIN32_FILE_ATTRIBUTE_DATA.
		/// </summary>
		enum GET_FILEEX_INFO_LEVELS {
			GetFileExInfoStandard,
			GetFileExMaxInfoLevel
		}

		/// <summary>
		/// Fields follow the native structure's order because the out parameter is filled from it;
		/// times and size are split into 32-bit halves.
		/// </summary>
		struct WIN32_FILE_ATTRIBUTE_DATA {
			public FileAttributes dwFileAttributes;
			public uint ftCreationTime_dwLowDateTime, ftCreationTime_dwHighDateTime;
			public uint ftLastAccessTime_dwLowDateTime, ftLastAccessTime_dwHighDateTime;
			public uint ftLastWriteTime_dwLowDateTime, ftLastWriteTime_dwHighDateTime;
			public uint nFileSizeHigh, nFileSizeLow;
		}
	}
}
