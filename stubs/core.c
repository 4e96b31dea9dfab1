/*
 * Stand-in for the Windows host on this Linux machine: the core shared by the user32, gdi32,
 * shell32, kernel32 and ole32 stand-ins (libdzhost.so). It owns the stand-in's X connections,
 * the GDI objects (DCs that remember their selected object, 32-bit bitmaps), reads libgdiplus
 * bitmaps (what Bitmap.GetHbitmap returns under Mono) through dlopen, and has the ID-list and
 * UTF-16 helpers.
 */
#include "host.h"
#include <dlfcn.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static pthread_mutex_t mu;
static pthread_once_t mu_once = PTHREAD_ONCE_INIT;
static void mu_init(void)
{
    pthread_mutexattr_t a;
    pthread_mutexattr_init(&a);
    pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&mu, &a);
}
API void dz_lock(void) { pthread_once(&mu_once, mu_init); pthread_mutex_lock(&mu); }
API void dz_unlock(void) { pthread_mutex_unlock(&mu); }

/* ---- X ---- */
static Display *own[8];
static int nown;
static XErrorHandler prev_handler;

/* Errors on the stand-in's own connections (a window that Mono destroyed meanwhile) are
 * ignored; errors on other connections go to the handler that was there before. */
static int on_error(Display *d, XErrorEvent *e)
{
    for (int i = 0; i < nown; i++) if (own[i] == d) return 0;
    return prev_handler ? prev_handler(d, e) : 0;
}

API Display *dz_open(void)
{
    dz_lock();
    Display *d = nown < 8 ? XOpenDisplay(NULL) : NULL;
    if (d) {
        own[nown++] = d;
        XErrorHandler p = XSetErrorHandler(on_error);
        if (p != on_error) prev_handler = p;
    }
    dz_unlock();
    return d;
}

API void dz_close(Display *d)
{
    dz_lock();
    for (int i = 0; i < nown; i++)
        if (own[i] == d) { own[i] = own[--nown]; break; }
    XCloseDisplay(d);
    dz_unlock();
}

static Display *dpy;
API Display *dz_dpy(void)
{
    dz_lock();
    if (!dpy) dpy = dz_open();
    dz_unlock();
    return dpy;
}

/* ---- GDI objects ---- */
static dzobj *objs;

API dzobj *dz_new(int kind)
{
    dzobj *o = calloc(1, sizeof *o);
    o->kind = kind;
    dz_lock();
    o->next = objs; objs = o;
    dz_unlock();
    return o;
}

API dzobj *dz_find(void *h)
{
    dzobj *o;
    dz_lock();
    for (o = objs; o && (void *)o != h; o = o->next) ;
    dz_unlock();
    return o;
}

API void dz_free(dzobj *o)
{
    dz_lock();
    for (dzobj **p = &objs; *p; p = &(*p)->next)
        if (*p == o) { *p = o->next; break; }
    dz_unlock();
    free(o->px);
    free(o);
}

/* The 1x1 bitmap a new memory DC starts with, as on Windows; never freed. */
API dzobj *dz_stock_bitmap(void)
{
    static dzobj *stock;
    dz_lock();
    if (!stock) {
        stock = dz_new(DZ_BITMAP);
        stock->w = stock->h = 1;
        stock->px = calloc(1, 4);
    }
    dz_unlock();
    return stock;
}

/* ---- libgdiplus bitmaps ---- */
typedef struct { int x, y, w, h; } GpRect;
typedef struct { uint32_t w, h; int32_t stride; int32_t fmt; uint8_t *scan0; uint8_t rest[128]; } GpData;
static int (*gpWidth)(void *, unsigned *), (*gpHeight)(void *, unsigned *);
static int (*gpLock)(void *, const GpRect *, unsigned, int, GpData *), (*gpUnlock)(void *, GpData *);
static int (*gpDispose)(void *);

static int gp_load(void)
{
    static void *lib;
    dz_lock();
    if (!lib && (lib = dlopen("libgdiplus.so.0", RTLD_NOW)) != NULL) {
        gpWidth = dlsym(lib, "GdipGetImageWidth");
        gpHeight = dlsym(lib, "GdipGetImageHeight");
        gpLock = dlsym(lib, "GdipBitmapLockBits");
        gpUnlock = dlsym(lib, "GdipBitmapUnlockBits");
        gpDispose = dlsym(lib, "GdipDisposeImage");
    }
    dz_unlock();
    return gpLock && gpUnlock && gpWidth && gpHeight && gpDispose;
}

API int dz_gp_dispose(void *h) { return gp_load() && gpDispose(h) == 0; }

API void *dz_pixels(void *h, int *w, int *hh)
{
    dzobj *o = dz_find(h);
    if (o) {
        if (o->kind != DZ_BITMAP) return NULL;
        *w = o->w; *hh = o->h;
        void *p = malloc((size_t)o->w * o->h * 4);
        memcpy(p, o->px, (size_t)o->w * o->h * 4);
        return p;
    }
    unsigned gw, gh;
    if (!h || !gp_load() || gpWidth(h, &gw) != 0 || gpHeight(h, &gh) != 0 || !gw || !gh) return NULL;
    GpRect r = { 0, 0, (int)gw, (int)gh };
    GpData d;
    memset(&d, 0, sizeof d);
    if (gpLock(h, &r, 1 /* ImageLockModeRead */, 0x000E200B /* 32bppPARGB */, &d) != 0) return NULL;
    uint8_t *p = malloc((size_t)gw * gh * 4);
    for (unsigned y = 0; y < gh; y++) memcpy(p + (size_t)y * gw * 4, d.scan0 + (size_t)y * d.stride, gw * 4);
    gpUnlock(h, &d);
    *w = (int)gw; *hh = (int)gh;
    return p;
}

/* ---- ID lists ---- */
API uint32_t dz_il_size(const uint8_t *pidl)
{
    if (!pidl) return 0;
    uint32_t n = 0;
    for (uint16_t cb; (cb = (uint16_t)(pidl[n] | pidl[n + 1] << 8)) != 0; n += cb) ;
    return n + 2;
}

API uint8_t *dz_il_clone(const uint8_t *pidl)
{
    uint32_t n = dz_il_size(pidl);
    if (!n) return NULL;
    uint8_t *p = malloc(n);
    memcpy(p, pidl, n);
    return p;
}

API uint8_t *dz_il_last(uint8_t *pidl)
{
    uint8_t *last = NULL;
    if (pidl)
        for (uint16_t cb; (cb = (uint16_t)(pidl[0] | pidl[1] << 8)) != 0; pidl += cb) last = pidl;
    return last;
}

API const char *dz_il_path(uint8_t *pidl)
{
    uint8_t *it = dz_il_last(pidl);
    return it && it[2] == ITEM_PATH ? (const char *)it + 4 : NULL;
}

/* ---- text ---- */
API char *dz_utf8(const WCHAR *s)
{
    if (!s) return NULL;
    size_t n = 0;
    while (s[n]) n++;
    char *o = malloc(n * 3 + 1), *q = o;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *q++ = (char)c;
        else if (c < 0x800) { *q++ = (char)(0xC0 | c >> 6); *q++ = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { *q++ = (char)(0xE0 | c >> 12); *q++ = (char)(0x80 | (c >> 6 & 63)); *q++ = (char)(0x80 | (c & 63)); }
        else { *q++ = (char)(0xF0 | c >> 18); *q++ = (char)(0x80 | (c >> 12 & 63)); *q++ = (char)(0x80 | (c >> 6 & 63)); *q++ = (char)(0x80 | (c & 63)); }
    }
    *q = 0;
    return o;
}

API WCHAR *dz_utf16(const char *s)
{
    const uint8_t *u = (const uint8_t *)s;
    size_t n = strlen(s);
    WCHAR *o = malloc((n + 1) * 2), *q = o;
    for (size_t i = 0; i < n;) {
        uint32_t c = u[i];
        int k = c < 0x80 ? 0 : c < 0xE0 ? 1 : c < 0xF0 ? 2 : 3;
        c &= k == 0 ? 0x7F : k == 1 ? 0x1F : k == 2 ? 0x0F : 0x07;
        for (i++; k > 0 && i < n; k--, i++) c = c << 6 | (u[i] & 63);
        if (c >= 0x10000) { c -= 0x10000; *q++ = (WCHAR)(0xD800 + (c >> 10)); *q++ = (WCHAR)(0xDC00 + (c & 0x3FF)); }
        else *q++ = (WCHAR)c;
    }
    *q = 0;
    return o;
}

API int dz_guid_parse(const char *s, GUID *g)
{
    unsigned v[11];
    int n = 0;
    if (strlen(s) != 36 || sscanf(s, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x%n",
            &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7], &v[8], &v[9], &v[10], &n) != 11 || n != 36)
        return 0;
    g->d1 = v[0]; g->d2 = (uint16_t)v[1]; g->d3 = (uint16_t)v[2];
    for (int i = 0; i < 8; i++) g->d4[i] = (uint8_t)v[3 + i];
    return 1;
}

API int dz_guid_eq(const GUID *a, const char *s)
{
    GUID g;
    return a && dz_guid_parse(s, &g) && memcmp(a, &g, sizeof g) == 0;
}
