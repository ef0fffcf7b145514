/*
 * Stand-in for the Windows user32 functions that TalbeRa calls (RegisterHotKey,
 * UnregisterHotKey, GetAsyncKeyState, DestroyIcon), for Mono on X11. Built as libuser32.so
 * next to TalbeRa.exe, where Mono finds it for DllImport("user32.dll").
 *
 * RegisterHotKey grabs the key combination on the X root window through this library's own
 * display connection (also with the CapsLock and NumLock masks) and fails when the X server
 * refuses the grab. On a press, a listener thread sends the registering window (under Mono, an
 * X window id) a ClientMessage of atom "_SWF_PostMessageAtom" with data
 * {hwnd, WM_HOTKEY, id, vk << 16 | modifiers}, which Mono's X11 driver delivers to WndProc.
 * GetAsyncKeyState reads XQueryKeymap; DestroyIcon has nothing to free.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>

#define MOD_ALT 0x0001
#define MOD_CONTROL 0x0002
#define MOD_SHIFT 0x0004
#define MOD_WIN 0x0008
#define WM_HOTKEY 0x0312
#define MAX_HOTKEYS 16
#define MOD_MASKS (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)

typedef struct {
    int used;
    Window hwnd;
    int id;
    unsigned int modifiers;
    unsigned int vk;
    KeyCode code;
    unsigned int mask;
} Hotkey;

static const unsigned int LockVariants[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static Hotkey hotkeys[MAX_HOTKEYS];
static Display *display;
static Atom post_atom;
static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static int listening;
static int grab_refused;
static XErrorHandler previous_handler;

static KeySym keysym_of(unsigned int vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    switch (vk) {
    case 0x20: return XK_space;
    case 0x21: return XK_Prior;
    case 0x22: return XK_Next;
    case 0x23: return XK_End;
    case 0x24: return XK_Home;
    case 0x25: return XK_Left;
    case 0x26: return XK_Up;
    case 0x27: return XK_Right;
    case 0x28: return XK_Down;
    case 0x2D: return XK_Insert;
    case 0x2E: return XK_Delete;
    case 0x5B: return XK_Super_L;
    case 0x5C: return XK_Super_R;
    default: return NoSymbol;
    }
}

static unsigned int mask_of(unsigned int modifiers)
{
    unsigned int mask = 0;
    if (modifiers & MOD_ALT) mask |= Mod1Mask;
    if (modifiers & MOD_CONTROL) mask |= ControlMask;
    if (modifiers & MOD_SHIFT) mask |= ShiftMask;
    if (modifiers & MOD_WIN) mask |= Mod4Mask;
    return mask;
}

/* Called with gate held. */
static int open_display(void)
{
    if (display == NULL) {
        display = XOpenDisplay(NULL);
        if (display != NULL) {
            post_atom = XInternAtom(display, "_SWF_PostMessageAtom", False);
        }
    }
    return display != NULL;
}

static int on_grab_error(Display *d, XErrorEvent *error)
{
    if (d != display) {
        return previous_handler != NULL ? previous_handler(d, error) : 0;
    }
    if (error->error_code == BadAccess) {
        grab_refused = 1;
    }
    return 0;
}

/* Grabs (or ungrabs) the key with every CapsLock/NumLock variant; called with gate held. */
static int set_grab(KeyCode code, unsigned int mask, int grab)
{
    Window root = DefaultRootWindow(display);
    grab_refused = 0;
    previous_handler = XSetErrorHandler(on_grab_error);
    for (int i = 0; i < 4; i++) {
        if (grab) {
            XGrabKey(display, code, mask | LockVariants[i], root, True, GrabModeAsync, GrabModeAsync);
        } else {
            XUngrabKey(display, code, mask | LockVariants[i], root);
        }
    }
    XSync(display, False);
    XSetErrorHandler(previous_handler);
    return !grab_refused;
}

static void post_hotkey(const Hotkey *hotkey)
{
    XEvent message = { 0 };
    message.xclient.type = ClientMessage;
    message.xclient.display = display;
    message.xclient.window = hotkey->hwnd;
    message.xclient.message_type = post_atom;
    message.xclient.format = 32;
    message.xclient.data.l[0] = (long)hotkey->hwnd;
    message.xclient.data.l[1] = WM_HOTKEY;
    message.xclient.data.l[2] = hotkey->id;
    message.xclient.data.l[3] = (long)((hotkey->vk << 16) | hotkey->modifiers);
    XSendEvent(display, hotkey->hwnd, False, NoEventMask, &message);
    XFlush(display);
}

static void *listen_for_presses(void *unused)
{
    struct pollfd fd = { ConnectionNumber(display), POLLIN, 0 };
    (void)unused;
    for (;;) {
        pthread_mutex_lock(&gate);
        while (XPending(display) > 0) {
            XEvent event;
            XNextEvent(display, &event);
            if (event.type != KeyPress) continue;
            for (int i = 0; i < MAX_HOTKEYS; i++) {
                if (hotkeys[i].used && hotkeys[i].code == event.xkey.keycode
                    && hotkeys[i].mask == (event.xkey.state & MOD_MASKS)) {
                    post_hotkey(&hotkeys[i]);
                }
            }
        }
        pthread_mutex_unlock(&gate);
        poll(&fd, 1, 100);
    }
    return NULL;
}

int RegisterHotKey(uintptr_t hwnd, int id, unsigned int modifiers, unsigned int vk)
{
    int ok = 0;
    pthread_mutex_lock(&gate);
    KeySym sym = keysym_of(vk);
    KeyCode code = open_display() && sym != NoSymbol ? XKeysymToKeycode(display, sym) : 0;
    unsigned int mask = mask_of(modifiers);
    int slot = -1;
    for (int i = 0; i < MAX_HOTKEYS && code != 0; i++) {
        if (hotkeys[i].used && hotkeys[i].code == code && hotkeys[i].mask == mask) {
            slot = -1; /* already held by another registration, as Windows refuses it too */
            break;
        }
        if (!hotkeys[i].used && slot < 0) slot = i;
    }
    if (slot >= 0) {
        if (set_grab(code, mask, 1)) {
            Hotkey entry = { 1, (Window)hwnd, id, modifiers, vk, code, mask };
            hotkeys[slot] = entry;
            ok = 1;
            if (!listening) {
                pthread_t thread;
                listening = pthread_create(&thread, NULL, listen_for_presses, NULL) == 0;
            }
        } else {
            set_grab(code, mask, 0);
        }
    }
    pthread_mutex_unlock(&gate);
    return ok;
}

int UnregisterHotKey(uintptr_t hwnd, int id)
{
    int ok = 0;
    pthread_mutex_lock(&gate);
    for (int i = 0; i < MAX_HOTKEYS; i++) {
        if (hotkeys[i].used && hotkeys[i].hwnd == (Window)hwnd && hotkeys[i].id == id) {
            set_grab(hotkeys[i].code, hotkeys[i].mask, 0);
            hotkeys[i].used = 0;
            ok = 1;
        }
    }
    pthread_mutex_unlock(&gate);
    return ok;
}

short GetAsyncKeyState(int vk)
{
    short state = 0;
    pthread_mutex_lock(&gate);
    KeySym sym = keysym_of((unsigned int)vk);
    if (open_display() && sym != NoSymbol) {
        char keys[32];
        KeyCode code = XKeysymToKeycode(display, sym);
        XQueryKeymap(display, keys);
        if (code != 0 && (keys[code / 8] & (1 << (code % 8)))) {
            state = (short)0x8000;
        }
    }
    pthread_mutex_unlock(&gate);
    return state;
}

int DestroyIcon(void *icon)
{
    (void)icon;
    return 1;
}
