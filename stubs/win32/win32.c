/* Stand-in for Windows' user32.dll and gdi32.dll, for machines that have no
 * Windows (see README). It exports only the functions that src/Win32.cs
 * imports and imitates nothing of Windows beyond letting the shell go on:
 * RegisterWindowMessageW gives the same id in 0xC000-0xFFFF for the same name
 * in every process, SetWindowLong(Ptr)W keeps the value that GetWindowLong(Ptr)W
 * then returns for that window, every other call answers success. */
#include <stdint.h>
#include <stddef.h>

typedef void *HANDLE;

#define SLOTS 256
static struct { HANDLE hwnd; int index; intptr_t value; } longs[SLOTS];
static int used;

static intptr_t *slot(HANDLE hwnd, int index, int create)
{
    int i;
    for (i = 0; i < used; i++)
        if (longs[i].hwnd == hwnd && longs[i].index == index) return &longs[i].value;
    if (!create) return NULL;
    if (used == SLOTS) i = used - 1; else i = used++;
    longs[i].hwnd = hwnd; longs[i].index = index; longs[i].value = 0;
    return &longs[i].value;
}

intptr_t GetWindowLongPtrW(HANDLE hwnd, int index)
{
    intptr_t *v = slot(hwnd, index, 0);
    return v ? *v : 0;
}

intptr_t SetWindowLongPtrW(HANDLE hwnd, int index, intptr_t value)
{
    intptr_t *v = slot(hwnd, index, 1), old = *v;
    *v = value;
    return old;
}

int32_t GetWindowLongW(HANDLE hwnd, int index) { return (int32_t)GetWindowLongPtrW(hwnd, index); }
int32_t SetWindowLongW(HANDLE hwnd, int index, int32_t value) { return (int32_t)SetWindowLongPtrW(hwnd, index, value); }

/* FNV-1a over the UTF-16 name: the same name gives the same id everywhere. */
uint32_t RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t h = 2166136261u;
    if (!name || !*name) return 0;
    for (; *name; name++) { h ^= *name; h *= 16777619u; }
    return 0xC000 + (h % 0x4000);
}

int SetWindowPos(HANDLE h, HANDLE after, int x, int y, int cx, int cy, unsigned flags) { return 1; }
HANDLE CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h) { return (HANDLE)1; }
int SetWindowRgn(HANDLE h, HANDLE rgn, int redraw) { return 1; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessageW(HANDLE h, int msg, intptr_t w, intptr_t l) { return 0; }
int PostMessageW(HANDLE h, unsigned msg, intptr_t w, intptr_t l) { return 1; }
HANDLE GetWindow(HANDLE h, unsigned cmd) { return NULL; }
int RegisterHotKey(HANDLE h, int id, unsigned mods, unsigned vk) { return 1; }
int UnregisterHotKey(HANDLE h, int id) { return 1; }
int UpdateLayeredWindow(HANDLE h, HANDLE dst, void *pt, void *size, HANDLE src, void *ptSrc,
                        int key, void *blend, int flags) { return 1; }
HANDLE GetDC(HANDLE h) { return (HANDLE)1; }
int ReleaseDC(HANDLE h, HANDLE dc) { return 1; }
HANDLE CreateCompatibleDC(HANDLE dc) { return (HANDLE)1; }
int DeleteDC(HANDLE dc) { return 1; }
HANDLE SelectObject(HANDLE dc, HANDLE obj) { return (HANDLE)1; }
int DeleteObject(HANDLE obj) { return 1; }
int SetWindowCompositionAttribute(HANDLE h, void *data) { return 1; }
