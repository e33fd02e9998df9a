/*
 * Stand-in for a serial line's modem-control signals. A pseudo-terminal has no DTR, RTS, DSR, CTS or CD,
 * so ioctl(TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC) fails on it with ENOTTY, and Mono's SerialPort.Open fails
 * with it. Loaded with LD_PRELOAD, this library lets those four requests succeed when the real call fails
 * with ENOTTY, TIOCMGET reporting DSR, CTS and CD, so that a socat pseudo-terminal acts as a serial line.
 * Build: gcc -shared -fPIC -o ptymodem.so ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
        errno = 0;
        return 0;
    }
    return result;
}
