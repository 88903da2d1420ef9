/*
 * Stand-in for the kernel32 resource functions the project calls (LoadLibraryEx as a data file, FindResource,
 * SizeofResource, LoadResource, LockResource, FreeLibrary), for Mono on Linux. The module is the PE file read
 * into memory; resources are found in its resource directory (type -> id -> first language -> data entry),
 * RVAs mapped to file offsets through the section table. Only integer ids and types (MAKEINTRESOURCE) are
 * looked up. Failures set errno, which Mono hands on as the last Win32 error, with the codes Windows uses.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_BAD_EXE_FORMAT 193
#define ERROR_RESOURCE_DATA_NOT_FOUND 1812
#define ERROR_RESOURCE_TYPE_NOT_FOUND 1813
#define ERROR_RESOURCE_NAME_NOT_FOUND 1814

typedef struct
{
    unsigned char *data;
    uint32_t size;
} module_t;

static uint32_t u16(const module_t *m, uint32_t off)
{
    return off + 2 <= m->size ? (uint32_t)(m->data[off] | m->data[off + 1] << 8) : 0;
}

static uint32_t u32(const module_t *m, uint32_t off)
{
    return off + 4 <= m->size ? u16(m, off) | u16(m, off + 2) << 16 : 0;
}

/* The file offset of an RVA, through the section that holds it; 0 when none does. */
static uint32_t rva_to_offset(const module_t *m, uint32_t rva)
{
    uint32_t pe = u32(m, 0x3C), sections = pe + 24 + u16(m, pe + 20);
    for (uint32_t i = 0; i < u16(m, pe + 6); i++)
    {
        uint32_t s = sections + i * 40, va = u32(m, s + 12), raw = u32(m, s + 16);
        if (rva >= va && rva < va + raw)
            return u32(m, s + 20) + rva - va;
    }
    return 0;
}

/* The entry with integer id `id` of the resource directory at `dir` (offset in the file); 0 when absent. */
static uint32_t find_entry(const module_t *m, uint32_t root, uint32_t dir, uint32_t id)
{
    uint32_t named = u16(m, dir + 12), count = named + u16(m, dir + 14);
    for (uint32_t i = named; i < count; i++)
    {
        uint32_t e = dir + 16 + i * 8;
        if (u32(m, e) == id)
            return root + (u32(m, e + 4) & 0x7FFFFFFF);
    }
    return 0;
}

static void *load_library(const char *path)
{
    FILE *f = fopen(path, "rb");
    module_t *m;
    long size;
    if (f == NULL)
    {
        errno = errno == ENOENT || errno == ENOTDIR ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED;
        return NULL;
    }
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    m = malloc(sizeof(module_t));
    if (m == NULL || (m->data = malloc(size > 0 ? (size_t)size : 1)) == NULL)
    {
        free(m);
        fclose(f);
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return NULL;
    }
    m->size = (uint32_t)fread(m->data, 1, (size_t)size, f);
    fclose(f);
    if (u16(m, 0) != 0x5A4D || u32(m, u32(m, 0x3C)) != 0x4550)
    {
        free(m->data);
        free(m);
        errno = ERROR_BAD_EXE_FORMAT;
        return NULL;
    }
    return m;
}

/* Maps the file as a data file, whatever the flags; the handle is for the calls below. */
void *LoadLibraryExA(const char *path, void *reserved, uint32_t flags)
{
    (void)reserved;
    (void)flags;
    return load_library(path);
}

void *LoadLibraryExW(const uint16_t *path, void *reserved, uint32_t flags)
{
    char utf8[4096];
    size_t n = 0;
    for (size_t i = 0; path[i] != 0 && n + 4 < sizeof(utf8); i++)
    {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80)
            utf8[n++] = (char)c;
        else if (c < 0x800)
        {
            utf8[n++] = (char)(0xC0 | c >> 6);
            utf8[n++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            utf8[n++] = (char)(0xE0 | c >> 12);
            utf8[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            utf8[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            utf8[n++] = (char)(0xF0 | c >> 18);
            utf8[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            utf8[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            utf8[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    utf8[n] = '\0';
    return LoadLibraryExA(utf8, reserved, flags);
}

/* Returns the resource's data entry (its HRSRC), or NULL with 1812/1813/1814 as Windows sets them. */
void *FindResourceA(void *module, uint32_t name, uint32_t type)
{
    module_t *m = module;
    uint32_t pe, magic, root, entry;
    if (m == NULL)
    {
        /* NULL stands for the process's image: Mono's, an ELF file without resources. */
        errno = ERROR_RESOURCE_DATA_NOT_FOUND;
        return NULL;
    }
    pe = u32(m, 0x3C);
    magic = u16(m, pe + 24);
    /* Data directory 2 (resources) of the optional header, PE32 or PE32+. */
    root = rva_to_offset(m, u32(m, pe + 24 + (magic == 0x20B ? 112 : 96) + 2 * 8));
    if (root == 0)
    {
        errno = ERROR_RESOURCE_DATA_NOT_FOUND;
        return NULL;
    }
    entry = find_entry(m, root, root, type);
    if (entry == 0)
    {
        errno = ERROR_RESOURCE_TYPE_NOT_FOUND;
        return NULL;
    }
    entry = find_entry(m, root, entry, name);
    if (entry == 0)
    {
        errno = ERROR_RESOURCE_NAME_NOT_FOUND;
        return NULL;
    }
    /* The first language: its entry points at the data entry. */
    entry = root + (u32(m, entry + 16 + 4) & 0x7FFFFFFF);
    if (entry + 16 > m->size)
    {
        errno = ERROR_RESOURCE_DATA_NOT_FOUND;
        return NULL;
    }
    return m->data + entry;
}

void *FindResourceW(void *module, uint32_t name, uint32_t type)
{
    return FindResourceA(module, name, type);
}

uint32_t SizeofResource(void *module, void *resource)
{
    return u32(module, (uint32_t)((unsigned char *)resource - ((module_t *)module)->data) + 4);
}

/* Returns the resource's bytes in the module. */
void *LoadResource(void *module, void *resource)
{
    module_t *m = module;
    uint32_t entry = (uint32_t)((unsigned char *)resource - m->data);
    uint32_t offset = rva_to_offset(m, u32(m, entry));
    if (offset == 0 || offset + u32(m, entry + 4) > m->size)
    {
        errno = ERROR_RESOURCE_DATA_NOT_FOUND;
        return NULL;
    }
    return m->data + offset;
}

void *LockResource(void *loaded)
{
    return loaded;
}

int FreeLibrary(void *module)
{
    module_t *m = module;
    if (m == NULL)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    free(m->data);
    free(m);
    return 1;
}
