/*
 * Stand-in for the two calls of Windows' Advapi32 that LoggerLib makes to secure its log files.
 * It is built with gcc as libAdvapi32.dll.so and placed beside every program, where .NET and Mono
 * look for "Advapi32.dll". The descriptor LoggerLib asks for ("D:(A;OICI;FRFW;;;BA)(A;OICI;FRFW;;;SY)")
 * grants read and write to the administrators and the system only; on this OS that is the file's
 * owner (root), so the descriptor is applied as mode 0600.
 */
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { mode_t mode; } descriptor;

static int convert(const char *sddl, unsigned int revision, void **sd, size_t *size)
{
    descriptor *d;
    if (sddl == NULL || sd == NULL || revision != 1 || strncmp(sddl, "D:", 2) != 0)
        return 0;
    /* LoggerLib frees the descriptor with Marshal.FreeHGlobal, which is free() here. */
    d = malloc(sizeof *d);
    if (d == NULL)
        return 0;
    /* Each allow ACE with file read or write adds that right for the owner. */
    d->mode = (strstr(sddl, "FR") ? S_IRUSR : 0) | (strstr(sddl, "FW") ? S_IWUSR : 0);
    *sd = d;
    if (size)
        *size = sizeof *d;
    return 1;
}

static int set_security(const char *path, int info, void *sd)
{
    const int DACL_SECURITY_INFORMATION = 4;
    if (path == NULL || sd == NULL || !(info & DACL_SECURITY_INFORMATION))
        return 0;
    return chmod(path, ((descriptor *)sd)->mode) == 0;
}

int ConvertStringSecurityDescriptorToSecurityDescriptor(const char *s, unsigned int r, void **sd, size_t *n) { return convert(s, r, sd, n); }
int ConvertStringSecurityDescriptorToSecurityDescriptorA(const char *s, unsigned int r, void **sd, size_t *n) { return convert(s, r, sd, n); }
int SetFileSecurity(const char *path, int info, void *sd) { return set_security(path, info, sd); }
int SetFileSecurityA(const char *path, int info, void *sd) { return set_security(path, info, sd); }
