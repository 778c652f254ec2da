/* Stand-in for the five Windows calls in Ipc.cs (kernel32.dll): \\.\pipe\discord-ipc-N becomes the
   Unix socket discord-ipc-N in $XDG_RUNTIME_DIR, else $TMPDIR, else /tmp, where Discord's Linux app
   listens. A handle is the socket's descriptor; -1 is an invalid handle. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *sec,
                     uint32_t disposition, uint32_t flags, void *tmpl)
{
    char ascii[256];
    size_t n = 0;
    for (; name[n] && n < sizeof ascii - 1; n++) ascii[n] = (char)name[n];
    ascii[n] = 0;
    const char *prefix = "\\\\.\\pipe\\";
    if (strncmp(ascii, prefix, strlen(prefix)) != 0) return -1;
    const char *dir = getenv("XDG_RUNTIME_DIR");
    if (!dir || !*dir) dir = getenv("TMPDIR");
    if (!dir || !*dir) dir = "/tmp";
    struct sockaddr_un addr = { .sun_family = AF_UNIX };
    if ((size_t)snprintf(addr.sun_path, sizeof addr.sun_path, "%s/%s", dir, ascii + strlen(prefix)) >= sizeof addr.sun_path) return -1;
    int fd = socket(AF_UNIX, SOCK_STREAM, 0);
    if (fd < 0) return -1;
    if (connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0) { close(fd); return -1; }
    return fd;
}

int WriteFile(intptr_t h, const uint8_t *buf, uint32_t len, uint32_t *written, void *overlapped)
{
    uint32_t done = 0;
    while (done < len) {
        ssize_t r = send((int)h, buf + done, len - done, MSG_NOSIGNAL);
        if (r <= 0) break;
        done += (uint32_t)r;
    }
    *written = done;
    return done == len;
}

int ReadFile(intptr_t h, uint8_t *buf, uint32_t len, uint32_t *read, void *overlapped)
{
    ssize_t r = recv((int)h, buf, len, 0);
    *read = r > 0 ? (uint32_t)r : 0;
    return r > 0;
}

/* The bytes waiting to be read; false once the other end has closed. */
int PeekNamedPipe(intptr_t h, void *buf, uint32_t size, uint32_t *read, uint32_t *avail, uint32_t *left)
{
    char c;
    ssize_t r = recv((int)h, &c, 1, MSG_PEEK | MSG_DONTWAIT);
    if (r == 0 || (r < 0 && errno != EAGAIN && errno != EWOULDBLOCK)) return 0;
    int n = 0;
    if (ioctl((int)h, FIONREAD, &n) != 0) return 0;
    *avail = (uint32_t)n;
    if (left) *left = 0;
    return 1;
}

int CloseHandle(intptr_t h)
{
    return close((int)h) == 0;
}
