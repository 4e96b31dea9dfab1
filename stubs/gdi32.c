/*
 * Stand-in for the Windows host on this Linux machine: the gdi32 calls DeskZone makes
 * (libgdi32.so, reached through the dllmap in DeskZone.exe.config). DCs are plain handles that
 * remember the selected object; bitmaps are the stand-in's own 32-bit bitmaps or libgdiplus
 * bitmaps from Bitmap.GetHbitmap.
 */
#include "host.h"
#include <stdlib.h>
#include <string.h>

typedef struct { int32_t bmType, bmWidth, bmHeight, bmWidthBytes; int16_t bmPlanes, bmBitsPixel; void *bmBits; } BITMAP;
typedef struct {
    uint32_t biSize; int32_t biWidth, biHeight; uint16_t biPlanes, biBitCount;
    uint32_t biCompression, biSizeImage; int32_t biXPelsPerMeter, biYPelsPerMeter; uint32_t biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

API void *CreateCompatibleDC(void *dc)
{
    (void)dc;
    dzobj *o = dz_new(DZ_DC);
    o->sel = dz_stock_bitmap();
    return o;
}

API void *SelectObject(void *dc, void *obj)
{
    dzobj *d = dz_find(dc);
    if (!d || d->kind != DZ_DC || !obj) return NULL;
    void *old = d->sel;
    d->sel = obj;
    return old;
}

/* The stand-in's own bitmaps are freed, libgdiplus bitmaps disposed. */
API WINBOOL DeleteObject(void *obj)
{
    dzobj *o = dz_find(obj);
    if (o) {
        if (o->kind != DZ_BITMAP) return 0;
        if (o == dz_stock_bitmap()) return 1;
        dz_free(o);
        return 1;
    }
    return obj && dz_gp_dispose(obj);
}

API WINBOOL DeleteDC(void *dc)
{
    dzobj *o = dz_find(dc);
    if (!o || o->kind != DZ_DC) return 0;
    dz_free(o);
    return 1;
}

API int GetObjectW(void *obj, int size, void *out)
{
    dzobj *o = dz_find(obj);
    if (!o || o->kind != DZ_BITMAP) return 0;
    BITMAP b = { 0, o->w, o->h, o->w * 4, 1, 32, NULL };
    if (!out) return sizeof b;
    if (size > (int)sizeof b) size = sizeof b;
    memcpy(out, &b, size);
    return size;
}

/* 32-bit rows only; top-down when biHeight < 0, else bottom-up (start counts from the bottom). */
API int GetDIBits(void *dc, void *hbm, uint32_t start, uint32_t lines, void *bits, BITMAPINFOHEADER *bi, uint32_t usage)
{
    (void)dc; (void)usage;
    dzobj *o = dz_find(hbm);
    if (!o || o->kind != DZ_BITMAP || !bi) return 0;
    if (!bits) {
        bi->biWidth = o->w; bi->biHeight = o->h; bi->biPlanes = 1; bi->biBitCount = 32;
        bi->biCompression = 0; bi->biSizeImage = (uint32_t)(o->w * o->h * 4);
        return 1;
    }
    if (bi->biBitCount != 32 || bi->biWidth != o->w) return 0;
    int n = 0;
    for (uint32_t i = start; i < start + lines && (int)i < o->h; i++, n++) {
        int src = bi->biHeight < 0 ? (int)i : o->h - 1 - (int)i;
        memcpy((uint8_t *)bits + (size_t)(i - start) * o->w * 4, o->px + (size_t)src * o->w, (size_t)o->w * 4);
    }
    return n;
}
