/*
 * Stand-in for the Windows host on this Linux machine: the popup menus DeskZone and the shell's
 * context menu build (part of libuser32.so). A menu is a list of items (id, flags, UTF-8 text).
 * TrackPopupMenuEx shows it as a popup X window at the point, drawn with Xft in the CJK font the
 * README installs, holds the pointer and keyboard while it is up and returns the id of the item
 * that is clicked (or chosen with the arrow keys and Enter); Esc or a click outside returns 0.
 */
#include "host.h"
#include <X11/Xft/Xft.h>
#include <X11/keysym.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MF_GRAYED 0x1
#define MF_DISABLED 0x2
#define MF_BYPOSITION 0x400
#define MF_SEPARATOR 0x800

typedef struct { int n; struct { uintptr_t id; uint32_t flags; char *text; } item[64]; } menu;

API void *CreatePopupMenu(void) { return calloc(1, sizeof(menu)); }
API int GetMenuItemCount(void *m) { return m ? ((menu *)m)->n : -1; }

API WINBOOL DestroyMenu(void *hm)
{
    menu *m = hm;
    if (!m) return 0;
    for (int i = 0; i < m->n; i++) free(m->item[i].text);
    free(m);
    return 1;
}

API WINBOOL InsertMenuW(void *hm, uint32_t pos, uint32_t flags, uintptr_t id, const WCHAR *text)
{
    menu *m = hm;
    if (!m || m->n == 64) return 0;
    int at = m->n;
    if (flags & MF_BYPOSITION) { if (pos < (uint32_t)m->n) at = (int)pos; }
    else {
        for (at = 0; at < m->n && m->item[at].id != pos; at++) ;
        if (at == m->n) return 0;
    }
    memmove(&m->item[at + 1], &m->item[at], (size_t)(m->n - at) * sizeof m->item[0]);
    m->item[at].id = id; m->item[at].flags = flags;
    m->item[at].text = flags & MF_SEPARATOR ? NULL : dz_utf8(text);
    m->n++;
    return 1;
}

/* ---- the popup ---- */
enum { PAD = 3, INDENT = 24, SEP_H = 7 };

typedef struct {
    Display *d;
    Window win;
    XftDraw *draw;
    XftFont *font;
    XftColor ink, grey, hot_bg, bg;
    menu *m;
    int w, h, hot, top[65];
} popup;

static int pickable(popup *p, int i)
{
    return i >= 0 && i < p->m->n && !(p->m->item[i].flags & (MF_SEPARATOR | MF_GRAYED | MF_DISABLED));
}

/* The pickable item at a point of the popup, else -1. */
static int item_at(popup *p, int x, int y)
{
    if (x < 0 || x >= p->w) return -1;
    for (int i = 0; i < p->m->n; i++)
        if (y >= p->top[i] && y < p->top[i + 1]) return pickable(p, i) ? i : -1;
    return -1;
}

static void paint(popup *p)
{
    XftDrawRect(p->draw, &p->bg, 0, 0, (unsigned)p->w, (unsigned)p->h);
    for (int i = 0; i < p->m->n; i++) {
        int y = p->top[i], ih = p->top[i + 1] - y;
        if (p->m->item[i].flags & MF_SEPARATOR) { XftDrawRect(p->draw, &p->grey, 4, y + SEP_H / 2, (unsigned)p->w - 8, 1); continue; }
        if (i == p->hot) XftDrawRect(p->draw, &p->hot_bg, 2, y, (unsigned)p->w - 4, (unsigned)ih);
        const char *t = p->m->item[i].text ? p->m->item[i].text : "";
        XftDrawStringUtf8(p->draw, pickable(p, i) ? &p->ink : &p->grey, p->font, INDENT,
                          y + (ih - p->font->ascent - p->font->descent) / 2 + p->font->ascent, (const FcChar8 *)t, (int)strlen(t));
    }
    XFlush(p->d);
}

/* The next pickable item from the highlighted one in direction dir, wrapping around. */
static int step(popup *p, int dir)
{
    int n = p->m->n, i = p->hot < 0 ? (dir > 0 ? -1 : n) : p->hot;
    for (int k = 0; k < n; k++) {
        i = ((i + dir) % n + n) % n;
        if (pickable(p, i)) return i;
    }
    return p->hot;
}

static int grab(popup *p)
{
    for (int i = 0; i < 100; i++) {
        if (XGrabPointer(p->d, p->win, False, ButtonPressMask | ButtonReleaseMask | PointerMotionMask,
                         GrabModeAsync, GrabModeAsync, None, None, CurrentTime) == GrabSuccess
            && XGrabKeyboard(p->d, p->win, False, GrabModeAsync, GrabModeAsync, CurrentTime) == GrabSuccess)
            return 1;
        usleep(10000);
    }
    return 0;
}

static int track(popup *p)
{
    int pressed = 0;
    for (;;) {
        XEvent e;
        XNextEvent(p->d, &e);
        if (e.type == Expose && e.xexpose.count == 0) paint(p);
        else if (e.type == MotionNotify) {
            int i = item_at(p, e.xmotion.x, e.xmotion.y);
            if (i != p->hot) { p->hot = i; paint(p); }
        } else if (e.type == ButtonPress) {
            if (e.xbutton.x < 0 || e.xbutton.y < 0 || e.xbutton.x >= p->w || e.xbutton.y >= p->h) return 0;
            pressed = 1;
        } else if (e.type == ButtonRelease && pressed) {
            int i = item_at(p, e.xbutton.x, e.xbutton.y);
            if (i >= 0) return (int)p->m->item[i].id;
        } else if (e.type == KeyPress) {
            KeySym k = XLookupKeysym(&e.xkey, 0);
            if (k == XK_Escape) return 0;
            if (k == XK_Up || k == XK_Down) { p->hot = step(p, k == XK_Up ? -1 : 1); paint(p); }
            if ((k == XK_Return || k == XK_KP_Enter) && pickable(p, p->hot)) return (int)p->m->item[p->hot].id;
        }
    }
}

static void color(popup *p, const char *name, XftColor *c)
{
    int s = DefaultScreen(p->d);
    XftColorAllocName(p->d, DefaultVisual(p->d, s), DefaultColormap(p->d, s), name, c);
}

/* Returns the picked id (TPM_RETURNCMD), 0 when the menu is dismissed. */
API int TrackPopupMenuEx(void *hm, uint32_t flags, int x, int y, void *owner, void *tpm)
{
    (void)flags; (void)owner; (void)tpm;
    popup p;
    memset(&p, 0, sizeof p);
    p.m = hm;
    p.hot = -1;
    if (!p.m || p.m->n == 0 || !(p.d = dz_open())) return 0;
    /* RENDER first, so that its close hook runs after Xft's and leaves no record of this connection. */
    int s = DefaultScreen(p.d), pick = 0, ev, er;
    XRenderQueryExtension(p.d, &ev, &er);
    p.font = XftFontOpenName(p.d, s, "WenQuanYi Micro Hei,sans-serif:pixelsize=14");
    if (!p.font) { dz_close(p.d); return 0; }
    p.w = 160;
    p.top[0] = PAD;
    for (int i = 0; i < p.m->n; i++) {
        const char *t = p.m->item[i].text;
        XGlyphInfo g;
        if (t) {
            XftTextExtentsUtf8(p.d, p.font, (const FcChar8 *)t, (int)strlen(t), &g);
            if (g.xOff + 2 * INDENT > p.w) p.w = g.xOff + 2 * INDENT;
        }
        p.top[i + 1] = p.top[i] + (p.m->item[i].flags & MF_SEPARATOR ? SEP_H : p.font->ascent + p.font->descent + 8);
    }
    p.h = p.top[p.m->n] + PAD;
    /* Kept on the screen, opening to the left or upwards where there is no room. */
    int sw = DisplayWidth(p.d, s), sh = DisplayHeight(p.d, s);
    if (x + p.w > sw) x -= p.w;
    if (y + p.h > sh) y -= p.h;
    if (x < 0) x = 0;
    if (y < 0) y = 0;
    color(&p, "#000000", &p.ink);
    color(&p, "#A0A0A0", &p.grey);
    color(&p, "#CCE8FF", &p.hot_bg);
    color(&p, "#F2F2F2", &p.bg);
    XSetWindowAttributes a;
    a.override_redirect = True;
    a.background_pixel = p.bg.pixel;
    a.border_pixel = p.grey.pixel;
    a.event_mask = ExposureMask | StructureNotifyMask | KeyPressMask | ButtonPressMask | ButtonReleaseMask | PointerMotionMask;
    p.win = XCreateWindow(p.d, RootWindow(p.d, s), x, y, (unsigned)p.w, (unsigned)p.h, 1, CopyFromParent, InputOutput,
                          CopyFromParent, CWOverrideRedirect | CWBackPixel | CWBorderPixel | CWEventMask, &a);
    p.draw = XftDrawCreate(p.d, p.win, DefaultVisual(p.d, s), DefaultColormap(p.d, s));
    XMapRaised(p.d, p.win);
    XEvent e;
    do XWindowEvent(p.d, p.win, StructureNotifyMask, &e); while (e.type != MapNotify);
    if (grab(&p)) pick = track(&p);
    XUngrabKeyboard(p.d, CurrentTime);
    XUngrabPointer(p.d, CurrentTime);
    XftDrawDestroy(p.draw);
    XDestroyWindow(p.d, p.win);
    XftFontClose(p.d, p.font);
    XSync(p.d, False);
    dz_close(p.d);
    return pick;
}
