/*
 * Stand-in for the Windows libraries kernel32, mpr and netapi32, which don't exist under Linux:
 * the functions the tool calls through DllImport, each doing its work with Linux's own means.
 * Paths arrive Windows-style from the root; a backslash is read as a slash.
 * Built by gcc into libwinapi.so; CopyProject_CS.dll.config maps the DLL names to it.
 */
#include <mntent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/statvfs.h>

#define NO_ERROR 0
#define ERROR_MORE_DATA 234
#define ERROR_NOT_CONNECTED 2250
#define ERROR_FILE_NOT_FOUND 2

/* The path with slashes, made absolute by realpath as far as it exists. */
static void unix_path(const char *in, char *out, size_t size)
{
	char tmp[4096];
	size_t i;
	for (i = 0; in[i] && i < sizeof tmp - 1; i++)
		tmp[i] = in[i] == '\\' ? '/' : in[i];
	tmp[i] = 0;
	if (!realpath(tmp, out)) {
		strncpy(out, tmp, size - 1);
		out[size - 1] = 0;
	}
}

/* The mount whose folder is the longest prefix of path; 0 when none is found. */
static int find_mount(const char *path, char *dir, char *fsname, char *type)
{
	FILE *f = setmntent("/proc/self/mounts", "r");
	struct mntent *m;
	size_t best = 0;
	int found = 0;
	if (!f)
		return 0;
	while ((m = getmntent(f)) != NULL) {
		size_t n = strlen(m->mnt_dir);
		int prefix = strncmp(path, m->mnt_dir, n) == 0 && (path[n] == '/' || path[n] == 0 || n == 1);
		if (prefix && (!found || n >= best)) {
			best = n;
			found = 1;
			strcpy(dir, m->mnt_dir);
			strcpy(fsname, m->mnt_fsname);
			strcpy(type, m->mnt_type);
		}
	}
	endmntent(f);
	return found;
}

int GetDiskFreeSpaceEx(const char *directory, int64_t *freeBytesAvailable, int64_t *totalBytes, int64_t *totalFreeBytes)
{
	char path[4096];
	struct statvfs s;
	unix_path(directory, path, sizeof path);
	if (statvfs(path, &s) != 0)
		return 0;
	*freeBytesAvailable = (int64_t)s.f_bavail * s.f_frsize;
	*totalBytes = (int64_t)s.f_blocks * s.f_frsize;
	*totalFreeBytes = (int64_t)s.f_bfree * s.f_frsize;
	return 1;
}

int GetVolumeInformation(const char *rootPathName, char *volumeName, int volumeNameSize, uint32_t *serialNumber,
	uint32_t *maximumComponentLength, uint32_t *fileSystemFlags, char *fileSystemName, int fileSystemNameSize)
{
	char path[4096], dir[4096], fsname[4096], type[256];
	struct statvfs s;
	unix_path(rootPathName, path, sizeof path);
	if (statvfs(path, &s) != 0 || !find_mount(path, dir, fsname, type))
		return 0;
	if (volumeName && volumeNameSize > 0)
		volumeName[0] = 0;
	*serialNumber = (uint32_t)s.f_fsid;
	*maximumComponentLength = (uint32_t)s.f_namemax;
	*fileSystemFlags = 0;
	if (fileSystemName && fileSystemNameSize > 0)
		snprintf(fileSystemName, fileSystemNameSize, "%s", type);
	return 1;
}

/* UNIVERSAL_NAME_INFO: a pointer to the name, which follows it in the caller's buffer. */
int WNetGetUniversalName(const char *localPath, int infoLevel, void *buffer, int *bufferSize)
{
	char path[4096], dir[4096], fsname[4096], type[256], unc[8192];
	size_t i, needed;
	unix_path(localPath, path, sizeof path);
	if (!find_mount(path, dir, fsname, type) || strcmp(type, "cifs") != 0)
		return ERROR_NOT_CONNECTED;
	snprintf(unc, sizeof unc, "%s%s", fsname, path + (strcmp(dir, "/") == 0 ? 0 : strlen(dir)));
	for (i = 0; unc[i]; i++)
		if (unc[i] == '/')
			unc[i] = '\\';
	needed = sizeof(char *) + strlen(unc) + 1;
	if ((size_t)*bufferSize < needed) {
		*bufferSize = (int)needed;
		return ERROR_MORE_DATA;
	}
	*(char **)buffer = (char *)buffer + sizeof(char *);
	strcpy((char *)buffer + sizeof(char *), unc);
	return NO_ERROR;
}

typedef struct {
	uint16_t *netname;
	uint32_t type;
	uint16_t *remark;
	uint32_t permissions;
	uint32_t max_uses;
	uint32_t current_uses;
	uint16_t *path;
	uint16_t *passwd;
} SHARE_INFO_2;

#define MAX_SHARES 256

/* UTF-8 to UTF-16 (the basic plane), slashes turned to backslashes when asked; returns the end. */
static uint16_t *put_wide(uint16_t *out, const char *s, int backslashes)
{
	const unsigned char *p = (const unsigned char *)s;
	while (*p) {
		unsigned c = *p++;
		if (c >= 0xE0 && p[0] && p[1]) {
			c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F);
			p += 2;
		} else if (c >= 0xC0 && p[0]) {
			c = ((c & 0x1F) << 6) | (p[0] & 0x3F);
			p += 1;
		}
		*out++ = (uint16_t)(backslashes && c == '/' ? '\\' : c);
	}
	*out++ = 0;
	return out;
}

static char *trim(char *s)
{
	char *e;
	while (*s == ' ' || *s == '\t')
		s++;
	e = s + strlen(s);
	while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\n' || e[-1] == '\r'))
		*--e = 0;
	return s;
}

/* The shares of this machine's Samba configuration that have a path; none where there is none. */
int NetShareEnum(uint16_t *serverName, int level, void **buffer, int preferredMaximumLength,
	int *entriesRead, int *totalEntries, int *resumeHandle)
{
	static char names[MAX_SHARES][256], paths[MAX_SHARES][1024];
	static int printable[MAX_SHARES];
	char line[2048];
	int count = 0, current = -1, i;
	size_t size;
	FILE *f = fopen("/etc/samba/smb.conf", "r");
	SHARE_INFO_2 *info;
	uint16_t *text;

	while (f && fgets(line, sizeof line, f)) {
		char *s = trim(line), *eq;
		if (*s == '[') {
			char *end = strchr(s, ']');
			current = -1;
			if (end && count < MAX_SHARES && strncasecmp(s, "[global]", 8) != 0) {
				*end = 0;
				current = count++;
				snprintf(names[current], sizeof names[current], "%s", s + 1);
				paths[current][0] = 0;
				printable[current] = 0;
			}
		} else if (current >= 0 && *s != '#' && *s != ';' && (eq = strchr(s, '=')) != NULL) {
			char *value = trim(eq + 1);
			*eq = 0;
			if (strcasecmp(trim(s), "path") == 0)
				snprintf(paths[current], sizeof paths[current], "%s", value);
			else if (strcasecmp(trim(s), "printable") == 0 || strcasecmp(trim(s), "print ok") == 0)
				printable[current] = strcasecmp(value, "yes") == 0 || strcmp(value, "1") == 0 || strcasecmp(value, "true") == 0;
		}
	}
	if (f)
		fclose(f);

	size = MAX_SHARES * sizeof(SHARE_INFO_2) + MAX_SHARES * 2 * (256 + 1024) * sizeof(uint16_t);
	info = calloc(1, size);
	if (!info)
		return 8; /* ERROR_NOT_ENOUGH_MEMORY */
	text = (uint16_t *)(info + MAX_SHARES);
	*entriesRead = 0;
	for (i = 0; i < count; i++) {
		SHARE_INFO_2 *e;
		if (paths[i][0] == 0)
			continue;
		e = &info[(*entriesRead)++];
		e->type = printable[i] ? 1 : 0;
		e->netname = text;
		text = put_wide(text, names[i], 0);
		e->remark = text;
		text = put_wide(text, "", 0);
		e->path = text;
		text = put_wide(text, paths[i], 1);
		e->max_uses = 0xFFFFFFFF;
	}
	*totalEntries = *entriesRead;
	*buffer = info;
	return NO_ERROR;
}

int NetApiBufferFree(void *buffer)
{
	free(buffer);
	return NO_ERROR;
}
