/*
 * Stand-in for user32's clipboard calls on X11, built into libuser32.so beside IxreTra.exe, where
 * Mono finds it for "user32.dll". XFixes reports each change of the CLIPBOARD owner: every change
 * raises the sequence number, and while a window is registered each change posts
 * WM_CLIPBOARDUPDATE (0x031D) to it as the ClientMessage that Mono's X11 driver turns into that
 * WndProc message.
 */
#include <dlfcn.h>
#include <X11/Xlib.h>
#include <X11/extensions/Xfixes.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>

#define MAX_WINDOWS 16

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int fixes_event;
static Atom post_atom;
static uint32_t sequence;
static Window windows[MAX_WINDOWS];

/* Counts the owner changes that have reached this connection and posts each to the windows.
   Called with the lock held. */
static void drain(void)
{
    while (XPending(dpy)) {
        XEvent ev;
        XNextEvent(dpy, &ev);
        if (ev.type != fixes_event + XFixesSelectionNotify) continue;
        sequence++;
        for (int i = 0; i < MAX_WINDOWS; i++) {
            if (!windows[i]) continue;
            XEvent msg = {0};
            msg.xclient.type = ClientMessage;
            msg.xclient.window = windows[i];
            msg.xclient.message_type = post_atom;
            msg.xclient.format = 32;
            msg.xclient.data.l[0] = (long)windows[i];
            msg.xclient.data.l[1] = 0x031D;
            XSendEvent(dpy, windows[i], False, NoEventMask, &msg);
        }
        XFlush(dpy);
    }
}

static void *watch(void *unused)
{
    struct pollfd p = { ConnectionNumber(dpy), POLLIN, 0 };
    for (;;) {
        poll(&p, 1, 200);
        pthread_mutex_lock(&lock);
        drain();
        pthread_mutex_unlock(&lock);
    }
    return unused;
}

/* Opens the connection and starts the watching thread once. Called with the lock held. */
static int init(void)
{
    int error_base;
    pthread_t thread;
    if (dpy) return 1;
    if (!(dpy = XOpenDisplay(NULL))) return 0;
    if (!XFixesQueryExtension(dpy, &fixes_event, &error_base)) { XCloseDisplay(dpy); dpy = NULL; return 0; }
    post_atom = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    XFixesSelectSelectionInput(dpy, DefaultRootWindow(dpy), XInternAtom(dpy, "CLIPBOARD", False), XFixesSetSelectionOwnerNotifyMask);
    XSync(dpy, False);
    pthread_create(&thread, NULL, watch, NULL);
    pthread_detach(thread);
    return 1;
}

/* Mono's Windows Forms keeps its own X connection in XplatUIX11.DisplayHandle and buffers its
   clipboard requests there; the Mono runtime's embedding API finds it. */
static Display *forms_display(void)
{
    static Display *found;
    if (found) return found;
    void *(*image_loaded)(const char *) = dlsym(RTLD_DEFAULT, "mono_image_loaded");
    void *(*class_from_name)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*field_from_name)(void *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_get_field_from_name");
    void *(*vtable)(void *, void *) = dlsym(RTLD_DEFAULT, "mono_class_vtable");
    void *(*domain_get)(void) = dlsym(RTLD_DEFAULT, "mono_domain_get");
    void (*static_value)(void *, void *, void *) = dlsym(RTLD_DEFAULT, "mono_field_static_get_value");
    void *image, *klass, *field;
    if (!image_loaded || !static_value) return NULL;
    if ((image = image_loaded("System.Windows.Forms")) && (klass = class_from_name(image, "System.Windows.Forms", "XplatUIX11"))
        && (field = field_from_name(klass, "DisplayHandle")))
        static_value(vtable(domain_get(), klass), field, &found);
    return found;
}

/* Round trips on both connections first, so a change this process has just made is already
   counted. Called on the thread that runs the forms. */
uint32_t GetClipboardSequenceNumber(void)
{
    uint32_t result;
    Display *forms = forms_display();
    if (forms) XSync(forms, False);
    pthread_mutex_lock(&lock);
    if (init()) { XSync(dpy, False); drain(); }
    result = sequence;
    pthread_mutex_unlock(&lock);
    return result;
}

static int set_listener(Window window, Window old)
{
    int done = 0;
    pthread_mutex_lock(&lock);
    if (init())
        for (int i = 0; i < MAX_WINDOWS && !done; i++)
            if (windows[i] == old) { windows[i] = window; done = 1; }
    pthread_mutex_unlock(&lock);
    return done;
}

int AddClipboardFormatListener(void *hwnd) { return hwnd && set_listener((Window)hwnd, 0); }
int RemoveClipboardFormatListener(void *hwnd) { return hwnd && set_listener(0, (Window)hwnd); }
