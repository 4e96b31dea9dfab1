/*
 * Stand-in for the Windows host on this Linux machine: the user32 calls DeskZone makes
 * (libuser32.so). A window handle is Mono's X client window of the control; its parent is the
 * top-level X window. Windows are moved, shown and drawn on the X display; the low-level
 * keyboard and mouse hooks are fed from the display through XRecord on a thread of their own;
 * key states come from XQueryKeymap; the foreground also follows the windows Mono activates. There
 * is no Explorer desktop here, so FindWindow finds none. Popup menus are in menu.c.
 */
#include "host.h"
#include <X11/XKBlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/record.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cx, cy; } SIZE;
typedef struct { uint8_t op, flags, sca, fmt; } BLENDFUNCTION;
typedef intptr_t (*HookProc)(int code, intptr_t w, intptr_t l);

#define SWP_NOSIZE 0x1
#define SWP_NOMOVE 0x2
#define SWP_NOZORDER 0x4
#define SWP_SHOWWINDOW 0x40
#define SWP_HIDEWINDOW 0x80

static Window toplevel(Display *d, Window w)
{
    Window root = 0, parent = 0, *kids = NULL;
    unsigned n;
    if (!XQueryTree(d, w, &root, &parent, &kids, &n)) return w;
    if (kids) XFree(kids);
    return parent && parent != root ? parent : w;
}

/* ---- windows ---- */
API void *FindWindowW(const WCHAR *cls, const WCHAR *title) { (void)cls; (void)title; return NULL; }
API void *FindWindowExW(void *parent, void *after, const WCHAR *cls, const WCHAR *title)
{
    (void)parent; (void)after; (void)cls; (void)title;
    return NULL;
}
API void *GetParent(void *w) { (void)w; return NULL; }
API void *GetWindow(void *w, int cmd) { (void)w; (void)cmd; return NULL; }
API WINBOOL ScreenToClient(void *w, POINT *p) { (void)w; (void)p; return 1; }

API int GetClassNameW(void *w, WCHAR *buf, int max)
{
    (void)w;
    if (buf && max > 0) buf[0] = 0;
    return 0;
}

API intptr_t SendMessageTimeoutA(void *w, uint32_t msg, intptr_t wp, intptr_t lp, uint32_t flags, uint32_t ms, intptr_t *result)
{
    (void)w; (void)msg; (void)wp; (void)lp; (void)flags; (void)ms;
    if (result) *result = 0;
    return 0;
}

/* The deepest mapped X window under the screen point (the root where there is none). */
API void *WindowFromPoint(POINT pt)
{
    Display *d = dz_dpy();
    if (!d) return NULL;
    dz_lock();
    Window root = DefaultRootWindow(d), w = root, child = 0;
    int x, y;
    while (XTranslateCoordinates(d, root, w, pt.x, pt.y, &x, &y, &child) && child) w = child;
    dz_unlock();
    return (void *)w;
}

API WINBOOL IsWindowVisible(void *h)
{
    Display *d = dz_dpy();
    XWindowAttributes wa;
    if (!d || !h) return 0;
    dz_lock();
    int ok = XGetWindowAttributes(d, (Window)h, &wa) && wa.map_state == IsViewable;
    dz_unlock();
    return ok;
}

static void show(Display *d, Window w, int on)
{
    Window top = toplevel(d, w);
    if (on) { XMapWindow(d, w); if (top != w) XMapWindow(d, top); }
    else XUnmapWindow(d, top);
}

API WINBOOL ShowWindow(void *h, int cmd)
{
    Display *d = dz_dpy();
    if (!d || !h) return 0;
    WINBOOL was = IsWindowVisible(h);
    dz_lock();
    show(d, (Window)h, cmd != 0 /* SW_HIDE */);
    XFlush(d);
    dz_unlock();
    return was;
}

/* Moves and sizes the top-level X window (and sizes the client window); HWND_TOP raises,
 * HWND_BOTTOM lowers. */
API WINBOOL SetWindowPos(void *h, intptr_t after, int x, int y, int cx, int cy, uint32_t flags)
{
    Display *d = dz_dpy();
    if (!d || !h) return 0;
    dz_lock();
    Window w = (Window)h, top = toplevel(d, w);
    if (!(flags & SWP_NOMOVE)) XMoveWindow(d, top, x, y);
    if (!(flags & SWP_NOSIZE) && cx > 0 && cy > 0) {
        XResizeWindow(d, top, cx, cy);
        if (top != w) XResizeWindow(d, w, cx, cy);
    }
    if (!(flags & SWP_NOZORDER)) {
        if (after == 0) XRaiseWindow(d, top);
        else if (after == 1) XLowerWindow(d, top);
    }
    if (flags & SWP_SHOWWINDOW) show(d, w, 1);
    if (flags & SWP_HIDEWINDOW) show(d, w, 0);
    XFlush(d);
    dz_unlock();
    return 1;
}

/* ---- DCs and layered windows ---- */
API void *GetDC(void *w)
{
    (void)w;
    dzobj *o = dz_new(DZ_DC);
    o->sel = dz_stock_bitmap();
    return o;
}

API int ReleaseDC(void *w, void *dc)
{
    (void)w;
    dzobj *o = dz_find(dc);
    if (!o || o->kind != DZ_DC) return 0;
    dz_free(o);
    return 1;
}

static unsigned long chan(unsigned c, unsigned long mask)
{
    int s = 0;
    if (!mask) return 0;
    while (!(mask & 1)) { mask >>= 1; s++; }
    return ((c * mask / 255) & mask) << s;
}

/* The bitmap selected into the source DC goes onto the window, blended over a plain desktop
 * colour (the classic Windows desktop 58,110,165). It becomes the window's background, so the
 * X server keeps it on the screen when the window is exposed again. */
API WINBOOL UpdateLayeredWindow(void *h, void *dcDst, POINT *ptDst, SIZE *size, void *dcSrc, POINT *ptSrc,
                             uint32_t key, BLENDFUNCTION *bf, uint32_t flags)
{
    (void)dcDst; (void)key;
    static const int desk[3] = { 165, 110, 58 };   /* B, G, R */
    dzobj *dc = dz_find(dcSrc);
    Display *d = dz_dpy();
    if (!d || !h || !dc || dc->kind != DZ_DC) return 0;
    int bw, bh;
    uint8_t *px = dz_pixels(dc->sel, &bw, &bh);
    if (!px) return 0;
    int w = size ? size->cx : bw, hh = size ? size->cy : bh, sx = ptSrc ? ptSrc->x : 0, sy = ptSrc ? ptSrc->y : 0;
    int sca = bf ? bf->sca : 255, perpixel = bf && bf->fmt == 1 /* AC_SRC_ALPHA */, opaque = (flags & 4) != 0;
    XWindowAttributes wa;
    Window win = (Window)h;
    dz_lock();
    if (w <= 0 || hh <= 0 || !XGetWindowAttributes(d, win, &wa)) { dz_unlock(); free(px); return 0; }
    Window top = toplevel(d, win);
    if (ptDst) XMoveWindow(d, top, ptDst->x, ptDst->y);
    if (wa.width != w || wa.height != hh) {
        XResizeWindow(d, top, w, hh);
        if (top != win) XResizeWindow(d, win, w, hh);
    }
    XImage *img = XCreateImage(d, wa.visual, wa.depth, ZPixmap, 0, NULL, w, hh, 32, 0);
    img->data = malloc((size_t)img->bytes_per_line * hh);
    for (int y = 0; y < hh; y++)
        for (int x = 0; x < w; x++) {
            int c[3] = { 0, 0, 0 }, a = 0, X = x + sx, Y = y + sy;
            if (X >= 0 && Y >= 0 && X < bw && Y < bh) {
                uint8_t *p = px + ((size_t)Y * bw + X) * 4;
                for (int i = 0; i < 3; i++) c[i] = p[i];
                a = perpixel ? p[3] : 255;
            }
            if (opaque) { sca = 255; a = 255; }
            int fa = a * sca / 255;
            for (int i = 0; i < 3; i++) {
                int s = perpixel ? c[i] * sca / 255 : c[i] * fa / 255;
                c[i] = s + desk[i] * (255 - fa) / 255;
                if (c[i] > 255) c[i] = 255;
            }
            XPutPixel(img, x, y, chan(c[2], wa.visual->red_mask) | chan(c[1], wa.visual->green_mask) | chan(c[0], wa.visual->blue_mask));
        }
    Pixmap pm = XCreatePixmap(d, win, w, hh, wa.depth);
    GC gc = XCreateGC(d, pm, 0, NULL);
    XPutImage(d, pm, gc, img, 0, 0, 0, 0, w, hh);
    XSetWindowBackgroundPixmap(d, win, pm);
    XClearWindow(d, win);
    XFreeGC(d, gc);
    XFreePixmap(d, pm);
    XDestroyImage(img);
    XFlush(d);
    dz_unlock();
    free(px);
    return 1;
}

/* ---- keys ---- */
static const struct { KeySym ks; int vk; } vks[] = {
    { XK_BackSpace, 0x08 }, { XK_Tab, 0x09 }, { XK_Return, 0x0D }, { XK_KP_Enter, 0x0D }, { XK_Pause, 0x13 },
    { XK_Caps_Lock, 0x14 }, { XK_Escape, 0x1B }, { XK_space, 0x20 }, { XK_Prior, 0x21 }, { XK_Next, 0x22 },
    { XK_End, 0x23 }, { XK_Home, 0x24 }, { XK_Left, 0x25 }, { XK_Up, 0x26 }, { XK_Right, 0x27 }, { XK_Down, 0x28 },
    { XK_Print, 0x2C }, { XK_Insert, 0x2D }, { XK_Delete, 0x2E }, { XK_KP_Prior, 0x21 }, { XK_KP_Next, 0x22 },
    { XK_KP_End, 0x23 }, { XK_KP_Home, 0x24 }, { XK_KP_Left, 0x25 }, { XK_KP_Up, 0x26 }, { XK_KP_Right, 0x27 },
    { XK_KP_Down, 0x28 }, { XK_KP_Begin, 0x0C }, { XK_KP_Insert, 0x2D }, { XK_KP_Delete, 0x2E },
    { XK_Super_L, 0x5B }, { XK_Super_R, 0x5C }, { XK_Menu, 0x5D }, { XK_KP_Multiply, 0x6A }, { XK_KP_Add, 0x6B },
    { XK_KP_Subtract, 0x6D }, { XK_KP_Decimal, 0x6E }, { XK_KP_Divide, 0x6F }, { XK_Num_Lock, 0x90 },
    { XK_Scroll_Lock, 0x91 }, { XK_Shift_L, 0xA0 }, { XK_Shift_R, 0xA1 }, { XK_Control_L, 0xA2 },
    { XK_Control_R, 0xA3 }, { XK_Alt_L, 0xA4 }, { XK_Meta_L, 0xA4 }, { XK_Alt_R, 0xA5 }, { XK_ISO_Level3_Shift, 0xA5 },
    { XK_semicolon, 0xBA }, { XK_equal, 0xBB }, { XK_comma, 0xBC }, { XK_minus, 0xBD }, { XK_period, 0xBE },
    { XK_slash, 0xBF }, { XK_grave, 0xC0 }, { XK_bracketleft, 0xDB }, { XK_backslash, 0xDC },
    { XK_bracketright, 0xDD }, { XK_apostrophe, 0xDE },
};

static int vk_of(KeySym k)
{
    if (k >= XK_a && k <= XK_z) return 'A' + (int)(k - XK_a);
    if ((k >= XK_A && k <= XK_Z) || (k >= XK_0 && k <= XK_9)) return (int)k;
    if (k >= XK_F1 && k <= XK_F24) return 0x70 + (int)(k - XK_F1);
    if (k >= XK_KP_0 && k <= XK_KP_9) return 0x60 + (int)(k - XK_KP_0);
    for (size_t i = 0; i < sizeof vks / sizeof vks[0]; i++) if (vks[i].ks == k) return vks[i].vk;
    return 0;
}

static int vkt[256], vkt_ready;

/* Virtual-key code of every keycode, from the display's keyboard mapping. */
static int keymap(Display *d)
{
    dz_lock();
    if (!vkt_ready && d) {
        for (int kc = 8; kc < 256; kc++) vkt[kc] = vk_of(XkbKeycodeToKeysym(d, (KeyCode)kc, 0, 0));
        vkt_ready = 1;
    }
    dz_unlock();
    return vkt_ready;
}

static int generic(int vk) { return vk == 0xA0 || vk == 0xA1 ? 0x10 : vk == 0xA2 || vk == 0xA3 ? 0x11 : vk == 0xA4 || vk == 0xA5 ? 0x12 : vk; }

API int16_t GetAsyncKeyState(int vk)
{
    Display *d = dz_dpy();
    if (!d || !keymap(d)) return 0;
    char keys[32];
    int down = 0;
    dz_lock();
    if (vk == 1 || vk == 2 || vk == 4) {
        Window r, c;
        int rx, ry, x, y;
        unsigned m = 0;
        XQueryPointer(d, DefaultRootWindow(d), &r, &c, &rx, &ry, &x, &y, &m);
        down = (m & (vk == 1 ? Button1Mask : vk == 2 ? Button3Mask : Button2Mask)) != 0;
    } else {
        XQueryKeymap(d, keys);
        for (int kc = 8; kc < 256 && !down; kc++)
            if ((keys[kc / 8] >> (kc % 8) & 1) && vkt[kc] && (vkt[kc] == vk || generic(vkt[kc]) == vk)) down = 1;
    }
    dz_unlock();
    return down ? (int16_t)0x8000 : 0;
}

API int16_t GetKeyState(int vk) { return GetAsyncKeyState(vk); }

/* ---- foreground ---- */
static void *fg;
static Window fg_focus;

static Window focus_now(Display *d)
{
    Window f = 0;
    int rev;
    XGetInputFocus(d, &f, &rev);
    return f;
}

static void record_fg(Display *d, void *h)
{
    dz_lock();
    fg = h;
    fg_focus = focus_now(d);
    dz_unlock();
}

/* Mono asks for a window's activation with a _NET_ACTIVE_WINDOW message to the root, which a
 * window manager would honour. There is none here, so a thread of its own watches the root for
 * these messages and records the window as the foreground, as SetForegroundWindow does. */
static void *watch_main(void *arg)
{
    Display *w = arg, *d = dz_dpy();
    Atom active = XInternAtom(w, "_NET_ACTIVE_WINDOW", False);
    for (;;) {
        XEvent e;
        XNextEvent(w, &e);
        if (e.type == ClientMessage && e.xclient.message_type == active) record_fg(d, (void *)e.xclient.window);
    }
    return NULL;
}

static void watch_once(void)
{
    Display *w = dz_open();
    pthread_t t;
    if (!w) return;
    XSelectInput(w, DefaultRootWindow(w), SubstructureNotifyMask);
    XSync(w, False);
    if (pthread_create(&t, NULL, watch_main, w) == 0) pthread_detach(t);
}

static void watch(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, watch_once);
}

/* Recorded; the display's input focus is not moved. */
API WINBOOL SetForegroundWindow(void *h)
{
    Display *d = dz_dpy();
    if (!d || !h) return 0;
    watch();
    record_fg(d, h);
    return 1;
}

/* The recorded window while the input focus has not moved since, else the focused top-level
 * window. */
API void *GetForegroundWindow(void)
{
    Display *d = dz_dpy();
    if (!d) return NULL;
    watch();
    dz_lock();
    Window f = focus_now(d);
    void *r = fg && f == fg_focus ? fg : NULL;
    if (!r && f != None && f != PointerRoot) {
        Window root = DefaultRootWindow(d), w = f, rt, parent, *kids;
        unsigned n;
        while (XQueryTree(d, w, &rt, &parent, &kids, &n)) {
            if (kids) XFree(kids);
            if (!parent || parent == root) break;
            w = parent;
        }
        r = (void *)w;
    }
    dz_unlock();
    return r;
}

/* ---- low-level hooks ---- */
typedef struct hook { int id; HookProc proc; struct hook *next; } hook;
typedef struct { uint32_t vk, scan, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;
typedef struct { POINT pt; uint32_t data, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
static hook *hooks;
static XRecordContext recording;

static void deliver(int id, intptr_t msg, void *info)
{
    HookProc procs[16];
    int n = 0;
    dz_lock();
    for (hook *k = hooks; k && n < 16; k = k->next) if (k->id == id) procs[n++] = k->proc;
    dz_unlock();
    for (int i = 0; i < n; i++) procs[i](0 /* HC_ACTION */, msg, (intptr_t)info);
}

static void on_record(XPointer arg, XRecordInterceptData *r)
{
    (void)arg;
    /* The wire form of a device event: type, detail, sequence, time at 4, root x/y at 20/22,
     * state at 28. */
    if (r->category == XRecordFromServer && r->data_len * 4 >= 32) {
        const uint8_t *e = r->data;
        int type = e[0] & 0x7F, kc = e[1];
        uint32_t t;
        int16_t rx, ry;
        uint16_t state;
        memcpy(&t, e + 4, 4); memcpy(&rx, e + 20, 2); memcpy(&ry, e + 22, 2); memcpy(&state, e + 28, 2);
        if (type == KeyPress || type == KeyRelease) {
            int vk = vkt[kc], up = type == KeyRelease;
            int alt = (state & Mod1Mask) || (!up && (vk == 0xA4 || vk == 0xA5));
            KBDLLHOOKSTRUCT k = { (uint32_t)vk, (uint32_t)(kc - 8), (up ? 0x80u : 0) | (alt ? 0x20u : 0), t, 0 };
            if (vk) deliver(13, up ? (alt ? 0x105 : 0x101) : (alt ? 0x104 : 0x100), &k);
        } else if (type == ButtonPress && kc == 1) {
            MSLLHOOKSTRUCT m = { { rx, ry }, 0, 0, t, 0 };
            deliver(14, 0x201 /* WM_LBUTTONDOWN */, &m);
        }
    }
    XRecordFreeData(r);
}

/* Returns when the last hook is removed. */
static void *record_main(void *arg)
{
    Display *data = dz_open();
    if (data) {
        XRecordEnableContext(data, (XRecordContext)(uintptr_t)arg, on_record, NULL);
        dz_close(data);
    }
    return NULL;
}

/* The first hook starts the recording thread: key presses, releases and button presses of every
 * client of the display. Mono waits at exit for a thread that has run managed code, so the
 * removal of the last hook stops it. */
static void start_recording(Display *d)
{
    XRecordClientSpec all = XRecordAllClients;
    XRecordRange *range = XRecordAllocRange();
    if (!range) return;
    range->device_events.first = KeyPress;
    range->device_events.last = ButtonPress;
    XRecordContext ctx = XRecordCreateContext(d, 0, &all, 1, &range, 1);
    XFree(range);
    XSync(d, False);
    pthread_t t;
    if (ctx && pthread_create(&t, NULL, record_main, (void *)(uintptr_t)ctx) == 0) {
        pthread_detach(t);
        recording = ctx;
    }
}

API void *SetWindowsHookExA(int id, HookProc proc, void *mod, uint32_t thread)
{
    (void)mod; (void)thread;
    Display *d = dz_dpy();
    if ((id != 13 && id != 14) || !proc || !d || !keymap(d)) return NULL;
    watch();
    hook *k = malloc(sizeof *k);
    k->id = id; k->proc = proc;
    dz_lock();
    if (!recording) start_recording(d);
    k->next = hooks; hooks = k;
    dz_unlock();
    return k;
}

API WINBOOL UnhookWindowsHookEx(void *h)
{
    int found = 0;
    dz_lock();
    for (hook **p = &hooks; *p; p = &(*p)->next)
        if (*p == h) { *p = (*p)->next; found = 1; break; }
    if (found && !hooks && recording) {
        Display *d = dz_dpy();
        XRecordDisableContext(d, recording);
        XRecordFreeContext(d, recording);
        XSync(d, False);
        recording = 0;
    }
    dz_unlock();
    if (found) free(h);
    return found;
}

API intptr_t CallNextHookEx(void *h, int code, intptr_t w, intptr_t l) { (void)h; (void)code; (void)w; (void)l; return 0; }

/* ---- settings ---- */
API uint32_t GetDoubleClickTime(void) { return 500; }
API int GetSystemMetrics(int i) { return i == 36 || i == 37 ? 4 : 0; }   /* SM_C[XY]DOUBLECLK */
API WINBOOL AddClipboardFormatListener(void *w) { return w != NULL; }
