/*
 * Stand-in for the parts of Windows' user32.dll and imm32.dll that Native and ImeEngine call,
 * built by gcc into libuser32.so and libimm32.so beside the program. The windows come from a
 * plain-text desktop file named by the LUBAN_DESKTOP environment variable and re-read at each
 * call, one window a line:
 *
 *     [*]handle pid visible exstyle class title
 *
 * handle and exstyle in C notation (0x10 or 16), visible 1 or 0, the title the rest of the line,
 * and * before the handle marks the foreground window; blank lines and lines starting with # are
 * skipped. Each window's IME open status, conversion mode and keyboard layout live in this
 * process, as set through WM_IME_CONTROL and WM_INPUTLANGCHANGEREQUEST, and each change is
 * printed to stderr, e.g. "hwnd=0x10 ime open=1 conv=1025". IMC_GETOPENSTATUS,
 * IMC_GETCONVERSIONMODE and GetKeyboardLayout read that state back, as on Windows.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_WINDOWS 256
#define IME_WINDOW_FLAG 0x40000000
#define WM_INPUTLANGCHANGEREQUEST 0x50
#define WM_IME_CONTROL 0x283
#define IMC_GETCONVERSIONMODE 1
#define IMC_SETCONVERSIONMODE 2
#define IMC_GETOPENSTATUS 5
#define IMC_SETOPENSTATUS 6
#define GWL_EXSTYLE (-20)

struct window {
    intptr_t handle;
    uint32_t pid;
    int visible;
    int32_t exstyle;
    int foreground;
    char class_name[256];
    char title[512];
};

struct ime_state {
    intptr_t handle;
    int open;
    intptr_t conv;
    intptr_t layout;
};

static struct ime_state states[MAX_WINDOWS];
static int state_count;

static int load_desktop(struct window *out)
{
    const char *path = getenv("LUBAN_DESKTOP");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) return 0;
    char line[1024];
    int n = 0;
    while (n < MAX_WINDOWS && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *p = line;
        while (*p == ' ' || *p == '\t') p++;
        if (*p == 0 || *p == '#') continue;
        struct window *w = &out[n];
        memset(w, 0, sizeof *w);
        if (*p == '*') { w->foreground = 1; p++; }
        char handle[32], exstyle[32];
        int used = 0;
        if (sscanf(p, "%31s %u %d %31s %255s %n", handle, &w->pid, &w->visible, exstyle, w->class_name, &used) < 5)
            continue;
        w->handle = (intptr_t)strtoll(handle, NULL, 0);
        w->exstyle = (int32_t)strtol(exstyle, NULL, 0);
        snprintf(w->title, sizeof w->title, "%s", p + used);
        n++;
    }
    fclose(f);
    return n;
}

static int find_window(intptr_t handle, struct window *out)
{
    static struct window all[MAX_WINDOWS];
    int n = load_desktop(all);
    for (int i = 0; i < n; i++)
        if (all[i].handle == handle) { *out = all[i]; return 1; }
    return 0;
}

/* Copies UTF-8 text into a UTF-16 buffer of max units, ending with 0; returns the units written. */
static int to_utf16(const char *s, uint16_t *buf, int max)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p) {
        uint32_t c;
        int extra;
        if (*p < 0x80) { c = *p; extra = 0; }
        else if ((*p & 0xE0) == 0xC0) { c = *p & 0x1F; extra = 1; }
        else if ((*p & 0xF0) == 0xE0) { c = *p & 0x0F; extra = 2; }
        else { c = *p & 0x07; extra = 3; }
        p++;
        for (; extra > 0 && (*p & 0xC0) == 0x80; extra--, p++) c = (c << 6) | (*p & 0x3F);
        int units = c >= 0x10000 ? 2 : 1;
        if (buf && n + units >= max) break;
        if (buf && units == 2) {
            buf[n] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            buf[n + 1] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
        } else if (buf) {
            buf[n] = (uint16_t)c;
        }
        n += units;
    }
    if (buf && max > 0) buf[n] = 0;
    return n;
}

static struct ime_state *state_of(intptr_t handle)
{
    for (int i = 0; i < state_count; i++)
        if (states[i].handle == handle) return &states[i];
    if (state_count == MAX_WINDOWS) return NULL;
    struct ime_state *s = &states[state_count++];
    memset(s, 0, sizeof *s);
    s->handle = handle;
    return s;
}

typedef int (*enum_proc)(intptr_t hwnd, intptr_t lparam);

int EnumWindows(enum_proc callback, intptr_t lparam)
{
    static struct window all[MAX_WINDOWS];
    int n = load_desktop(all);
    for (int i = 0; i < n; i++)
        if (!callback(all[i].handle, lparam)) break;
    return 1;
}

int IsWindowVisible(intptr_t hwnd)
{
    struct window w;
    return find_window(hwnd, &w) && w.visible;
}

int GetWindowTextLengthW(intptr_t hwnd)
{
    struct window w;
    return find_window(hwnd, &w) ? to_utf16(w.title, NULL, 0) : 0;
}

int GetWindowTextW(intptr_t hwnd, uint16_t *buf, int max)
{
    struct window w;
    if (!find_window(hwnd, &w) || max <= 0) return 0;
    return to_utf16(w.title, buf, max);
}

int GetClassNameW(intptr_t hwnd, uint16_t *buf, int max)
{
    struct window w;
    if (!find_window(hwnd, &w) || max <= 0) return 0;
    return to_utf16(w.class_name, buf, max);
}

int32_t GetWindowLongW(intptr_t hwnd, int index)
{
    struct window w;
    return index == GWL_EXSTYLE && find_window(hwnd, &w) ? w.exstyle : 0;
}

intptr_t GetForegroundWindow(void)
{
    static struct window all[MAX_WINDOWS];
    int n = load_desktop(all);
    for (int i = 0; i < n; i++)
        if (all[i].foreground) return all[i].handle;
    return 0;
}

/* The pid stands in for the thread id as well. */
uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid)
{
    struct window w;
    uint32_t found = find_window(hwnd, &w) ? w.pid : 0;
    if (pid) *pid = found;
    return found;
}

intptr_t ImmGetDefaultIMEWnd(intptr_t hwnd)
{
    struct window w;
    return find_window(hwnd, &w) ? (hwnd | IME_WINDOW_FLAG) : 0;
}

/* A keyboard layout handle holds the language id in both words, as Windows gives 0x04090409. */
intptr_t LoadKeyboardLayoutW(const uint16_t *klid, uint32_t flags)
{
    (void)flags;
    char text[16];
    int i = 0;
    for (; klid && klid[i] && i < 15; i++) text[i] = (char)klid[i];
    text[i] = 0;
    intptr_t lang = strtol(text, NULL, 16) & 0xFFFF;
    return lang ? (lang << 16) | lang : 0;
}

intptr_t SendMessageW(intptr_t hwnd, uint32_t msg, uintptr_t wparam, intptr_t lparam)
{
    struct window w;
    if (msg == WM_IME_CONTROL && (hwnd & IME_WINDOW_FLAG)) {
        intptr_t target = hwnd & ~(intptr_t)IME_WINDOW_FLAG;
        struct ime_state *s = find_window(target, &w) ? state_of(target) : NULL;
        if (!s) return 0;
        if (wparam == IMC_GETOPENSTATUS) return s->open;
        if (wparam == IMC_GETCONVERSIONMODE) return s->conv;
        if (wparam != IMC_SETOPENSTATUS && wparam != IMC_SETCONVERSIONMODE) return 0;
        if (wparam == IMC_SETOPENSTATUS) s->open = lparam != 0;
        else s->conv = lparam;
        fprintf(stderr, "hwnd=0x%lx ime open=%d conv=%ld\n", (long)target, s->open, (long)s->conv);
        return 0;
    }
    if (msg == WM_INPUTLANGCHANGEREQUEST && find_window(hwnd, &w)) {
        struct ime_state *s = state_of(hwnd);
        if (!s) return 0;
        s->layout = lparam;
        fprintf(stderr, "hwnd=0x%lx layout=%08lx\n", (long)hwnd, (long)(lparam & 0xFFFF));
    }
    return 0;
}

/* The layout last requested for a window of that thread (the pid, as above). */
intptr_t GetKeyboardLayout(uint32_t thread)
{
    struct window w;
    for (int i = state_count - 1; i >= 0; i--)
        if (find_window(states[i].handle, &w) && w.pid == thread) return states[i].layout;
    return 0;
}
