/* Stand-in for Windows' WinINet (wininet.dll), so that the ftpResponse library runs off Windows.
 * Only the functions that src/ftpResponse.cs imports, under their EntryPoint names: a plain FTP
 * client (RFC 959) over BSD sockets. Built into libwininet.so by src/ftpResponse.csproj. */
#include <netdb.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <sys/socket.h>

typedef struct { uint32_t low, high; } FILETIME;

/* The library's WIN32_FIND_DATA as Mono marshals it (ANSI). */
typedef struct {
    uint32_t attributes;
    FILETIME created, accessed, written;
    uint32_t sizeHigh, sizeLow, reserved0, reserved1;
    char name[260];
    char alternate[14];
} FINDDATA;

enum { SESSION = 1, CONNECTION, SEARCH };

/* Handles are numbers that are never given out twice, so a handle closed twice or used after
 * closing is simply not found, even when another session is open by then. */
typedef struct handle {
    struct handle *next;
    intptr_t id;
    int kind;
    int control, passive, buffered, start;  /* connection */
    char buffer[4096];
    FINDDATA *entries;                      /* search */
    int count, index;
} handle;

static handle *handles;
static intptr_t lastId;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* The text of every reply that the calling thread's last call read. */
static __thread char replies[8192];

static void *add(int kind, handle *h)
{
    pthread_mutex_lock(&lock);
    h->kind = kind;
    h->id = ++lastId;
    h->next = handles;
    handles = h;
    pthread_mutex_unlock(&lock);
    return (void *)h->id;
}

static handle *find(void *id, int kind, int unlink)
{
    pthread_mutex_lock(&lock);
    handle **p = &handles;
    while (*p && ((*p)->id != (intptr_t)id || (kind && (*p)->kind != kind)))
        p = &(*p)->next;
    handle *h = *p;
    if (h && unlink)
        *p = h->next;
    pthread_mutex_unlock(&lock);
    return h;
}

static handle *begin(void *id, int kind)
{
    replies[0] = 0;
    return find(id, kind, 0);
}

/* "\\" is a path separator in the local names, as on Windows. */
static FILE *openLocal(const char *name, const char *mode)
{
    char path[4096];
    snprintf(path, sizeof path, "%s", name);
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    return fopen(path, mode);
}

static int readLine(handle *c, char *line, int size)
{
    int n = 0;
    for (;;) {
        if (c->start == c->buffered) {
            c->start = 0;
            c->buffered = recv(c->control, c->buffer, sizeof c->buffer, 0);
            if (c->buffered <= 0) {
                c->buffered = 0;
                return -1;
            }
        }
        char ch = c->buffer[c->start++];
        if (n < size - 1)
            line[n++] = ch;
        if (ch == '\n')
            break;
    }
    line[n] = 0;
    return n;
}

/* Reads one reply, every line of it, and returns its code, or -1 when the connection is lost. */
static int reply(handle *c)
{
    char line[1024];
    if (readLine(c, line, sizeof line) < 4)
        return -1;
    strncat(replies, line, sizeof replies - strlen(replies) - 1);
    int code = atoi(line);
    if (line[3] == '-')
        do {
            if (readLine(c, line, sizeof line) < 0)
                return -1;
            strncat(replies, line, sizeof replies - strlen(replies) - 1);
        } while (!(atoi(line) == code && line[3] == ' '));
    return code;
}

static int command(handle *c, const char *verb, const char *argument)
{
    char line[1024];
    int n = snprintf(line, sizeof line, argument ? "%s %s\r\n" : "%s\r\n", verb, argument);
    if (send(c->control, line, n, MSG_NOSIGNAL) != n)
        return -1;
    return reply(c);
}

/* Sends the transfer command over a new data connection (PASV, or PORT on the control socket's
 * local address) and returns the data socket once the server has accepted it, else -1. */
static int openData(handle *c, const char *verb, const char *argument)
{
    struct sockaddr_in address;
    socklen_t length = sizeof address;
    int data = socket(AF_INET, SOCK_STREAM, 0), listener = -1;
    if (c->passive) {
        unsigned h[6];
        if (command(c, "PASV", NULL) != 227) goto fail;
        char *p = strrchr(replies, '(');
        if (!p || sscanf(p, "(%u,%u,%u,%u,%u,%u", &h[0], &h[1], &h[2], &h[3], &h[4], &h[5]) != 6)
            goto fail;
        address.sin_family = AF_INET;
        address.sin_addr.s_addr = htonl(h[0] << 24 | h[1] << 16 | h[2] << 8 | h[3]);
        address.sin_port = htons(h[4] << 8 | h[5]);
        if (connect(data, (struct sockaddr *)&address, sizeof address) < 0) goto fail;
    } else {
        char port[64];
        listener = data;
        getsockname(c->control, (struct sockaddr *)&address, &length);
        address.sin_port = 0;
        if (bind(listener, (struct sockaddr *)&address, sizeof address) < 0 || listen(listener, 1) < 0
            || getsockname(listener, (struct sockaddr *)&address, &length) < 0) goto fail;
        uint32_t ip = ntohl(address.sin_addr.s_addr);
        unsigned number = ntohs(address.sin_port);
        snprintf(port, sizeof port, "%u,%u,%u,%u,%u,%u", ip >> 24, ip >> 16 & 255, ip >> 8 & 255,
                 ip & 255, number >> 8, number & 255);
        if (command(c, "PORT", port) != 200) goto fail;
    }
    int code = command(c, verb, argument);
    if (code < 100 || code > 199) goto fail;
    if (listener >= 0) {
        data = accept(listener, NULL, NULL);
        close(listener);
    }
    return data;
fail:
    close(data);
    return -1;
}

/* Closes the data connection and reads the reply that ends the transfer. */
static int closeData(handle *c, int data)
{
    close(data);
    int code = reply(c);
    return code >= 200 && code < 300;
}

static int setType(handle *c, int flags)
{
    return command(c, "TYPE", (flags & 3) == 1 ? "A" : "I") == 200;
}

void *InternetOpenA(const char *agent, int accessType, const char *proxy, const char *bypass, int flags)
{
    return add(SESSION, calloc(1, sizeof(handle)));
}

void *InternetConnectA(void *session, const char *server, int port, const char *user,
                       const char *password, int service, int flags, int context)
{
    struct addrinfo hints = { .ai_family = AF_INET, .ai_socktype = SOCK_STREAM }, *found;
    char portText[16];
    if (!begin(session, SESSION))
        return NULL;
    snprintf(portText, sizeof portText, "%d", port);
    if (getaddrinfo(server, portText, &hints, &found) != 0)
        return NULL;
    handle *c = calloc(1, sizeof(handle));
    c->passive = (flags & 0x08000000) != 0;
    c->control = socket(AF_INET, SOCK_STREAM, 0);
    int code = connect(c->control, found->ai_addr, found->ai_addrlen) < 0 ? -1 : reply(c);
    freeaddrinfo(found);
    if (code == 220) {
        code = command(c, "USER", user ? user : "");
        if (code == 331)
            code = command(c, "PASS", password ? password : "");
    }
    if (code == 230)
        return add(CONNECTION, c);
    close(c->control);
    free(c);
    return NULL;
}

int InternetCloseHandle(void *id)
{
    handle *h = find(id, 0, 1);
    if (!h)
        return 0;
    if (h->kind == CONNECTION) {
        replies[0] = 0;
        command(h, "QUIT", NULL);
        close(h->control);
    }
    free(h->entries);
    free(h);
    return 1;
}

int InternetGetLastResponseInfoA(int *error, char *buffer, int *length)
{
    int n = strlen(replies);
    *error = 0;
    if (*length > 0)
        snprintf(buffer, *length, "%s", replies);
    *length = n;
    return 1;
}

/* Each of these returns TRUE when the server accepts the command (a 2xx reply). */
#define SIMPLE(name, verb)                                                \
    int name(void *id, const char *argument)                              \
    {                                                                     \
        handle *c = begin(id, CONNECTION);                                \
        return c && command(c, verb, argument) / 100 == 2;                \
    }
SIMPLE(FtpSetCurrentDirectoryA, "CWD")
SIMPLE(FtpCreateDirectoryA, "MKD")
SIMPLE(FtpRemoveDirectoryA, "RMD")
SIMPLE(FtpDeleteFileA, "DELE")

int FtpRenameFileA(void *id, const char *existing, const char *newName)
{
    handle *c = begin(id, CONNECTION);
    return c && command(c, "RNFR", existing) == 350 && command(c, "RNTO", newName) / 100 == 2;
}

int FtpGetCurrentDirectoryA(void *id, char *buffer, int *length)
{
    handle *c = begin(id, CONNECTION);
    if (!c || command(c, "PWD", NULL) != 257)
        return 0;
    /* The path is quoted in the reply, with any quote inside it doubled. */
    char path[1024], *p = strchr(replies, '"');
    int n = 0;
    while (p && *++p && n < (int)sizeof path - 1 && (*p != '"' || *++p == '"'))
        path[n++] = *p;
    path[n] = 0;
    if (*length > 0)
        snprintf(buffer, *length, "%s", path);
    *length = n;
    return 1;
}

int FtpPutFileA(void *id, const char *localFile, const char *remoteFile, int flags, int context)
{
    handle *c = begin(id, CONNECTION);
    FILE *file = c ? openLocal(localFile, "rb") : NULL;
    int data = -1, sent = 1;
    char chunk[8192];
    size_t n;
    if (file && setType(c, flags) && (data = openData(c, "STOR", remoteFile)) >= 0) {
        while ((n = fread(chunk, 1, sizeof chunk, file)) > 0)
            sent &= send(data, chunk, n, MSG_NOSIGNAL) == (ssize_t)n;
        sent = closeData(c, data) && sent;
    }
    if (file)
        fclose(file);
    return data >= 0 && sent;
}

int FtpGetFileA(void *id, const char *remoteFile, const char *newFile, int failIfExists,
                int attributes, int flags, int *context)
{
    handle *c = begin(id, CONNECTION);
    FILE *file = NULL;
    int data, written = 1;
    char chunk[8192];
    ssize_t n;
    if (!c || !setType(c, flags) || (data = openData(c, "RETR", remoteFile)) < 0)
        return 0;
    /* The local file is made only once the server sends it, so a failed RETR leaves nothing. */
    if (!(file = openLocal(newFile, failIfExists ? "wbx" : "wb")))
        written = 0;
    while (file && (n = recv(data, chunk, sizeof chunk, 0)) > 0)
        written &= fwrite(chunk, 1, n, file) == (size_t)n;
    if (file)
        written &= fclose(file) == 0;
    return closeData(c, data) && written;
}

/* Fills entry from one line of a Unix "ls -l" listing; 0 for a line that isn't one, such as
 * "total 8". A time without a year falls in the last twelve months. */
static int parseEntry(const char *line, FINDDATA *entry)
{
    char permissions[16], month[4], clock[8];
    unsigned long long size;
    int day, name = 0;
    if (sscanf(line, "%15s %*s %*s %*s %llu %3s %d %7s %n", permissions, &size, month, &day,
               clock, &name) < 5 || !name || !line[name])
        return 0;
    static const char months[] = "JanFebMarAprMayJunJulAugSepOctNovDec";
    const char *m = strstr(months, month);
    if (!m)
        return 0;
    time_t now = time(NULL);
    struct tm when = { .tm_mday = day, .tm_mon = (m - months) / 3 };
    if (strchr(clock, ':')) {
        sscanf(clock, "%d:%d", &when.tm_hour, &when.tm_min);
        when.tm_year = gmtime(&now)->tm_year;
        struct tm copy = when;
        if (timegm(&copy) > now + 86400)
            when.tm_year--;
    } else
        when.tm_year = atoi(clock) - 1900;
    uint64_t ticks = ((uint64_t)timegm(&when) + 11644473600ULL) * 10000000ULL;
    memset(entry, 0, sizeof *entry);
    /* Directory 0x10; read-only 0x01 when the owner may not write; else a file is normal, 0x80. */
    entry->attributes = (permissions[0] == 'd' ? 0x10 : 0) | (permissions[2] != 'w' ? 0x01 : 0);
    if (!entry->attributes)
        entry->attributes = 0x80;
    entry->written.low = (uint32_t)ticks;
    entry->written.high = (uint32_t)(ticks >> 32);
    entry->sizeHigh = (uint32_t)(size >> 32);
    entry->sizeLow = (uint32_t)size;
    snprintf(entry->name, sizeof entry->name, "%s", line + name);
    return 1;
}

/* Lists the current folder with a plain LIST: the library only ever asks for "*.*". */
void *FtpFindFirstFileA(void *id, const char *pattern, FINDDATA *first, int flags, int context)
{
    handle *c = begin(id, CONNECTION);
    int data, size = 0, n;
    char *listing = NULL, *rest;
    if (!c || (data = openData(c, "LIST", NULL)) < 0)
        return NULL;
    do {
        listing = realloc(listing, size + 8193);
        n = recv(data, listing + size, 8192, 0);
        size += n > 0 ? n : 0;
    } while (n > 0);
    listing[size] = 0;
    handle *search = calloc(1, sizeof(handle));
    if (closeData(c, data))
        for (char *line = strtok_r(listing, "\r\n", &rest); line;
             line = strtok_r(NULL, "\r\n", &rest)) {
            search->entries = realloc(search->entries, (search->count + 1) * sizeof(FINDDATA));
            search->count += parseEntry(line, &search->entries[search->count]);
        }
    free(listing);
    if (search->count == 0) {
        free(search->entries);
        free(search);
        return NULL;
    }
    *first = search->entries[search->index++];
    return add(SEARCH, search);
}

void *InternetFindNextFileA(void *id, FINDDATA *next)
{
    handle *search = find(id, SEARCH, 0);
    if (!search || search->index >= search->count)
        return NULL;
    *next = search->entries[search->index++];
    return (void *)1;
}
