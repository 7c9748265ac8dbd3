/* Stand-in for the modem-control lines of a real serial cable, for tests over pseudo-terminals.
 * A pty answers ENOTTY or EINVAL to TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC, which SerialPort
 * calls when it opens with DtrEnable/RtsEnable, so the open fails. Preloaded with LD_PRELOAD,
 * this calls the real ioctl and, only when that fails so for those four requests, answers 0
 * (TIOCMGET: CTS, DSR and CD up). Build: gcc -shared -fPIC -o libnullmodem.so nullmodem.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int rc = real_ioctl(fd, request, arg);
    if (rc == -1 && (errno == ENOTTY || errno == EINVAL) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg) *(int *)arg = TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    }
    return rc;
}
