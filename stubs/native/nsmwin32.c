/*
 * Stand-in for three Win32 entry points that the program calls by P/Invoke and that Mono on
 * Linux does not have: user32 GetLastInputInfo, iphlpapi GetIfEntry2 and GetBestInterface.
 * The program's .config (<dllmap>/<dllentry>) sends only these names here. Each answers from
 * the real Linux source: the X server's idle time (MIT-SCREEN-SAVER extension), the kernel's
 * interface counters in /sys/class/net and the routing table in /proc/net/route.
 * libX11 and libXss are opened at call time, so this library loads without them.
 */
#include <dlfcn.h>
#include <net/if.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_FOUND 1168

/* ---- user32 GetLastInputInfo ---- */

typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;
/* XScreenSaverInfo of <X11/extensions/scrnsaver.h>, declared here so no X headers are needed. */
typedef struct { unsigned long window; int state, kind; unsigned long til_or_since, idle, eventMask; } XssInfo;

/* The base of Mono's Environment.TickCount on Linux: CLOCK_MONOTONIC_COARSE in milliseconds, cut to
   32 bits. The same clock matters: with plain CLOCK_MONOTONIC, dwTime can lie a few ms after the
   caller's later TickCount, and the caller's unsigned difference then reads as 49 days idle. */
static uint32_t tick_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &ts);
    return (uint32_t)((uint64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

int GetLastInputInfo(LASTINPUTINFO *plii)
{
    static void *x11, *xss;
    if (!plii || plii->cbSize != sizeof *plii) return 0;
    if (!x11) x11 = dlopen("libX11.so.6", RTLD_NOW);
    if (!xss) xss = dlopen("libXss.so.1", RTLD_NOW);
    if (!x11 || !xss) return 0;
    void *(*open_display)(const char *) = (void *(*)(const char *))dlsym(x11, "XOpenDisplay");
    int (*close_display)(void *) = (int (*)(void *))dlsym(x11, "XCloseDisplay");
    unsigned long (*root)(void *) = (unsigned long (*)(void *))dlsym(x11, "XDefaultRootWindow");
    int (*query_ext)(void *, int *, int *) = (int (*)(void *, int *, int *))dlsym(xss, "XScreenSaverQueryExtension");
    int (*query_info)(void *, unsigned long, XssInfo *) = (int (*)(void *, unsigned long, XssInfo *))dlsym(xss, "XScreenSaverQueryInfo");
    if (!open_display || !close_display || !root || !query_ext || !query_info) return 0;

    /* A connection per call: the X server may come and go between calls, and a kept
       connection that breaks makes Xlib end the process. Closing it resets an X server that has
       no other client (Xvfb without -noreset); the program's own Windows Forms connection keeps
       the server up, so the idle time runs on. */
    void *dpy = open_display(NULL); /* $DISPLAY */
    if (!dpy) return 0;
    XssInfo info;
    int ev, err, ok = query_ext(dpy, &ev, &err) && query_info(dpy, root(dpy), &info);
    close_display(dpy);
    if (!ok) return 0;
    plii->dwTime = tick_ms() - (uint32_t)info.idle;
    return 1;
}

/* ---- iphlpapi GetIfEntry2 ---- */

/* MIB_IF_ROW2 offsets that the caller uses: InterfaceIndex, InOctets, OutOctets. */
#define ROW2_INDEX 8
#define ROW2_IN_OCTETS 1208
#define ROW2_OUT_OCTETS 1280

static int read_counter(const char *ifname, const char *counter, uint64_t *value)
{
    char path[96];
    snprintf(path, sizeof path, "/sys/class/net/%s/statistics/%s", ifname, counter);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    unsigned long long v;
    int ok = fscanf(f, "%llu", &v) == 1;
    fclose(f);
    *value = v;
    return ok;
}

unsigned int GetIfEntry2(unsigned char *row)
{
    uint32_t index;
    uint64_t rx, tx;
    char name[IF_NAMESIZE];
    if (!row) return ERROR_INVALID_PARAMETER;
    memcpy(&index, row + ROW2_INDEX, sizeof index);
    if (!if_indextoname(index, name) || !read_counter(name, "rx_bytes", &rx) || !read_counter(name, "tx_bytes", &tx))
        return ERROR_FILE_NOT_FOUND;
    memcpy(row + ROW2_IN_OCTETS, &rx, sizeof rx);
    memcpy(row + ROW2_OUT_OCTETS, &tx, sizeof tx);
    return 0;
}

/* ---- iphlpapi GetBestInterface ---- */

/* dest is an IPv4 address in network byte order. /proc/net/route prints destinations and masks
   the same way (the address's bytes read as a native integer), so they compare directly. */
unsigned int GetBestInterface(uint32_t dest, uint32_t *best_index)
{
    char line[256], ifname[IF_NAMESIZE], best[IF_NAMESIZE] = "";
    unsigned int route, flags, metric, mask, best_metric = 0;
    int best_len = -1;
    if (!best_index) return ERROR_INVALID_PARAMETER;
    FILE *f = fopen("/proc/net/route", "r");
    if (!f) return ERROR_NOT_FOUND;
    while (fgets(line, sizeof line, f)) {
        /* Iface Destination Gateway Flags RefCnt Use Metric Mask ...; the header line fails here. */
        if (sscanf(line, "%15s %x %*x %x %*d %*d %u %x", ifname, &route, &flags, &metric, &mask) != 5) continue;
        if (!(flags & 0x0001) || (flags & 0x0200) || (dest & mask) != route) continue; /* RTF_UP, RTF_REJECT */
        int len = __builtin_popcount(mask); /* longest prefix wins, then the lowest metric */
        if (len > best_len || (len == best_len && metric < best_metric)) {
            best_len = len;
            best_metric = metric;
            strcpy(best, ifname);
        }
    }
    fclose(f);
    if (best_len < 0 || !(*best_index = if_nametoindex(best))) return ERROR_NOT_FOUND;
    return 0;
}
