/* Stand-in for the Windows user32.dll functions that src/Native.cs declares, over X11 (Xlib, XTest, X-Resource).
   Built as libuser32.so beside Translator.exe; Mono loads it for DllImport("user32.dll"). Not part of the program on Windows.
   Hotkeys are passive key grabs on the root window; a press posts WM_HOTKEY to the form through Mono's _SWF_PostMessageAtom. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <poll.h>
#include <string.h>
#include <stdint.h>

typedef struct { uint16_t vk, scan; uint32_t flags, time; void *extra; } KEYBDINPUT;
typedef struct { int32_t dx, dy; uint32_t mouseData, flags, time; void *extra; } MOUSEINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
enum { WM_HOTKEY = 0x312, KEYEVENTF_EXTENDEDKEY = 1, KEYEVENTF_KEYUP = 2, KEYEVENTF_UNICODE = 4, KEYEVENTF_SCANCODE = 8, MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8, MAX_HOTKEYS = 32, SPARE = 10 };

static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t listener;
static int x_error, spare[SPARE], spares = -1, next_spare;
static struct { Window hwnd; int id, used; KeyCode code; unsigned mods, vk; } hotkeys[MAX_HOTKEYS];
static const unsigned ignored[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static int on_error(Display *d, XErrorEvent *e) { (void)d; x_error = e->error_code; return 0; }

/* Takes the lock and opens the display on first use; 0 when there is no X display. */
static int begin(void) {
    pthread_mutex_lock(&lock);
    if (!dpy && (dpy = XOpenDisplay(NULL))) XSetErrorHandler(on_error);
    if (!dpy) { pthread_mutex_unlock(&lock); return 0; }
    x_error = 0;
    return 1;
}
static void end(void) { pthread_mutex_unlock(&lock); }

static KeySym vk_keysym(unsigned vk) {
    static const struct { unsigned vk; KeySym ks; } table[] = {
        {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0D, XK_Return}, {0x10, XK_Shift_L}, {0x11, XK_Control_L}, {0x12, XK_Alt_L}, {0x13, XK_Pause},
        {0x15, XK_Hangul}, {0x1B, XK_Escape}, {0x20, XK_space}, {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End}, {0x24, XK_Home},
        {0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right}, {0x28, XK_Down}, {0x2D, XK_Insert}, {0x2E, XK_Delete}, {0xBA, XK_semicolon},
        {0xBB, XK_equal}, {0xBC, XK_comma}, {0xBD, XK_minus}, {0xBE, XK_period}, {0xBF, XK_slash}, {0xC0, XK_grave},
        {0xDB, XK_bracketleft}, {0xDC, XK_backslash}, {0xDD, XK_bracketright}, {0xDE, XK_apostrophe}};
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    for (size_t i = 0; i < sizeof table / sizeof *table; i++) if (table[i].vk == vk) return table[i].ks;
    return NoSymbol;
}

static unsigned x_mods(unsigned mods) {
    return (mods & MOD_CONTROL ? ControlMask : 0) | (mods & MOD_ALT ? Mod1Mask : 0) | (mods & MOD_SHIFT ? ShiftMask : 0) | (mods & MOD_WIN ? Mod4Mask : 0);
}

static void post_hotkey(int i) {
    XEvent ev; memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage; ev.xclient.window = hotkeys[i].hwnd; ev.xclient.format = 32;
    ev.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    ev.xclient.data.l[0] = (long)hotkeys[i].hwnd; ev.xclient.data.l[1] = WM_HOTKEY; ev.xclient.data.l[2] = hotkeys[i].id;
    ev.xclient.data.l[3] = (long)(hotkeys[i].mods | (hotkeys[i].vk << 16));
    XSendEvent(dpy, hotkeys[i].hwnd, False, 0, &ev);
    XFlush(dpy);
}

/* Listens for grabbed key presses on the shared connection, taking the lock only while events are read. */
static void *listen_hotkeys(void *unused) {
    (void)unused;
    for (;;) {
        pthread_mutex_lock(&lock);
        int fd = ConnectionNumber(dpy);
        while (XPending(dpy)) {
            XEvent ev; XNextEvent(dpy, &ev);
            if (ev.type != KeyPress) continue;
            unsigned state = ev.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            for (int i = 0; i < MAX_HOTKEYS; i++)
                if (hotkeys[i].used && hotkeys[i].code == ev.xkey.keycode && x_mods(hotkeys[i].mods) == state) post_hotkey(i);
        }
        pthread_mutex_unlock(&lock);
        struct pollfd p = { fd, POLLIN, 0 };
        poll(&p, 1, 50);
    }
    return NULL;
}

static void grab(KeyCode code, unsigned mods, int on) {
    Window root = DefaultRootWindow(dpy);
    for (size_t j = 0; j < sizeof ignored / sizeof *ignored; j++)
        if (on) XGrabKey(dpy, code, mods | ignored[j], root, False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(dpy, code, mods | ignored[j], root);
}

int RegisterHotKey(void *h, int id, unsigned mods, unsigned vk) {
    if (!begin()) return 0;
    int ok = 0, free_slot = -1;
    KeySym ks = vk_keysym(vk);
    KeyCode code = ks == NoSymbol ? 0 : XKeysymToKeycode(dpy, ks);
    mods &= MOD_ALT | MOD_CONTROL | MOD_SHIFT | MOD_WIN;
    for (int i = 0; i < MAX_HOTKEYS; i++) {
        if (hotkeys[i].used && ((hotkeys[i].hwnd == (Window)h && hotkeys[i].id == id) || (hotkeys[i].code == code && hotkeys[i].mods == mods))) { code = 0; break; }
        if (!hotkeys[i].used && free_slot < 0) free_slot = i;
    }
    if (code && free_slot >= 0) {
        grab(code, x_mods(mods), 1);
        XSync(dpy, False);
        if (x_error) { grab(code, x_mods(mods), 0); XSync(dpy, False); }
        else {
            hotkeys[free_slot].hwnd = (Window)h; hotkeys[free_slot].id = id; hotkeys[free_slot].code = code;
            hotkeys[free_slot].mods = mods; hotkeys[free_slot].vk = vk; hotkeys[free_slot].used = ok = 1;
            if (!listener) pthread_create(&listener, NULL, listen_hotkeys, NULL);
        }
    }
    end();
    return ok;
}

int UnregisterHotKey(void *h, int id) {
    if (!begin()) return 0;
    int ok = 0;
    for (int i = 0; i < MAX_HOTKEYS; i++)
        if (hotkeys[i].used && hotkeys[i].hwnd == (Window)h && hotkeys[i].id == id) {
            grab(hotkeys[i].code, x_mods(hotkeys[i].mods), 0);
            hotkeys[i].used = 0; ok = 1;
        }
    XSync(dpy, False);
    end();
    return ok;
}

/* A keycode that types keysym ks: an empty keycode, remapped for it in turn (as xdotool types characters the keymap lacks). */
static KeyCode spare_keycode(KeySym ks) {
    int min, max, per;
    if (spares < 0) { /* the keycodes that an earlier run took, named on the root window, then empty ones */
        Atom taken = XInternAtom(dpy, "_USER32_STUB_KEYCODES", False), type; int format; unsigned long count = 0, rest; unsigned char *data = NULL;
        XDisplayKeycodes(dpy, &min, &max);
        KeySym *map = XGetKeyboardMapping(dpy, min, max - min + 1, &per);
        spares = 0;
        if (XGetWindowProperty(dpy, DefaultRootWindow(dpy), taken, 0, SPARE, False, XA_CARDINAL, &type, &format, &count, &rest, &data) == Success && data)
            for (unsigned long i = 0; i < count; i++) spare[spares++] = ((long *)data)[i];
        if (data) XFree(data);
        for (int c = max; c >= min && spares < SPARE; c--) {
            int empty = 1;
            for (int j = 0; j < per; j++) if (map[(c - min) * per + j] != NoSymbol) empty = 0;
            if (empty) spare[spares++] = c;
        }
        XFree(map);
        long list[SPARE]; for (int i = 0; i < spares; i++) list[i] = spare[i];
        XChangeProperty(dpy, DefaultRootWindow(dpy), taken, XA_CARDINAL, 32, PropModeReplace, (unsigned char *)list, spares);
    }
    if (!spares) return 0;
    for (int i = 0; i < spares; i++) {
        KeySym *now = XGetKeyboardMapping(dpy, spare[i], 1, &per);
        int same = now[0] == ks;
        XFree(now);
        if (same) return spare[i];
    }
    KeyCode code = spare[next_spare++ % spares];
    KeySym pair[2] = { ks, ks };
    XChangeKeyboardMapping(dpy, code, 2, pair, 1);
    XSync(dpy, False);
    return code;
}

unsigned SendInput(unsigned n, INPUT *inputs, int size) {
    if (!begin()) return 0;
    unsigned sent = 0;
    for (unsigned i = 0; i < n; i++) {
        INPUT *input = (INPUT *)((char *)inputs + (size_t)i * size);
        KEYBDINPUT *k = &input->u.ki;
        if (input->type != 1) continue;
        KeyCode code;
        if (k->flags & KEYEVENTF_UNICODE) code = spare_keycode(k->scan < 0x100 ? k->scan : 0x1000000 | k->scan);
        else if (k->flags & KEYEVENTF_SCANCODE) code = (k->flags & KEYEVENTF_EXTENDEDKEY) && k->scan == 0x38 ? 108 : k->scan + 8;
        else { KeySym ks = vk_keysym(k->vk); code = ks == NoSymbol ? 0 : XKeysymToKeycode(dpy, ks); if (!code && ks != NoSymbol) code = spare_keycode(ks); }
        if (code && XTestFakeKeyEvent(dpy, code, !(k->flags & KEYEVENTF_KEYUP), CurrentTime)) sent++;
    }
    XSync(dpy, False);
    if (x_error) sent = 0;
    end();
    return sent;
}

/* The active window, given as Mono's Form.Handle would be: the only child of the window that the window manager frames. */
void *GetForegroundWindow(void) {
    if (!begin()) return 0;
    Window w = 0, root = DefaultRootWindow(dpy), parent, *children = NULL;
    Atom type; int format; unsigned long count, rest; unsigned char *data = NULL; unsigned nchildren = 0;
    if (XGetWindowProperty(dpy, root, XInternAtom(dpy, "_NET_ACTIVE_WINDOW", False), 0, 1, False, XA_WINDOW, &type, &format, &count, &rest, &data) == Success && data) {
        if (count == 1) w = *(Window *)data;
        XFree(data);
    }
    if (!w) { int revert; XGetInputFocus(dpy, &w, &revert); if (w == PointerRoot) w = 0; }
    if (w && XQueryTree(dpy, w, &root, &parent, &children, &nchildren) && nchildren == 1) w = children[0];
    if (children) XFree(children);
    XSync(dpy, False);
    if (x_error) w = 0;
    end();
    return (void *)w;
}

int IsWindow(void *h) {
    if (!h || !begin()) return 0;
    XWindowAttributes a;
    int ok = XGetWindowAttributes(dpy, (Window)h, &a) && !x_error;
    end();
    return ok;
}

unsigned GetWindowThreadProcessId(void *h, unsigned *pid) {
    *pid = 0;
    if (!h || !begin()) return 0;
    XResClientIdSpec spec = { (XID)h, XRES_CLIENT_ID_PID_MASK };
    long count = 0; XResClientIdValue *ids = NULL;
    if (XResQueryClientIds(dpy, 1, &spec, &count, &ids) == Success && !x_error)
        for (long i = 0; i < count; i++) if (XResGetClientPid(&ids[i]) > 0) *pid = XResGetClientPid(&ids[i]);
    if (ids) XResClientIdsDestroy(count, ids);
    end();
    return *pid;
}

/* The UTF-8 title of the window or of its nearest named parent. */
int GetWindowText(void *h, char *text, int n) {
    if (n <= 0) return 0;
    text[0] = 0;
    if (!h || !begin()) return 0;
    Window w = (Window)h, root, parent, *children;
    unsigned nchildren;
    while (w && !x_error) {
        XTextProperty p; char **list; int items;
        if ((XGetTextProperty(dpy, w, &p, XInternAtom(dpy, "_NET_WM_NAME", False)) || XGetWMName(dpy, w, &p)) && p.value) {
            if (Xutf8TextPropertyToTextList(dpy, &p, &list, &items) >= Success && items > 0) {
                int len = strlen(list[0]);
                if (len > n - 1) for (len = n - 1; len > 0 && (list[0][len] & 0xC0) == 0x80; len--);
                memcpy(text, list[0], len); text[len] = 0;
                XFreeStringList(list);
            }
            XFree(p.value);
            if (text[0]) break;
        }
        if (!XQueryTree(dpy, w, &root, &parent, &children, &nchildren)) break;
        if (children) XFree(children);
        w = parent == root ? 0 : parent;
    }
    end();
    return strlen(text);
}

/* 0x8000 while Shift, Ctrl, Alt or Esc (or another key that the table names) is down. */
short GetAsyncKeyState(int vk) {
    if (!begin()) return 0;
    char keys[32];
    KeySym ks = vk_keysym(vk), right = ks == XK_Shift_L ? XK_Shift_R : ks == XK_Control_L ? XK_Control_R : ks == XK_Alt_L ? XK_Alt_R : ks;
    int min, max, down = 0;
    XQueryKeymap(dpy, keys);
    XDisplayKeycodes(dpy, &min, &max);
    for (int c = min; c <= max && ks != NoSymbol; c++)
        if (keys[c / 8] & (1 << (c % 8))) {
            KeySym s = XkbKeycodeToKeysym(dpy, c, 0, 0);
            if (s == ks || s == right || (ks == XK_Alt_L && (s == XK_Meta_L || s == XK_ISO_Level3_Shift))) down = 1;
        }
    end();
    return down ? (short)0x8000 : 0;
}
