/*
 * Stand-in for the Windows host on this Linux machine: the COM class creation DeskZone reaches
 * (libole32.so, loaded by Mono's own CoCreateInstance for `new ShellLinkObject()`). Only the
 * ShellLink class exists: IShellLinkW (GetPath, GetIDList, SetIDList) and IPersistFile, keeping
 * the ID list in the .lnk file in the stand-in's own format ("DZLINK1\n", then the ID list).
 * Every other class is not registered.
 */
#include "host.h"
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CLSID_ShellLink "00021401-0000-0000-C000-000000000046"
static const char magic[8] = "DZLINK1\n";

typedef struct link {
    const void **link_vtbl;    /* IShellLinkW; also the object's IUnknown */
    const void **file_vtbl;    /* IPersistFile */
    int refs, dirty;
    uint8_t *pidl;
    WCHAR *file;
} link;

#define OF_FILE(p) ((link *)((char *)(p) - offsetof(link, file_vtbl)))

static WCHAR *wdup(const WCHAR *s)
{
    size_t n = 0;
    if (!s) return NULL;
    while (s[n]) n++;
    WCHAR *d = malloc((n + 1) * 2);
    memcpy(d, s, (n + 1) * 2);
    return d;
}

static HRESULT qi(link *l, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (dz_guid_eq(iid, "00000000-0000-0000-C000-000000000046") || dz_guid_eq(iid, "000214F9-0000-0000-C000-000000000046"))
        *out = &l->link_vtbl;
    else if (dz_guid_eq(iid, "0000010b-0000-0000-C000-000000000046") || dz_guid_eq(iid, "0000010c-0000-0000-C000-000000000046"))
        *out = &l->file_vtbl;
    else return E_NOINTERFACE;
    __sync_add_and_fetch(&l->refs, 1);
    return S_OK;
}
static uint32_t addref(link *l) { return (uint32_t)__sync_add_and_fetch(&l->refs, 1); }
static uint32_t release(link *l)
{
    int n = __sync_sub_and_fetch(&l->refs, 1);
    if (n == 0) { free(l->pidl); free(l->file); free(l); }
    return (uint32_t)n;
}

/* ---- IShellLinkW ---- */
static HRESULT GetPath(link *l, WCHAR *buf, int cch, void *fd, uint32_t flags)
{
    (void)fd; (void)flags;
    const char *p = dz_il_path(l->pidl);
    if (buf && cch > 0) buf[0] = 0;
    if (!p) return S_FALSE;
    WCHAR *w = dz_utf16(p);
    int i;
    for (i = 0; buf && w[i] && i < cch - 1; i++) buf[i] = w[i];
    if (buf && cch > 0) buf[i] = 0;
    free(w);
    return S_OK;
}
static HRESULT GetIDList(link *l, uint8_t **out)
{
    if (!out) return E_POINTER;
    *out = dz_il_clone(l->pidl);
    return *out ? S_OK : S_FALSE;
}
static HRESULT SetIDList(link *l, const uint8_t *pidl)
{
    if (!pidl) return E_INVALIDARG;
    free(l->pidl);
    l->pidl = dz_il_clone(pidl);
    l->dirty = 1;
    return S_OK;
}
static const void *link_vtbl[] = { (void *)qi, (void *)addref, (void *)release, (void *)GetPath, (void *)GetIDList, (void *)SetIDList };

/* ---- IPersistFile ---- */
static HRESULT f_qi(void *p, const GUID *iid, void **out) { return qi(OF_FILE(p), iid, out); }
static uint32_t f_addref(void *p) { return addref(OF_FILE(p)); }
static uint32_t f_release(void *p) { return release(OF_FILE(p)); }
static HRESULT GetClassID(void *p, GUID *clsid)
{
    (void)p;
    return clsid && dz_guid_parse(CLSID_ShellLink, clsid) ? S_OK : E_POINTER;
}
static HRESULT IsDirty(void *p) { return OF_FILE(p)->dirty ? S_OK : S_FALSE; }

static HRESULT Load(void *p, const WCHAR *name, uint32_t mode)
{
    (void)mode;
    link *l = OF_FILE(p);
    char *s = dz_utf8(name);
    FILE *f = s ? fopen(s, "rb") : NULL;
    free(s);
    if (!f) return E_FILENOTFOUND;
    uint8_t buf[65536];
    size_t n = fread(buf, 1, sizeof buf, f);
    fclose(f);
    if (n < sizeof magic + 2 || memcmp(buf, magic, sizeof magic) != 0) return E_FAIL;
    /* The ID list must end inside the file. */
    size_t at = sizeof magic;
    for (uint16_t cb; at + 2 <= n && (cb = (uint16_t)(buf[at] | buf[at + 1] << 8)) != 0; at += cb)
        if (cb < 3) return E_FAIL;
    if (at + 2 > n) return E_FAIL;
    free(l->pidl);
    l->pidl = at == sizeof magic ? NULL : dz_il_clone(buf + sizeof magic);
    free(l->file);
    l->file = wdup(name);
    l->dirty = 0;
    return S_OK;
}

static HRESULT Save(void *p, const WCHAR *name, WINBOOL remember)
{
    link *l = OF_FILE(p);
    const WCHAR *target = name ? name : l->file;
    char *s = dz_utf8(target);
    FILE *f = s ? fopen(s, "wb") : NULL;
    free(s);
    if (!f) return E_FAIL;
    static const uint8_t empty[2] = { 0, 0 };
    int ok = fwrite(magic, 1, sizeof magic, f) == sizeof magic
             && fwrite(l->pidl ? l->pidl : empty, 1, l->pidl ? dz_il_size(l->pidl) : 2, f) > 0;
    ok = fclose(f) == 0 && ok;
    if (!ok) return E_FAIL;
    if (name && remember) { free(l->file); l->file = wdup(name); }
    if (!name || remember) l->dirty = 0;
    return S_OK;
}
static HRESULT SaveCompleted(void *p, const WCHAR *name) { (void)p; (void)name; return S_OK; }
static HRESULT GetCurFile(void *p, WCHAR **out)
{
    link *l = OF_FILE(p);
    if (!out) return E_POINTER;
    *out = wdup(l->file);
    return *out ? S_OK : S_FALSE;
}
static const void *file_vtbl[] = { (void *)f_qi, (void *)f_addref, (void *)f_release, (void *)GetClassID, (void *)IsDirty,
                                   (void *)Load, (void *)Save, (void *)SaveCompleted, (void *)GetCurFile };

API HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t ctx, const GUID *iid, void **out)
{
    (void)ctx;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!dz_guid_eq(clsid, CLSID_ShellLink)) return REGDB_E_CLASSNOTREG;
    if (outer) return (HRESULT)0x80040110;   /* CLASS_E_NOAGGREGATION */
    link *l = calloc(1, sizeof *l);
    l->link_vtbl = link_vtbl;
    l->file_vtbl = file_vtbl;
    l->refs = 1;
    HRESULT hr = qi(l, iid, out);
    release(l);
    return hr;
}
