/* Stand-in for the vendor's et199_net.dll: sends each call to stubs/et199_server.py over TCP. */
#include <netdb.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/socket.h>

#define ET_PORT "18199"
#define ET_NO_SERVER 0xE0000001u
#define ET_FAILED 0xE0000002u
#define ET_TOO_SMALL 0xF0000004u

static FILE *server;
static char *reply;
static size_t reply_size;

static char *hex(char *d, const unsigned char *s, int n)
{
    *d++ = ' ';
    while (n-- > 0)
        d += sprintf(d, "%02x", *s++);
    return d;
}

/* Sends "cmd ID a b" in hex; the server answers "code bytes", at most *n bytes into out. */
static unsigned call(const char *cmd, const unsigned char *ctx, const void *a, int na,
                     const void *b, int nb, unsigned char *out, int *n)
{
    int max = n ? *n : 0, len, i;
    char *line, *p;
    unsigned code;
    if (!server)
        return ET_NO_SERVER;
    p = line = malloc(strlen(cmd) + 2 * (8 + na + nb) + 5);
    p += sprintf(p, "%s", cmd);
    p = hex(p, ctx ? ctx + 44 : 0, ctx ? 8 : 0);
    p = hex(hex(p, a, na), b, nb);
    *p++ = '\n';
    i = send(fileno(server), line, p - line, MSG_NOSIGNAL);
    free(line);
    if (i < 0 || getline(&reply, &reply_size, server) < 0)
        return ET_FAILED;
    code = strtoul(reply, &p, 16);
    len = strcspn(++p, "\n") / 2;
    if (len > max)
        return ET_FAILED;
    for (i = 0; i < len; i++)
        sscanf(p + 2 * i, "%2hhx", out + i);
    if (n)
        *n = len;
    return code;
}

unsigned ETConnectServer(const char *host)
{
    struct addrinfo hints = {.ai_socktype = SOCK_STREAM}, *ai, *p;
    int fd = -1;
    if (getaddrinfo(host, ET_PORT, &hints, &ai))
        return ET_NO_SERVER;
    for (p = ai; p && fd < 0; p = p->ai_next)
        if ((fd = socket(p->ai_family, SOCK_STREAM, 0)) >= 0 && connect(fd, p->ai_addr, p->ai_addrlen))
            close(fd), fd = -1;
    freeaddrinfo(ai);
    if (fd < 0)
        return ET_NO_SERVER;
    server = fdopen(fd, "r");
    return 0;
}

unsigned ETDisConnectServer(void)
{
    if (!server)
        return ET_NO_SERVER;
    fclose(server);
    server = NULL;
    return 0;
}

unsigned ETEnum(unsigned char *list, int *count)
{
    unsigned char ids[8 * 64];
    int n = sizeof ids, i;
    unsigned ret = call("ENUM", 0, 0, 0, 0, 0, ids, &n);
    if (ret)
        return ret;
    n /= 8;
    if (!list || *count < n) {
        *count = n;
        return ET_TOO_SMALL;
    }
    memset(list, 0, 56 * n);
    for (i = 0; i < n; i++)
        memcpy(list + 56 * i + 44, ids + 8 * i, 8);
    *count = n;
    return 0;
}

unsigned ETOpen(unsigned char *ctx) { return call("OPEN", ctx, 0, 0, 0, 0, 0, 0); }

unsigned ETClose(unsigned char *ctx) { return call("CLOSE", ctx, 0, 0, 0, 0, 0, 0); }

unsigned ETChangeDir(unsigned char *ctx, const char *path)
{
    return call("CD", ctx, path, strlen(path), 0, 0, 0, 0);
}

unsigned ETVerifyPin(unsigned char *ctx, unsigned char *pin, int len, int type)
{
    return call("PIN", ctx, pin, len, 0, 0, 0, 0);
}

unsigned ETExecute(unsigned char *ctx, unsigned char *file, unsigned char *in, int inlen,
                   unsigned char *out, int size, int *returned)
{
    *returned = size;
    return call("EXEC", ctx, file, 4, in, inlen, out, returned);
}
