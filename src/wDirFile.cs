/*
 * Deletes, creates and copies files and folder trees on Windows by calling kernel32 directly with
 * the \\?\ long-path prefix, falling back step by step when a call fails. deleteDirectory walks a
 * tree with wDirFileEnumerator, deletes files through deleteFile, and recurses into each subfolder
 * before removing the folder itself. createDirectory clears files that block the path and tries
 * again, and moveDirectory copies a tree with timed retries, logging errors instead of throwing
 * them. When deletion keeps failing, deleteFile and deleteDirectory can rename the item aside
 * instead. wDirFileEnumerator wraps FindFirstFile/FindNextFile as a lazy, one-pass sequence of
 * WIN32_FIND_DATA records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace norveRio {
	public class wDirFile {
		[DllImport("kernel32.dll", EntryPoint = "CreateDirectory", CharSet=CharSet.Unicode, SetLastError=true)]
		static extern bool CreateDirectory(string lpFileName, IntPtr lpSecurityAttributes);
		[DllImport("kernel32.dll", EntryPoint = "DeleteFile", CharSet=CharSet.Unicode, SetLastError=true)]
		static extern bool DeleteFile(string lpFileName);
		[DllImport("kernel32.dll", EntryPoint = "GetFullPathName", CharSet = CharSet.Unicode, SetLastError=true)]
		static extern uint GetFullPathName(string lpFileName, int nBufferLength, [Out]StringBuilder lpBuffer, IntPtr lpFilePart);
		[DllImport("kernel32.dll", EntryPoint = "MoveFile", CharSet = CharSet.Unicode)]
		static extern bool MoveFile(string lpExistingFileName, string lpNewFileName);
		[DllImport("kernel32.dll", EntryPoint = "RemoveDirectory", CharSet=CharSet.Unicode, SetLastError=true)]
		static extern bool RemoveDirectory(string lpFileName);
		[DllImport("kernel32.dll", EntryPoint="SetFileAttributes", CharSet=CharSet.Unicode)]
		static extern bool SetFileAttributes(string lpFileName, uint dwFileAttributes);

		/// <summary>
		/// If the folder exists, this returns at once; otherwise it creates the folder and any
		/// missing parents. On failure it clears what blocks the path and makes one more attempt,
		/// and an error from that attempt reaches the caller.
		/// </summary>
		public static void createDirectory(string directoryPath) {
			if (Directory.Exists(directoryPath)) return;
			try {
				Directory.CreateDirectory(directoryPath);
			}
			catch (Exception ex) {
				// HResult 0x800700B7 (0x11 under Mono) means the name already exists, so a file
				// sitting at the folder path is deleted before retrying.
				uint hResult = (uint)ex.HResult;
				bool wine = hResult == 0x80070003 || hResult == 0x80071128;
				if (hResult == 0x800700B7 || hResult == 0x11) deleteFile(directoryPath, true, false);
				// The loop visits each prefix that ends just before a backslash. For C:\a\b,
				// IndexOf moves i to each backslash and the loop's i++ steps past it, so the loop
				// sees C: and then C:\a. The last path component is handled by the check above.
				for (int i=0;i<directoryPath.Length;i++) {
					i = directoryPath.IndexOf('\\', i);
					if (i==-1) break;
					string path = directoryPath.Substring(0, i);
					// A file at an ancestor path blocks every folder below it. Its attributes are
					// reset to Archive so a read-only flag cannot stop the delete, and the scan
					// stops after the first such file whether or not the delete works.
					if (File.Exists(path)) {
						try {
							File.SetAttributes(path, FileAttributes.Archive);
							File.Delete(path);
							break;
						}
						catch (Exception) {
							break;
						}
					}
					else if (wine && Directory.Exists(path)) {
						try {
							var info = new DirectoryInfo(path);
							if ((info.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint) {
								Directory.Delete(path);
								break;
							}
						}
						catch (Exception) {
						}
					}
				}
				Directory.CreateDirectory(directoryPath);
			}
		}

		/// <summary>
		/// The action, if given, receives each child path before that child is deleted. With
		/// ignoreException, errors while emptying the folder are swallowed and removing the folder
		/// is still tried.
		/// </summary>
		public static void deleteDirectory(string directoryPath, Action<string> action = null, bool moveOnException = true, bool ignoreException = false) {
			// The prefixed path is used only for the kernel32 calls; child paths and error
			// messages use the path as passed in.
			string path = directoryPath.StartsWith(@"\\") ? directoryPath : @"\\?\" + directoryPath;
			// An empty folder is removed by this first call. Last error 2 is treated as "already
			// gone", so both cases return without enumerating.
			if (RemoveDirectory(path) || Marshal.GetLastWin32Error() == 2) return;

			try {
				foreach (var fileInfo in wDirFileEnumerator.get(directoryPath)) {
					string itemPath = directoryPath + @"\" + fileInfo.cFileName;
					if (action != null) action(itemPath);
					if (fileInfo.isDirectory) {
						deleteDirectory(itemPath, action, moveOnException, ignoreException);
					}
					else {
						deleteFile(itemPath, moveOnException, ignoreException);
					}
				}
			}
			catch (Exception ex) {
				if (!ignoreException) throw ex;
			}
			
			try {
				// RemoveDirectory reports failure by its return value, which is thrown here so
				// that the fallbacks below run.
				if (!RemoveDirectory(path)) throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			catch (Exception) {
				try {
					// Setting Directory|Archive clears a read-only flag that can block removal,
					// and then the removal is tried again.
					SetFileAttributes(path, (uint)(FileAttributes.Directory | FileAttributes.Archive));
					if (RemoveDirectory(path) || Marshal.GetLastWin32Error() == 2) return;
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}
				catch (Exception) {
					if (moveOnException) {
						// The suffix is the tick count modulo 0x10000 in hex, one to four digits.
						// For example, a remainder of 255 renames \\?\C:\x to \\?\C:\x.FF.
						string movedPath = path + "." + (DateTime.Now.Ticks % 0x10000).ToString("X");
						if (MoveFile(path, movedPath)) return;
					}
					if (!ignoreException) throw new Exception("Failed to delete a directory. " + directoryPath);
				}
			}
		}

		/// <summary>
		/// The steps are: DeleteFile, then DeleteFile again after resetting attributes to Archive,
		/// then renaming with a tick suffix. It returns at the first step that works, or on last
		/// error 2 from the first try, and throws only if every step fails and ignoreException is
		/// false.
		/// </summary>
		public static void deleteFile(string fileName, bool moveOnException = true, bool ignoreException = false) {
			string fileNameUNC = fileName.StartsWith(@"\\") ? fileName : @"\\?\" + fileName;
			if (DeleteFile(fileNameUNC) || Marshal.GetLastWin32Error() == 2) return;
			SetFileAttributes(fileNameUNC, (uint)FileAttributes.Archive);
			if (DeleteFile(fileNameUNC)) return;
			if (moveOnException) {
				string movedFileNameUNC = fileNameUNC + "." + (DateTime.Now.Ticks % 0x10000).ToString("X");
				if (MoveFile(fileNameUNC, movedFileNameUNC)) return;
			}
			if (!ignoreException) throw new Exception("Failed to delete a file. " + fileName);
		}

		public static string getFullPathName(string path) {
			var sb = new StringBuilder(32768);
			GetFullPathName(path, sb.Capacity, sb, IntPtr.Zero);
			return sb.ToString();
		}

		/// <summary>
		/// Copies every file from srcPath into dstPath, overwriting existing files, then recurses
		/// into subfolders; the source is left in place. A missing source does nothing, and all
		/// exceptions go to wStatic.log, so the call never throws.
		/// </summary>
		public static void moveDirectory(string srcPath, string dstPath, bool moveOnException = true, int tryTimer = 15000) {
			try {
				var srcDir = new DirectoryInfo(srcPath);
				if (!srcDir.Exists) return;
				var dirs = srcDir.GetDirectories();
				if (!Directory.Exists(dstPath)) {
					Directory.CreateDirectory(dstPath);
				}
				foreach (var file in srcDir.GetFiles()) {
					string dstFilePath = Path.Combine(dstPath, file.Name);
					var timer = wStatic.getTimer;
					var isMoveTried = false;
					// Retries the copy until it works or until tryTimer has elapsed on
					// wStatic.getTimer since this file's first try, sleeping 100 ms between tries.
					while (true) {
						try {
							file.CopyTo(dstFilePath, true);
							wStatic.log("'" + dstFilePath + "' is replaced.");
							break;
						}
						catch (Exception ex) {
							wStatic.log(string.Format("0x{0} {1} {2}", ex.HResult.ToString("X8"), ex.GetType(), ex.Message));
							if ((int)(wStatic.getTimer - timer) >= tryTimer) {
								wStatic.log("Failed to replace a file. " + dstFilePath);
								// After the time limit, the blocking destination file can be
								// renamed aside once. The continue keeps the same start time, so
								// the copy gets exactly one more try before the loop breaks.
								if (moveOnException && !isMoveTried) {
									isMoveTried = true;
									string movedFilePath = dstFilePath + "." + (DateTime.Now.Ticks % 0x10000).ToString("X");
									if (MoveFile(dstFilePath, movedFilePath)) {
										wStatic.log("Moved a file from " + dstFilePath + " to " + movedFilePath);
										continue;
									}
								}
								break;
							}
							// Resets the destination's attributes to Normal so that a read-only
							// file there does not block the next overwrite.
							new wFileInfo(dstFilePath).fileAttributes = FileAttributes.Normal;
							Thread.Sleep(100);
						}
					}
				}
				foreach (var subdir in dirs) {
					try {
						moveDirectory(subdir.FullName, Path.Combine(dstPath, subdir.Name), moveOnException, tryTimer);
					}
					catch (Exception ex) {
						wStatic.log(ex);
					}
				}
			}
			catch (Exception ex2) {
				wStatic.log(ex2);
			}
		}
	}

	/// <summary>
	/// A single object serves as both the sequence and its enumerator, so each result of get can be
	/// enumerated only once. Reset is not supported, and foreach's Dispose closes the find handle.
	/// </summary>
	public class wDirFileEnumerator : IEnumerable<wDirFileEnumerator.WIN32_FIND_DATA>, IEnumerator<wDirFileEnumerator.WIN32_FIND_DATA> {
		string path;
		string pattern;
		IntPtr handle;
		WIN32_FIND_DATA current;

		public static IEnumerable<WIN32_FIND_DATA> get(string path, string pattern = null) {
			// The trailing backslash lets the pattern be appended directly: C:\dir with no pattern
			// searches C:\dir\*.
			if (!path.EndsWith(@"\")) path += @"\";
			return new wDirFileEnumerator() {
				path = path,
				pattern = pattern ?? "*"
			};
		}

		public IEnumerator<WIN32_FIND_DATA> GetEnumerator() {
			return this;
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return this;
		}

		public WIN32_FIND_DATA Current { get { return current; } }
		object IEnumerator.Current { get { return current; } }

		public void Dispose() {
			FindClose(handle);
		}

		/// <summary>
		/// Opens the search on the first call and continues it on later calls, skipping the . and
		/// .. entries. A new record is allocated for each step, so a value taken earlier from
		/// Current is not changed by later calls.
		/// </summary>
		public bool MoveNext() {
			do {
				current = new WIN32_FIND_DATA();
				if (handle == IntPtr.Zero) {
					StringBuilder sb = new StringBuilder(32768);
					GetFullPathName(path, sb.Capacity, sb, IntPtr.Zero);
					var fullPath = sb.ToString();
					handle = FindFirstFile((fullPath.StartsWith(@"\\") ? fullPath : @"\\?\" + fullPath) + pattern, current);
					if (handle.ToInt64() == -1L) {
						int error = Marshal.GetLastWin32Error();
						// Last error 2 on the first search means nothing matched, which gives an
						// empty sequence; other errors throw a wException that carries the Win32
						// code.
						if (error == 2) return false;
						throw new wException(new Win32Exception(error).Message, error);
					}
				}
				else if (!FindNextFile(handle, current)) {
					return false;
				}
			} while(current.isDirectory && (current.cFileName == "." || current.cFileName == ".."));
			return true;
		}

		public void Reset() {
			throw new NotSupportedException();
		}

		[DllImport("kernel32.dll", EntryPoint = "FindClose")]
		static extern bool FindClose(IntPtr handle);

		[DllImport("kernel32.dll", EntryPoint = "FindFirstFile", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern IntPtr FindFirstFile(string path, [In, Out]WIN32_FIND_DATA data);

		[DllImport("kernel32.dll", EntryPoint = "FindNextFile", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool FindNextFile(IntPtr handle, [In, Out, MarshalAs(UnmanagedType.LPStruct)] WIN32_FIND_DATA data);

		[DllImport("kernel32.dll", EntryPoint = "GetFullPathName", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern uint GetFullPathName(string lpFileName, int nBufferLength, [Out]StringBuilder lpBuffer, IntPtr lpFilePart);

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public class WIN32_FIND_DATA {
			public FileAttributes dwFileAttributes;
			public uint ftCreationTime_dwLowDateTime, ftCreationTime_dwHighDateTime;
			public uint ftLastAccessTime_dwLowDateTime, ftLastAccessTime_dwHighDateTime;
			public uint ftLastWriteTime_dwLowDateTime, ftLastWriteTime_dwHighDateTime;
			public uint nFileSizeHigh, nFileSizeLow;
			public uint dwReserved0, dwReserved1;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string cFileName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
			public string cAlternateFileName;
			public DateTime creationTime { get { return creationTimeUtc.ToLocalTime(); } }
			/// <summary>
			/// A FILETIME counts 100-nanosecond ticks since 1601 UTC. The high half is shifted up
			/// 32 bits and ORed with the low half, so high 1 and low 0 give 4294967296 ticks.
			/// </summary>
			public DateTime creationTimeUtc { get { return DateTime.FromFileTimeUtc((((long)ftCreationTime_dwHighDateTime) << 32) | ftCreationTime_dwLowDateTime); } }
			public DateTime lastAccessTime { get { return lastAccessUtc.ToLocalTime(); } }
			public DateTime lastAccessUtc { get { return DateTime.FromFileTimeUtc((((long)ftLastAccessTime_dwHighDateTime) << 32) | ftLastAccessTime_dwLowDateTime); } }
			public DateTime lastWriteTime { get { return lastWriteTimeUtc.ToLocalTime(); } }
			public DateTime lastWriteTimeUtc { get { return DateTime.FromFileTimeUtc((((long)ftLastWriteTime_dwHighDateTime) << 32) | ftLastWriteTime_dwLowDateTime); } }
			public long length { get { return (((long)nFileSizeHigh) << 32) | nFileSizeLow; } }
			public bool isDirectory { get { return (dwFileAttributes & FileAttributes.Directory) == FileAttributes.Directory; } }
		}
	}
}
