/* Stand-in for Windows' user32.dll on Linux/X11: Mono loads it as libuser32.so from the exe's folder.
   It has only the calls this app makes, done through the X server:
   - RegisterHotKey / UnregisterHotKey grab the key on the root window; a listener thread posts each press
     to the registering window as WM_HOTKEY through Mono's _SWF_PostMessageAtom ClientMessage (a key the
     X server acts on itself, as Ctrl+Alt+F1..F12, loses that action while it is registered). As on Windows the
     hotkey takes only its own press: the grab freezes the keyboard and is let go at once, so the keys that
     follow (the modifiers' releases among them) reach the focused window.
   - EnumWindows, IsWindowVisible, IsIconic, GetWindowRect answer for the root's children (top first).
   - SendMessage(window, WM_NCLBUTTONDOWN, HTCAPTION, 0) moves the window's top level with the pointer
     until button 1 is released, as Windows' caption drag does; ReleaseCapture has nothing to do.
   - SetWindowDisplayAffinity / GetWindowDisplayAffinity fail: X has no capture exclusion.
   Each of the two private Display connections is used under its own mutex. */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef struct { int left, top, right, bottom; } RECT;
typedef BOOL (*WNDENUMPROC)(Window window, intptr_t state);

static pthread_mutex_t key_lock = PTHREAD_MUTEX_INITIALIZER, view_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *keys, *view; /* keys: grabs, listener and delivery; view: window queries and drags */
static struct hotkey { Window window; int id; unsigned int vk, modifiers, mods; KeyCode code; int actions; XkbAction saved[8]; } hotkeys[64];
static int count, failed;
static Atom post; /* Mono's X11 driver hands a ClientMessage of this type to the window's WndProc */
static XErrorHandler chained;
static const unsigned int extra[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask }; /* CapsLock, NumLock */

/* Errors on the private connections are not fatal: on keys they are recorded (BadAccess = a grab held by
   another client), on view a window gone meanwhile makes the call fail. Others go to the handler that was
   there before (Mono's). */
static int on_error(Display *display, XErrorEvent *error) {
    if (display == keys) failed = error->error_code;
    if (display == keys || display == view) return 0;
    return chained ? chained(display, error) : 0;
}
static Display *open_display(void) {
    Display *display = XOpenDisplay(NULL);
    if (display && !chained) chained = XSetErrorHandler(on_error);
    return display;
}

BOOL SetProcessDPIAware(void) { return 1; }

/* The X server itself acts on some combinations and passes them to no client, e.g. Ctrl+Alt+F1..F12 switch
   virtual terminals. A hotkey on such a combination takes that action away from the key until it is
   unregistered; the key's actions are kept in saved to be put back. */
static int take_action(struct hotkey *key) {
    XkbDescPtr xkb = XkbGetMap(keys, XkbKeyTypesMask | XkbKeySymsMask | XkbKeyActionsMask, XkbUseCoreKbd);
    int n = 0;
    if (xkb && XkbKeyHasActions(xkb, key->code) && XkbKeyNumActions(xkb, key->code) <= 8) {
        XkbKeyTypePtr type = XkbKeyKeyType(xkb, key->code, 0); int level = 0;
        for (int i = 0; i < type->map_count; i++) if (type->map[i].active && type->map[i].mods.mask == (key->mods & type->mods.mask)) level = type->map[i].level;
        XkbAction *action = XkbKeyActionEntry(xkb, key->code, level, 0);
        if (action->type != XkbSA_NoAction) {
            n = XkbKeyNumActions(xkb, key->code);
            memcpy(key->saved, XkbKeyActionsPtr(xkb, key->code), n * sizeof(XkbAction));
            action->type = XkbSA_NoAction;
            XkbMapChangesRec changes = { .changed = XkbKeyActionsMask, .first_key_act = key->code, .num_key_acts = 1 };
            XkbChangeMap(keys, xkb, &changes);
        }
    }
    if (xkb) XkbFreeKeyboard(xkb, 0, True);
    return n;
}
static void give_action(struct hotkey *key) {
    XkbDescPtr xkb = XkbGetMap(keys, XkbKeyTypesMask | XkbKeySymsMask | XkbKeyActionsMask, XkbUseCoreKbd);
    XkbAction *actions = xkb ? XkbResizeKeyActions(xkb, key->code, key->actions) : NULL;
    if (actions) {
        memcpy(actions, key->saved, key->actions * sizeof(XkbAction));
        XkbMapChangesRec changes = { .changed = XkbKeyActionsMask, .first_key_act = key->code, .num_key_acts = 1 };
        XkbChangeMap(keys, xkb, &changes);
    }
    if (xkb) XkbFreeKeyboard(xkb, 0, True);
}

static void *listen_keys(void *unused) {
    struct pollfd input = { ConnectionNumber(keys), POLLIN, 0 };
    for (;;) {
        poll(&input, 1, 100);
        pthread_mutex_lock(&key_lock);
        while (XPending(keys)) {
            XEvent event; XNextEvent(keys, &event);
            if (event.type != KeyPress) continue;
            XUngrabKeyboard(keys, event.xkey.time);
            unsigned int mods = event.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            for (int i = 0; i < count; i++) if (hotkeys[i].code == event.xkey.keycode && hotkeys[i].mods == mods) {
                XEvent message = { 0 };
                message.xclient.type = ClientMessage; message.xclient.window = hotkeys[i].window;
                message.xclient.message_type = post; message.xclient.format = 32;
                message.xclient.data.l[0] = hotkeys[i].window; message.xclient.data.l[1] = 0x0312; /* WM_HOTKEY */
                message.xclient.data.l[2] = hotkeys[i].id; message.xclient.data.l[3] = hotkeys[i].vk << 16 | (hotkeys[i].modifiers & 15);
                XSendEvent(keys, hotkeys[i].window, False, NoEventMask, &message); XFlush(keys);
                break;
            }
        }
        pthread_mutex_unlock(&key_lock);
    }
    return NULL;
}

/* modifiers: MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4, MOD_WIN 8 (MOD_NOREPEAT 0x4000 ignored); vk: F1-F12, A-Z. */
BOOL RegisterHotKey(Window window, int id, unsigned int modifiers, unsigned int vk) {
    KeySym sym = vk >= 0x70 && vk <= 0x7B ? XK_F1 + (vk - 0x70) : vk >= 'A' && vk <= 'Z' ? XK_a + (vk - 'A') : NoSymbol;
    unsigned int mods = (modifiers & 1 ? Mod1Mask : 0) | (modifiers & 2 ? ControlMask : 0) | (modifiers & 4 ? ShiftMask : 0) | (modifiers & 8 ? Mod4Mask : 0);
    pthread_mutex_lock(&key_lock);
    if (!keys && (keys = open_display())) { post = XInternAtom(keys, "_SWF_PostMessageAtom", False); pthread_t thread; pthread_create(&thread, NULL, listen_keys, NULL); pthread_detach(thread); }
    KeyCode code = keys && sym != NoSymbol ? XKeysymToKeycode(keys, sym) : 0;
    BOOL ok = code && count < 64;
    /* One combination has one owner, in this process too (X would let this client grab it twice). */
    for (int i = 0; ok && i < count; i++) if (hotkeys[i].code == code && hotkeys[i].mods == mods) ok = 0;
    if (ok) {
        Window root = DefaultRootWindow(keys);
        failed = 0;
        for (int i = 0; i < 4; i++) XGrabKey(keys, code, mods | extra[i], root, True, GrabModeAsync, GrabModeSync);
        XSync(keys, False);
        if (failed) { for (int i = 0; i < 4; i++) XUngrabKey(keys, code, mods | extra[i], root); XSync(keys, False); ok = 0; }
        else { hotkeys[count] = (struct hotkey){ window, id, vk, modifiers, mods, code }; hotkeys[count].actions = take_action(&hotkeys[count]); count++; XSync(keys, False); }
    }
    pthread_mutex_unlock(&key_lock);
    return ok;
}

BOOL UnregisterHotKey(Window window, int id) {
    BOOL found = 0;
    pthread_mutex_lock(&key_lock);
    for (int i = 0; i < count; i++) if (hotkeys[i].window == window && hotkeys[i].id == id) {
        for (int j = 0; j < 4; j++) XUngrabKey(keys, hotkeys[i].code, hotkeys[i].mods | extra[j], DefaultRootWindow(keys));
        if (hotkeys[i].actions) give_action(&hotkeys[i]);
        XSync(keys, False);
        hotkeys[i--] = hotkeys[--count]; found = 1;
    }
    pthread_mutex_unlock(&key_lock);
    return found;
}

static Display *lock_view(void) { pthread_mutex_lock(&view_lock); if (!view) view = open_display(); return view; }

/* The root's mapped children, top of the stacking order first as Windows enumerates. */
BOOL EnumWindows(WNDENUMPROC callback, intptr_t state) {
    Display *display = lock_view();
    Window root, parent, *children = NULL, listed[1024]; unsigned int n = 0, m = 0;
    if (display && XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &n)) {
        for (unsigned int i = n; i-- > 0 && m < 1024;) {
            XWindowAttributes a;
            if (XGetWindowAttributes(display, children[i], &a) && a.map_state != IsUnmapped && a.class == InputOutput) listed[m++] = children[i];
        }
        if (children) XFree(children);
    }
    pthread_mutex_unlock(&view_lock);
    for (unsigned int i = 0; i < m; i++) if (!callback(listed[i], state)) break;
    return display != NULL;
}

BOOL IsWindowVisible(Window window) {
    Display *display = lock_view(); XWindowAttributes a;
    BOOL visible = display && XGetWindowAttributes(display, window, &a) && a.map_state == IsViewable;
    pthread_mutex_unlock(&view_lock);
    return visible;
}

BOOL IsIconic(Window window) {
    Display *display = lock_view(); BOOL iconic = 0;
    Atom type, wm_state; int format; unsigned long n, after; unsigned char *data = NULL;
    if (display) {
        wm_state = XInternAtom(display, "WM_STATE", False);
        if (XGetWindowProperty(display, window, wm_state, 0, 1, False, wm_state, &type, &format, &n, &after, &data) == Success && data) {
            iconic = n == 1 && *(long *)data == IconicState; XFree(data);
        }
    }
    pthread_mutex_unlock(&view_lock);
    return iconic;
}

/* Screen coordinates of the outer edge, border included. */
BOOL GetWindowRect(Window window, RECT *rect) {
    Display *display = lock_view(); XWindowAttributes a; Window child; int x, y; BOOL ok = 0;
    if (display && XGetWindowAttributes(display, window, &a) && XTranslateCoordinates(display, window, a.root, 0, 0, &x, &y, &child)) {
        rect->left = x - a.border_width; rect->top = y - a.border_width;
        rect->right = x + a.width + a.border_width; rect->bottom = y + a.height + a.border_width; ok = 1;
    }
    pthread_mutex_unlock(&view_lock);
    return ok;
}

BOOL ReleaseCapture(void) { return 1; }

/* Only WM_NCLBUTTONDOWN (0xA1) with HTCAPTION (2): returns when the button is up, like Windows' move loop. */
intptr_t SendMessage(Window window, int message, int wparam, int lparam) {
    if (message != 0xA1 || wparam != 2) return 0;
    Display *display = lock_view();
    Window root = display ? DefaultRootWindow(display) : 0, top = window, parent, pointer_root, child, *children = NULL;
    unsigned int n, buttons = 0; int x, y, px, py, nx, ny, local_x, local_y; XWindowAttributes a;
    while (display) {
        if (!XQueryTree(display, top, &pointer_root, &parent, &children, &n)) break;
        if (children) XFree(children);
        if (parent == root) break;
        top = parent;
    }
    if (display && XGetWindowAttributes(display, top, &a) && XQueryPointer(display, root, &pointer_root, &child, &px, &py, &local_x, &local_y, &buttons)) {
        x = a.x; y = a.y;
        while (buttons & Button1Mask) {
            usleep(10000);
            if (!XQueryPointer(display, root, &pointer_root, &child, &nx, &ny, &local_x, &local_y, &buttons)) break;
            if (nx - px != 0 || ny - py != 0) { x += nx - px; y += ny - py; px = nx; py = ny; XMoveWindow(display, top, x, y); XFlush(display); }
        }
        XSync(display, False);
    }
    pthread_mutex_unlock(&view_lock);
    return 0;
}

BOOL SetWindowDisplayAffinity(Window window, unsigned int affinity) { return 0; }
BOOL GetWindowDisplayAffinity(Window window, unsigned int *affinity) { return 0; }
