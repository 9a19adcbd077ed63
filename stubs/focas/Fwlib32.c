/*
 * Stand-in for Fanuc's FOCAS library Fwlib32.dll, written for the tests on Linux; it is not
 * Fanuc's library. It has the functions that src/Services/Fanuc/Focas1.cs declares, with the
 * structs laid out as Focas1's classes, and talks to the stand-in CNC (cncsim.c) over TCP:
 * each call sends one line "<function> [number ...]" and reads one line
 * "<return code> [value ...]", the values in the order of the struct's fields.
 * A failed connection or socket call gives -1.
 */
#include <arpa/inet.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>

typedef struct { int16_t hdck, tmmode, aut, run, motion, mstb, emergency, alarm, edit; } ODBST;
typedef struct { int32_t dummy, data, mdata; } ODBPRO;
typedef struct { int16_t dummy, type; int32_t data[8]; } ODBAXIS;
typedef struct { int16_t dummy, type; int32_t data; } ODBACT;
typedef struct { int16_t datano, type; int32_t ldata; } IODBPSD;
typedef struct { int16_t addinfo, max_axis; char cnc_type[2], mt_type[2], series[4], version[4], axes[2]; } ODBSYS;

#define MAX_HANDLES 256
/* The socket of each handle, -1 when the handle is free; handle 0 is never given. */
static int sockets[MAX_HANDLES] = { [0 ... MAX_HANDLES - 1] = -1 };
static pthread_mutex_t sockets_lock = PTHREAD_MUTEX_INITIALIZER;

/* Sends one request on the handle's socket and reads the answer line; *values points past the code. */
static short request(uint16_t h, const char *req, char *ans, size_t size, char **values)
{
    int fd = h < MAX_HANDLES ? sockets[h] : -1;
    size_t n = strlen(req), len = 0;
    if (fd < 0 || send(fd, req, n, MSG_NOSIGNAL) != (ssize_t)n) return -1;
    while (len < size - 1) {
        if (recv(fd, ans + len, 1, 0) != 1) return -1;
        if (ans[len] == '\n') break;
        len++;
    }
    ans[len] = '\0';
    return (short)strtol(ans, values, 10);
}

static long long next_number(char **p) { return strtoll(*p, p, 0); }

/* Copies the next word of the answer into a fixed-size field, padded with NULs. */
static void next_word(char **p, char *field, size_t size)
{
    char word[32] = "";
    int used = 0;
    sscanf(*p, "%31s%n", word, &used);
    *p += used;
    memset(field, 0, size);
    memcpy(field, word, strnlen(word, size));
}

short cnc_freelibhndl(uint16_t h)
{
    short ret = -1;
    pthread_mutex_lock(&sockets_lock);
    if (h < MAX_HANDLES && sockets[h] >= 0) {
        close(sockets[h]);
        sockets[h] = -1;
        ret = 0;
    }
    pthread_mutex_unlock(&sockets_lock);
    return ret;
}

short cnc_allclibhndl3(const char *ipaddr, uint16_t port, int32_t timeout, uint16_t *handle)
{
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(port) };
    struct timeval tv = { .tv_sec = timeout };
    char ans[32];
    uint16_t h;
    if (inet_pton(AF_INET, ipaddr, &addr.sin_addr) != 1) return -1;
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0) return -1;
    /* On Linux the send timeout also bounds connect. */
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);
    if (connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0) { close(fd); return -1; }

    pthread_mutex_lock(&sockets_lock);
    for (h = 1; h < MAX_HANDLES && sockets[h] >= 0; h++) ;
    if (h < MAX_HANDLES) sockets[h] = fd;
    pthread_mutex_unlock(&sockets_lock);
    if (h == MAX_HANDLES) { close(fd); return -1; }

    short ret = request(h, "open\n", ans, sizeof ans, NULL);
    if (ret != 0) { cnc_freelibhndl(h); return ret; }
    *handle = h;
    return 0;
}

short cnc_statinfo(uint16_t h, ODBST *st)
{
    char ans[256], *p;
    short ret = request(h, "statinfo\n", ans, sizeof ans, &p);
    if (ret != 0) return ret;
    int16_t *fields = (int16_t *)st;
    for (int i = 0; i < 9; i++) fields[i] = (int16_t)next_number(&p);
    return 0;
}

short cnc_rdprgnum(uint16_t h, ODBPRO *prg)
{
    char ans[128], *p;
    short ret = request(h, "rdprgnum\n", ans, sizeof ans, &p);
    if (ret != 0) return ret;
    prg->data = (int32_t)next_number(&p);
    prg->mdata = (int32_t)next_number(&p);
    return 0;
}

static short read_axis(uint16_t h, const char *function, int16_t axis, ODBAXIS *pos)
{
    char req[64], ans[128], *p;
    snprintf(req, sizeof req, "%s %d\n", function, axis);
    short ret = request(h, req, ans, sizeof ans, &p);
    if (ret != 0) return ret;
    pos->type = axis;
    pos->data[0] = (int32_t)next_number(&p);
    return 0;
}

short cnc_absolute2(uint16_t h, int16_t axis, int16_t length, ODBAXIS *pos) { return read_axis(h, "absolute2", axis, pos); }
short cnc_relative2(uint16_t h, int16_t axis, int16_t length, ODBAXIS *pos) { return read_axis(h, "relative2", axis, pos); }
short cnc_machine(uint16_t h, int16_t axis, int16_t length, ODBAXIS *pos) { return read_axis(h, "machine", axis, pos); }

static short read_act(uint16_t h, const char *req, ODBACT *act)
{
    char ans[128], *p;
    short ret = request(h, req, ans, sizeof ans, &p);
    if (ret != 0) return ret;
    act->data = (int32_t)next_number(&p);
    return 0;
}

short cnc_acts(uint16_t h, ODBACT *act) { return read_act(h, "acts\n", act); }
short cnc_actf(uint16_t h, ODBACT *act) { return read_act(h, "actf\n", act); }

short cnc_rdcncid(uint16_t h, uint32_t *cncid)
{
    char ans[256], *p;
    short ret = request(h, "rdcncid\n", ans, sizeof ans, &p);
    if (ret != 0) return ret;
    for (int i = 0; i < 4; i++) cncid[i] = (uint32_t)next_number(&p);
    return 0;
}

short cnc_rdparam(uint16_t h, int16_t number, int16_t axis, int16_t length, IODBPSD *param)
{
    char req[64], ans[128], *p;
    snprintf(req, sizeof req, "rdparam %d %d\n", number, axis);
    short ret = request(h, req, ans, sizeof ans, &p);
    if (ret != 0) return ret;
    param->datano = number;
    param->type = axis;
    param->ldata = (int32_t)next_number(&p);
    return 0;
}

short cnc_sysinfo(uint16_t h, ODBSYS *sys)
{
    char ans[256], *p;
    short ret = request(h, "sysinfo\n", ans, sizeof ans, &p);
    if (ret != 0) return ret;
    sys->addinfo = (int16_t)next_number(&p);
    sys->max_axis = (int16_t)next_number(&p);
    next_word(&p, sys->cnc_type, sizeof sys->cnc_type);
    next_word(&p, sys->mt_type, sizeof sys->mt_type);
    next_word(&p, sys->series, sizeof sys->series);
    next_word(&p, sys->version, sizeof sys->version);
    next_word(&p, sys->axes, sizeof sys->axes);
    return 0;
}
