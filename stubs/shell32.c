/*
 * Stand-in for the Windows host on this Linux machine: the shell32 calls DeskZone makes
 * (libshell32.so). ID lists are the stand-in's own: an existing path is one item (type 0x30,
 * then the UTF-8 path), "::{GUID}" is a 0x14-byte item of type 0x1F with the GUID at offset 4,
 * as the shell's root items are. Icons are plain placeholders; the recycle bin is the freedesktop
 * trash; the shell's context menu is in shellmenu.c; property sheets are printed, not shown.
 */
#define _XOPEN_SOURCE 700
#include "host.h"
#include <ftw.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

/* ---- ID lists ---- */
static uint8_t *parse(const WCHAR *name)
{
    char *s = dz_utf8(name);
    uint8_t *p = NULL;
    struct stat st;
    GUID g;
    if (!s) return NULL;
    if (strncmp(s, "::{", 3) == 0 && strlen(s) == 40 && s[39] == '}' && (s[39] = 0, dz_guid_parse(s + 3, &g))) {
        p = calloc(1, 0x14 + 2);
        p[0] = 0x14; p[2] = ITEM_GUID; p[3] = 0x50;   /* sort order, never zero */
        memcpy(p + 4, &g, 16);
    } else if (s[0] && stat(s, &st) == 0) {
        size_t n = strlen(s), cb = 4 + n + 1;
        if (cb < 0xFFFF) {
            p = calloc(1, cb + 2);
            p[0] = (uint8_t)cb; p[1] = (uint8_t)(cb >> 8); p[2] = ITEM_PATH;
            memcpy(p + 4, s, n);
        }
    }
    free(s);
    return p;
}

API HRESULT SHParseDisplayName(const WCHAR *name, void *bc, uint8_t **pidl, uint32_t in, uint32_t *out)
{
    (void)bc; (void)in;
    if (!pidl) return E_INVALIDARG;
    if (out) *out = 0;
    *pidl = name ? parse(name) : NULL;
    return *pidl ? S_OK : E_FILENOTFOUND;
}

API uint32_t ILGetSize(const uint8_t *pidl) { return dz_il_size(pidl); }

/* The last item; the terminator itself for an empty list. */
API uint8_t *ILFindLastID(uint8_t *pidl)
{
    uint8_t *last = dz_il_last(pidl);
    return last ? last : pidl;
}

API uint8_t *ILCombine(const uint8_t *a, const uint8_t *b)
{
    uint32_t na = a ? dz_il_size(a) - 2 : 0, nb = b ? dz_il_size(b) : 2;
    if (!a && !b) return NULL;
    uint8_t *p = calloc(1, na + nb);
    if (a) memcpy(p, a, na);
    if (b) memcpy(p + na, b, nb);
    return p;
}

/* SIGDN_NORMALDISPLAY (0): the file name, none for a GUID item (the program has its own label);
 * SIGDN_DESKTOPABSOLUTEPARSING: the path or "::{GUID}". The last item names the list. */
API HRESULT SHGetNameFromIDList(uint8_t *pidl, uint32_t sigdn, WCHAR **name)
{
    char buf[64];
    const char *s = NULL;
    if (!name) return E_INVALIDARG;
    *name = NULL;
    uint8_t *it = dz_il_last(pidl);
    if (!it || (sigdn != 0 && sigdn != 0x80028000)) return E_INVALIDARG;
    if (it[2] == ITEM_PATH) {
        s = dz_il_path(pidl);
        if (sigdn == 0 && strrchr(s, '/') && strrchr(s, '/')[1]) s = strrchr(s, '/') + 1;
    } else if (it[2] == ITEM_GUID && sigdn != 0) s = dz_item_name(it, buf);
    if (!s) return E_FAIL;
    *name = dz_utf16(s);
    return S_OK;
}

/* An item's parsing name: its path, or "::{GUID}" written into buf (64 bytes). */
const char *dz_item_name(const uint8_t *it, char *buf)
{
    GUID g;
    if (it[2] == ITEM_PATH) return (const char *)it + 4;
    memcpy(&g, it + 4, 16);
    snprintf(buf, 64, "::{%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X}", g.d1, g.d2, g.d3,
             g.d4[0], g.d4[1], g.d4[2], g.d4[3], g.d4[4], g.d4[5], g.d4[6], g.d4[7]);
    return buf;
}

/* ---- file info, execution, binding ---- */
typedef struct { void *hIcon; int32_t iIcon; uint32_t attrs; WCHAR display[260]; WCHAR type[80]; } SHFILEINFOW;

/* SHGFI_DISPLAYNAME: the file name of an existing path, without ".lnk" / ".url". */
API uintptr_t SHGetFileInfoW(const WCHAR *path, uint32_t attrs, SHFILEINFOW *fi, uint32_t size, uint32_t flags)
{
    (void)attrs;
    char *s = dz_utf8(path);
    struct stat st;
    uintptr_t ok = 0;
    if (s && fi && size >= sizeof *fi && (flags & 0x200) && stat(s, &st) == 0) {
        char *n = strrchr(s, '/') && strrchr(s, '/')[1] ? strrchr(s, '/') + 1 : s;
        size_t len = strlen(n);
        if (len > 4 && (strcasecmp(n + len - 4, ".lnk") == 0 || strcasecmp(n + len - 4, ".url") == 0)) n[len - 4] = 0;
        WCHAR *w = dz_utf16(n);
        size_t i;
        for (i = 0; w[i] && i < 259; i++) fi->display[i] = w[i];
        fi->display[i] = 0;
        free(w);
        ok = 1;
    }
    free(s);
    return ok;
}

/* Only the properties verb, which prints the path, as the context menu's properties verb does. */
typedef struct { uint32_t cbSize, fMask; void *hwnd; const WCHAR *verb, *file; } SHELLEXECUTEINFOW;
API WINBOOL ShellExecuteExW(SHELLEXECUTEINFOW *info)
{
    char *verb = info ? dz_utf8(info->verb) : NULL, *file = info ? dz_utf8(info->file) : NULL;
    WINBOOL ok = verb && file && strcmp(verb, "properties") == 0;
    if (ok) dz_shown("properties", file);
    free(verb);
    free(file);
    return ok;
}

/* ---- recycle bin ---- */
typedef struct { int32_t cbSize; int64_t size, items; } SHQUERYRBINFO;
static int64_t bin_size, bin_items;

static int bin_walk(const char *p, const struct stat *st, int flag, struct FTW *f)
{
    (void)p; (void)flag;
    if (f->level == 1) bin_items++;
    if (f->level > 0 && S_ISREG(st->st_mode)) bin_size += st->st_size;
    return 0;
}

/* The freedesktop trash's folder sub ("files", "info"). */
int dz_trash_dir(char *buf, size_t n, const char *sub)
{
    const char *xdg = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (xdg && *xdg) snprintf(buf, n, "%s/Trash/%s", xdg, sub);
    else if (home) snprintf(buf, n, "%s/.local/share/Trash/%s", home, sub);
    else return 0;
    return 1;
}

/* Counts ~/.local/share/Trash/files (of every drive: the root argument is not used). */
API HRESULT SHQueryRecycleBinW(const WCHAR *root, SHQUERYRBINFO *info)
{
    (void)root;
    char dir[4096];
    if (!info) return E_INVALIDARG;
    if (!dz_trash_dir(dir, sizeof dir, "files")) return E_FAIL;
    dz_lock();
    bin_size = bin_items = 0;
    struct stat st;
    if (stat(dir, &st) == 0) nftw(dir, bin_walk, 16, FTW_PHYS);
    info->size = bin_size;
    info->items = bin_items;
    dz_unlock();
    return S_OK;
}

/* ---- change notifications: registered, never sent ---- */
static uint32_t last_id;
API uint32_t SHChangeNotifyRegister(void *hwnd, int sources, int events, uint32_t msg, int n, void *entries)
{
    (void)hwnd; (void)sources; (void)events; (void)msg;
    if (n < 1 || !entries) return 0;
    dz_lock();
    uint32_t id = ++last_id;
    dz_unlock();
    return id;
}
API WINBOOL SHChangeNotifyDeregister(uint32_t id) { return id != 0 && id <= last_id; }

/* ---- placeholder icons: IShellItemImageFactory ---- */
typedef struct factory { const void **vtbl; int refs; } factory;
typedef struct { int32_t cx, cy; } SIZE;
static HRESULT f_qi(factory *f, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (dz_guid_eq(iid, "00000000-0000-0000-C000-000000000046") || dz_guid_eq(iid, "bcc18b79-ba16-442f-80c4-8a59c30c463b")) {
        __sync_add_and_fetch(&f->refs, 1);
        *out = f;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}
static uint32_t f_addref(factory *f) { return (uint32_t)__sync_add_and_fetch(&f->refs, 1); }
static uint32_t f_release(factory *f)
{
    int n = __sync_sub_and_fetch(&f->refs, 1);
    if (n == 0) free(f);
    return (uint32_t)n;
}

/* A blank opaque square of the requested size, as a stand-in HBITMAP. */
static HRESULT f_getimage(factory *f, SIZE size, int flags, void **hbm)
{
    (void)f; (void)flags;
    if (!hbm) return E_POINTER;
    *hbm = NULL;
    if (size.cx <= 0 || size.cy <= 0) return E_INVALIDARG;
    dzobj *b = dz_new(DZ_BITMAP);
    b->w = size.cx; b->h = size.cy;
    b->px = malloc((size_t)b->w * b->h * 4);
    for (int i = 0; i < b->w * b->h; i++) b->px[i] = 0xFFB4B4B4;   /* opaque grey */
    *hbm = b;
    return S_OK;
}
static const void *factory_vtbl[4] = { (void *)f_qi, (void *)f_addref, (void *)f_release, (void *)f_getimage };

/* For an existing path or a "::{GUID}". */
API HRESULT SHCreateItemFromParsingName(const WCHAR *name, void *bc, const GUID *riid, void **out)
{
    (void)bc;
    if (!out) return E_POINTER;
    *out = NULL;
    uint8_t *p = name ? parse(name) : NULL;
    if (!p) return E_FILENOTFOUND;
    free(p);
    factory *f = calloc(1, sizeof *f);
    f->vtbl = factory_vtbl;
    f->refs = 1;
    HRESULT hr = f_qi(f, riid, out);
    f_release(f);
    return hr;
}
