/*
 * Stand-in for User32.dll's GetAsyncKeyState, built into libUser32.so for Mono. It answers the
 * Shift key only (VK_SHIFT, 0x10): 0x8000 while either Shift key is down on the X server, else 0,
 * and 0 without a display.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>

#define VK_SHIFT 0x10

static int is_key_down(Display *display, const char *keymap, KeySym keysym)
{
    KeyCode keycode = XKeysymToKeycode(display, keysym);
    return keycode != 0 && (keymap[keycode / 8] >> (keycode % 8)) & 1;
}

short GetAsyncKeyState(int virtualKeyCode)
{
    char keymap[32];
    short state = 0;
    Display *display;

    if (virtualKeyCode != VK_SHIFT || (display = XOpenDisplay(NULL)) == NULL)
        return 0;

    XQueryKeymap(display, keymap);
    if (is_key_down(display, keymap, XK_Shift_L) || is_key_down(display, keymap, XK_Shift_R))
        state = (short) 0x8000;

    XCloseDisplay(display);
    return state;
}
