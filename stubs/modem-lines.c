/* Stand-in for a serial port's modem lines (DTR, RTS, ...), not a real device: an LD_PRELOAD
 * library. A pseudo-terminal refuses ioctl TIOCMGET and TIOCMSET, which Mono's SerialPort.Open
 * needs; for those two, this answers with line bits it remembers. Every other call is untouched. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result == -1 && errno == ENOTTY && request == TIOCMGET) {
        *(int *)arg = lines;
        return 0;
    }
    if (result == -1 && errno == ENOTTY && request == TIOCMSET) {
        lines = *(int *)arg;
        return 0;
    }
    return result;
}
