/* Stand-in for Windows' user32.dll under Mono (libuser32.so): only the functions the product imports.
   Windows are the X display's top-level windows (children of the root window, as under Xvfb with no window manager);
   a window handle is the X window id. Chromium's windows answer with the class Chrome's windows have on Windows. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define WM_CLOSE 0x0010
#define GWL_STYLE (-16)
#define WS_VISIBLE 0x10000000L
#define WS_POPUP 0x80000000L
#define SW_HIDE 0
#define SW_MAXIMIZE 3
#define SWP_NOSIZE 0x0001
#define SWP_NOMOVE 0x0002
#define SWP_NOZORDER 0x0004
#define SWP_SHOWWINDOW 0x0040
#define SWP_HIDEWINDOW 0x0080
#define CHROME_CLASS "Chrome_WidgetWin_1"

typedef int (*EnumWindowsProc)(intptr_t hWnd, int lParam);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static int (*previousHandler)(Display *, XErrorEvent *);

static int IgnoreError(Display *d, XErrorEvent *e)
{
    return 0;
}

/* every call holds the lock; X errors (a window gone meanwhile) are ignored, not fatal */
static Display *Begin(void)
{
    pthread_mutex_lock(&lock);
    if (display == NULL)
        display = XOpenDisplay(NULL);
    if (display != NULL)
        previousHandler = XSetErrorHandler(IgnoreError);
    return display;
}

static void End(void)
{
    if (display != NULL)
    {
        XSync(display, False);
        XSetErrorHandler(previousHandler);
    }
    pthread_mutex_unlock(&lock);
}

static int Viewable(Window w)
{
    XWindowAttributes attributes;
    return XGetWindowAttributes(display, w, &attributes) && attributes.map_state == IsViewable;
}

static int ReadClass(Window w, char *buffer, int count)
{
    XClassHint hint = { NULL, NULL };
    const char *name = "";
    if (XGetClassHint(display, w, &hint) && hint.res_class != NULL)
        name = strncasecmp(hint.res_class, "chromium", 8) == 0 ? CHROME_CLASS : hint.res_class;
    int length = (int)strlen(name);
    if (length >= count)
        length = count - 1;
    if (length >= 0)
    {
        memcpy(buffer, name, length);
        buffer[length] = 0;
    }
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    return length < 0 ? 0 : length;
}

static int ReadText(Window w, char *buffer, int count)
{
    Atom type;
    int format;
    unsigned long items, after;
    unsigned char *value = NULL;
    int length = 0;
    if ((XGetWindowProperty(display, w, XInternAtom(display, "_NET_WM_NAME", False), 0, 4096, False,
                            XInternAtom(display, "UTF8_STRING", False), &type, &format, &items, &after, &value) != Success || value == NULL)
        && (XGetWindowProperty(display, w, XA_WM_NAME, 0, 4096, False, AnyPropertyType, &type, &format, &items, &after, &value) != Success || value == NULL))
        items = 0;
    if (count > 0)
    {
        length = items < (unsigned long)count ? (int)items : count - 1;
        if (length > 0)
            memcpy(buffer, value, length);
        buffer[length] = 0;
    }
    if (value) XFree(value);
    return length;
}

/* the root's children, topmost first, as Windows enumerates them */
static Window *TopLevels(unsigned int *count)
{
    Window root, parent, *children = NULL;
    if (!XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, count))
        *count = 0;
    for (unsigned int i = 0; i < *count / 2; i++)
    {
        Window swap = children[i];
        children[i] = children[*count - 1 - i];
        children[*count - 1 - i] = swap;
    }
    return children;
}

int SendNotifyMessage(intptr_t hWnd, unsigned int msg, uintptr_t wParam, const char *lParam)
{
    return 1;
}

int EnumWindows(EnumWindowsProc enumProc, int lParam)
{
    unsigned int count = 0;
    Window *windows = NULL;
    if (Begin())
        windows = TopLevels(&count);
    End();
    /* the callback runs unlocked: it calls back into this library */
    for (unsigned int i = 0; i < count; i++)
        if (!enumProc((intptr_t)windows[i], lParam))
            break;
    if (windows) XFree(windows);
    return 1;
}

int GetClassName(intptr_t hWnd, char *className, int maxCount)
{
    int length = 0;
    if (Begin())
        length = ReadClass((Window)hWnd, className, maxCount);
    End();
    return length;
}

int GetWindowText(intptr_t hWnd, char *text, int count)
{
    int length = 0;
    if (Begin())
        length = ReadText((Window)hWnd, text, count);
    End();
    return length;
}

intptr_t GetWindowLongPtrW(intptr_t hWnd, int index)
{
    intptr_t result = 0;
    XWindowAttributes attributes;
    if (Begin() && index == GWL_STYLE && XGetWindowAttributes(display, (Window)hWnd, &attributes))
        result = (attributes.map_state == IsViewable ? WS_VISIBLE : 0) | (attributes.override_redirect ? WS_POPUP : 0);
    End();
    return result;
}

intptr_t FindWindow(const char *className, const char *windowName)
{
    intptr_t found = 0;
    char buffer[4096];
    unsigned int count = 0;
    if (Begin())
    {
        Window *windows = TopLevels(&count);
        for (unsigned int i = 0; i < count && !found; i++)
        {
            if (className != NULL && (ReadClass(windows[i], buffer, sizeof buffer), strcmp(buffer, className) != 0))
                continue;
            if (windowName != NULL && (ReadText(windows[i], buffer, sizeof buffer), strcmp(buffer, windowName) != 0))
                continue;
            found = (intptr_t)windows[i];
        }
        if (windows) XFree(windows);
    }
    End();
    return found;
}

intptr_t GetForegroundWindow(void)
{
    Window focus = 0, root, parent, *children;
    int revert;
    unsigned int count;
    if (Begin())
    {
        XGetInputFocus(display, &focus, &revert);
        /* the focus may be a child window: its top-level is the one below the root */
        while (focus > PointerRoot && XQueryTree(display, focus, &root, &parent, &children, &count))
        {
            if (children) XFree(children);
            if (parent == root)
                break;
            focus = parent;
        }
        if (focus <= PointerRoot)
            focus = 0;
    }
    End();
    return (intptr_t)focus;
}

int ShowWindow(intptr_t hWnd, int cmdShow)
{
    int wasVisible = 0;
    if (Begin())
    {
        Window w = (Window)hWnd;
        wasVisible = Viewable(w);
        if (cmdShow == SW_HIDE)
            XUnmapWindow(display, w);
        else
        {
            XMapRaised(display, w);
            if (cmdShow == SW_MAXIMIZE)
                XMoveResizeWindow(display, w, 0, 0, DisplayWidth(display, DefaultScreen(display)), DisplayHeight(display, DefaultScreen(display)));
        }
    }
    End();
    return wasVisible;
}

int SetForegroundWindow(intptr_t hWnd)
{
    int done = 0;
    if (Begin() && Viewable((Window)hWnd))
    {
        XRaiseWindow(display, (Window)hWnd);
        XSetInputFocus(display, (Window)hWnd, RevertToParent, CurrentTime);
        done = 1;
    }
    End();
    return done;
}

intptr_t SetWindowPos(intptr_t hWnd, intptr_t hWndInsertAfter, int x, int y, int cx, int cy, int flags)
{
    if (Begin())
    {
        Window w = (Window)hWnd;
        XWindowChanges changes = { .x = x, .y = y, .width = cx > 0 ? cx : 1, .height = cy > 0 ? cy : 1, .stack_mode = Above };
        unsigned int mask = (flags & SWP_NOMOVE ? 0 : CWX | CWY) | (flags & SWP_NOSIZE ? 0 : CWWidth | CWHeight) | (flags & SWP_NOZORDER ? 0 : CWStackMode);
        XConfigureWindow(display, w, mask, &changes);
        if (flags & SWP_SHOWWINDOW)
            XMapWindow(display, w);
        if (flags & SWP_HIDEWINDOW)
            XUnmapWindow(display, w);
    }
    End();
    return 1;
}

int PostMessage(intptr_t hWnd, unsigned int msg, int wParam, int lParam)
{
    int posted = 0;
    if (Begin() && msg == WM_CLOSE)
    {
        /* a window is asked to close the way a window manager asks it: WM_DELETE_WINDOW */
        XEvent event;
        memset(&event, 0, sizeof event);
        event.xclient.type = ClientMessage;
        event.xclient.window = (Window)hWnd;
        event.xclient.message_type = XInternAtom(display, "WM_PROTOCOLS", False);
        event.xclient.format = 32;
        event.xclient.data.l[0] = XInternAtom(display, "WM_DELETE_WINDOW", False);
        event.xclient.data.l[1] = CurrentTime;
        posted = XSendEvent(display, (Window)hWnd, False, NoEventMask, &event) != 0;
    }
    End();
    return posted;
}

unsigned int GetWindowThreadProcessId(intptr_t hWnd, unsigned int *processId)
{
    Atom type;
    int format;
    unsigned long items, after;
    unsigned char *value = NULL;
    *processId = 0;
    if (Begin() && XGetWindowProperty(display, (Window)hWnd, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
                                      &type, &format, &items, &after, &value) == Success && value != NULL && items == 1)
        *processId = (unsigned int)*(unsigned long *)value;
    if (value) XFree(value);
    End();
    return *processId != 0;
}
