/*
 * Stand-in for the Windows host on this Linux machine: the shell's context menu (part of
 * libshell32.so). SHBindToParent gives an IShellFolder whose GetUIObjectOf gives an IContextMenu
 * for the items. Its verbs are the shell's: open, rename, delete and properties for files and
 * folders; open, empty and properties for the recycle bin (open and properties for other shell
 * items). Open and properties print what they were asked to show, as explorer.exe does; delete
 * moves the items into the freedesktop trash that SHQueryRecycleBin counts; empty empties it.
 * Rename is the caller's to do. There is no IContextMenu2/3.
 */
#define _XOPEN_SOURCE 700
#include "host.h"
#include <errno.h>
#include <fcntl.h>
#include <ftw.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define IID_IUnknown "00000000-0000-0000-C000-000000000046"
#define IID_IShellFolder "000214E6-0000-0000-C000-000000000046"
#define IID_IContextMenu "000214E4-0000-0000-C000-000000000046"
#define BIN "::{645FF040-5081-101B-9F08-00AA002F954E}"

WINBOOL InsertMenuW(void *hm, uint32_t pos, uint32_t flags, uintptr_t id, const WCHAR *text);   /* libuser32 */

void dz_shown(const char *verb, const char *name)
{
    printf("%s: %s\n", verb, name);
    fflush(stdout);
}

/* ---- COM objects: a vtable, a count of references, and what each kind holds ---- */
typedef struct obj {
    const void **vtbl;
    int refs;
    const char *iid;                 /* the object's own interface */
    int n;                           /* context menu: its items' parsing names, and its verbs */
    char **names;
    const char *verbs[4];
    int nverbs;
} obj;

static HRESULT qi(obj *o, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (!dz_guid_eq(iid, IID_IUnknown) && !dz_guid_eq(iid, o->iid)) return E_NOINTERFACE;
    __sync_add_and_fetch(&o->refs, 1);
    *out = o;
    return S_OK;
}
static uint32_t addref(obj *o) { return (uint32_t)__sync_add_and_fetch(&o->refs, 1); }
static uint32_t release(obj *o)
{
    int n = __sync_sub_and_fetch(&o->refs, 1);
    if (n == 0) {
        for (int i = 0; i < o->n; i++) free(o->names[i]);
        free(o->names);
        free(o);
    }
    return (uint32_t)n;
}

/* Hands out the object through iid and drops the creator's reference. */
static HRESULT hand_out(obj *o, const GUID *iid, void **out)
{
    HRESULT hr = qi(o, iid, out);
    release(o);
    return hr;
}

static obj *make(const void **vtbl, const char *iid)
{
    obj *o = calloc(1, sizeof *o);
    o->vtbl = vtbl;
    o->refs = 1;
    o->iid = iid;
    return o;
}

/* ---- the trash ---- */
static int mkdirs(const char *sub, char *buf, size_t n)
{
    char top[4096];
    if (!dz_trash_dir(top, sizeof top, "") || !dz_trash_dir(buf, n, sub)) return 0;
    char *p = top;
    while ((p = strchr(p + 1, '/')) != NULL) { *p = 0; mkdir(top, 0700); *p = '/'; }
    mkdir(buf, 0700);
    return 1;
}

/* Moves a path into files/ under a free name, with its info/<name>.trashinfo. */
static int trash_put(const char *path)
{
    char files[4096], info[4096], name[1024], inf[8192], dst[8192], when[32];
    const char *base = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
    int fd = -1;
    if (!*base || !mkdirs("files", files, sizeof files) || !mkdirs("info", info, sizeof info)) return 0;
    for (int k = 1; fd < 0; k++) {
        if (k == 1) snprintf(name, sizeof name, "%s", base);
        else snprintf(name, sizeof name, "%s.%d", base, k);
        snprintf(inf, sizeof inf, "%s/%s.trashinfo", info, name);
        fd = open(inf, O_CREAT | O_EXCL | O_WRONLY, 0600);
        if (fd < 0 && errno != EEXIST) return 0;
    }
    time_t t = time(NULL);
    strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&t));
    FILE *f = fdopen(fd, "w");
    fprintf(f, "[Trash Info]\nPath=");
    for (const unsigned char *c = (const unsigned char *)path; *c; c++)
        if (strchr("/-._~", *c) || (*c >= '0' && *c <= '9') || ((*c | 32) >= 'a' && (*c | 32) <= 'z')) fputc(*c, f);
        else fprintf(f, "%%%02X", *c);
    fprintf(f, "\nDeletionDate=%s\n", when);
    fclose(f);
    snprintf(dst, sizeof dst, "%s/%s", files, name);
    if (rename(path, dst) == 0) return 1;
    unlink(inf);
    return 0;
}

static int remove_entry(const char *p, const struct stat *st, int flag, struct FTW *f)
{
    (void)st; (void)flag;
    if (f->level > 0) remove(p);
    return 0;
}

static int trash_empty(void)
{
    char dir[4096];
    for (int i = 0; i < 2; i++)
        if (dz_trash_dir(dir, sizeof dir, i ? "info" : "files")) nftw(dir, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
    return 1;
}

/* ---- IContextMenu ---- */
static const struct { const char *verb, *label; } labels[] = {
    { "open", "開啟" }, { "rename", "重新命名" }, { "delete", "刪除" }, { "empty", "清理資源回收筒" }, { "properties", "內容" },
};

static HRESULT QueryContextMenu(obj *o, void *hmenu, uint32_t index, uint32_t first, uint32_t last, uint32_t flags)
{
    (void)flags;
    for (int i = 0; i < o->nverbs; i++) {
        if (first + (uint32_t)i > last) return E_FAIL;
        const char *label = o->verbs[i];
        for (size_t k = 0; k < sizeof labels / sizeof labels[0]; k++) if (strcmp(labels[k].verb, o->verbs[i]) == 0) label = labels[k].label;
        WCHAR *w = dz_utf16(label);
        int ok = InsertMenuW(hmenu, index + (uint32_t)i, 0x400 /* MF_BYPOSITION */, first + (uint32_t)i, w);
        free(w);
        if (!ok) return E_FAIL;
    }
    return o->nverbs;   /* the largest offset + 1 */
}

typedef struct { uint32_t cbSize, fMask; void *hwnd; const char *verb; } CMINVOKECOMMANDINFO;

static HRESULT InvokeCommand(obj *o, CMINVOKECOMMANDINFO *info)
{
    if (!info) return E_INVALIDARG;
    const char *verb = NULL;
    uintptr_t v = (uintptr_t)info->verb;
    if (v < 0x10000) verb = v < (uintptr_t)o->nverbs ? o->verbs[v] : NULL;
    else for (int i = 0; i < o->nverbs; i++) if (strcmp(o->verbs[i], info->verb) == 0) verb = o->verbs[i];
    if (!verb || strcmp(verb, "rename") == 0) return E_INVALIDARG;
    if (strcmp(verb, "empty") == 0) return trash_empty() ? S_OK : E_FAIL;
    int ok = 1;
    for (int i = 0; i < o->n; i++)
        if (strcmp(verb, "delete") == 0) ok = trash_put(o->names[i]) && ok;
        else dz_shown(verb, o->names[i]);
    return ok ? S_OK : E_FAIL;
}

static HRESULT GetCommandString(obj *o, uintptr_t id, uint32_t type, void *reserved, WCHAR *name, uint32_t cch)
{
    (void)reserved;
    if (id >= (uintptr_t)o->nverbs) return E_INVALIDARG;
    if (type != 4 /* GCS_VERBW */) return E_NOTIMPL;
    if (!name || cch == 0) return E_POINTER;
    uint32_t i;
    for (i = 0; o->verbs[id][i] && i < cch - 1; i++) name[i] = (WCHAR)o->verbs[id][i];
    name[i] = 0;
    return S_OK;
}

static const void *menu_vtbl[] = { (void *)qi, (void *)addref, (void *)release,
                                   (void *)QueryContextMenu, (void *)InvokeCommand, (void *)GetCommandString };

/* ---- IShellFolder: only GetUIObjectOf ---- */
static HRESULT not_here(void) { return E_NOTIMPL; }

/* Every item is whole in itself (its path, or its GUID), so the folder needs nothing of its own. */
static HRESULT GetUIObjectOf(obj *f, void *hwnd, uint32_t n, uint8_t **items, const GUID *iid, void *reserved, void **out)
{
    (void)f; (void)hwnd; (void)reserved;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!dz_guid_eq(iid, IID_IContextMenu)) return E_NOINTERFACE;
    if (n == 0 || !items) return E_INVALIDARG;
    obj *m = make(menu_vtbl, IID_IContextMenu);
    m->names = calloc(n, sizeof *m->names);
    for (uint32_t i = 0; i < n; i++) {
        char buf[64];
        if (!items[i] || (items[i][2] != ITEM_PATH && items[i][2] != ITEM_GUID)) { release(m); return E_INVALIDARG; }
        m->names[m->n++] = strdup(dz_item_name(items[i], buf));
    }
    int file = items[0][2] == ITEM_PATH, bin = !file && strcmp(m->names[0], BIN) == 0;
    m->verbs[m->nverbs++] = "open";
    if (file) { m->verbs[m->nverbs++] = "rename"; m->verbs[m->nverbs++] = "delete"; }
    if (bin) m->verbs[m->nverbs++] = "empty";
    m->verbs[m->nverbs++] = "properties";
    return hand_out(m, iid, out);
}

static const void *folder_vtbl[] = { (void *)qi, (void *)addref, (void *)release,
                                     (void *)not_here, (void *)not_here, (void *)not_here, (void *)not_here,   /* ParseDisplayName .. BindToStorage */
                                     (void *)not_here, (void *)not_here, (void *)not_here,                     /* CompareIDs .. GetAttributesOf */
                                     (void *)GetUIObjectOf };

API HRESULT SHBindToParent(uint8_t *pidl, const GUID *riid, void **ppv, uint8_t **last)
{
    if (!ppv) return E_POINTER;
    *ppv = NULL;
    if (last) *last = NULL;
    if (!dz_il_last(pidl)) return E_INVALIDARG;
    HRESULT hr = hand_out(make(folder_vtbl, IID_IShellFolder), riid, ppv);
    if (hr == S_OK && last) *last = dz_il_last(pidl);
    return hr;
}
