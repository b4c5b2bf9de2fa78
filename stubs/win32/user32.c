/* Stand-in for Windows' user32.dll, with only the functions that the library's jobs reach under
   Mono. There is no screen saver and no separate screen-saver desktop here; the pointer position
   comes from the X display named by $DISPLAY. */
#include <X11/Xlib.h>

#define SPI_GETSCREENSAVERRUNNING 0x72

typedef struct { int x; int y; } POINT;
typedef struct { int cbSize; int flags; void *hCursor; POINT ptScreenPos; } CURSORINFO;

int SystemParametersInfo(int uiAction, int uiParam, int *pvParam, int fWinIni)
{
    if (uiAction != SPI_GETSCREENSAVERRUNNING)
        return 0;
    *pvParam = 0;
    return 1;
}

void *OpenDesktop(const char *desktop, int flags, int inherit, unsigned int access)
{
    return 0;
}

void *GetForegroundWindow(void)
{
    return 0;
}

int PostMessage(void *hWnd, int msg, int wParam, int lParam)
{
    return 0;
}

int GetCursorInfo(CURSORINFO *result)
{
    Display *display = XOpenDisplay(0);
    Window root, child;
    int winX, winY;
    unsigned int mask;
    if (display == 0)
        return 0;
    XQueryPointer(display, DefaultRootWindow(display), &root, &child,
                  &result->ptScreenPos.x, &result->ptScreenPos.y, &winX, &winY, &mask);
    XCloseDisplay(display);
    return 1;
}
