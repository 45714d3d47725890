// Stand-in for the Windows host: the calls that src/WinCap.cs declares from user32.dll,
// dwmapi.dll and winmm.dll, answered from the X server named by DISPLAY. A window handle is an
// X window id; the top-level windows are the root's children. Not a window system of its own.
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <iconv.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/Xcomposite.h>
#include <X11/extensions/XRes.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef int (*EnumWindowsProc)(uintptr_t hwnd, intptr_t lparam);

// The GDI+ flat API of libgdiplus, on which Mono's System.Drawing runs.
int GdipCreateFromHDC(void *hdc, void **graphics);
int GdipCreateBitmapFromScan0(int w, int h, int stride, int format, void *scan0, void **bitmap);
int GdipDrawImageI(void *graphics, void *image, int x, int y);
int GdipDisposeImage(void *image);
int GdipDeleteGraphics(void *graphics);
#define PixelFormat32bppARGB 0x0026200A

static Display *dpy;

// A window that is gone answers BadWindow: the call then fails instead of ending the process.
static int IgnoreError(Display *d, XErrorEvent *e)
{
    (void)d; (void)e;
    return 0;
}

static Display *Dpy(void)
{
    if (!dpy)
    {
        XSetErrorHandler(IgnoreError);
        dpy = XOpenDisplay(NULL);
        // Keeps every top-level window's contents off screen, so a covered window still has its
        // own pixels for PrintWindow.
        int ev, err;
        if (dpy && XCompositeQueryExtension(dpy, &ev, &err))
            XCompositeRedirectSubwindows(dpy, DefaultRootWindow(dpy), CompositeRedirectAutomatic);
    }
    return dpy;
}

static int Attributes(uintptr_t hwnd, XWindowAttributes *a)
{
    return hwnd != 0 && Dpy() && XGetWindowAttributes(dpy, (Window)hwnd, a);
}

// The top-level windows, bottom first, as XQueryTree gives them; free with XFree.
static Window *TopLevel(unsigned int *n)
{
    Window root, parent, *kids = NULL;
    *n = 0;
    if (!Dpy() || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, n)) return NULL;
    return kids;
}

int EnumWindows(EnumWindowsProc cb, intptr_t lparam)
{
    unsigned int n;
    Window *kids = TopLevel(&n);
    // Topmost first, as Windows enumerates them.
    for (unsigned int i = n; i > 0; i--)
        if (!cb(kids[i - 1], lparam)) break;
    if (kids) XFree(kids);
    return 1;
}

int IsWindow(uintptr_t hwnd)
{
    XWindowAttributes a;
    return Attributes(hwnd, &a);
}

int IsWindowVisible(uintptr_t hwnd)
{
    XWindowAttributes a;
    return Attributes(hwnd, &a) && a.map_state == IsViewable;
}

// Nothing minimises a window here.
int IsIconic(uintptr_t hwnd)
{
    (void)hwnd;
    return 0;
}

int ClientToScreen(uintptr_t hwnd, POINT *p)
{
    Window child;
    int x, y;
    if (!Dpy() || !XTranslateCoordinates(dpy, (Window)hwnd, DefaultRootWindow(dpy), p->x, p->y, &x, &y, &child))
        return 0;
    p->x = x; p->y = y;
    return 1;
}

int GetWindowRect(uintptr_t hwnd, RECT *r)
{
    XWindowAttributes a;
    POINT p = { 0, 0 };
    if (!Attributes(hwnd, &a) || !ClientToScreen(hwnd, &p)) return 0;
    r->left = p.x; r->top = p.y; r->right = p.x + a.width; r->bottom = p.y + a.height;
    return 1;
}

// An X window is all client area.
int GetClientRect(uintptr_t hwnd, RECT *r)
{
    XWindowAttributes a;
    if (!Attributes(hwnd, &a)) return 0;
    r->left = 0; r->top = 0; r->right = a.width; r->bottom = a.height;
    return 1;
}

uintptr_t WindowFromPoint(POINT p)
{
    unsigned int n;
    uintptr_t found = 0;
    Window *kids = TopLevel(&n);
    for (unsigned int i = n; i > 0 && !found; i--)
    {
        RECT r;
        if (IsWindowVisible(kids[i - 1]) && GetWindowRect(kids[i - 1], &r)
            && p.x >= r.left && p.x < r.right && p.y >= r.top && p.y < r.bottom)
            found = kids[i - 1];
    }
    if (kids) XFree(kids);
    return found;
}

// GA_ROOT: the top-level window that holds hwnd.
uintptr_t GetAncestor(uintptr_t hwnd, unsigned int flags)
{
    (void)flags;
    Window w = (Window)hwnd, root, parent, *kids;
    unsigned int n;
    while (Dpy() && XQueryTree(dpy, w, &root, &parent, &kids, &n))
    {
        if (kids) XFree(kids);
        if (parent == root) return w;
        w = parent;
    }
    return 0;
}

// The title as UTF-16 (malloc'd, *len units): _NET_WM_NAME, else WM_NAME in whatever encoding.
static uint16_t *Title(uintptr_t hwnd, size_t *len)
{
    XTextProperty tp;
    char **list = NULL;
    int count = 0;
    *len = 0;
    if (!Dpy()) return NULL;
    if (!XGetTextProperty(dpy, (Window)hwnd, &tp, XInternAtom(dpy, "_NET_WM_NAME", False))
        && !XGetWMName(dpy, (Window)hwnd, &tp))
        return NULL;
    Xutf8TextPropertyToTextList(dpy, &tp, &list, &count);
    XFree(tp.value);
    if (count < 1) return NULL;
    size_t inLeft = strlen(list[0]), outLeft = inLeft * 2 + 2;
    uint16_t *out = malloc(outLeft);
    char *in = list[0], *o = (char *)out;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    if (cd != (iconv_t)-1)
    {
        iconv(cd, &in, &inLeft, &o, &outLeft);
        iconv_close(cd);
    }
    *len = (o - (char *)out) / 2;
    XFreeStringList(list);
    return out;
}

int GetWindowTextLengthW(uintptr_t hwnd)
{
    size_t len;
    free(Title(hwnd, &len));
    return (int)len;
}

int GetWindowTextW(uintptr_t hwnd, uint16_t *buf, int n)
{
    size_t len;
    uint16_t *t = Title(hwnd, &len);
    if (n <= 0) { free(t); return 0; }
    if (len > (size_t)n - 1) len = n - 1;
    if (len) memcpy(buf, t, len * 2);
    buf[len] = 0;
    free(t);
    return (int)len;
}

// No extended styles: neither a tool window nor a layered one.
intptr_t GetWindowLongPtrW(uintptr_t hwnd, int index)
{
    (void)hwnd; (void)index;
    return 0;
}

int32_t GetWindowLongW(uintptr_t hwnd, int index)
{
    (void)hwnd; (void)index;
    return 0;
}

int GetLayeredWindowAttributes(uintptr_t hwnd, uint32_t *key, uint8_t *alpha, uint32_t *flags)
{
    (void)hwnd; (void)key; (void)alpha; (void)flags;
    return 0;
}

// dwmapi: no window is cloaked.
int DwmGetWindowAttribute(uintptr_t hwnd, int attr, int32_t *val, int size)
{
    (void)hwnd; (void)attr; (void)size;
    *val = 0;
    return 0;
}

// winmm: the timer period is left to the system.
unsigned int timeBeginPeriod(unsigned int ms)
{
    (void)ms;
    return 0;
}

unsigned int timeEndPeriod(unsigned int ms)
{
    (void)ms;
    return 0;
}

// The process id of the X client that made the window, from X-Resource; 0 where unknown.
uint32_t GetWindowThreadProcessId(uintptr_t hwnd, uint32_t *pid)
{
    XResClientIdSpec spec = { (XID)hwnd, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long n = 0;
    *pid = 0;
    if (Dpy() && XResQueryClientIds(dpy, 1, &spec, &n, &ids) == Success)
    {
        for (long i = 0; i < n && *pid == 0; i++)
        {
            pid_t p = XResGetClientPid(&ids[i]);
            if (p > 0) *pid = (uint32_t)p;
        }
        XResClientIdsDestroy(n, ids);
    }
    return *pid;
}

// Draws the window's own pixels, also where another window covers it, into the device context
// at 0, 0. Under Mono the hdc is the GDI+ Graphics that Graphics.GetHdc() hands out.
int PrintWindow(uintptr_t hwnd, void *hdc, unsigned int flags)
{
    (void)flags;
    XWindowAttributes a;
    if (!Attributes(hwnd, &a)) return 0;
    XImage *img = XGetImage(dpy, (Window)hwnd, 0, 0, a.width, a.height, AllPlanes, ZPixmap);
    if (!img) return 0;
    int ok = 0;
    void *g = NULL, *bmp = NULL;
    if (img->bits_per_pixel == 32 && GdipCreateFromHDC(hdc, &g) == 0)
    {
        // X leaves the fourth byte 0; the window's pixels are opaque.
        for (int y = 0; y < img->height; y++)
            for (int x = 0; x < img->width; x++)
                img->data[y * img->bytes_per_line + x * 4 + 3] = (char)0xFF;
        if (GdipCreateBitmapFromScan0(img->width, img->height, img->bytes_per_line, PixelFormat32bppARGB, img->data, &bmp) == 0)
        {
            ok = GdipDrawImageI(g, bmp, 0, 0) == 0;
            GdipDisposeImage(bmp);
        }
        GdipDeleteGraphics(g);
    }
    XDestroyImage(img);
    return ok;
}
