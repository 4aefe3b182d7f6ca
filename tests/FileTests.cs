/*
 * Exercises wDirFile, wDirFileEnumerator and wFileInfo on real folders under the temp path, with
 * each test in a folder of its own from newDir. The checks cover creating, listing, moving and
 * deleting trees, errors for missing or unremovable folders, and reading and setting file times
 * and attributes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using norveRio;
using Xunit;

public class FileTests {
	static string newDir() {
		// A GUID name keeps tests that run side by side from sharing a folder.
		string dir = Path.Combine(Path.GetTempPath(), "dir" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	[Fact]
	public void createListMoveAndDeleteTrees() {
		string dir = newDir();
		wDirFile.createDirectory(dir + "/src/sub");
		File.WriteAllText(dir + "/src/a.txt", "a");
		File.WriteAllText(dir + "/src/sub/b.txt", "bb");
		// Sorting by name makes the comparison independent of the order the listing returns;
		// listed[0] is then a.txt, which is one byte long.
		var listed = wDirFileEnumerator.get(dir + "/src").OrderBy(f => f.cFileName).ToArray();
		Assert.Equal(new[] { "a.txt", "sub" }, listed.Select(f => f.cFileName));
		Assert.Equal(new[] { false, true }, listed.Select(f => f.isDirectory));
		Assert.Equal(1, listed[0].length);

		wDirFile.moveDirectory(dir + "/src", dir + "/dst");
		Assert.Equal("bb", File.ReadAllText(dir + "/dst/sub/b.txt"));
		// The test expects moveDirectory to leave the source file in place, which is why src still
		// exists for deleteDirectory below.
		Assert.True(File.Exists(dir + "/src/sub/b.txt"));

		wDirFile.deleteFile(dir + "/dst/a.txt");
		Assert.False(File.Exists(dir + "/dst/a.txt"));
		wDirFile.deleteDirectory(dir + "/src");
		Assert.False(Directory.Exists(dir + "/src"));
		// getFullPathName resolves the .. segment, so dir/a/../b becomes dir/b.
		Assert.Equal(dir + "/b", wDirFile.getFullPathName(dir + "/a/../b"));
	}

	[Fact]
	public void createDirectoryReplacesAFileInItsPath() {
		string dir = newDir();
		File.WriteAllText(dir + "/x", "blocks");
		wDirFile.createDirectory(dir + "/x");
		Assert.True(Directory.Exists(dir + "/x"));
	}

	[Fact]
	public void listingAMissingFolderThrowsItsErrorCode() {
		// ToArray drives the enumeration, so the error is raised inside Assert.Throws; the test
		// pins its HResult to 3.
		var exception = Assert.Throws<wException>(() => wDirFileEnumerator.get(newDir() + "/missing").ToArray());
		Assert.Equal(3, exception.HResult);
	}

	[Fact]
	public void deleteDirectoryThrowsWhenTheFolderCannotBeRemoved() {
		// A mount point cannot be removed, nor moved aside (stubs/lan gives a mount namespace of its own).
		string dir = newDir();
		Process.Start("mount", "-t tmpfs tmpfs " + dir).WaitForExit();
		try {
			// xUnit's Assert.Throws matches the exact type, so this expects a plain Exception and
			// not a subclass.
			Assert.Throws<Exception>(() => wDirFile.deleteDirectory(dir));
			// With these extra arguments the call returns without throwing, and the mount point is
			// left in place.
			wDirFile.deleteDirectory(dir, null, true, true);
			Assert.True(Directory.Exists(dir));
		} finally {
			// Unmounting in finally keeps a failed assertion from leaving the tmpfs mounted.
			Process.Start("umount", dir).WaitForExit();
		}
	}

	[Fact]
	public void moveDirectoryFromAMissingSourceReturnsQuietly() {
		string dir = newDir();
		wDirFile.moveDirectory(dir + "/missing", dir + "/dst");
		// The marker is logged after the call. Once it appears in the log file, the test treats
		// earlier messages as written and expects none of them to name the missing source.
		wStatic.log("after moveDirectory " + dir);
		Assert.True(Wait.until(() => Log.contains("after moveDirectory " + dir)));
		Assert.False(Log.contains(dir + "/missing"));
		Assert.False(Directory.Exists(dir + "/dst"));
	}

	[Fact]
	public void fileInfoReadsAndSetsTimesAndReadOnly() {
		string dir = newDir(), file = dir + "/f.txt";
		File.WriteAllText(file, "12345");
		var info = new wFileInfo(file);
		Assert.True(info.exists && info.existsAndIsFile && !info.existsAndIsDirectory);
		Assert.Equal(5, info.length);
		Assert.InRange(info.lastWriteTimeUtc, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
		Assert.True(new wFileInfo(dir).existsAndIsDirectory);
		// A folder reports a length of -1.
		Assert.Equal(-1, new wFileInfo(dir).length);
		Assert.False(new wFileInfo(dir + "/none").exists);

		var time = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
		info.lastWriteTimeUtc = time;
		// The access time is given in local time, one day later; read back in UTC, it must equal
		// time plus one day.
		info.lastAccessTime = time.ToLocalTime().AddDays(1);
		info.fileAttributes = FileAttributes.ReadOnly;
		// refresh re-reads the file's state after the setters have run, and returns true here.
		Assert.True(info.refresh());
		Assert.Equal(time, info.lastWriteTimeUtc);
		Assert.Equal(time.AddDays(1), info.lastAccessTimeUtc);
		Assert.True(info.fileAttributes.HasFlag(FileAttributes.ReadOnly));
		info.fileAttributes = FileAttributes.Normal;
		info.refresh();
		Assert.False(info.fileAttributes.HasFlag(FileAttributes.ReadOnly));
	}
}
