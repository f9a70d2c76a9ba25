/* LD_PRELOAD library for Mono's SerialPort on a pseudo-terminal (the board's UART, Uart.cs):
 * TIOCMGET, and for rates with no termios constant TIOCGSERIAL and TIOCSSERIAL, fail there with
 * ENOTTY, so for exactly those requests a failure with ENOTTY becomes success, TIOCMGET reporting
 * no modem lines and TIOCGSERIAL a zeroed struct. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <linux/serial.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int r;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    r = real_ioctl(fd, request, arg);
    if (r == -1 && errno == ENOTTY) {
        if (request == TIOCMGET) {
            *(int *)arg = 0;
            return 0;
        }
        if (request == TIOCGSERIAL) {
            memset(arg, 0, sizeof(struct serial_struct));
            return 0;
        }
        if (request == TIOCSSERIAL)
            return 0;
    }
    return r;
}
