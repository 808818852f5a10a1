/* Parte del sustituto de la báscula serie: un puerto serie real tiene líneas de módem
 * (DTR, RTS, DSR, CTS, CD) y un pseudo-terminal no, así que SerialPort de .NET no puede abrir
 * el pty con DtrEnable/RtsEnable (Bascula.cs del Agente Marchante las activa) y falla con ENOTTY.
 * Cargada con LD_PRELOAD en el agente, esta biblioteca responde TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC
 * en las terminales que no las tienen, como un puerto cuyo otro extremo tiene DSR, CTS y CD activas.
 * Compilar: cc -shared -fPIC -o lineas_modem.so lineas_modem.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lineas[4096];

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, req, arg);
    int err = errno;
    if (r == 0 || err != ENOTTY || fd < 0 || fd >= 4096 || !arg || !isatty(fd)) { errno = err; return r; }
    int *v = (int *)arg;
    switch (req)
    {
        case TIOCMGET: *v = lineas[fd] | TIOCM_DSR | TIOCM_CTS | TIOCM_CAR; return 0;
        case TIOCMSET: lineas[fd] = *v; return 0;
        case TIOCMBIS: lineas[fd] |= *v; return 0;
        case TIOCMBIC: lineas[fd] &= ~*v; return 0;
    }
    errno = err;
    return r;
}
