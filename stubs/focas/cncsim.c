/*
 * Stand-in for a Fanuc CNC control, for the tests and for trying the program without a machine;
 * it is not Fanuc's code. `cncsim IP [name=value ...]` listens on IP port 8193 and answers the
 * stand-in FOCAS library (Fwlib32.c): each request line "<function> [number ...]" gets the line
 * "0 value ...", the values taken from the names given on the command line (0 when not given),
 * or "1" for a function it does not know. In a name, '#' stands for the request's first number:
 * abs1 is the absolute position of axis 1, p6711 parameter 6711.
 */
#include <arpa/inet.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

static const char *functions[][2] = {
    { "open", "" },
    { "statinfo", "hdck tmmode aut run motion mstb emergency alarm edit" },
    { "rdprgnum", "prgnum prgnum" },
    { "absolute2", "abs#" },
    { "relative2", "rel#" },
    { "machine", "mach#" },
    { "acts", "spindle" },
    { "actf", "feed" },
    { "rdparam", "p#" },
    { "rdcncid", "id1 id2 id3 id4" },
    { "sysinfo", "addinfo max_axis cnc_type mt_type series version axes" },
};

static char **state;
static int state_count;

static const char *value_of(const char *name)
{
    size_t n = strlen(name);
    for (int i = 0; i < state_count; i++)
        if (strncmp(state[i], name, n) == 0 && state[i][n] == '=') return state[i] + n + 1;
    return "0";
}

static void answer(const char *line, char *ans, size_t size)
{
    char function[32] = "", number[16] = "", names[128], name[48];
    sscanf(line, "%31s %15s", function, number);
    for (size_t f = 0; f < sizeof functions / sizeof functions[0]; f++) {
        if (strcmp(function, functions[f][0]) != 0) continue;
        size_t len = snprintf(ans, size, "0");
        strcpy(names, functions[f][1]);
        for (char *word = strtok(names, " "); word; word = strtok(NULL, " ")) {
            char *hash = strchr(word, '#');
            if (hash) snprintf(name, sizeof name, "%.*s%s", (int)(hash - word), word, number);
            else snprintf(name, sizeof name, "%s", word);
            len += snprintf(ans + len, size - len, " %s", value_of(name));
        }
        snprintf(ans + len, size - len, "\n");
        return;
    }
    snprintf(ans, size, "1\n");
}

static void *serve(void *arg)
{
    int fd = (int)(intptr_t)arg;
    FILE *in = fdopen(fd, "r");
    char line[128], ans[512];
    while (fgets(line, sizeof line, in)) {
        answer(line, ans, sizeof ans);
        if (send(fd, ans, strlen(ans), MSG_NOSIGNAL) < 0) break;
    }
    fclose(in);
    return NULL;
}

int main(int argc, char **argv)
{
    if (argc < 2) {
        fprintf(stderr, "usage: cncsim IP [name=value ...]\n");
        return 2;
    }
    state = argv + 2;
    state_count = argc - 2;

    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(8193) };
    int listener = socket(AF_INET, SOCK_STREAM, 0), one = 1;
    setsockopt(listener, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    if (inet_pton(AF_INET, argv[1], &addr.sin_addr) != 1
        || bind(listener, (struct sockaddr *)&addr, sizeof addr) != 0
        || listen(listener, 64) != 0) {
        perror("cncsim");
        return 1;
    }
    printf("cncsim listening on %s:8193\n", argv[1]);
    fflush(stdout);

    for (;;) {
        int fd = accept(listener, NULL, NULL);
        pthread_t thread;
        if (fd < 0) continue;
        if (pthread_create(&thread, NULL, serve, (void *)(intptr_t)fd) == 0) pthread_detach(thread);
        else close(fd);
    }
}
