/* Stand-in for a serial port's modem lines, loaded with LD_PRELOAD. A pty (made by socat) serves
 * as the serial device, but it refuses the modem-line requests with ENOTTY or EINVAL. Where it
 * does, this library keeps each port's DTR and RTS and answers TIOCMGET as a null-modem cable
 * with loop-back handshaking: DSR and CD follow our own DTR, CTS follows our own RTS. Every other
 * call goes to the real ioctl unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines[1024];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    int *arg = va_arg(ap, int *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result != -1 || (errno != ENOTTY && errno != EINVAL) || fd < 0 || fd >= 1024)
        return result;
    switch (request) {
    case TIOCMGET:
        *arg = lines[fd] | (lines[fd] & TIOCM_DTR ? TIOCM_DSR | TIOCM_CAR : 0)
                         | (lines[fd] & TIOCM_RTS ? TIOCM_CTS : 0);
        return 0;
    case TIOCMBIS: lines[fd] |= *arg & (TIOCM_DTR | TIOCM_RTS); return 0;
    case TIOCMBIC: lines[fd] &= ~*arg; return 0;
    case TIOCMSET: lines[fd] = *arg & (TIOCM_DTR | TIOCM_RTS); return 0;
    }
    return result;
}
