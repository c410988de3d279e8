/*
 * Stand-in for the native RPC library behind SecureRpcBinding (RpcServer.dll and
 * RpcNativeClient.dll), which cannot be had. Written from its callers, RpcServerHost.cs and
 * RpcClientWrapper.cs, and built twice by the library's build: as libRpcServer.so and as
 * libRpcNativeClient.so, the names Mono maps those DllImports to.
 *
 * A service listens on an abstract Unix domain socket named after a hash of its service name, so
 * a client and a service reach each other in one process or in two. One request is one
 * connection: the client writes the message id and the data, a receive takes them, and the reply
 * goes back on the same connection. Strings arrive as UTF-16.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

enum { RPC_OK = 0, RPC_FAILED = -1, RPC_INVALID_ARGUMENT = -2, RPC_NOT_CONNECTED = -4, RPC_TIMEOUT = -6 };

/* A request read from a client, waiting for its reply on fd. */
struct request {
    char *service;
    char *id;
    int fd;
    void *data;
    uint64_t size;
    struct request *next;
};

/* A listening service; busy counts the receives under way, and the last one frees a stopped one. */
struct server {
    char *service;
    int fd;
    int busy;
    int stopped;
    struct server *next;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct request *requests;
static struct server *servers;

static char *to_utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length])
        length++;
    char *result = malloc(length * 3 + 1), *out = result;
    for (; *text; text++) {
        uint16_t c = *text;
        if (c < 0x80) {
            *out++ = (char)c;
        } else if (c < 0x800) {
            *out++ = (char)(0xC0 | c >> 6);
            *out++ = (char)(0x80 | (c & 0x3F));
        } else {
            *out++ = (char)(0xE0 | c >> 12);
            *out++ = (char)(0x80 | (c >> 6 & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *out = 0;
    return result;
}

static socklen_t service_address(const char *service, struct sockaddr_un *address)
{
    uint64_t hash = 14695981039346656037ULL;
    for (; *service; service++)
        hash = (hash ^ (unsigned char)*service) * 1099511628211ULL;
    memset(address, 0, sizeof *address);
    address->sun_family = AF_UNIX;
    int length = snprintf(address->sun_path + 1, sizeof address->sun_path - 1, "rpc-stub-%016llx", (unsigned long long)hash);
    return (socklen_t)(offsetof(struct sockaddr_un, sun_path) + 1 + length);
}

static int send_all(int fd, const void *data, size_t size)
{
    for (const char *p = data; size > 0;) {
        ssize_t n = send(fd, p, size, MSG_NOSIGNAL);
        if (n <= 0)
            return -1;
        p += n;
        size -= (size_t)n;
    }
    return 0;
}

static int recv_all(int fd, void *data, size_t size)
{
    for (char *p = data; size > 0;) {
        ssize_t n = recv(fd, p, size, 0);
        if (n <= 0)
            return -1;
        p += n;
        size -= (size_t)n;
    }
    return 0;
}

static void free_request(struct request *request)
{
    close(request->fd);
    free(request->service);
    free(request->id);
    free(request->data);
    free(request);
}

/* Reads one request frame: id length (u32), id, data length (u64), data. */
static struct request *read_request(int fd, const char *service)
{
    uint32_t id_size;
    uint64_t size;
    struct request *request = calloc(1, sizeof *request);
    request->fd = fd;
    request->service = strdup(service);
    if (recv_all(fd, &id_size, sizeof id_size) == 0 && id_size < 4096) {
        request->id = calloc(id_size + 1, 1);
        if (recv_all(fd, request->id, id_size) == 0 && recv_all(fd, &size, sizeof size) == 0) {
            request->size = size;
            request->data = malloc(size ? size : 1);
            if (request->data && recv_all(fd, request->data, size) == 0)
                return request;
        }
    }
    free_request(request);
    return NULL;
}

int StartServer(const uint16_t *hostName, const uint16_t *serviceName, const uint16_t *capabilityName)
{
    (void)hostName;
    (void)capabilityName;
    if (!serviceName)
        return RPC_INVALID_ARGUMENT;
    struct sockaddr_un address;
    char *service = to_utf8(serviceName);
    socklen_t length = service_address(service, &address);
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC | SOCK_NONBLOCK, 0);
    if (fd < 0 || bind(fd, (struct sockaddr *)&address, length) != 0 || listen(fd, 64) != 0) {
        int error = errno;
        if (fd >= 0)
            close(fd);
        free(service);
        return error ? error : RPC_FAILED;
    }
    struct server *server = calloc(1, sizeof *server);
    server->service = service;
    server->fd = fd;
    pthread_mutex_lock(&lock);
    server->next = servers;
    servers = server;
    pthread_mutex_unlock(&lock);
    return RPC_OK;
}

static void release_server(struct server *server)
{
    close(server->fd);
    free(server->service);
    free(server);
}

void StopServer(const uint16_t *serviceName)
{
    char *service = to_utf8(serviceName);
    struct server *server = NULL;
    int release = 0;
    pthread_mutex_lock(&lock);
    for (struct server **link = &servers; *link; link = &(*link)->next) {
        if (strcmp((*link)->service, service) == 0) {
            server = *link;
            *link = server->next;
            server->stopped = 1;
            release = server->busy == 0;
            break;
        }
    }
    /* Requests not yet answered end with the service: their clients see the connection close. */
    for (struct request **link = &requests; server && *link;) {
        struct request *request = *link;
        if (strcmp(request->service, service) == 0) {
            *link = request->next;
            free_request(request);
        } else {
            link = &request->next;
        }
    }
    pthread_mutex_unlock(&lock);
    if (server) {
        shutdown(server->fd, SHUT_RDWR); /* wakes the receives under way */
        if (release)
            release_server(server);
    }
    free(service);
}

/*
 * Waits up to timeoutInMs (beyond an int, no limit) for a request to the service; a service that
 * is not listening has none, and the call waits out its timeout. A signal ends the wait early, as
 * an empty one, so that the runtime can stop the thread.
 */
int ReceiveRpcRequest(const uint16_t *serviceName, void **data, int64_t *szData, int64_t timeoutInMs)
{
    int timeout = timeoutInMs > INT32_MAX ? -1 : (int)timeoutInMs, result = RPC_TIMEOUT;
    char *service = to_utf8(serviceName);
    pthread_mutex_lock(&lock);
    struct server *server = servers;
    while (server && strcmp(server->service, service) != 0)
        server = server->next;
    if (server)
        server->busy++;
    pthread_mutex_unlock(&lock);
    if (!server) {
        poll(NULL, 0, timeout);
        free(service);
        return result;
    }

    struct pollfd listening = { .fd = server->fd, .events = POLLIN };
    int fd;
    struct request *request;
    if (poll(&listening, 1, timeout) == 1 && (fd = accept4(server->fd, NULL, NULL, SOCK_CLOEXEC)) >= 0 &&
        (request = read_request(fd, service)) != NULL) {
        *data = request->data;
        *szData = (int64_t)request->size;
        request->data = NULL;
        pthread_mutex_lock(&lock);
        request->next = requests;
        requests = request;
        pthread_mutex_unlock(&lock);
        result = RPC_OK;
    }

    pthread_mutex_lock(&lock);
    int release = --server->busy == 0 && server->stopped;
    pthread_mutex_unlock(&lock);
    if (release)
        release_server(server);
    free(service);
    return result;
}

void SendRpcReply(const uint16_t *serviceName, const uint16_t *msgId, const void *data, int64_t szData)
{
    char *service = to_utf8(serviceName), *id = to_utf8(msgId);
    struct request *request = NULL;
    pthread_mutex_lock(&lock);
    for (struct request **link = &requests; *link; link = &(*link)->next) {
        if (strcmp((*link)->service, service) == 0 && strcmp((*link)->id, id) == 0) {
            request = *link;
            *link = request->next;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    if (request) {
        uint64_t size = (uint64_t)szData;
        if (send_all(request->fd, &size, sizeof size) == 0)
            send_all(request->fd, data, size);
        free_request(request);
    }
    free(service);
    free(id);
}

void Release(void *pointer)
{
    free(pointer);
}

int SendRpcMessage(const uint16_t *hostName, const uint16_t *serviceName, const uint16_t *msgId,
                   const void *pData, int szData, void **pReplyData, int *szReply)
{
    (void)hostName;
    if (!serviceName || !msgId || szData < 0)
        return RPC_INVALID_ARGUMENT;
    struct sockaddr_un address;
    char *service = to_utf8(serviceName), *id = to_utf8(msgId);
    socklen_t length = service_address(service, &address);
    int result = RPC_FAILED, fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd >= 0 && connect(fd, (struct sockaddr *)&address, length) != 0) {
        result = RPC_NOT_CONNECTED;
    } else if (fd >= 0) {
        uint32_t id_size = (uint32_t)strlen(id);
        uint64_t size = (uint64_t)szData, reply_size;
        if (send_all(fd, &id_size, sizeof id_size) == 0 && send_all(fd, id, id_size) == 0 &&
            send_all(fd, &size, sizeof size) == 0 && send_all(fd, pData, size) == 0 &&
            recv_all(fd, &reply_size, sizeof reply_size) == 0 && reply_size <= INT32_MAX) {
            void *reply = malloc(reply_size ? reply_size : 1);
            if (recv_all(fd, reply, reply_size) == 0) {
                *pReplyData = reply;
                *szReply = (int)reply_size;
                result = RPC_OK;
            } else {
                free(reply);
            }
        }
    }
    if (fd >= 0)
        close(fd);
    free(service);
    free(id);
    return result;
}
