/* Stand-in for the Windows calls (user32 windows and menus, kernel32 ini files) the code reaches through DllImport, on X11. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <ctype.h>
#include <dirent.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { int left, top, right, bottom; } RECT;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler old_handler;
static int ignore_error(Display *d, XErrorEvent *e) { return 0; }

/* One display connection per call; X errors (a window vanishing meanwhile) are ignored. */
static Display *dpy_open(void)
{
    pthread_mutex_lock(&lock);
    Display *d = XOpenDisplay(NULL);
    if (d) old_handler = XSetErrorHandler(ignore_error);
    else pthread_mutex_unlock(&lock);
    return d;
}

static void dpy_close(Display *d)
{
    XSync(d, False);
    XSetErrorHandler(old_handler);
    XCloseDisplay(d);
    pthread_mutex_unlock(&lock);
}

/* Class names match WM_CLASS (class or instance) case-insensitively; window names match the title. */
static Window find(Display *d, Window w, const char *cls, const char *name)
{
    int ok = w != DefaultRootWindow(d);
    if (ok && cls) {
        XClassHint h = { 0, 0 };
        ok = XGetClassHint(d, w, &h) && ((h.res_class && !strcasecmp(h.res_class, cls)) || (h.res_name && !strcasecmp(h.res_name, cls)));
        if (h.res_name) XFree(h.res_name);
        if (h.res_class) XFree(h.res_class);
    }
    if (ok && name) {
        char *t = NULL;
        ok = XFetchName(d, w, &t) && t && !strcmp(t, name);
        if (t) XFree(t);
    }
    if (ok) return w;
    Window root, parent, *ch = NULL, r = 0;
    unsigned n = 0;
    if (XQueryTree(d, w, &root, &parent, &ch, &n))
        for (unsigned i = 0; i < n && !r; i++) r = find(d, ch[i], cls, name);
    if (ch) XFree(ch);
    return r;
}

void *FindWindowA(const char *cls, const char *name)
{
    if ((size_t)cls < 0x10000) cls = NULL; /* an atom, not a name */
    if (!cls && !name) return NULL;
    Display *d = dpy_open();
    if (!d) return NULL;
    Window w = find(d, DefaultRootWindow(d), cls, name);
    dpy_close(d);
    return (void *)w;
}

static int attrs(Display *d, void *hwnd, XWindowAttributes *a) { return hwnd && XGetWindowAttributes(d, (Window)hwnd, a); }

int IsWindowVisible(void *hwnd)
{
    XWindowAttributes a;
    Display *d = dpy_open();
    if (!d) return 0;
    int v = attrs(d, hwnd, &a) && a.map_state == IsViewable;
    dpy_close(d);
    return v;
}

int SetForegroundWindow(void *hwnd)
{
    XWindowAttributes a;
    Display *d = dpy_open();
    if (!d) return 0;
    int ok = attrs(d, hwnd, &a);
    if (ok) {
        XEvent e = { 0 };
        e.xclient.type = ClientMessage;
        e.xclient.window = (Window)hwnd;
        e.xclient.message_type = XInternAtom(d, "_NET_ACTIVE_WINDOW", False);
        e.xclient.format = 32;
        e.xclient.data.l[0] = 1;
        XSendEvent(d, DefaultRootWindow(d), False, SubstructureRedirectMask | SubstructureNotifyMask, &e);
        XRaiseWindow(d, (Window)hwnd);
        if (a.map_state == IsViewable) XSetInputFocus(d, (Window)hwnd, RevertToParent, CurrentTime);
    }
    dpy_close(d);
    return ok;
}

/* after: 0 = HWND_TOP, 1 = HWND_BOTTOM, -1 = HWND_TOPMOST; flags: SWP_NOSIZE 1, NOMOVE 2, NOZORDER 4, SHOWWINDOW 0x40, HIDEWINDOW 0x80 */
int SetWindowPos(void *hwnd, int after, int x, int y, int cx, int cy, unsigned flags)
{
    XWindowAttributes a;
    Display *d = dpy_open();
    if (!d) return 0;
    int ok = attrs(d, hwnd, &a);
    Window w = (Window)hwnd;
    if (ok && !(flags & 2)) XMoveWindow(d, w, x, y);
    if (ok && !(flags & 1) && cx > 0 && cy > 0) XResizeWindow(d, w, cx, cy);
    if (ok && !(flags & 4)) { if (after == 1) XLowerWindow(d, w); else if (after == 0 || after == -1) XRaiseWindow(d, w); }
    if (ok && (flags & 0x40)) XMapWindow(d, w);
    if (ok && (flags & 0x80)) XUnmapWindow(d, w);
    dpy_close(d);
    return ok;
}

int GetWindowRect(void *hwnd, RECT *r)
{
    XWindowAttributes a;
    Window child;
    int x = 0, y = 0;
    Display *d = dpy_open();
    if (!d) return 0;
    int ok = attrs(d, hwnd, &a) && XTranslateCoordinates(d, (Window)hwnd, a.root, 0, 0, &x, &y, &child);
    if (ok) { r->left = x; r->top = y; r->right = x + a.width; r->bottom = y + a.height; }
    dpy_close(d);
    return ok;
}

/* Mono's windows have no system menu: each window gets a model of the standard one (restore, move, size,
   minimize, maximize, separator, close), whose items can be removed, enabled and greyed. */
#define ITEMS 7
typedef struct { void *hwnd; int n; unsigned id[ITEMS], state[ITEMS]; } Menu;
static Menu menus[32];
static const unsigned std_ids[ITEMS] = { 0xF120, 0xF010, 0xF000, 0xF020, 0xF030, 0, 0xF060 };

void *GetSystemMenu(void *hwnd, unsigned revert)
{
    int i = 0;
    pthread_mutex_lock(&lock);
    while (i < 31 && menus[i].hwnd && menus[i].hwnd != hwnd) i++;
    if (!menus[i].hwnd || revert) {
        menus[i].hwnd = hwnd;
        menus[i].n = ITEMS;
        memcpy(menus[i].id, std_ids, sizeof std_ids);
        memset(menus[i].state, 0, sizeof menus[i].state);
    }
    pthread_mutex_unlock(&lock);
    return revert ? NULL : &menus[i];
}

static Menu *menu_of(void *h) { for (int i = 0; i < 32; i++) if (h == &menus[i]) return &menus[i]; return NULL; }

static int item(Menu *m, unsigned which, unsigned flags)
{
    if (!m) return -1;
    if (flags & 0x400) return which < (unsigned)m->n ? (int)which : -1; /* MF_BYPOSITION */
    for (int i = 0; i < m->n; i++) if (m->id[i] == which) return i;
    return -1;
}

int GetMenuItemCount(void *hmenu) { Menu *m = menu_of(hmenu); return m ? m->n : -1; }

int RemoveMenu(void *hmenu, unsigned pos, unsigned flags)
{
    Menu *m = menu_of(hmenu);
    int i = item(m, pos, flags);
    if (i < 0) return 0;
    for (m->n--; i < m->n; i++) { m->id[i] = m->id[i + 1]; m->state[i] = m->state[i + 1]; }
    return 1;
}

/* Returns the previous state (MF_GRAYED 1 | MF_DISABLED 2), or -1 for no such item. */
unsigned EnableMenuItem(void *hmenu, unsigned id, unsigned flags)
{
    Menu *m = menu_of(hmenu);
    int i = item(m, id, flags);
    if (i < 0) return (unsigned)-1;
    unsigned prev = m->state[i];
    m->state[i] = flags & 3;
    return prev;
}

int DrawMenuBar(void *hwnd) { return hwnd != NULL; }

/* kernel32 ini files, as on Windows: sections and keys case-insensitive, backslash paths and any file-name case. */
static FILE *ini_open(const char *file)
{
    char p[4096], q[4200];
    FILE *f = fopen(file, "r");
    if (f || strlen(file) >= sizeof p) return f;
    strcpy(p, file);
    for (char *c = p; *c; c++) if (*c == '\\') *c = '/';
    if ((f = fopen(p, "r"))) return f;
    char *slash = strrchr(p, '/'), *base = slash ? slash + 1 : p;
    if (slash) *slash = 0;
    DIR *dir = opendir(slash ? (*p ? p : "/") : ".");
    struct dirent *e;
    while (dir && !f && (e = readdir(dir)))
        if (!strcasecmp(e->d_name, base)) { snprintf(q, sizeof q, "%s/%s", slash ? p : ".", e->d_name); f = fopen(q, "r"); }
    if (dir) closedir(dir);
    return f;
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* No section: all section names; no key: all keys of the section; each NUL-terminated, the list ends with an extra NUL. */
unsigned GetPrivateProfileStringA(const char *sec, const char *key, const char *def, char *buf, unsigned size, const char *file)
{
    char line[4096], out[65536];
    size_t n = 0;
    int in = 0, found = 0, list = !sec || !key;
    FILE *f = file ? ini_open(file) : NULL;
    while (f && !found && fgets(line, sizeof line, f)) {
        char *s = trim(line), *eq;
        if (*s == '[') {
            if ((eq = strchr(s, ']'))) *eq = 0;
            s = trim(s + 1);
            in = sec && !strcasecmp(s, sec);
            if (!sec && n + strlen(s) + 2 < sizeof out) { strcpy(out + n, s); n += strlen(s) + 1; }
        } else if (in && *s != ';' && (eq = strchr(s, '='))) {
            *eq = 0;
            char *k = trim(s), *v = trim(eq + 1);
            size_t l = strlen(v);
            if (!key && n + strlen(k) + 2 < sizeof out) { strcpy(out + n, k); n += strlen(k) + 1; }
            else if (key && !strcasecmp(k, key)) {
                if (l >= 2 && (*v == '"' || *v == '\'') && v[l - 1] == *v) { v[l - 1] = 0; v++; }
                snprintf(out, sizeof out, "%s", v);
                n = strlen(out);
                found = 1;
            }
        }
    }
    if (f) fclose(f);
    if (!list && !found) { snprintf(out, sizeof out, "%s", def ? def : ""); n = strlen(out); while (n && out[n - 1] == ' ') out[--n] = 0; }
    if (!size) return 0;
    if (list && size < 2) { buf[0] = 0; return 0; }
    unsigned room = size - (list ? 2 : 1);
    unsigned len = n > room ? room : (unsigned)n;
    memcpy(buf, out, len);
    buf[len] = 0;
    if (list) buf[len + 1] = 0;
    return len;
}

unsigned GetPrivateProfileIntA(const char *sec, const char *key, int def, const char *file)
{
    char buf[256];
    if (!GetPrivateProfileStringA(sec, key, "", buf, sizeof buf, file)) return (unsigned)def;
    return (unsigned)strtol(buf, NULL, 10);
}
