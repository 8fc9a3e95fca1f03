/* Stand-in for the parts of user32.dll and kernel32.dll that LumiLink calls, for Mono on Linux.
   The low-level keyboard (13) and mouse (14) hooks are fed from the X display: one thread polls it
   every 100 ms and calls the mouse hook when the pointer moves, the keyboard hook when the key state
   changes. The thread ends once both hooks are unhooked. This desktop is never locked. */
#include <X11/Xlib.h>
#include <pthread.h>
#include <string.h>
#include <unistd.h>

typedef void *(*HookProc)(int code, void *wParam, void *lParam);
struct Kbd { unsigned vk, scan, flags, time; unsigned long extra; };
struct Mouse { int x, y; unsigned data, flags, time; unsigned long extra; };
static HookProc volatile hooks[2];
static volatile int running;

static void *poll_display(void *unused) {
  Display *d = XOpenDisplay(NULL);
  Window root, child;
  int x, y, last_x, last_y, wx, wy;
  unsigned mask;
  char keys[32], last_keys[32];
  if (d) {
    XQueryPointer(d, DefaultRootWindow(d), &root, &child, &last_x, &last_y, &wx, &wy, &mask);
    XQueryKeymap(d, last_keys);
  }
  while (d && (hooks[0] || hooks[1])) {
    XQueryPointer(d, DefaultRootWindow(d), &root, &child, &x, &y, &wx, &wy, &mask);
    XQueryKeymap(d, keys);
    HookProc keyboard = hooks[0], mouse = hooks[1];
    if ((x != last_x || y != last_y) && mouse) {
      struct Mouse m = { x, y, 0, 0, 0, 0 };
      mouse(0, (void *)0x200, &m);
    }
    if (memcmp(keys, last_keys, 32) && keyboard) {
      struct Kbd k = { 0, 0, 0, 0, 0 };
      keyboard(0, (void *)0x100, &k);
    }
    last_x = x; last_y = y; memcpy(last_keys, keys, 32);
    usleep(100000);
  }
  if (d) XCloseDisplay(d);
  running = 0;
  return NULL;
}

void *GetModuleHandle(const char *name) { return (void *)1; }

void *SetWindowsHookEx(int id, HookProc fn, void *module, unsigned thread) {
  if (id != 13 && id != 14) return NULL;
  hooks[id - 13] = fn;
  if (!running) {
    pthread_t t;
    running = 1;
    pthread_create(&t, NULL, poll_display, NULL);
    pthread_detach(t);
  }
  return (void *)(long)id;
}

void *CallNextHookEx(void *hook, int code, void *wParam, void *lParam) { return NULL; }

int UnhookWindowsHookEx(void *hook) {
  long id = (long)hook;
  if (id != 13 && id != 14) return 0;
  hooks[id - 13] = NULL;
  return 1;
}

void *OpenInputDesktop(unsigned flags, int inherit, unsigned access) { return (void *)1; }

int CloseDesktop(void *desktop) { return 1; }
