/*
 * Stand-in for a serial line's modem lines: a preload library (LD_PRELOAD) for the program and
 * the tests. A pseudo-terminal has no modem lines, so the modem-line ioctls fail on it with
 * ENOTTY, and Mono's SerialPort.Open, which always sets DTR, then throws "Inappropriate ioctl
 * for device". Here those ioctls succeed on a pty, against modem lines kept in this process, so
 * that a pty opens as a serial port does. Every other call goes to the real ioctl unchanged.
 * stubs/with-preload builds it with gcc.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

/* The far end of the line is always there: clear to send, data set ready, carrier. */
static int modemLines = TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, ...);
    va_list arguments;
    void *argument;
    int result;

    va_start(arguments, request);
    argument = va_arg(arguments, void *);
    va_end(arguments);

    if (realIoctl == 0)
        realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = realIoctl(fd, request, argument);
    if (result != -1 || errno != ENOTTY || !isatty(fd))
        return result;

    switch (request)
    {
    case TIOCMGET:
        *(int *)argument = modemLines;
        return 0;
    case TIOCMSET:
        modemLines = *(int *)argument;
        return 0;
    case TIOCMBIS:
        modemLines |= *(int *)argument;
        return 0;
    case TIOCMBIC:
        modemLines &= ~*(int *)argument;
        return 0;
    }
    return result;
}
