/*
 * Serial-line stand-in, preloaded with LD_PRELOAD: a virtual device's COM port is a pty here, and
 * a pty refuses the modem-line ioctls (DTR/RTS) that Mono's SerialPort makes when it opens the
 * port. On a terminal that refuses them, TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC succeed instead,
 * TIOCMGET reporting DSR, CTS and carrier up. Every other ioctl goes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int ret = real_ioctl(fd, request, arg);
    if (ret < 0 && isatty(fd) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CAR;
        ret = 0;
    }
    return ret;
}
