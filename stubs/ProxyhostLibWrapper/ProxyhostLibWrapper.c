/*
 * Stand-in for the agent's native ProxyhostLibWrapper.dll (PostToCoreWrapper), built with gcc as
 * libProxyhostLibWrapper.so, which Mono loads for DllImport("ProxyhostLibWrapper.dll").
 * It POSTs the body over plain HTTP to http://<hostname[:port]><url> and hands back the reply
 * body as a BSTR (Mono on Linux: UTF-16 text, 4-byte byte length before it, malloc'ed).
 * Returns 0 on a 2xx reply; otherwise non-zero with an empty reply. No proxy is ever used.
 */
#include <netdb.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>

static uint16_t *make_bstr(const unsigned char *s, size_t n)
{
    /* UTF-8 to UTF-16: at most one code unit per byte */
    char *block = malloc(4 + n * 2 + 2);
    uint16_t *out = (uint16_t *)(block + 4);
    size_t i = 0, k = 0;
    while (i < n) {
        uint32_t c = s[i];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        for (i++; extra > 0 && i < n; extra--, i++) c = (c << 6) | (s[i] & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            out[k++] = 0xD800 | (c >> 10);
            c = 0xDC00 | (c & 0x3FF);
        }
        out[k++] = (uint16_t)c;
    }
    out[k] = 0;
    *(uint32_t *)block = (uint32_t)(k * 2);
    return out;
}

static int post(const char *hostname, const char *body, const char *contentType, const char *url,
                const char *headers, char **reply, size_t *replyLen)
{
    char host[256], *port = "80", *colon;
    struct addrinfo hints = {0}, *ai = NULL;
    int fd = -1, status = -1;
    if (!hostname || !*hostname || strlen(hostname) >= sizeof host) return -1;
    strcpy(host, hostname);
    if ((colon = strrchr(host, ':')) != NULL) { *colon = 0; port = colon + 1; }
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hints, &ai) != 0) return -1;
    fd = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
    struct timeval tv = {30, 0};
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);
    if (fd < 0 || connect(fd, ai->ai_addr, ai->ai_addrlen) != 0) goto done;

    size_t blen = body ? strlen(body) : 0;
    char *req = malloc(1024 + strlen(hostname) + strlen(url ? url : "/") + (headers ? strlen(headers) : 0) + blen);
    int hlen = sprintf(req, "POST %s HTTP/1.1\r\nHost: %s\r\nContent-Type: %s\r\nContent-Length: %zu\r\nConnection: close\r\n%s%s\r\n",
                       url && *url ? url : "/", hostname, contentType ? contentType : "text/xml", blen,
                       headers ? headers : "", headers && *headers ? "\r\n" : "");
    memcpy(req + hlen, body, blen);
    size_t sent = 0, total = hlen + blen;
    while (sent < total) {
        ssize_t w = send(fd, req + sent, total - sent, 0);
        if (w <= 0) break;
        sent += w;
    }
    free(req);
    if (sent < total) goto done;

    /* read the whole reply: the request asked the server to close when done */
    size_t cap = 65536, len = 0;
    char *buf = malloc(cap + 1);
    ssize_t r;
    while ((r = recv(fd, buf + len, cap - len, 0)) > 0) {
        len += r;
        if (len == cap) buf = realloc(buf, (cap *= 2) + 1);
    }
    buf[len] = 0;
    char *end = strstr(buf, "\r\n\r\n");
    if (sscanf(buf, "HTTP/%*s %d", &status) != 1 || !end) { free(buf); status = -1; goto done; }
    *reply = buf;
    *replyLen = len;
    memmove(buf, end + 4, len - (end + 4 - buf) + 1);
    *replyLen = strlen(buf);
done:
    if (fd >= 0) close(fd);
    freeaddrinfo(ai);
    return status;
}

int PostToCoreWrapper(const char *hostname, const char *body, const char *contentType, const char *url,
                      const char *headers, const char *values, int bDirectOnly, uint16_t **response)
{
    char *reply = NULL;
    size_t len = 0;
    int status = post(hostname, body, contentType, url, headers, &reply, &len);
    int ok = status >= 200 && status < 300;
    *response = make_bstr((const unsigned char *)(ok ? reply : ""), ok ? len : 0);
    free(reply);
    return ok ? 0 : (status > 0 ? status : 1);
}
