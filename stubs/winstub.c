/*
 * Stand-in for the parts of Windows' own DLLs (user32, kernel32, winmm) that the program calls,
 * for running it under Mono on Linux. TippdeckBluetooth.exe.config maps the DLL names here.
 *   user32:   keybd_event, SendInput (keys, Unicode text, pointer) through XTest on $DISPLAY;
 *             SendMessageW answers 0; SetForegroundWindow and ShowWindow have no window to move.
 *   kernel32: GetSystemTimes (/proc/stat), GlobalMemoryStatusEx (/proc/meminfo),
 *             GetDiskFreeSpaceEx (statvfs, "C:\" read as "/"), and the memory calls Mono maps
 *             to kernel32 itself.
 *   winmm:    waveOutGetVolume fails: there is no wave device here.
 * Built with -DSPARE_MAIN it is tippdeck-keys, which binds F13-F16 to unused keycodes: Mono
 * reads the keymap once at start and takes only those keys as spare, so run it before the
 * programs that should receive typed text. Characters missing from the keymap are typed by
 * rebinding those four keycodes one character at a time.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/XF86keysym.h>
#include <X11/extensions/XTest.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/statvfs.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static KeyCode spare[4];
static double spareUsed[4];
static int nextSpare;
static double lastKey;

static double now(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static void pause_until(double when) {
    double wait = when - now();
    if (wait > 0) usleep((useconds_t)(wait * 1e6));
}

static int bind_spares(Display *d) {
    int low, high, per;
    XDisplayKeycodes(d, &low, &high);
    KeySym *map = XGetKeyboardMapping(d, low, high - low + 1, &per);
    if (!map) return 0;
    int found = 0;
    for (int f = 0; f < 4; f++) {
        KeySym wanted = XK_F13 + f;
        KeyCode code = XKeysymToKeycode(d, wanted);
        for (int k = high; !code && k >= low; k--) {
            int empty = 1;
            for (int i = 0; i < per; i++) if (map[(k - low) * per + i] != NoSymbol) empty = 0;
            if (!empty) continue;
            KeySym both[2] = { wanted, wanted };
            XChangeKeyboardMapping(d, k, 2, both, 1);
            map[(k - low) * per] = wanted;
            code = k;
        }
        if (code) found++;
    }
    XFree(map);
    XSync(d, False);
    return found;
}

static Display *open_display(void) {
    if (!display) {
        XInitThreads();
        display = XOpenDisplay(NULL);
        if (display) for (int f = 0; f < 4; f++) spare[f] = XKeysymToKeycode(display, XK_F13 + f);
    }
    return display;
}

/* Presses (down) or lets go of the key that gives this keysym; a keysym the keymap lacks goes
   to a spare keycode, rebound for it once the target had time to read the last key. */
static void key(KeySym sym, int down, int release_too) {
    if (!open_display() || sym == NoSymbol) return;
    KeyCode code = XKeysymToKeycode(display, sym);
    int shift = 0;
    if (code) {
        if (XKeycodeToKeysym(display, code, 0) == sym) shift = 0;
        else if (XKeycodeToKeysym(display, code, 1) == sym) shift = 1;
        else code = 0;
    }
    if (!code) {
        int slot = nextSpare;
        nextSpare = (nextSpare + 1) % 4;
        if (!spare[slot]) return;
        pause_until(lastKey + 0.04);
        pause_until(spareUsed[slot] + 0.3);
        KeySym both[2] = { sym, sym };
        XChangeKeyboardMapping(display, spare[slot], 2, both, 1);
        XSync(display, False);
        usleep(20000);
        code = spare[slot];
        spareUsed[slot] = now();
    }
    KeyCode shiftCode = XKeysymToKeycode(display, XK_Shift_L);
    if (shift && down) XTestFakeKeyEvent(display, shiftCode, True, CurrentTime);
    if (down) XTestFakeKeyEvent(display, code, True, CurrentTime);
    if (!down || release_too) XTestFakeKeyEvent(display, code, False, CurrentTime);
    if (shift && (release_too || !down)) XTestFakeKeyEvent(display, shiftCode, False, CurrentTime);
    XSync(display, False);
    lastKey = now();
}

/* Windows virtual key code to X keysym, for the keys the program presses. */
static KeySym vk_sym(unsigned vk) {
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x7B) return XK_F1 + (vk - 0x70);
    switch (vk) {
    case 0x08: return XK_BackSpace;   case 0x09: return XK_Tab;
    case 0x0D: return XK_Return;      case 0x10: return XK_Shift_L;
    case 0x11: return XK_Control_L;   case 0x12: return XK_Alt_L;
    case 0x1B: return XK_Escape;      case 0x20: return XK_space;
    case 0x25: return XK_Left;        case 0x26: return XK_Up;
    case 0x27: return XK_Right;       case 0x28: return XK_Down;
    case 0x2E: return XK_Delete;
    case 0xAD: return XF86XK_AudioMute;
    case 0xAE: return XF86XK_AudioLowerVolume;
    case 0xAF: return XF86XK_AudioRaiseVolume;
    case 0xB0: return XF86XK_AudioNext;
    case 0xB1: return XF86XK_AudioPrev;
    case 0xB3: return XF86XK_AudioPlay;
    case 0xBA: return XK_semicolon;   case 0xBB: return XK_equal;
    case 0xBC: return XK_comma;       case 0xBD: return XK_minus;
    case 0xBE: return XK_period;      case 0xBF: return XK_slash;
    case 0xC0: return XK_grave;       case 0xDB: return XK_bracketleft;
    case 0xDC: return XK_backslash;   case 0xDD: return XK_bracketright;
    case 0xDE: return XK_apostrophe;
    }
    return NoSymbol;
}

static KeySym char_sym(unsigned c) {
    if (c == '\n' || c == '\r') return XK_Return;
    if (c == '\t') return XK_Tab;
    if ((c >= 0x20 && c <= 0x7E) || (c >= 0xA0 && c <= 0xFF)) return c;
    return 0x01000000 | c;
}

EXPORT void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra) {
    pthread_mutex_lock(&gate);
    key(vk_sym(vk), !(flags & 2), 0);
    pthread_mutex_unlock(&gate);
}

/* INPUT as 64-bit Windows lays it out: type, then the union at offset 8 (40 bytes in all). */
typedef struct { int32_t dx, dy; uint32_t data, flags, time; uintptr_t extra; } MOUSEIN;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KEYIN;
typedef struct { uint32_t type; union { MOUSEIN mouse; KEYIN key; } u; } INPUT;

EXPORT uint32_t SendInput(uint32_t count, INPUT *inputs, int32_t size) {
    if (size != (int32_t)sizeof(INPUT)) return 0;
    pthread_mutex_lock(&gate);
    uint32_t sent = 0;
    if (open_display()) for (uint32_t i = 0; i < count; i++, sent++) {
        INPUT *in = &inputs[i];
        if (in->type == 1) {
            uint32_t f = in->u.key.flags;
            /* A Unicode character is typed whole on its key-down; its key-up has nothing left. */
            if (f & 4) { if (!(f & 2)) key(char_sym(in->u.key.scan), 1, 1); }
            else key(vk_sym(in->u.key.vk), !(f & 2), 0);
        } else if (in->type == 0) {
            uint32_t f = in->u.mouse.flags;
            if (f & 0x0001) XTestFakeRelativeMotionEvent(display, in->u.mouse.dx, in->u.mouse.dy, CurrentTime);
            if (f & 0x0002) XTestFakeButtonEvent(display, 1, True, CurrentTime);
            if (f & 0x0004) XTestFakeButtonEvent(display, 1, False, CurrentTime);
            if (f & 0x0008) XTestFakeButtonEvent(display, 3, True, CurrentTime);
            if (f & 0x0010) XTestFakeButtonEvent(display, 3, False, CurrentTime);
            XSync(display, False);
        }
    }
    pthread_mutex_unlock(&gate);
    return sent;
}

EXPORT intptr_t SendMessageW(void *window, uint32_t message, uintptr_t word, void *text) { return 0; }
EXPORT int SetForegroundWindow(void *window) { return 1; }
EXPORT int ShowWindow(void *window, int command) { return 1; }

/* 100 ns units, kernel time including idle time, as on Windows. */
EXPORT int GetSystemTimes(uint64_t *idle, uint64_t *kernel, uint64_t *user) {
    unsigned long long u, n, s, i, w, q, sq, st = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int got = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &q, &sq, &st);
    fclose(f);
    if (got < 7) return 0;
    uint64_t unit = 10000000ULL / (uint64_t)sysconf(_SC_CLK_TCK);
    *idle = (i + w) * unit;
    *kernel = (s + q + sq + st + i + w) * unit;
    *user = (u + n) * unit;
    return 1;
}

typedef struct {
    uint32_t length, load;
    uint64_t totalPhys, availPhys, totalPage, availPage, totalVirtual, availVirtual, availExtended;
} MEMORYSTATUSEX;

EXPORT int GlobalMemoryStatusEx(MEMORYSTATUSEX *status) {
    unsigned long long total = 0, avail = 0, swapTotal = 0, swapFree = 0, value;
    char name[64];
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fscanf(f, "%63s %llu kB\n", name, &value) == 2) {
        if (!strcmp(name, "MemTotal:")) total = value * 1024;
        else if (!strcmp(name, "MemAvailable:")) avail = value * 1024;
        else if (!strcmp(name, "SwapTotal:")) swapTotal = value * 1024;
        else if (!strcmp(name, "SwapFree:")) swapFree = value * 1024;
    }
    fclose(f);
    if (!total) return 0;
    status->load = (uint32_t)(100 * (total - avail) / total);
    status->totalPhys = total;
    status->availPhys = avail;
    status->totalPage = total + swapTotal;
    status->availPage = avail + swapFree;
    status->totalVirtual = 1ULL << 47;
    status->availVirtual = 1ULL << 47;
    status->availExtended = 0;
    return 1;
}

EXPORT int GetDiskFreeSpaceEx(const char *directory, uint64_t *freeToCaller, uint64_t *total, uint64_t *totalFree) {
    struct statvfs fs;
    const char *path = directory && directory[0] && directory[1] == ':' ? "/" : directory;
    if (!path || statvfs(path, &fs) != 0) return 0;
    *freeToCaller = (uint64_t)fs.f_bavail * fs.f_frsize;
    *total = (uint64_t)fs.f_blocks * fs.f_frsize;
    *totalFree = (uint64_t)fs.f_bfree * fs.f_frsize;
    return 1;
}

EXPORT void CopyMemory(void *dest, const void *source, size_t length) { memmove(dest, source, length); }
EXPORT void MoveMemory(void *dest, const void *source, size_t length) { memmove(dest, source, length); }
EXPORT void FillMemory(void *dest, size_t length, uint8_t fill) { memset(dest, fill, length); }
EXPORT void ZeroMemory(void *dest, size_t length) { memset(dest, 0, length); }

/* MMSYSERR_NODRIVER */
EXPORT uint32_t waveOutGetVolume(void *device, uint32_t *volume) { return 6; }

#ifdef SPARE_MAIN
int main(void) {
    Display *d = XOpenDisplay(NULL);
    if (!d) { fprintf(stderr, "tippdeck-keys: no display\n"); return 1; }
    int found = bind_spares(d);
    XCloseDisplay(d);
    return found == 4 ? 0 : 1;
}
#endif
