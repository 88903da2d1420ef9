/*
 * Stand-in for the kernel32/advapi32 functions the project calls, for Mono on Linux.
 * Mono maps the Windows DLL names to this library through <dllmap> entries (dllmap.config, copied
 * beside each assembly that calls them); errno set here becomes Marshal.GetLastWin32Error().
 *
 * Firmware variables are files $STANDIN_DIR/efivars/<Name>-<guid> (STANDIN_DIR defaults to
 * $HOME/.standin; the guid without braces, lower case). Token-privilege calls succeed.
 */
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <unistd.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_ENVVAR_NOT_FOUND 203
#define ERROR_INVALID_PARAMETER 87
#define ERROR_WRITE_FAULT 29

static void standin_dir(char *out, size_t size)
{
    const char *dir = getenv("STANDIN_DIR");
    if (dir != NULL && dir[0] != '\0')
        snprintf(out, size, "%s", dir);
    else
        snprintf(out, size, "%s/.standin", getenv("HOME") != NULL ? getenv("HOME") : ".");
}

static int variable_path(const char *name, const char *guid, char *out, size_t size, int create_dir)
{
    char dir[4096], id[128];
    size_t n = 0;
    if (name == NULL || guid == NULL || strchr(name, '/') != NULL)
        return 0;
    for (const char *p = guid; *p != '\0' && n + 1 < sizeof(id); p++)
        if (*p != '{' && *p != '}' && *p != '/')
            id[n++] = (char)tolower((unsigned char)*p);
    id[n] = '\0';
    standin_dir(dir, sizeof(dir));
    if (create_dir)
    {
        mkdir(dir, 0755);
        snprintf(out, size, "%s/efivars", dir);
        mkdir(out, 0755);
    }
    snprintf(out, size, "%s/efivars/%s-%s", dir, name, id);
    return 1;
}

/* Returns the variable's size in bytes, or 0 with last error 203 (absent) or 122 (buffer too small). */
uint32_t GetFirmwareEnvironmentVariableA(const char *name, const char *guid, void *buffer, uint32_t size)
{
    char path[4608];
    struct stat st;
    FILE *f;
    size_t read;
    if (!variable_path(name, guid, path, sizeof(path), 0) || stat(path, &st) != 0)
    {
        errno = ERROR_ENVVAR_NOT_FOUND;
        return 0;
    }
    if ((uint64_t)st.st_size > size)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    f = fopen(path, "rb");
    if (f == NULL)
    {
        errno = ERROR_ENVVAR_NOT_FOUND;
        return 0;
    }
    read = fread(buffer, 1, (size_t)st.st_size, f);
    fclose(f);
    return (uint32_t)read;
}

/* Writes the variable; a size of zero deletes it. Returns nonzero on success. */
int SetFirmwareEnvironmentVariableA(const char *name, const char *guid, const void *buffer, uint32_t size)
{
    char path[4608];
    FILE *f;
    size_t written;
    if (!variable_path(name, guid, path, sizeof(path), 1))
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (size == 0)
    {
        if (unlink(path) != 0)
        {
            errno = ERROR_ENVVAR_NOT_FOUND;
            return 0;
        }
        return 1;
    }
    f = fopen(path, "wb");
    if (f == NULL)
    {
        errno = ERROR_WRITE_FAULT;
        return 0;
    }
    written = fwrite(buffer, 1, size, f);
    fclose(f);
    if (written != size)
    {
        errno = ERROR_WRITE_FAULT;
        return 0;
    }
    return 1;
}

void RtlFillMemory(void *destination, size_t length, int fill)
{
    memset(destination, fill, length);
}

int CloseHandle(void *handle)
{
    (void)handle;
    return 1;
}

int GetCurrentThreadId(void)
{
    return (int)syscall(SYS_gettid);
}

int OpenProcessToken(void *process, uint32_t access, void **token)
{
    (void)process;
    (void)access;
    *token = (void *)(intptr_t)1;
    return 1;
}

int LookupPrivilegeValue(const char *system, const char *name, int64_t *luid)
{
    (void)system;
    *luid = name != NULL ? (int64_t)strlen(name) : 0;
    return 1;
}

int AdjustTokenPrivileges(void *token, int disableAll, void *newState, uint32_t length, void *previous, void *returnLength)
{
    (void)token;
    (void)disableAll;
    (void)newState;
    (void)length;
    (void)previous;
    (void)returnLength;
    errno = 0;
    return 1;
}
