/*
 * Stand-in for Windows' user32, kernel32, dwmapi and uxtheme, for running WelbeVio under Mono on
 * Linux (src/App.config maps the DLL names here; Windows ignores that map). One entry for every
 * Win32 function the program imports, each doing the plain thing: style and scroll queries answer
 * 0, hooks and hotkeys register but never fire, the foreground window is the last one set, there
 * is no caret. SendInput replays its key events through the X server's XTest extension, so a
 * Ctrl+V reaches the window under the pointer; the server holds the first event about 50 ms, so
 * that the clipboard the program has just set is claimed before the keys reach the target.
 */
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include <sys/syscall.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>

typedef intptr_t HWND;
typedef intptr_t LPARAM;
typedef int BOOL;

static HWND foreground;
static intptr_t next_handle = 0x1000;

/* ---- windows, focus, caret ---- */
HWND GetForegroundWindow(void) { return foreground; }
BOOL SetForegroundWindow(HWND h) { foreground = h; return h != 0; }
BOOL BringWindowToTop(HWND h) { return h != 0; }
unsigned GetWindowThreadProcessId(HWND h, unsigned *pid)
{
    /* Every window this library knows of was set by this process. */
    if (pid) *pid = h ? (unsigned)getpid() : 0;
    return h ? (unsigned)syscall(SYS_gettid) : 0;
}
BOOL AttachThreadInput(unsigned a, unsigned b, BOOL attach) { return 1; }
BOOL GetGUIThreadInfo(unsigned thread, void *info) { return 0; }          /* no caret */
BOOL ClientToScreen(HWND h, void *point) { return 0; }
int GetWindowTextLength(HWND h) { return 0; }
int GetWindowTextLengthW(HWND h) { return 0; }
int GetWindowText(HWND h, uint16_t *text, int max) { if (text && max > 0) text[0] = 0; return 0; }
int GetWindowTextW(HWND h, uint16_t *text, int max) { return GetWindowText(h, text, max); }
intptr_t SendMessage(HWND h, unsigned msg, intptr_t w, intptr_t l) { return 0; }
intptr_t SendMessageW(HWND h, unsigned msg, intptr_t w, intptr_t l) { return 0; }
HWND WindowFromPoint(int64_t point) { return 0; }
HWND GetParent(HWND h) { return 0; }

/* ---- styles and scrolling ---- */
int GetWindowLong(HWND h, int index) { return 0; }
int GetWindowLongW(HWND h, int index) { return 0; }
int SetWindowLongW(HWND h, int index, int value) { return 0; }
BOOL SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, unsigned flags) { return 0; }
BOOL GetScrollInfo(HWND h, int bar, void *info) { return 0; }
int DwmSetWindowAttribute(HWND h, int attr, void *value, int size) { return (int)0x80004001; }  /* E_NOTIMPL */
int SetWindowTheme(HWND h, const uint16_t *app, const uint16_t *ids) { return (int)0x80004001; }

/* ---- hooks, hotkeys, keyboard state: registered, never fire ---- */
intptr_t SetWindowsHookEx(int id, void *proc, intptr_t module, unsigned thread) { return next_handle++; }
intptr_t SetWindowsHookExW(int id, void *proc, intptr_t module, unsigned thread) { return next_handle++; }
BOOL UnhookWindowsHookEx(intptr_t hook) { return 1; }
intptr_t CallNextHookEx(intptr_t hook, int code, intptr_t w, LPARAM l) { return 0; }
BOOL RegisterHotKey(HWND h, int id, unsigned mods, unsigned vk) { return 1; }
BOOL UnregisterHotKey(HWND h, int id) { return 1; }
BOOL AddClipboardFormatListener(HWND h) { return 1; }
BOOL RemoveClipboardFormatListener(HWND h) { return 1; }
short GetAsyncKeyState(int vk) { return 0; }
BOOL GetKeyboardState(unsigned char *state) { memset(state, 0, 256); return 1; }
intptr_t GetKeyboardLayout(unsigned thread) { return 0x04090409; }
int ToUnicodeEx(unsigned vk, unsigned scan, const unsigned char *state, uint16_t *buf, int size, unsigned flags, intptr_t layout) { return 0; }

/* ---- kernel32 ---- */
intptr_t GetModuleHandle(const uint16_t *name) { return 0x400000; }
intptr_t GetModuleHandleW(const uint16_t *name) { return 0x400000; }
unsigned GetCurrentThreadId(void) { return (unsigned)syscall(SYS_gettid); }

/* ---- SendInput through XTest ---- */
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { KEYBDINPUT ki; char size[32]; } u; } INPUT;   /* 40 bytes on x64 */

static KeySym keysym_for(unsigned vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    switch (vk) {
    case 0x10: case 0xA0: return XK_Shift_L;
    case 0xA1: return XK_Shift_R;
    case 0x11: case 0xA2: return XK_Control_L;
    case 0xA3: return XK_Control_R;
    case 0x12: case 0xA4: return XK_Alt_L;
    case 0xA5: return XK_Alt_R;
    case 0x5B: return XK_Super_L;
    case 0x5C: return XK_Super_R;
    case 0x08: return XK_BackSpace;
    case 0x09: return XK_Tab;
    case 0x0D: return XK_Return;
    case 0x1B: return XK_Escape;
    case 0x20: return XK_space;
    case 0x23: return XK_End;
    case 0x24: return XK_Home;
    case 0x25: return XK_Left;
    case 0x26: return XK_Up;
    case 0x27: return XK_Right;
    case 0x28: return XK_Down;
    case 0x2D: return XK_Insert;
    case 0x2E: return XK_Delete;
    }
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    return NoSymbol;
}

unsigned SendInput(unsigned count, INPUT *inputs, int size)
{
    static Display *dpy;
    if (!dpy && !(dpy = XOpenDisplay(NULL))) return 0;
    unsigned sent = 0;
    for (unsigned i = 0; i < count; i++) {
        INPUT *in = (INPUT *)((char *)inputs + (size_t)i * size);
        if (in->type != 1) continue;                       /* INPUT_KEYBOARD only */
        KeySym sym = keysym_for(in->u.ki.wVk);
        KeyCode code = sym == NoSymbol ? 0 : XKeysymToKeycode(dpy, sym);
        if (!code) continue;
        /* Mono's clipboard claim may still wait in its own X buffer: the server holds the first
           key 50 ms so that a warm target does not paste before the claim (and read the old one). */
        XTestFakeKeyEvent(dpy, code, (in->u.ki.dwFlags & 2) ? False : True, sent ? CurrentTime : 50);   /* KEYEVENTF_KEYUP */
        sent++;
    }
    XFlush(dpy);
    return sent;
}
