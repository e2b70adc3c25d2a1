/* Stand-in for the Windows calls the program makes (kernel32 power requests, user32 power-setting
 * notifications and SendMessage): they succeed and do nothing more, but for SendMessage's monitor
 * power (WM_SYSCOMMAND, SC_MONITORPOWER: lParam 2 off, -1 on), which stands in for the monitor, a
 * device: it keeps the simulated monitor's state, 1 or 0, in the file MONITOR_STATE (by default
 * /tmp/monitor-state), read by the meter and battery stand-ins. Mono resolves kernel32 inside
 * its own process, so this library is preloaded (LD_PRELOAD); it is also found as libuser32.so on
 * LD_LIBRARY_PATH. It also gives the meter stand-in's pseudo-terminal the modem-control lines a USB
 * serial port has, which Mono's SerialPort sets when it opens a port. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/ioctl.h>

/* kernel32 */
void *PowerCreateRequest(void *context) { return (void *)1; }
int PowerSetRequest(void *request, int type) { return 1; }
int PowerClearRequest(void *request, int type) { return 1; }
int CloseHandle(void *handle) { return 1; }

/* user32 */
void *RegisterPowerSettingNotification(void *recipient, void *setting, int flags) { return (void *)1; }
intptr_t SendMessage(void *window, unsigned int message, intptr_t wparam, intptr_t lparam)
{
    if (message == 0x0112 && wparam == 0xF170 && (lparam == 2 || lparam == -1)) {
        const char *path = getenv("MONITOR_STATE");
        FILE *state = fopen(path ? path : "/tmp/monitor-state", "w");
        if (state) {
            fputs(lparam == 2 ? "0\n" : "1\n", state);
            fclose(state);
        }
    }
    return 0;
}

/* serial port modem lines on a pseudo-terminal */
int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    }
    return result;
}
