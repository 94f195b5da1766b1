/*
 * Stand-in for the Windows host, which these Linux machines lack: the user32.dll and
 * kernel32.dll entry points that src/GuestWindow.cs imports, built into libuser32.so and
 * libkernel32.so, where Mono looks for those DLLs. Windows are the X11 windows of $DISPLAY,
 * process snapshots walk /proc, and a console is the pseudo-terminal of the xterm that
 * stubs/cmd.exe opens as the console window. X has no window styles, so they are only kept
 * here. Only what GuestWindow.cs calls is written.
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <ctype.h>
#include <dirent.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <unistd.h>

#define INVALID_HANDLE ((void *)-1)
#define WM_CLOSE 0x0010
#define SW_HIDE 0
#define SWP_NOSIZE 0x0001
#define SWP_NOMOVE 0x0002
#define GWL_STYLE (-16)
#define GWL_EXSTYLE (-20)
#define WS_OVERLAPPEDWINDOW 0x00CF0000L
#define WS_VISIBLE 0x10000000L

typedef struct { int16_t X, Y; } COORD;
typedef struct { int16_t Left, Top, Right, Bottom; } SMALL_RECT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t nFont; COORD dwFontSize; } CONSOLE_FONT_INFO;
typedef struct {
    uint32_t cbSize, nFont;
    COORD dwFontSize;
    int32_t FontFamily, FontWeight;
    uint16_t FaceName[32];
} CONSOLE_FONT_INFOEX;
typedef struct {
    COORD dwSize, dwCursorPosition;
    SMALL_RECT srWindow;
    uint16_t wAttributes;
    COORD dwMaximumWindowSize;
} CONSOLE_SCREEN_BUFFER_INFO;
typedef struct {
    uint32_t dwSize, cntUsage, th32ProcessID;
    uintptr_t th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    uint16_t szExeFile[260];
} PROCESSENTRY32;

/* ---- X11: the window manager ---- */

static Display *dpy;
static XErrorHandler earlier_handler;

/* A vanished window is an ordinary answer here, so errors on this connection are dropped;
   errors on other connections in the process (Mono's own) go to their handler. */
static int trap_error(Display *display, XErrorEvent *event)
{
    if (display == dpy || !earlier_handler)
        return 0;
    return earlier_handler(display, event);
}

static Display *x(void)
{
    if (!dpy)
        dpy = XOpenDisplay(NULL);
    if (dpy) {
        /* Xlib keeps one handler per process; Mono may install its own after ours. */
        XErrorHandler current = XSetErrorHandler(trap_error);
        if (current != trap_error)
            earlier_handler = current;
    }
    return dpy;
}

static Window win(void *handle) { return (Window)(uintptr_t)handle; }

static int attributes(void *handle, XWindowAttributes *attrs)
{
    return x() && handle && XGetWindowAttributes(dpy, win(handle), attrs);
}

static Window parent_of(Window w, Window *root)
{
    Window parent = 0, *children = NULL;
    unsigned count;
    if (!XQueryTree(dpy, w, root, &parent, &children, &count))
        return 0;
    if (children)
        XFree(children);
    return parent;
}

/* Returns the number of characters copied, without the terminator. */
static int copy_utf16(uint16_t *to, int max, const char *from)
{
    int i = 0;
    for (; from && from[i] && i < max - 1; i++)
        to[i] = (unsigned char)from[i];
    if (max > 0)
        to[i] = 0;
    return i;
}

typedef int (*EnumWindowsProc)(void *window, void *lParam);

int EnumWindows(EnumWindowsProc callback, void *lParam)
{
    Window root, parent, *children = NULL;
    unsigned count;
    if (!x() || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &count))
        return 0;
    for (unsigned i = 0; i < count && callback((void *)(uintptr_t)children[i], lParam); i++)
        ;
    if (children)
        XFree(children);
    return 1;
}

uint32_t GetWindowThreadProcessId(void *window, uint32_t *processId)
{
    uint32_t pid = 0;
    Atom type;
    int format;
    unsigned long items, after;
    unsigned char *data = NULL;
    if (x() && window
        && XGetWindowProperty(dpy, win(window), XInternAtom(dpy, "_NET_WM_PID", False), 0, 1, False,
                              XA_CARDINAL, &type, &format, &items, &after, &data) == Success
        && data && items == 1)
        pid = (uint32_t)*(unsigned long *)data;
    if (data)
        XFree(data);
    if (processId)
        *processId = pid;
    return pid;
}

int GetClassName(void *window, uint16_t *className, int maxCount)
{
    XClassHint hint = {0};
    copy_utf16(className, maxCount, "");
    if (!x() || !window || !XGetClassHint(dpy, win(window), &hint))
        return 0;
    int length = copy_utf16(className, maxCount, hint.res_class);
    XFree(hint.res_name);
    XFree(hint.res_class);
    return length;
}

int GetWindowText(void *window, uint16_t *title, int maxCount)
{
    XTextProperty name = {0};
    copy_utf16(title, maxCount, "");
    if (!x() || !window || !XGetWMName(dpy, win(window), &name) || !name.value)
        return 0;
    int length = copy_utf16(title, maxCount, (const char *)name.value);
    XFree(name.value);
    return length;
}

int IsWindowVisible(void *window)
{
    XWindowAttributes attrs;
    return attributes(window, &attrs) && attrs.map_state == IsViewable;
}

int IsWindow(void *window)
{
    XWindowAttributes attrs;
    return attributes(window, &attrs);
}

void *SetParent(void *child, void *parent)
{
    XWindowAttributes attrs;
    Window root;
    if (!attributes(child, &attrs))
        return NULL;
    Window old = parent_of(win(child), &root);
    XReparentWindow(dpy, win(child), parent ? win(parent) : root, attrs.x, attrs.y);
    XSync(dpy, False);
    return (void *)(uintptr_t)old;
}

int MoveWindow(void *window, int left, int top, int width, int height, int repaint)
{
    if (!IsWindow(window) || width < 1 || height < 1)
        return 0;
    XMoveResizeWindow(dpy, win(window), left, top, width, height);
    XSync(dpy, False);
    return 1;
}

int SetWindowPos(void *window, void *insertAfter, int left, int top, int width, int height, int flags)
{
    if (!IsWindow(window))
        return 0;
    int move = !(flags & SWP_NOMOVE), size = !(flags & SWP_NOSIZE) && width > 0 && height > 0;
    if (move && size)
        XMoveResizeWindow(dpy, win(window), left, top, width, height);
    else if (move)
        XMoveWindow(dpy, win(window), left, top);
    else if (size)
        XResizeWindow(dpy, win(window), width, height);
    XSync(dpy, False);
    return 1;
}

int ShowWindow(void *window, int command)
{
    XWindowAttributes attrs;
    if (!attributes(window, &attrs))
        return 0;
    if (command == SW_HIDE)
        XUnmapWindow(dpy, win(window));
    else
        XMapWindow(dpy, win(window));
    XSync(dpy, False);
    return attrs.map_state != IsUnmapped;
}

int PostMessage(void *window, int message, void *wParam, void *lParam)
{
    if (message != WM_CLOSE || !IsWindow(window))
        return 0;
    XEvent event = {0};
    event.xclient.type = ClientMessage;
    event.xclient.window = win(window);
    event.xclient.message_type = XInternAtom(dpy, "WM_PROTOCOLS", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = XInternAtom(dpy, "WM_DELETE_WINDOW", False);
    event.xclient.data.l[1] = CurrentTime;
    XSendEvent(dpy, win(window), False, NoEventMask, &event);
    XFlush(dpy);
    return 1;
}

int GetWindowRect(void *window, RECT *rect)
{
    XWindowAttributes attrs;
    Window child;
    int left, top;
    if (!attributes(window, &attrs)
        || !XTranslateCoordinates(dpy, win(window), attrs.root, 0, 0, &left, &top, &child))
        return 0;
    rect->left = left;
    rect->top = top;
    rect->right = left + attrs.width;
    rect->bottom = top + attrs.height;
    return 1;
}

int SetForegroundWindow(void *window)
{
    if (!IsWindow(window))
        return 0;
    XRaiseWindow(dpy, win(window));
    XSync(dpy, False);
    return 1;
}

void *SetFocus(void *window)
{
    Window previous = 0;
    int revert;
    if (!IsWindow(window))
        return NULL;
    XGetInputFocus(dpy, &previous, &revert);
    XSetInputFocus(dpy, win(window), RevertToParent, CurrentTime);
    XSync(dpy, False);
    return (void *)(uintptr_t)previous;
}

int AttachThreadInput(uint32_t attachFrom, uint32_t attachTo, int attach)
{
    return 1;
}

/* Only GA_ROOT is asked for: the window's ancestor that is a child of the root window. */
void *GetAncestor(void *window, uint32_t flags)
{
    Window w = win(window), root, parent;
    if (!IsWindow(window))
        return NULL;
    while ((parent = parent_of(w, &root)) && parent != root)
        w = parent;
    return (void *)(uintptr_t)w;
}

uint32_t GetDpiForSystem(void)
{
    if (!x() || DisplayWidthMM(dpy, DefaultScreen(dpy)) <= 0)
        return 0;
    return (uint32_t)(DisplayWidth(dpy, DefaultScreen(dpy)) * 25.4 / DisplayWidthMM(dpy, DefaultScreen(dpy)) + 0.5);
}

uint32_t GetDpiForWindow(void *window)
{
    return IsWindow(window) ? GetDpiForSystem() : 0;
}

static struct styles { Window window; intptr_t style, exStyle; } *styles;
static size_t styleCount;

static intptr_t *style_slot(void *window, int index)
{
    if (index != GWL_STYLE && index != GWL_EXSTYLE)
        return NULL;
    size_t i = 0;
    while (i < styleCount && styles[i].window != win(window))
        i++;
    if (i == styleCount) {
        struct styles *grown = realloc(styles, (styleCount + 1) * sizeof *styles);
        if (!grown)
            return NULL;
        styles = grown;
        styles[styleCount++] = (struct styles){win(window), WS_OVERLAPPEDWINDOW | WS_VISIBLE, 0};
    }
    return index == GWL_STYLE ? &styles[i].style : &styles[i].exStyle;
}

intptr_t GetWindowLongPtr(void *window, int index)
{
    intptr_t *slot = IsWindow(window) ? style_slot(window, index) : NULL;
    return slot ? *slot : 0;
}

intptr_t SetWindowLongPtr(void *window, int index, intptr_t value)
{
    intptr_t *slot = IsWindow(window) ? style_slot(window, index) : NULL;
    if (!slot)
        return 0;
    intptr_t previous = *slot;
    *slot = value;
    return previous;
}

int GetWindowLong(void *window, int index) { return (int)GetWindowLongPtr(window, index); }

int SetWindowLong(void *window, int index, int value) { return (int)SetWindowLongPtr(window, index, value); }

/* ---- kernel32: threads, process snapshots and the console ---- */

enum kind { SNAPSHOT = 1, CONSOLE };

struct snapshot {
    enum kind kind;
    size_t count, next;
    struct { uint32_t pid, parent; char name[260]; } *entries;
};

/* The font is the console's, not the handle's, so it is kept per pty; a pty number is used
   again by later consoles, so the time its node was made tells them apart. */
static struct font { dev_t pty; struct timespec made; char face[32]; int height; } fonts[64];

static int same_pty(const struct font *font, const struct stat *node)
{
    return font->pty == node->st_rdev && font->made.tv_sec == node->st_ctim.tv_sec
        && font->made.tv_nsec == node->st_ctim.tv_nsec;
}

struct console {
    enum kind kind;
    int fd;
    struct font *font;
};

static char attached[64];

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t processId)
{
    DIR *proc = opendir("/proc");
    struct snapshot *snap = calloc(1, sizeof *snap);
    struct dirent *entry;
    if (!proc || !snap) {
        if (proc)
            closedir(proc);
        free(snap);
        return INVALID_HANDLE;
    }
    snap->kind = SNAPSHOT;
    while ((entry = readdir(proc))) {
        char path[300], line[600];
        if (!isdigit((unsigned char)entry->d_name[0]))
            continue;
        snprintf(path, sizeof path, "/proc/%s/stat", entry->d_name);
        FILE *stat = fopen(path, "r");
        if (!stat)
            continue;
        size_t length = fread(line, 1, sizeof line - 1, stat);
        fclose(stat);
        line[length] = 0;
        /* "pid (name) state ppid ...": the name may itself hold spaces or parentheses. */
        char *open = strchr(line, '('), *close = strrchr(line, ')');
        unsigned parent;
        if (!open || !close || sscanf(close + 1, " %*c %u", &parent) != 1)
            continue;
        void *grown = realloc(snap->entries, (snap->count + 1) * sizeof *snap->entries);
        if (!grown)
            break;
        snap->entries = grown;
        snap->entries[snap->count].pid = (uint32_t)atoi(line);
        snap->entries[snap->count].parent = parent;
        *close = 0;
        snprintf(snap->entries[snap->count].name, sizeof snap->entries->name, "%s", open + 1);
        snap->count++;
    }
    closedir(proc);
    return snap;
}

int Process32Next(struct snapshot *snap, PROCESSENTRY32 *entry)
{
    if (!snap || snap == INVALID_HANDLE || snap->next >= snap->count)
        return 0;
    entry->th32ProcessID = snap->entries[snap->next].pid;
    entry->th32ParentProcessID = snap->entries[snap->next].parent;
    copy_utf16(entry->szExeFile, 260, snap->entries[snap->next].name);
    snap->next++;
    return 1;
}

int Process32First(struct snapshot *snap, PROCESSENTRY32 *entry)
{
    if (!snap || snap == INVALID_HANDLE)
        return 0;
    snap->next = 0;
    return Process32Next(snap, entry);
}

int CloseHandle(void *handle)
{
    if (!handle || handle == INVALID_HANDLE)
        return 0;
    if (*(enum kind *)handle == SNAPSHOT)
        free(((struct snapshot *)handle)->entries);
    else
        close(((struct console *)handle)->fd);
    free(handle);
    return 1;
}

/* The console of a process is the pseudo-terminal it holds as standard input, output or error. */
int AttachConsole(uint32_t processId)
{
    for (int fd = 0; fd < 3; fd++) {
        char path[64], target[64] = {0};
        snprintf(path, sizeof path, "/proc/%u/fd/%d", processId, fd);
        if (readlink(path, target, sizeof target - 1) > 0 && strncmp(target, "/dev/pts/", 9) == 0) {
            strcpy(attached, target);
            return 1;
        }
    }
    return 0;
}

int FreeConsole(void)
{
    attached[0] = 0;
    return 1;
}

void *GetStdHandle(int stdHandle) { return INVALID_HANDLE; }

void *CreateFile(const uint16_t *fileName, uint32_t access, uint32_t share, void *security,
                 uint32_t disposition, uint32_t flags, void *templateFile)
{
    static const char conout[] = "CONOUT$";
    for (int i = 0; i < (int)sizeof conout; i++)
        if (!fileName || fileName[i] != (unsigned char)conout[i])
            return INVALID_HANDLE;
    int fd = attached[0] ? open(attached, O_RDWR | O_NOCTTY) : -1;
    struct console *console = fd < 0 ? NULL : calloc(1, sizeof *console);
    if (!console) {
        if (fd >= 0)
            close(fd);
        return INVALID_HANDLE;
    }
    console->kind = CONSOLE;
    console->fd = fd;
    struct stat node;
    fstat(fd, &node);
    size_t i = 0;
    while (i < 63 && fonts[i].pty && !same_pty(&fonts[i], &node))
        i++;
    if (!same_pty(&fonts[i], &node))
        fonts[i] = (struct font){node.st_rdev, node.st_ctim};
    console->font = &fonts[i];
    return console;
}

/* xterm fills both the cell counts and the pixel size of its pty. */
static int cell_size(struct console *console, struct winsize *size, int *width, int *height)
{
    if (!console || console == INVALID_HANDLE || ioctl(console->fd, TIOCGWINSZ, size) != 0
        || !size->ws_col || !size->ws_row || !size->ws_xpixel || !size->ws_ypixel)
        return 0;
    *width = size->ws_xpixel / size->ws_col;
    *height = size->ws_ypixel / size->ws_row;
    return 1;
}

static int set_size(struct console *console, int columns, int rows)
{
    struct winsize size;
    int width, height;
    if (columns < 1 || rows < 1 || !cell_size(console, &size, &width, &height))
        return 0;
    size = (struct winsize){rows, columns, columns * width, rows * height};
    return ioctl(console->fd, TIOCSWINSZ, &size) == 0;
}

int GetCurrentConsoleFont(struct console *console, int maximumWindow, CONSOLE_FONT_INFO *font)
{
    struct winsize size;
    int width, height;
    if (!cell_size(console, &size, &width, &height))
        return 0;
    font->nFont = 0;
    font->dwFontSize = (COORD){width, height};
    return 1;
}

int GetCurrentConsoleFontEx(struct console *console, int maximumWindow, CONSOLE_FONT_INFOEX *font)
{
    struct winsize size;
    int width, height;
    if (!cell_size(console, &size, &width, &height))
        return 0;
    font->nFont = 0;
    font->dwFontSize = (COORD){width, console->font->height ? console->font->height : height};
    copy_utf16(font->FaceName, 32, console->font->face);
    return 1;
}

/* No scrollback: the buffer and the window are the pty's one size. */
int GetConsoleScreenBufferInfo(struct console *console, CONSOLE_SCREEN_BUFFER_INFO *info)
{
    struct winsize size;
    int width, height;
    if (!cell_size(console, &size, &width, &height))
        return 0;
    memset(info, 0, sizeof *info);
    info->dwSize = (COORD){size.ws_col, size.ws_row};
    info->srWindow = (SMALL_RECT){0, 0, size.ws_col - 1, size.ws_row - 1};
    info->wAttributes = 7;
    info->dwMaximumWindowSize = x()
        ? (COORD){DisplayWidth(dpy, DefaultScreen(dpy)) / width, DisplayHeight(dpy, DefaultScreen(dpy)) / height}
        : info->dwSize;
    return 1;
}

int SetConsoleScreenBufferSize(struct console *console, COORD size)
{
    return set_size(console, size.X, size.Y);
}

int SetConsoleWindowInfo(struct console *console, int absolute, const SMALL_RECT *window)
{
    return absolute && set_size(console, window->Right - window->Left + 1, window->Bottom - window->Top + 1);
}

/* xterm changes its font on the "OSC 50" escape written to its pty, and then resizes itself to
   its grid. It does that in its own time, so xterm is given a moment, as the console host has
   applied the font when the call returns and a resize that follows must not be undone. */
int SetCurrentConsoleFontEx(struct console *console, int maximumWindow, const CONSOLE_FONT_INFOEX *font)
{
    if (!console || console == INVALID_HANDLE || font->dwFontSize.Y < 1)
        return 0;
    struct font *kept = console->font;
    int i = 0;
    for (; i < 31 && font->FaceName[i]; i++)
        kept->face[i] = (char)font->FaceName[i];
    kept->face[i] = 0;
    kept->height = font->dwFontSize.Y;
    if (dprintf(console->fd, "\033]50;%s:pixelsize=%d\007", kept->face, kept->height) <= 0)
        return 0;
    usleep(200000);
    return 1;
}
