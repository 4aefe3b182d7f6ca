/*
 * Stand-in for Windows' kernel32.dll under Mono on Linux: the functions that norveRio imports,
 * doing the same work with POSIX calls. norveRio.dll.config maps kernel32.dll to this library.
 * Strings arrive as UTF-16; a leading \\?\ is dropped and backslashes read as slashes.
 * Times are FILETIME (100 ns since 1601, UTC). A failure leaves the Win32 error code in errno,
 * which Mono hands to Marshal.GetLastWin32Error for imports with SetLastError.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <fnmatch.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef uint32_t DWORD;
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

enum {
	ERROR_FILE_NOT_FOUND = 2, ERROR_PATH_NOT_FOUND = 3, ERROR_ACCESS_DENIED = 5, ERROR_NO_MORE_FILES = 18,
	ERROR_GEN_FAILURE = 31, ERROR_NOT_SUPPORTED = 50, ERROR_DIR_NOT_EMPTY = 145, ERROR_BUSY = 170,
	ERROR_ALREADY_EXISTS = 183
};
enum { FILE_ATTRIBUTE_READONLY = 0x1, FILE_ATTRIBUTE_DIRECTORY = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80 };

typedef struct {
	DWORD attributes;
	DWORD creationLow, creationHigh, accessLow, accessHigh, writeLow, writeHigh;
	DWORD sizeHigh, sizeLow;
} FILE_ATTRIBUTE_DATA;

typedef struct {
	FILE_ATTRIBUTE_DATA data;
	DWORD reserved0, reserved1;
	WCHAR fileName[260];
	WCHAR alternateFileName[14];
} FIND_DATA;

typedef struct {
	DIR *dir;
	char path[PATH_MAX];
	char pattern[PATH_MAX];
} FIND_HANDLE;

/* UTF-16 to a UTF-8 Linux path. */
static void toPath(const WCHAR *in, char *out, size_t size) {
	size_t n = 0;
	if (in[0] == '\\' && in[1] == '\\' && in[2] == '?' && in[3] == '\\') in += 4;
	for (; *in && n + 4 < size; in++) {
		uint32_t c = *in;
		if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
		if (c == '\\') c = '/';
		if (c < 0x80) out[n++] = (char)c;
		else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
		else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
		else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
	}
	out[n] = 0;
}

/* UTF-8 to UTF-16 in at most size units, NUL included; returns the units written before the NUL. */
static size_t toWide(const char *in, WCHAR *out, size_t size) {
	const unsigned char *s = (const unsigned char *)in;
	size_t n = 0;
	while (*s && n + 2 < size) {
		uint32_t c = *s++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more) c &= 0x3F >> more;
		for (; more && (*s & 0xC0) == 0x80; more--) c = c << 6 | (*s++ & 0x3F);
		if (c >= 0x10000) { out[n++] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10)); c = 0xDC00 + ((c - 0x10000) & 0x3FF); }
		out[n++] = (WCHAR)c;
	}
	out[n] = 0;
	return n;
}

/* errno to the Win32 code that callers test. A missing name is 2, a missing folder above it 3. */
static int win32Error(int error, const char *path) {
	switch (error) {
		case ENOENT: {
			char parent[PATH_MAX];
			struct stat st;
			strcpy(parent, path);
			char *slash = strrchr(parent, '/');
			if (slash) *(slash == parent ? slash + 1 : slash) = 0; else strcpy(parent, ".");
			return stat(parent, &st) == 0 && S_ISDIR(st.st_mode) ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND;
		}
		case ENOTDIR: return ERROR_PATH_NOT_FOUND;
		case EACCES: case EPERM: case EISDIR: return ERROR_ACCESS_DENIED;
		case EEXIST: return ERROR_ALREADY_EXISTS;
		case ENOTEMPTY: return ERROR_DIR_NOT_EMPTY;
		case EBUSY: return ERROR_BUSY;
		default: return ERROR_GEN_FAILURE;
	}
}

static BOOL fail(const char *path) {
	errno = win32Error(errno, path);
	return 0;
}

static void toFileTime(struct timespec t, DWORD *low, DWORD *high) {
	uint64_t ft = (uint64_t)((int64_t)t.tv_sec * 10000000 + t.tv_nsec / 100 + 116444736000000000LL);
	*low = (DWORD)ft;
	*high = (DWORD)(ft >> 32);
}

static struct timespec fromFileTime(int64_t ft) {
	ft -= 116444736000000000LL;
	struct timespec t = { ft / 10000000, ft % 10000000 * 100 };
	if (t.tv_nsec < 0) { t.tv_sec--; t.tv_nsec += 1000000000; }
	return t;
}

/* Linux keeps no creation time that can be set; the status change time stands for it. */
static void fillAttributeData(const struct stat *st, FILE_ATTRIBUTE_DATA *data) {
	data->attributes = S_ISDIR(st->st_mode) ? FILE_ATTRIBUTE_DIRECTORY : 0;
	if (!(st->st_mode & S_IWUSR)) data->attributes |= FILE_ATTRIBUTE_READONLY;
	if (!data->attributes) data->attributes = FILE_ATTRIBUTE_NORMAL;
	toFileTime(st->st_ctim, &data->creationLow, &data->creationHigh);
	toFileTime(st->st_atim, &data->accessLow, &data->accessHigh);
	toFileTime(st->st_mtim, &data->writeLow, &data->writeHigh);
	uint64_t size = S_ISDIR(st->st_mode) ? 0 : (uint64_t)st->st_size;
	data->sizeHigh = (DWORD)(size >> 32);
	data->sizeLow = (DWORD)size;
}

/* The handle is the socket's file descriptor; an uninheritable handle is close-on-exec. */
BOOL SetHandleInformation(intptr_t handle, DWORD mask, DWORD flags) {
	if (!(mask & 1)) return 1;
	int fd = (int)handle, fdFlags = fcntl(fd, F_GETFD);
	if (fdFlags == -1) return fail("");
	return fcntl(fd, F_SETFD, flags & 1 ? fdFlags & ~FD_CLOEXEC : fdFlags | FD_CLOEXEC) == 0 ? 1 : fail("");
}

/* Makes the path absolute and resolves "." and ".."; a trailing separator stays. */
DWORD GetFullPathName(const WCHAR *fileName, DWORD bufferLength, WCHAR *buffer, WCHAR **filePart) {
	char path[PATH_MAX], full[PATH_MAX * 2];
	toPath(fileName, path, sizeof path);
	size_t n = 0;
	if (path[0] != '/') {
		if (!getcwd(full, PATH_MAX)) return fail(path);
		n = strlen(full);
	}
	for (char *p = path; *p;) {
		char *end = strchr(p, '/');
		size_t len = end ? (size_t)(end - p) : strlen(p);
		if (len == 2 && p[0] == '.' && p[1] == '.') {
			while (n > 0 && full[n - 1] != '/') n--;
			if (n > 0) n--;
		} else if (len > 0 && !(len == 1 && p[0] == '.')) {
			full[n++] = '/';
			memcpy(full + n, p, len);
			n += len;
		}
		if (!end) break;
		p = end + 1;
	}
	size_t pathLength = strlen(path);
	if (n == 0 || (pathLength > 0 && path[pathLength - 1] == '/')) full[n++] = '/';
	full[n] = 0;
	if (filePart) *filePart = NULL;
	WCHAR wide[PATH_MAX * 2];
	size_t length = toWide(full, wide, PATH_MAX * 2);
	if (length >= bufferLength) return (DWORD)length + 1;
	memcpy(buffer, wide, (length + 1) * sizeof(WCHAR));
	return (DWORD)length;
}

BOOL GetFileAttributesEx(const WCHAR *fileName, int infoLevel, FILE_ATTRIBUTE_DATA *data) {
	char path[PATH_MAX];
	struct stat st;
	toPath(fileName, path, sizeof path);
	if (stat(path, &st) != 0) return fail(path);
	fillAttributeData(&st, data);
	return 1;
}

/* Only the read-only bit has a Linux counterpart: it takes away or gives back write permission. */
BOOL SetFileAttributes(const WCHAR *fileName, DWORD attributes) {
	char path[PATH_MAX];
	struct stat st;
	toPath(fileName, path, sizeof path);
	if (stat(path, &st) != 0) return fail(path);
	mode_t mode = attributes & FILE_ATTRIBUTE_READONLY ? st.st_mode & ~(S_IWUSR | S_IWGRP | S_IWOTH) : st.st_mode | S_IWUSR;
	return chmod(path, mode & 07777) == 0 ? 1 : fail(path);
}

/* Opens an existing file or folder; the handle is its file descriptor. */
void *CreateFileW(const WCHAR *fileName, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags, void *templateFile) {
	char path[PATH_MAX];
	toPath(fileName, path, sizeof path);
	int fd = open(path, O_RDONLY | O_CLOEXEC);
	if (fd == -1) {
		fail(path);
		return INVALID_HANDLE_VALUE;
	}
	return (void *)(intptr_t)fd;
}

/* A creation time cannot be set on Linux, so asking for one fails. */
BOOL SetFileTime(intptr_t handle, const int64_t *creationTime, const int64_t *lastAccessTime, const int64_t *lastWriteTime) {
	if (creationTime) {
		errno = ERROR_NOT_SUPPORTED;
		return 0;
	}
	struct timespec times[2] = { { 0, UTIME_OMIT }, { 0, UTIME_OMIT } };
	if (lastAccessTime) times[0] = fromFileTime(*lastAccessTime);
	if (lastWriteTime) times[1] = fromFileTime(*lastWriteTime);
	return futimens((int)handle, times) == 0 ? 1 : fail("");
}

BOOL CloseHandle(intptr_t handle) {
	return close((int)handle) == 0 ? 1 : fail("");
}

BOOL DeleteFile(const WCHAR *fileName) {
	char path[PATH_MAX];
	toPath(fileName, path, sizeof path);
	return unlink(path) == 0 ? 1 : fail(path);
}

BOOL RemoveDirectory(const WCHAR *pathName) {
	char path[PATH_MAX];
	toPath(pathName, path, sizeof path);
	return rmdir(path) == 0 ? 1 : fail(path);
}

/* Unlike rename, fails when the target exists. */
BOOL MoveFile(const WCHAR *existingFileName, const WCHAR *newFileName) {
	char from[PATH_MAX], to[PATH_MAX];
	struct stat st;
	toPath(existingFileName, from, sizeof from);
	toPath(newFileName, to, sizeof to);
	if (lstat(to, &st) == 0) {
		errno = ERROR_ALREADY_EXISTS;
		return 0;
	}
	return rename(from, to) == 0 ? 1 : fail(from);
}

/* The next entry that matches the pattern; a link is listed as the file it is, not as a folder. */
static BOOL findNext(FIND_HANDLE *find, FIND_DATA *data) {
	struct dirent *entry;
	while ((entry = readdir(find->dir))) {
		if (fnmatch(find->pattern, entry->d_name, FNM_CASEFOLD) != 0) continue;
		char path[PATH_MAX * 2];
		struct stat st;
		snprintf(path, sizeof path, "%s/%s", find->path, entry->d_name);
		if (lstat(path, &st) != 0) continue;
		memset(data, 0, sizeof *data);
		fillAttributeData(&st, &data->data);
		toWide(entry->d_name, data->fileName, 260);
		return 1;
	}
	errno = ERROR_NO_MORE_FILES;
	return 0;
}

void *FindFirstFile(const WCHAR *fileName, FIND_DATA *data) {
	FIND_HANDLE *find = calloc(1, sizeof *find);
	toPath(fileName, find->path, sizeof find->path);
	char *slash = strrchr(find->path, '/');
	strcpy(find->pattern, slash ? slash + 1 : find->path);
	if (slash) *(slash == find->path ? slash + 1 : slash) = 0; else strcpy(find->path, ".");
	if (!(find->dir = opendir(find->path))) {
		errno = errno == ENOENT || errno == ENOTDIR ? ERROR_PATH_NOT_FOUND : win32Error(errno, find->path);
		free(find);
		return INVALID_HANDLE_VALUE;
	}
	if (!findNext(find, data)) {
		closedir(find->dir);
		free(find);
		errno = ERROR_FILE_NOT_FOUND;
		return INVALID_HANDLE_VALUE;
	}
	return find;
}

BOOL FindNextFile(FIND_HANDLE *find, FIND_DATA *data) {
	return findNext(find, data);
}

/* Also called with a handle that was never opened (0) or a failed one (-1). */
BOOL FindClose(FIND_HANDLE *find) {
	if (!find || find == INVALID_HANDLE_VALUE) return 0;
	closedir(find->dir);
	free(find);
	return 1;
}
