/*
 * Stand-in for the Windows host on this Linux machine: the declarations shared by the parts of the
 * stand-in (user32, gdi32, shell32, kernel32, ole32). The shared state (the X display, the GDI
 * objects, ID lists, UTF-16 text) lives in libdzhost.so, which every part links to.
 */
#ifndef DZHOST_H
#define DZHOST_H
#include <stdint.h>
#include <stddef.h>
#include <X11/Xlib.h>

#define API __attribute__((visibility("default")))
typedef int32_t HRESULT;
typedef int32_t WINBOOL;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_FILENOTFOUND ((HRESULT)0x80070002)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

/* X display of the stand-in (its own connection), used under dz_lock; dz_open opens another one
 * for a thread of its own (dz_close closes it). */
Display *dz_dpy(void);
Display *dz_open(void);
void dz_close(Display *d);
void dz_lock(void);
void dz_unlock(void);

/* GDI objects: stand-in DCs and bitmaps (32-bit premultiplied BGRA, top-down). Any other handle
 * given as a bitmap is a libgdiplus GpBitmap* (Bitmap.GetHbitmap under Mono). */
enum { DZ_DC = 1, DZ_BITMAP = 2 };
typedef struct dzobj {
    int kind;
    struct dzobj *next;
    int w, h;           /* bitmap */
    uint32_t *px;       /* bitmap */
    void *sel;          /* DC: selected object */
} dzobj;
dzobj *dz_new(int kind);
dzobj *dz_find(void *h);
void dz_free(dzobj *o);
dzobj *dz_stock_bitmap(void);
void *dz_pixels(void *h, int *w, int *h_);     /* malloc'd copy, premultiplied BGRA, top-down */
int dz_gp_dispose(void *h);

/* ID lists: items of [u16 cb][bytes], ended by a u16 zero. The stand-in's items: an existing
 * path is [cb][0x30][0][UTF-8 path][0]; "::{GUID}" is [0x14 0][0x1F][sort order][GUID]. */
#define ITEM_PATH 0x30
#define ITEM_GUID 0x1F
uint32_t dz_il_size(const uint8_t *pidl);
uint8_t *dz_il_clone(const uint8_t *pidl);
uint8_t *dz_il_last(uint8_t *pidl);                 /* the last item, or NULL for an empty list */
const char *dz_il_path(uint8_t *pidl);              /* the last item's path, or NULL */

/* UTF-16 <-> UTF-8 (malloc'd). */
char *dz_utf8(const WCHAR *s);
WCHAR *dz_utf16(const char *s);
int dz_guid_eq(const GUID *a, const char *s);   /* s: "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx" */
int dz_guid_parse(const char *s, GUID *g);
/* Parts of libshell32.so (shell32.c, shellmenu.c): an item's parsing name (the path, or "::{GUID}"
 * written into buf of 64 bytes), the freedesktop trash's folder sub ("files", "info"), and what
 * the shell was asked to show ("open: <name>", printed as explorer.exe does). */
const char *dz_item_name(const uint8_t *it, char *buf);
int dz_trash_dir(char *buf, size_t n, const char *sub);
void dz_shown(const char *verb, const char *name);
#endif
