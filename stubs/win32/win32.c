/*
 * Stands in on Linux for the Windows advapi32/kernel32 calls the assemblies P/Invoke
 * (mapped here by the .dll.config dllmaps beside them):
 *   advapi32: LogonUserA, DuplicateToken, RevertToSelf
 *   kernel32: CloseHandle, GetVolumeInformationA (Mono tries GetVolumeInformation, then
 *             the A name, as Windows exports it), GetSystemInfo
 * A token is the local account's uid, as Mono's WindowsIdentity(IntPtr) takes it.
 * Build: gcc -shared -fPIC -O2 -o libwin32.so win32.c
 */
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/statvfs.h>
#include <sys/utsname.h>
#include <unistd.h>

typedef intptr_t HANDLE;

int LogonUserA(const char *user, const char *domain, const char *password,
               int logonType, int provider, HANDLE *token)
{
	struct passwd *pw = user ? getpwnam(user) : NULL;
	if (!pw)
		return 0;
	*token = (HANDLE)pw->pw_uid;
	return 1;
}

int DuplicateToken(HANDLE token, int level, HANDLE *newToken)
{
	*newToken = token;
	return 1;
}

int RevertToSelf(void)
{
	return seteuid(getuid()) == 0 && setegid(getgid()) == 0;
}

int CloseHandle(HANDLE h)
{
	return 1;
}

/* Any drive letter: the file-system id of "/" folded to 32 bits. */
int GetVolumeInformationA(const char *root, char *volName, uint32_t volNameSize,
                          uint32_t *serial, uint32_t *maxComponent, uint32_t *flags,
                          char *fsName, uint32_t fsNameSize)
{
	struct statvfs st;
	uint64_t id = 0;
	if (statvfs("/", &st) == 0)
		id = (uint64_t)st.f_fsid;
	if (serial)
		*serial = (uint32_t)(id ^ (id >> 32));
	if (maxComponent)
		*maxComponent = 255;
	if (flags)
		*flags = 0;
	if (volName && volNameSize)
		volName[0] = 0;
	if (fsName && fsNameSize)
		snprintf(fsName, fsNameSize, "NTFS");
	return 1;
}

typedef struct {
	uint16_t wProcessorArchitecture, wReserved;
	uint32_t dwPageSize;
	void *lpMinimumApplicationAddress, *lpMaximumApplicationAddress;
	uintptr_t dwActiveProcessorMask;
	uint32_t dwNumberOfProcessors, dwProcessorType, dwAllocationGranularity;
	uint16_t wProcessorLevel, wProcessorRevision;
} SYSTEM_INFO;

/* The first "key : value" number in /proc/cpuinfo, or -1. */
static long cpuinfo(const char *key)
{
	char line[512];
	long v = -1;
	size_t n = strlen(key);
	FILE *f = fopen("/proc/cpuinfo", "r");
	if (!f)
		return -1;
	while (v < 0 && fgets(line, sizeof line, f)) {
		char *c = line + n;
		if (strncmp(line, key, n))
			continue;
		c += strspn(c, " \t");
		if (*c == ':')
			v = strtol(c + 1, NULL, 0);
	}
	fclose(f);
	return v;
}

void GetSystemInfo(SYSTEM_INFO *si)
{
	struct utsname u;
	long family, model, stepping;
	memset(si, 0, sizeof *si);
	if (uname(&u) == 0) {
		if (!strcmp(u.machine, "x86_64"))
			si->wProcessorArchitecture = 9;
		else if (!strcmp(u.machine, "aarch64"))
			si->wProcessorArchitecture = 12;
		else
			si->wProcessorArchitecture = 0;
	}
	family = cpuinfo("cpu family");
	model = cpuinfo("model");
	stepping = cpuinfo("stepping");
	if (family < 0) { /* ARM: architecture, variant and revision */
		family = cpuinfo("CPU architecture");
		model = cpuinfo("CPU variant");
		stepping = cpuinfo("CPU revision");
	}
	si->wProcessorLevel = family < 0 ? 0 : (uint16_t)family;
	si->wProcessorRevision = (uint16_t)(((model < 0 ? 0 : model) << 8) | (stepping < 0 ? 0 : stepping));
	si->dwPageSize = (uint32_t)sysconf(_SC_PAGESIZE);
	si->dwAllocationGranularity = 65536;
	si->dwNumberOfProcessors = (uint32_t)sysconf(_SC_NPROCESSORS_ONLN);
}
