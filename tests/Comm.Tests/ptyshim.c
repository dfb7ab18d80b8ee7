/*
 * LD_PRELOAD shim for the serial tests. Mono's SerialPort sets the DTR/RTS modem lines when it
 * opens a port; a pseudo-terminal has no modem lines and the kernel answers those ioctls with
 * ENOTTY ("Inappropriate ioctl for device"). This wraps ioctl(): TIOCMGET/TIOCMSET/TIOCMBIS/
 * TIOCMBIC that fail on a pty are answered here with a kept line state; everything else goes
 * to the real ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines = TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;

static int is_pty(int fd)
{
    char link[64];
    char path[256];
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    ssize_t n = readlink(link, path, sizeof path - 1);
    if (n < 0)
    {
        return 0;
    }
    path[n] = '\0';
    return strncmp(path, "/dev/pts/", 9) == 0 || strcmp(path, "/dev/ptmx") == 0;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);

    if (real_ioctl == NULL)
    {
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }
    int rc = real_ioctl(fd, request, arg);
    int err = errno;
    if (rc == 0 || (err != ENOTTY && err != EINVAL) || !is_pty(fd))
    {
        errno = err;
        return rc;
    }

    int *bits = (int *)arg;
    switch (request)
    {
    case TIOCMGET:
        *bits = lines;
        return 0;
    case TIOCMSET:
        lines = (lines & ~(TIOCM_DTR | TIOCM_RTS)) | (*bits & (TIOCM_DTR | TIOCM_RTS));
        return 0;
    case TIOCMBIS:
        lines |= *bits & (TIOCM_DTR | TIOCM_RTS);
        return 0;
    case TIOCMBIC:
        lines &= ~(*bits & (TIOCM_DTR | TIOCM_RTS));
        return 0;
    default:
        errno = err;
        return rc;
    }
}
