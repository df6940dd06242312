/*
 * moonrd_ffi.c - stand-in for BelvaDor's native engine (video, input,
 * transport), which can't be had here. It exports the same C ABI so the client
 * can be run and tested end to end, and does just enough behind it:
 *
 *   int   moonrd_init(void);
 *   char* moonrd_call(const char* request_json);   // {"method":..,"params":{..}}
 *   char* moonrd_next_event(uint32_t timeout_ms);  // queued event JSON or NULL
 *   void  moonrd_free_str(char*);
 *   void  moonrd_shutdown(void);
 *
 *  - generate_device_key: 32 random bytes from /dev/urandom, base64;
 *    sign_registration: "publicKey"/"signature" derived with SHA-256 from the
 *    seed and nonce (a placeholder, not real cryptography);
 *  - verify_relhub_manifest: only checks a signature is present and sha256 is
 *    64 hex digits;
 *  - detect_easytier: looks for easytier-core on PATH and in /proc/<pid>/comm;
 *  - connect: a background thread opens TCP to a host stand-in speaking
 *    newline-delimited JSON (hello, need_pin, pin, accepted, pointer, key,
 *    special, select_display, display, notice, bye) and turns what the host
 *    says into events. No video is decoded or drawn: input calls are simply
 *    forwarded to the host as JSON lines. One session at a time; a new connect
 *    or disconnect sends bye and closes the old one (its events keep its own
 *    clientSessionId). hello also carries pairingId/pairingKey when connect
 *    was given both.
 * Every call logs one line to stderr ("moonrd: <method> ..."), as does the end
 * of each session; PINs, seeds and keys are never logged. Plain C11 + pthreads; JSON, base64 and SHA-256 are our own.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <netinet/in.h>
#include <netinet/tcp.h>

/* ------------------------------------------------------------ string builder */

static void *xrealloc(void *p, size_t n) {
    void *q = realloc(p, n ? n : 1);
    if (!q) { fputs("moonrd: out of memory\n", stderr); abort(); }
    return q;
}
static char *xstrdup(const char *s) { size_t n = strlen(s) + 1; return memcpy(xrealloc(NULL, n), s, n); }

typedef struct { char *p; size_t n, cap; } sb_t;

static void sb_put(sb_t *b, const char *s, size_t n) {
    if (b->n + n + 1 > b->cap) {
        size_t c = b->cap ? b->cap : 128;
        while (c < b->n + n + 1) c *= 2;
        b->p = xrealloc(b->p, c);
        b->cap = c;
    }
    memcpy(b->p + b->n, s, n);
    b->n += n;
    b->p[b->n] = 0;
}
static void sb_puts(sb_t *b, const char *s) { sb_put(b, s, strlen(s)); }
static void sb_putc(sb_t *b, char c) { sb_put(b, &c, 1); }
static char *sb_take(sb_t *b) { if (!b->p) sb_put(b, "", 0); return b->p; }

static void sb_printf(sb_t *b, const char *fmt, ...) __attribute__((format(printf, 2, 3)));
static void sb_printf(sb_t *b, const char *fmt, ...) {
    char tmp[256], *t = tmp;
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(tmp, sizeof tmp, fmt, ap);
    va_end(ap);
    if (n < 0) return;
    if ((size_t)n >= sizeof tmp) {
        t = xrealloc(NULL, (size_t)n + 1);
        va_start(ap, fmt);
        vsnprintf(t, (size_t)n + 1, fmt, ap);
        va_end(ap);
    }
    sb_put(b, t, (size_t)n);
    if (t != tmp) free(t);
}

/* JSON string literal, escaped; NULL becomes null. */
static void sb_str(sb_t *b, const char *s) {
    if (!s) { sb_puts(b, "null"); return; }
    static const char esc[] = "\"\"\\\\\nn\rr\tt";   /* pairs: character, escape letter */
    sb_putc(b, '"');
    for (const unsigned char *p = (const unsigned char *)s; *p; p++) {
        const char *e = *p ? strchr(esc, *p) : NULL;
        if (e && (e - esc) % 2 == 0) { sb_putc(b, '\\'); sb_putc(b, e[1]); }
        else if (*p < 0x20 || *p == 0x7f) sb_printf(b, "\\u%04x", *p);
        else sb_putc(b, (char)*p);
    }
    sb_putc(b, '"');
}

/* Locale-independent number text; integral values print as integers. */
static void fmtnum(char *out, size_t n, double v) {
    if (v - v != 0) { snprintf(out, n, "0"); return; }   /* NaN or inf */
    int neg = v < 0;
    if (neg) v = -v;
    if (v >= 9.0e15) { snprintf(out, n, "%s%.0f", neg ? "-" : "", v); return; }
    long long ip = (long long)v, f = (long long)((v - (double)ip) * 1e9 + 0.5);
    if (f >= 1000000000LL) { ip++; f -= 1000000000LL; }
    if (!f) { snprintf(out, n, "%s%lld", neg && ip ? "-" : "", ip); return; }
    char d[24];
    snprintf(d, sizeof d, "%09lld", f);
    for (int i = 8; i > 0 && d[i] == '0'; i--) d[i] = 0;
    snprintf(out, n, "%s%lld.%s", neg ? "-" : "", ip, d);
}

/* Object members: a comma is added unless the object/array was just opened. */
static void sb_key(sb_t *b, const char *k) {
    if (b->n && b->p[b->n - 1] != '{' && b->p[b->n - 1] != '[') sb_putc(b, ',');
    sb_str(b, k);
    sb_putc(b, ':');
}
static void kstr(sb_t *b, const char *k, const char *v) { sb_key(b, k); sb_str(b, v); }
static void kbool(sb_t *b, const char *k, int v) { sb_key(b, k); sb_puts(b, v ? "true" : "false"); }
static void knum(sb_t *b, const char *k, double v) { char t[48]; fmtnum(t, sizeof t, v); sb_key(b, k); sb_puts(b, t); }

/* Appends members from a spec such as "width:n name:s ok:b list:r"; arguments:
   n double, s const char * (NULL gives null), b int, r raw JSON text. */
static void vkv(sb_t *b, const char *spec, va_list ap) {
    char key[40];
    while (*(spec += strspn(spec, " "))) {
        size_t n = strcspn(spec, ":");
        snprintf(key, sizeof key, "%.*s", (int)n, spec);
        char t = spec[n + 1];
        spec += n + 2;
        if (t == 's') kstr(b, key, va_arg(ap, const char *));
        else if (t == 'n') knum(b, key, va_arg(ap, double));
        else if (t == 'b') kbool(b, key, va_arg(ap, int));
        else { sb_key(b, key); sb_puts(b, va_arg(ap, const char *)); }
    }
}
/* {["type":T,]["clientSessionId":C,]<spec members>}<tail> as a malloc'd string. */
static char *vobj(const char *type, const char *csid, const char *tail, const char *spec, va_list ap) {
    sb_t b = {0};
    sb_putc(&b, '{');
    if (type) kstr(&b, "type", type);
    if (csid) kstr(&b, "clientSessionId", csid);
    vkv(&b, spec, ap);
    sb_putc(&b, '}');
    sb_puts(&b, tail);
    return b.p;
}
#define VOBJ(out, type, csid, tail, spec) do { va_list ap; va_start(ap, spec); \
        out = vobj(type, csid, tail, spec, ap); va_end(ap); } while (0)
static char *obj(const char *spec, ...) { char *o; VOBJ(o, NULL, NULL, "", spec); return o; }
/* A host protocol line: {"type":T,...}\n */
static char *line(const char *type, const char *spec, ...) { char *o; VOBJ(o, type, NULL, "\n", spec); return o; }

/* ------------------------------------------------------------ JSON reader */

static int isdig(char c) { return c >= '0' && c <= '9'; }
static int hexval(char c) {
    if (isdig(c)) return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}
static long hex4(const char *p) {
    long v = 0;
    for (int i = 0; i < 4; i++) { int h = hexval(p[i]); if (h < 0) return -1; v = v * 16 + h; }
    return v;
}
static const char *ws(const char *p) {
    while (*p == ' ' || *p == '\t' || *p == '\n' || *p == '\r') p++;
    return p;
}

/* Parses a JSON number (no locale involved); returns the end or NULL. */
static const char *parse_num(const char *p, double *out) {
    int neg = 0, exp = 0;
    double m = 0;
    if (*p == '-') { neg = 1; p++; }
    if (!isdig(*p)) return NULL;
    if (*p == '0') p++;
    else while (isdig(*p)) m = m * 10 + (*p++ - '0');
    if (*p == '.') {
        if (!isdig(*++p)) return NULL;
        while (isdig(*p)) { m = m * 10 + (*p++ - '0'); exp--; }
    }
    if (*p == 'e' || *p == 'E') {
        int es = 1, e = 0;
        p++;
        if (*p == '+' || *p == '-') es = *p++ == '-' ? -1 : 1;
        if (!isdig(*p)) return NULL;
        while (isdig(*p)) { if (e < 10000) e = e * 10 + (*p - '0'); p++; }
        exp += es * e;
    }
    double scale = 1;
    for (int i = 0; i < (exp < 0 ? -exp : exp) && i < 400; i++) scale *= 10;
    m = exp < 0 ? m / scale : m * scale;
    if (out) *out = neg ? -m : m;
    return p;
}

static const char *skip_string(const char *p) {
    if (*p != '"') return NULL;
    for (p++; *p; p++) {
        if (*p == '"') return p + 1;
        if ((unsigned char)*p < 0x20) return NULL;
        if (*p == '\\') {
            p++;
            if (*p == 'u') { if (hex4(p + 1) < 0) return NULL; p += 4; }
            else if (!*p || !strchr("\"\\/bfnrt", *p)) return NULL;
        }
    }
    return NULL;
}

/* Returns the position just after the value at p, or NULL if malformed.
   Nested objects and arrays are walked (and checked) recursively. */
static const char *skip_value(const char *p, int depth) {
    p = ws(p);
    if (depth > 64) return NULL;
    if (*p == '{' || *p == '[') {
        char close = *p == '{' ? '}' : ']';
        int obj = *p == '{';
        p = ws(p + 1);
        if (*p == close) return p + 1;
        for (;;) {
            if (obj) {
                if (!(p = skip_string(p))) return NULL;
                if (*(p = ws(p)) != ':') return NULL;
                p++;
            }
            if (!(p = skip_value(p, depth + 1))) return NULL;
            p = ws(p);
            if (*p == ',') { p = ws(p + 1); continue; }
            return *p == close ? p + 1 : NULL;
        }
    }
    if (*p == '"') return skip_string(p);
    if (!strncmp(p, "true", 4)) return p + 4;
    if (!strncmp(p, "false", 5)) return p + 5;
    if (!strncmp(p, "null", 4)) return p + 4;
    return parse_num(p, NULL);
}

static void put_utf8(sb_t *b, unsigned long cp) {
    char u[4];
    int n = cp < 0x80 ? 1 : cp < 0x800 ? 2 : cp < 0x10000 ? 3 : 4;
    static const unsigned char lead[5] = {0, 0, 0xC0, 0xE0, 0xF0};
    for (int i = n - 1; i > 0; i--) { u[i] = (char)(0x80 | (cp & 0x3F)); cp >>= 6; }
    u[0] = (char)(lead[n] | cp);
    sb_put(b, u, (size_t)n);
}

/* Decodes the string literal at p into a malloc'd UTF-8 string (NULL if not a string). */
static char *jstr_dup(const char *p) {
    if (!p || *p != '"' || !skip_string(p)) return NULL;
    sb_t b = {0};
    for (p++; *p != '"'; p++) {
        if (*p != '\\') { sb_put(&b, p, 1); continue; }
        switch (*++p) {
        case 'n': sb_putc(&b, '\n'); break;
        case 'r': sb_putc(&b, '\r'); break;
        case 't': sb_putc(&b, '\t'); break;
        case 'b': sb_putc(&b, '\b'); break;
        case 'f': sb_putc(&b, '\f'); break;
        case 'u': {
            unsigned long cp = (unsigned long)hex4(p + 1);
            p += 4;
            if (cp >= 0xD800 && cp <= 0xDBFF && p[1] == '\\' && p[2] == 'u') {
                long lo = hex4(p + 3);
                if (lo >= 0xDC00 && lo <= 0xDFFF) { cp = 0x10000 + ((cp - 0xD800) << 10) + (unsigned long)(lo - 0xDC00); p += 6; }
            }
            if (cp >= 0xD800 && cp <= 0xDFFF) cp = 0xFFFD;
            if (cp) put_utf8(&b, cp);
            break;
        }
        default: sb_putc(&b, *p); /* \" \\ \/ */
        }
    }
    return sb_take(&b);
}

/* Value of member `key` in the object at obj (NULL when absent). */
static const char *jfind(const char *obj, const char *key) {
    const char *p = obj ? ws(obj) : "";
    if (*p != '{') return NULL;
    for (p = ws(p + 1); *p == '"';) {
        char *k = jstr_dup(p);
        const char *q = skip_string(p);
        int hit = k && !strcmp(k, key);
        free(k);
        if (!q || *(q = ws(q)) != ':') return NULL;
        q = ws(q + 1);
        if (hit) return q;
        if (!(q = skip_value(q, 0)) || *(q = ws(q)) != ',') return NULL;
        p = ws(q + 1);
    }
    return NULL;
}
static char *jget_str(const char *obj, const char *key) { return jstr_dup(jfind(obj, key)); }
static int jget_num(const char *obj, const char *key, double *out) {
    const char *v = jfind(obj, key);
    return v && (*v == '-' || isdig(*v)) && parse_num(v, out);
}
static double jnum(const char *obj, const char *key, double def) { double d; return jget_num(obj, key, &d) ? d : def; }
static int jbool(const char *obj, const char *key) {
    const char *v = jfind(obj, key);
    double d;
    if (v && !strncmp(v, "true", 4)) return 1;
    return jget_num(obj, key, &d) && d != 0;
}
/* The whole text must be exactly one JSON object. */
static const char *jobject(const char *text) {
    const char *p = text ? ws(text) : "", *e;
    return *p == '{' && (e = skip_value(p, 0)) && !*ws(e) ? p : NULL;
}

/* ------------------------------------------------------------ logging */

static void logline(const char *fmt, ...) __attribute__((format(printf, 1, 2)));
static void logline(const char *fmt, ...) {
    char buf[1024];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    fprintf(stderr, "moonrd: %s\n", buf);
}
/* Printable, truncated copy of s (for log lines). */
static const char *san(char *out, size_t n, const char *s) {
    size_t i = 0;
    if (!s) { snprintf(out, n, "(none)"); return out; }
    for (; *s && i + 4 < n; s++) out[i++] = (unsigned char)*s < 0x20 ? '?' : *s;
    if (*s) { out[i++] = '.'; out[i++] = '.'; }
    out[i] = 0;
    return out;
}
#define SAN(s) san((char[96]){0}, 96, (s))
static const char *numtxt(char *out, double v) { fmtnum(out, 48, v); return out; }
#define NUM(v) numtxt((char[48]){0}, (v))
#define TF(v) ((v) ? "true" : "false")

/* ------------------------------------------------------------ SHA-256, base64 */

static const uint32_t K256[64] = {
    0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
    0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
    0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
    0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
    0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
    0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
    0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
    0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2};
#define ROR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))

static void sha256_block(uint32_t h[8], const unsigned char *p) {
    uint32_t w[64], s[8];
    for (int i = 0; i < 16; i++)
        w[i] = (uint32_t)p[4 * i] << 24 | (uint32_t)p[4 * i + 1] << 16 | (uint32_t)p[4 * i + 2] << 8 | p[4 * i + 3];
    for (int i = 16; i < 64; i++)
        w[i] = w[i - 16] + w[i - 7] + (ROR(w[i - 15], 7) ^ ROR(w[i - 15], 18) ^ (w[i - 15] >> 3)) +
               (ROR(w[i - 2], 17) ^ ROR(w[i - 2], 19) ^ (w[i - 2] >> 10));
    memcpy(s, h, sizeof s);
    for (int i = 0; i < 64; i++) {
        uint32_t t1 = s[7] + (ROR(s[4], 6) ^ ROR(s[4], 11) ^ ROR(s[4], 25)) + ((s[4] & s[5]) ^ (~s[4] & s[6])) + K256[i] + w[i];
        uint32_t t2 = (ROR(s[0], 2) ^ ROR(s[0], 13) ^ ROR(s[0], 22)) + ((s[0] & s[1]) ^ (s[0] & s[2]) ^ (s[1] & s[2]));
        memmove(s + 1, s, 7 * sizeof s[0]);
        s[4] += t1;
        s[0] = t1 + t2;
    }
    for (int i = 0; i < 8; i++) h[i] += s[i];
}

static void sha256(const void *data, size_t len, unsigned char out[32]) {
    uint32_t h[8] = {0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19};
    unsigned char blk[64];
    const unsigned char *p = data;
    size_t left = len;
    for (; left >= 64; left -= 64, p += 64) sha256_block(h, p);
    memset(blk, 0, 64);
    memcpy(blk, p, left);
    blk[left] = 0x80;
    if (left >= 56) { sha256_block(h, blk); memset(blk, 0, 64); }
    for (int i = 0; i < 8; i++) blk[56 + i] = (unsigned char)((uint64_t)len * 8 >> (56 - 8 * i));
    sha256_block(h, blk);
    for (int i = 0; i < 32; i++) out[i] = (unsigned char)(h[i / 4] >> (24 - 8 * (i % 4)));
}

static char *base64(const unsigned char *d, size_t n) {
    static const char T[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    char *o = xrealloc(NULL, (n + 2) / 3 * 4 + 1), *q = o;
    for (size_t i = 0; i < n; i += 3) {
        uint32_t v = (uint32_t)d[i] << 16 | (i + 1 < n ? (uint32_t)d[i + 1] << 8 : 0) | (i + 2 < n ? d[i + 2] : 0);
        *q++ = T[v >> 18 & 63];
        *q++ = T[v >> 12 & 63];
        *q++ = i + 1 < n ? T[v >> 6 & 63] : '=';
        *q++ = i + 2 < n ? T[v & 63] : '=';
    }
    *q = 0;
    return o;
}
static char *sha256_b64(const char *text) {
    unsigned char h[32];
    sha256(text, strlen(text), h);
    return base64(h, 32);
}

/* ------------------------------------------------------------ event queue */

typedef struct ev { struct ev *next; char *json; } ev_t;
static pthread_once_t g_once = PTHREAD_ONCE_INIT;
static pthread_mutex_t g_ev_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_ev_cond;
static ev_t *g_ev_head, *g_ev_tail;
static size_t g_ev_count;
static int g_ev_stopped;          /* set by moonrd_shutdown, cleared by moonrd_init */
#define EV_MAX 4096               /* if nobody drains the queue, the oldest events go */

static void once_init(void) {     /* the condition variable waits on the monotonic clock */
    pthread_condattr_t a;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&g_ev_cond, &a);
    pthread_condattr_destroy(&a);
}

static ev_t *ev_pop_locked(void) {
    ev_t *e = g_ev_head;
    if (e) { g_ev_head = e->next; if (!g_ev_head) g_ev_tail = NULL; g_ev_count--; }
    return e;
}
static void ev_push(char *json) {
    ev_t *e = xrealloc(NULL, sizeof *e), *old = NULL;
    e->next = NULL;
    e->json = json;
    pthread_mutex_lock(&g_ev_lock);
    if (g_ev_stopped) { old = e; e = NULL; }
    else {
        if (g_ev_count >= EV_MAX) old = ev_pop_locked();
        if (g_ev_tail) g_ev_tail->next = e; else g_ev_head = e;
        g_ev_tail = e;
        g_ev_count++;
        pthread_cond_broadcast(&g_ev_cond);
    }
    pthread_mutex_unlock(&g_ev_lock);
    if (old) { free(old->json); free(old); }
}
/* Queues {"type":T,"clientSessionId":C,<spec members>}. */
static void ev_emit(const char *csid, const char *type, const char *spec, ...) {
    char *o;
    VOBJ(o, type, csid, "", spec);
    ev_push(o);
}

/* ------------------------------------------------------------ session */

enum { ST_CONNECTING, ST_HELLO, ST_NEED_PIN, ST_PIN_SENT, ST_CONNECTED, ST_CLOSED };

typedef struct {
    pthread_t th;
    pthread_mutex_t lock;   /* state, stop, remember */
    pthread_mutex_t wlock;  /* fd lifetime + serialised writes */
    int fd, wake[2], state, stop, remember;
    char *csid, *host_key, *viewer, *pair_id, *pair_key;
    struct sockaddr_storage sa;
    socklen_t salen;
} session_t;

static pthread_mutex_t g_sess_lock = PTHREAD_MUTEX_INITIALIZER;   /* guards g_sess */
static session_t *g_sess;

static int sess_get(session_t *s, int *field) {
    pthread_mutex_lock(&s->lock);
    int v = *field;
    pthread_mutex_unlock(&s->lock);
    return v;
}
static void sess_set(session_t *s, int *field, int v) {
    pthread_mutex_lock(&s->lock);
    *field = v;
    pthread_mutex_unlock(&s->lock);
}
static int64_t now_ms(void) {
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

/* Writes a whole line (freed here); 1 on success. */
static int sess_send(session_t *s, char *data) {
    size_t len = strlen(data), off = 0;
    int ok = 1;
    pthread_mutex_lock(&s->wlock);
    if (s->fd < 0) ok = 0;
    while (ok && off < len) {
        ssize_t n = send(s->fd, data + off, len - off, MSG_NOSIGNAL);
        if (n > 0) { off += (size_t)n; continue; }
        if (n < 0 && errno == EINTR) continue;
        struct pollfd p = {s->fd, POLLOUT, 0};
        if (n < 0 && (errno == EAGAIN || errno == EWOULDBLOCK) && poll(&p, 1, 2000) > 0) continue;
        ok = 0;
    }
    pthread_mutex_unlock(&s->wlock);
    memset(data, 0, len);   /* may have held a PIN */
    free(data);
    return ok;
}

/* Non-blocking connect with a 5 s limit. 0 connected, 1 stopped, -1 unreachable. */
static int sess_connect(session_t *s) {
    int fd = socket(s->sa.ss_family, SOCK_STREAM | SOCK_NONBLOCK | SOCK_CLOEXEC, 0);
    if (fd < 0) return -1;
    pthread_mutex_lock(&s->wlock);
    s->fd = fd;
    pthread_mutex_unlock(&s->wlock);
    if (connect(fd, (struct sockaddr *)&s->sa, s->salen) == 0) return 0;
    if (errno != EINPROGRESS) return -1;
    for (int64_t deadline = now_ms() + 5000;;) {
        if (sess_get(s, &s->stop)) return 1;
        int64_t left = deadline - now_ms();
        if (left <= 0) return -1;
        struct pollfd p[2] = {{fd, POLLOUT, 0}, {s->wake[0], POLLIN, 0}};
        int n = poll(p, 2, (int)left);
        if (n < 0 && errno != EINTR) return -1;
        if (n <= 0 || p[1].revents) continue;
        int err = 0;
        socklen_t l = sizeof err;
        return getsockopt(fd, SOL_SOCKET, SO_ERROR, &err, &l) < 0 || err ? -1 : 0;
    }
}

#define MAX_DISPLAYS 64

static void on_accepted(session_t *s, const char *msg) {
    struct { double id, w, h; } d[MAX_DISPLAYS];
    int nd = 0, ai = 0;
    sb_t list = {0};
    sb_putc(&list, '[');
    const char *q = jfind(msg, "displays");
    if (q && *q == '[') {
        for (q = ws(q + 1); *q == '{' && nd < MAX_DISPLAYS; q = ws(q + 1)) {
            char *name = jget_str(q, "name"), dflt[64];
            d[nd].id = jnum(q, "id", nd + 1);
            d[nd].w = jnum(q, "width", 0);
            d[nd].h = jnum(q, "height", 0);
            snprintf(dflt, sizeof dflt, "Display %s", NUM(d[nd].id));
            if (nd) sb_putc(&list, ',');
            char *o = obj("id:n name:s", d[nd].id, name ? name : dflt);
            sb_puts(&list, o);
            free(o);
            free(name);
            nd++;
            if (!(q = skip_value(q, 0)) || *(q = ws(q)) != ',') break;
        }
    }
    sb_putc(&list, ']');
    double active = nd ? d[0].id : 0;
    if (jget_num(msg, "activeId", &active))
        for (int i = 0; i < nd; i++) if (d[i].id == active) { ai = i; break; }
    const char *pobj = jfind(msg, "pairing");
    char *pid = jget_str(pobj, "id"), *pkey = jget_str(pobj, "key");

    pthread_mutex_lock(&s->lock);
    s->state = ST_CONNECTED;
    int remember = s->remember;
    pthread_mutex_unlock(&s->lock);

    ev_emit(s->csid, "connected", "");
    ev_emit(s->csid, "displays", "displays:r activeId:n", list.p, active);
    ev_emit(s->csid, "video_started", "width:n height:n displayId:n canSwitchDisplay:b",
            nd ? d[ai].w : 0.0, nd ? d[ai].h : 0.0, active, nd > 1);
    if (remember && pid && pkey) ev_emit(s->csid, "pairing_granted", "pairingId:s pairingKey:s", pid, pkey);
    else if (remember) ev_emit(s->csid, "pairing_declined", "");
    free(list.p);
    free(pid);
    free(pkey);
}

/* Handles one line from the host; returns 1 when the session is over (and reported). */
static int on_line(session_t *s, const char *text) {
    const char *msg = jobject(text);
    char *type = msg ? jget_str(msg, "type") : NULL, *txt = NULL;
    int end = 0;
    if (!type) return 0;                               /* not for us: ignore */
    if (!strcmp(type, "need_pin")) {
        pthread_mutex_lock(&s->lock);
        if (s->state != ST_CONNECTED) s->state = ST_NEED_PIN;
        pthread_mutex_unlock(&s->lock);
        ev_emit(s->csid, "need_secret", "");
    } else if (!strcmp(type, "auth_failed")) {
        txt = jget_str(msg, "reason");
        ev_emit(s->csid, "auth_failed", "reason:s retryWithPin:b", txt ? txt : "authentication failed", 1);
    } else if (!strcmp(type, "refused")) {
        sb_t r = {0};
        txt = jget_str(msg, "reason");
        sb_printf(&r, "refused: %s", txt ? txt : "no reason given");
        sess_set(s, &s->state, ST_CLOSED);
        ev_emit(s->csid, "disconnected", "reason:s", r.p);
        free(r.p);
        end = 1;
    } else if (!strcmp(type, "accepted")) {
        on_accepted(s, msg);
    } else if (!strcmp(type, "display")) {
        ev_emit(s->csid, "video_started", "width:n height:n displayId:n canSwitchDisplay:b",
                jnum(msg, "width", 0), jnum(msg, "height", 0), jnum(msg, "id", 0), 1);
    } else if (!strcmp(type, "notice")) {
        txt = jget_str(msg, "message");
        ev_emit(s->csid, "notice", "message:s", txt ? txt : "");
    }
    free(type);
    free(txt);
    return end;
}

static void *sess_main(void *arg) {
    session_t *s = arg;
    const char *reason = "closed";
    int reported = 0, rc = sess_connect(s);
    sb_t in = {0};
    if (rc < 0) reason = "host unreachable";
    if (rc == 0) {
        int one = 1;
        setsockopt(s->fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
        sess_set(s, &s->state, ST_HELLO);
        int ok = s->pair_id && s->pair_key
            ? sess_send(s, line("hello", "hostPublicKey:s viewer:s pairingId:s pairingKey:s",
                                s->host_key, s->viewer, s->pair_id, s->pair_key))
            : sess_send(s, line("hello", "hostPublicKey:s viewer:s", s->host_key, s->viewer));
        while (ok && !reported) {
            struct pollfd p[2] = {{s->fd, POLLIN, 0}, {s->wake[0], POLLIN, 0}};
            char tmp[4096], *nl;
            if (poll(p, 2, -1) < 0) { if (errno == EINTR) continue; break; }
            if (p[1].revents) break;                   /* disconnect / new connect / shutdown */
            ssize_t r = recv(s->fd, tmp, sizeof tmp, 0);
            if (r == 0) break;
            if (r < 0) { if (errno == EAGAIN || errno == EINTR) continue; break; }
            sb_put(&in, tmp, (size_t)r);
            while (!reported && (nl = memchr(in.p, '\n', in.n))) {
                *nl = 0;
                reported = on_line(s, in.p);
                in.n -= (size_t)(nl + 1 - in.p);
                memmove(in.p, nl + 1, in.n + 1);
            }
            if (in.n > (1u << 20)) break;              /* absurdly long line: give up */
        }
    }
    if (s->fd >= 0 && rc == 0 && sess_get(s, &s->stop)) {
        /* We are closing: half-close, then wait briefly for the host's EOF so the
           close is graceful and our last line (bye) is not lost to a reset. */
        shutdown(s->fd, SHUT_WR);
        for (int64_t until = now_ms() + 100;;) {
            struct pollfd p = {s->fd, POLLIN, 0};
            char tmp[4096];
            int64_t left = until - now_ms();
            if (left <= 0 || poll(&p, 1, (int)left) <= 0 || recv(s->fd, tmp, sizeof tmp, 0) <= 0) break;
        }
    }
    pthread_mutex_lock(&s->wlock);
    if (s->fd >= 0) close(s->fd);
    s->fd = -1;
    pthread_mutex_unlock(&s->wlock);
    sess_set(s, &s->state, ST_CLOSED);
    if (!reported) ev_emit(s->csid, "disconnected", "reason:s", reason);
    logline("session %s ended (%s)", SAN(s->csid), reported ? "refused" : reason);
    free(in.p);
    return NULL;
}

static void sess_free(session_t *s) {
    close(s->wake[0]);
    close(s->wake[1]);
    pthread_mutex_destroy(&s->lock);
    pthread_mutex_destroy(&s->wlock);
    free(s->csid); free(s->host_key); free(s->viewer); free(s->pair_id); free(s->pair_key);
    free(s);
}

/* Sends bye if a connection is up, stops and joins the thread, frees the session.
   Called with g_sess_lock held. */
static void sess_close(session_t *s) {
    int st = sess_get(s, &s->state);
    if (st >= ST_HELLO && st != ST_CLOSED) sess_send(s, line("bye", ""));
    sess_set(s, &s->stop, 1);
    if (write(s->wake[1], "x", 1) < 0) { /* pipe full: already woken */ }
    pthread_join(s->th, NULL);
    sess_free(s);
}

/* "a.b.c.d:port" or "[v6]:port" */
static int parse_addr(const char *a, struct sockaddr_storage *ss, socklen_t *len) {
    char host[64];
    int v6 = a[0] == '[';
    const char *end = v6 ? strchr(a, ']') : strchr(a, ':'), *port;
    if (!end || (v6 && end[1] != ':') || (!v6 && strchr(end + 1, ':'))) return -1;
    size_t hl = v6 ? (size_t)(end - a - 1) : (size_t)(end - a);
    if (hl >= sizeof host) return -1;
    memcpy(host, v6 ? a + 1 : a, hl);
    host[hl] = 0;
    port = v6 ? end + 2 : end + 1;
    long pv = 0;
    size_t pl = strlen(port);
    if (pl < 1 || pl > 5) return -1;
    for (size_t i = 0; i < pl; i++) { if (!isdig(port[i])) return -1; pv = pv * 10 + (port[i] - '0'); }
    if (pv < 1 || pv > 65535) return -1;
    memset(ss, 0, sizeof *ss);
    if (v6) {
        struct sockaddr_in6 *s6 = (struct sockaddr_in6 *)ss;
        s6->sin6_family = AF_INET6;
        s6->sin6_port = htons((uint16_t)pv);
        *len = sizeof *s6;
        return inet_pton(AF_INET6, host, &s6->sin6_addr) == 1 ? 0 : -1;
    }
    struct sockaddr_in *s4 = (struct sockaddr_in *)ss;
    s4->sin_family = AF_INET;
    s4->sin_port = htons((uint16_t)pv);
    *len = sizeof *s4;
    return inet_pton(AF_INET, host, &s4->sin_addr) == 1 ? 0 : -1;
}

/* ------------------------------------------------------------ replies */

/* {"ok":true,"result":R}; takes ownership of R. */
static char *reply_ok(char *result) {
    sb_t b = {0};
    sb_printf(&b, "{\"ok\":true,\"result\":%s}", result);
    free(result);
    return b.p;
}
static char *reply_err(const char *msg) {
    sb_t b = {0};
    sb_puts(&b, "{\"ok\":false,\"error\":");
    sb_str(&b, msg);
    sb_putc(&b, '}');
    return b.p;
}
static char *reply_empty(void) { return reply_ok(xstrdup("{}")); }

/* ------------------------------------------------------------ methods */

static char *m_generate_device_key(const char *params) {
    unsigned char seed[32];
    size_t got = 0;
    logline("generate_device_key");
    int fd = open("/dev/urandom", O_RDONLY | O_CLOEXEC);
    while (fd >= 0 && got < sizeof seed) {
        ssize_t n = read(fd, seed + got, sizeof seed - got);
        if (n > 0) got += (size_t)n;
        else if (n == 0 || errno != EINTR) break;
    }
    if (fd >= 0) close(fd);
    if (got < sizeof seed) return reply_err("cannot read /dev/urandom");
    char *b64 = base64(seed, sizeof seed), *out = reply_ok(obj("seed:s", b64));
    memset(seed, 0, sizeof seed);
    memset(b64, 0, strlen(b64));
    free(b64);
    return out;
}

static char *m_sign_registration(const char *params) {
    static const char *names[4] = {"seed", "nonce", "userSub", "kind"};
    char *v[4], *out = NULL;
    for (int i = 0; i < 4; i++) v[i] = jget_str(params, names[i]);
    logline("sign_registration userSub=%s kind=%s nonceLen=%zu", SAN(v[2]), SAN(v[3]), v[1] ? strlen(v[1]) : (size_t)0);
    for (int i = 0; i < 4 && !out; i++) {
        char e[64];
        snprintf(e, sizeof e, "%s is required", names[i]);
        if (!v[i]) out = reply_err(e);
    }
    if (!out) {
        sb_t pub = {0}, msg = {0};
        sb_printf(&pub, "pub:%s", v[0]);
        sb_printf(&msg, "%s\n%s\n%s\n%s", v[0], v[1], v[2], v[3]);
        char *pk = sha256_b64(pub.p), *sig = sha256_b64(msg.p);
        out = reply_ok(obj("publicKey:s signature:s", pk, sig));
        free(pk); free(sig); free(pub.p); free(msg.p);
    }
    for (int i = 0; i < 4; i++) free(v[i]);
    return out;
}

static char *m_verify_manifest(const char *params) {
    char *app = jget_str(params, "app"), *file = jget_str(params, "file");
    char *sig = jget_str(params, "signature"), *sha = jget_str(params, "sha256"), *out;
    logline("verify_relhub_manifest app=%s versionCode=%s file=%s signature=%s",
            SAN(app), NUM(jnum(params, "versionCode", 0)), SAN(file), sig && *sig ? "present" : "absent");
    int hexok = sha && strlen(sha) == 64;
    for (int i = 0; hexok && i < 64; i++) hexok = hexval(sha[i]) >= 0;
    if (!sig || !*sig) out = reply_err("manifest has no signature");
    else if (!hexok) out = reply_err("manifest sha256 is malformed");
    else out = reply_ok(obj("verified:b", 1));
    free(app); free(file); free(sig); free(sha);
    return out;
}

static char *m_detect_easytier(const char *params) {
    char *found = NULL;
    logline("detect_easytier");
    for (const char *p = getenv("PATH"); p && !found;) {        /* an executable on PATH? */
        const char *c = strchr(p, ':');
        size_t n = c ? (size_t)(c - p) : strlen(p);
        sb_t cand = {0};
        sb_printf(&cand, "%.*s/easytier-core", n ? (int)n : 1, n ? p : ".");
        struct stat st;
        if (stat(cand.p, &st) == 0 && S_ISREG(st.st_mode) && access(cand.p, X_OK) == 0) found = cand.p;
        else free(cand.p);
        p = c ? c + 1 : NULL;
    }
    sb_t pids = {0}, pidtxt = {0}, sum = {0};
    int npids = 0;
    DIR *d = opendir("/proc");                                  /* a running process? */
    for (struct dirent *e; d && (e = readdir(d));) {
        int num = isdig(e->d_name[0]);
        for (const char *q = e->d_name; *q; q++) num = num && isdig(*q);
        char fn[300], comm[64] = "";
        snprintf(fn, sizeof fn, "/proc/%s/comm", e->d_name);
        FILE *f = num ? fopen(fn, "re") : NULL;
        if (!f) continue;
        if (fgets(comm, sizeof comm, f)) comm[strcspn(comm, "\n")] = 0;
        fclose(f);
        if (strcmp(comm, "easytier-core")) continue;
        sb_printf(&pids, "%s%s", npids ? "," : "[", e->d_name);
        sb_printf(&pidtxt, "%s%s", npids ? ", " : "", e->d_name);
        npids++;
    }
    if (d) closedir(d);
    sb_puts(&pids, npids ? "]" : "[]");
    if (found) sb_printf(&sum, "EasyTier found on PATH at %s; ", found);
    else sb_puts(&sum, "EasyTier not found on PATH; ");
    if (npids) sb_printf(&sum, "easytier-core running (pid%s %s).", npids > 1 ? "s" : "", pidtxt.p);
    else sb_puts(&sum, "no easytier-core process running.");
    char *out = reply_ok(obj("easytierOnPath:b path:s running:b pids:r summary:s",
                             found != NULL, found, npids > 0, pids.p, sum.p));
    free(found); free(pids.p); free(pidtxt.p); free(sum.p);
    return out;
}

static char *m_connect(const char *params) {
    char *addr = jget_str(params, "addr"), *hws = jget_str(params, "hwnd");
    char *csid = jget_str(params, "clientSessionId"), *viewer = jget_str(params, "viewerDisplayName");
    struct sockaddr_storage ss;
    socklen_t sl = 0;
    logline("connect addr=%s clientSessionId=%s viewer=%s hwnd=%s paired=%s overlay=%s",
            SAN(addr), SAN(csid), SAN(viewer), hws ? SAN(hws) : NUM(jnum(params, "hwnd", 0)),
            jfind(params, "pairingId") ? "yes" : "no", jfind(params, "overlay") ? "yes" : "no");
    int bad = !addr || parse_addr(addr, &ss, &sl) != 0;
    free(addr);
    free(hws);
    session_t *s = bad ? NULL : calloc(1, sizeof *s);
    if (!s || pipe2(s->wake, O_CLOEXEC | O_NONBLOCK) < 0) {
        free(s); free(csid); free(viewer);
        return reply_err(bad ? "addr must be IP:port" : "out of resources");
    }
    pthread_mutex_init(&s->lock, NULL);
    pthread_mutex_init(&s->wlock, NULL);
    s->fd = -1;
    s->state = ST_CONNECTING;
    s->sa = ss;
    s->salen = sl;
    s->csid = csid ? csid : xstrdup("");
    s->viewer = viewer ? viewer : xstrdup("");
    s->host_key = jget_str(params, "hostPublicKey");
    if (!s->host_key) s->host_key = xstrdup("");
    s->pair_id = jget_str(params, "pairingId");
    s->pair_key = jget_str(params, "pairingKey");
    char *out = reply_ok(obj("clientSessionId:s", s->csid));

    pthread_mutex_lock(&g_sess_lock);
    if (g_sess) { sess_close(g_sess); g_sess = NULL; }        /* one session at a time */
    if (pthread_create(&s->th, NULL, sess_main, s) != 0) {
        sess_free(s);
        free(out);
        out = reply_err("cannot start session thread");
    } else {
        g_sess = s;
    }
    pthread_mutex_unlock(&g_sess_lock);
    return out;
}

static char *m_submit_pin(const char *params) {
    char *pin = jget_str(params, "pin"), *label = jget_str(params, "label"), *out;
    int remember = jbool(params, "remember");
    session_t *s = NULL;
    logline("submit_pin remember=%s label=%s", TF(remember), SAN(label));
    pthread_mutex_lock(&g_sess_lock);
    if (g_sess) {
        pthread_mutex_lock(&g_sess->lock);
        if (g_sess->state == ST_NEED_PIN) {
            s = g_sess;
            if (pin) { s->state = ST_PIN_SENT; s->remember = remember; }
        }
        pthread_mutex_unlock(&g_sess->lock);
    }
    if (!s) out = reply_err("no session");
    else if (!pin) out = reply_err("pin is required");
    else if (!sess_send(s, line("pin", "pin:s remember:b label:s", pin, remember, label ? label : ""))) out = reply_err("send failed");
    else out = reply_empty();
    pthread_mutex_unlock(&g_sess_lock);
    if (pin) memset(pin, 0, strlen(pin));
    free(pin);
    free(label);
    return out;
}

/* Sends a host line (freed here) to the live session if it is connected (accepted). */
static char *forward(char *msg) {
    char *out;
    pthread_mutex_lock(&g_sess_lock);
    if (!g_sess || sess_get(g_sess, &g_sess->state) != ST_CONNECTED) { out = reply_err("not connected"); free(msg); }
    else out = sess_send(g_sess, msg) ? reply_empty() : reply_err("send failed");
    pthread_mutex_unlock(&g_sess_lock);
    return out;
}

static char *m_send_pointer(const char *params) {
    double disp = jnum(params, "displayId", 0), x = jnum(params, "x", 0), y = jnum(params, "y", 0);
    double wx = jnum(params, "wheelX", 0), wy = jnum(params, "wheelY", 0), btn = jnum(params, "button", 0);
    char *bname = jget_str(params, "button");                  /* a button may also be named */
    int pressed = jbool(params, "pressed");
    logline("send_pointer display=%s x=%s y=%s button=%s pressed=%s wheelX=%s wheelY=%s", NUM(disp), NUM(x), NUM(y),
            bname ? SAN(bname) : NUM(btn), TF(pressed), NUM(wx), NUM(wy));
    char *msg = bname
        ? line("pointer", "displayId:n x:n y:n button:s pressed:b wheelX:n wheelY:n", disp, x, y, bname, pressed, wx, wy)
        : line("pointer", "displayId:n x:n y:n button:n pressed:b wheelX:n wheelY:n", disp, x, y, btn, pressed, wx, wy);
    free(bname);
    return forward(msg);
}

static char *m_send_key(const char *params) {
    double sc = jnum(params, "scancode", 0);
    int ext = jbool(params, "extended"), pressed = jbool(params, "pressed");
    char *text = jget_str(params, "text");
    logline("send_key scancode=%s extended=%s pressed=%s text=%s", NUM(sc), TF(ext), TF(pressed), SAN(text));
    char *msg = line("key", "scancode:n pressed:b text:s", sc, pressed, text ? text : "");
    free(text);
    return forward(msg);
}

static char *m_select_display(const char *params) {
    double id = jnum(params, "displayId", 0);
    logline("select_display displayId=%s", NUM(id));
    return forward(line("select_display", "displayId:n", id));
}

static char *m_send_special(const char *params) {
    char *kind = jget_str(params, "kind");
    logline("send_special kind=%s", SAN(kind));
    if (!kind) return reply_err("kind is required");
    char *msg = line("special", "kind:s", kind);
    free(kind);
    return forward(msg);
}

static char *m_disconnect(const char *params) {
    logline("disconnect");
    pthread_mutex_lock(&g_sess_lock);
    if (g_sess) { sess_close(g_sess); g_sess = NULL; }
    pthread_mutex_unlock(&g_sess_lock);
    return reply_empty();
}

static const struct { const char *name; char *(*fn)(const char *params); } METHODS[] = {
    {"generate_device_key", m_generate_device_key}, {"sign_registration", m_sign_registration},
    {"verify_relhub_manifest", m_verify_manifest},  {"detect_easytier", m_detect_easytier},
    {"connect", m_connect},                         {"submit_pin", m_submit_pin},
    {"send_pointer", m_send_pointer},               {"send_key", m_send_key},
    {"select_display", m_select_display},           {"send_special", m_send_special},
    {"disconnect", m_disconnect},
};

/* ------------------------------------------------------------ exports */

int moonrd_init(void) {
    pthread_once(&g_once, once_init);
    pthread_mutex_lock(&g_ev_lock);
    g_ev_stopped = 0;
    pthread_mutex_unlock(&g_ev_lock);
    logline("init (stand-in engine: no video; input is forwarded to the host over TCP)");
    return 0;
}

char *moonrd_call(const char *request_json) {
    pthread_once(&g_once, once_init);
    const char *req = jobject(request_json), *params = jfind(req, "params");
    char *method = jget_str(req, "method"), *out = NULL;
    if (params && !strncmp(params, "null", 4)) params = NULL;
    if (!method || (params && *params != '{')) {
        logline("invalid request");
        free(method);
        return reply_err("invalid request");
    }
    for (size_t i = 0; !out && i < sizeof METHODS / sizeof METHODS[0]; i++)
        if (!strcmp(method, METHODS[i].name)) out = METHODS[i].fn(params);
    if (!out) {
        sb_t e = {0};
        logline("%s (unknown method)", SAN(method));
        sb_printf(&e, "unknown method: %s", method);
        out = reply_err(e.p);
        free(e.p);
    }
    free(method);
    return out;
}

/* Waits (condition variable, monotonic clock) up to timeout_ms for an event.
   After moonrd_shutdown it returns NULL at once until moonrd_init is called. */
char *moonrd_next_event(uint32_t timeout_ms) {
    pthread_once(&g_once, once_init);
    struct timespec dl;
    clock_gettime(CLOCK_MONOTONIC, &dl);
    dl.tv_sec += timeout_ms / 1000;
    dl.tv_nsec += (long)(timeout_ms % 1000) * 1000000L;
    if (dl.tv_nsec >= 1000000000L) { dl.tv_sec++; dl.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&g_ev_lock);
    while (!g_ev_head && !g_ev_stopped && timeout_ms)
        if (pthread_cond_timedwait(&g_ev_cond, &g_ev_lock, &dl) == ETIMEDOUT) break;
    ev_t *e = ev_pop_locked();
    pthread_mutex_unlock(&g_ev_lock);
    char *out = e ? e->json : NULL;
    free(e);
    return out;
}

void moonrd_free_str(char *s) { free(s); }

void moonrd_shutdown(void) {
    pthread_once(&g_once, once_init);
    logline("shutdown");
    pthread_mutex_lock(&g_sess_lock);
    if (g_sess) { sess_close(g_sess); g_sess = NULL; }
    pthread_mutex_unlock(&g_sess_lock);
    pthread_mutex_lock(&g_ev_lock);
    g_ev_stopped = 1;
    for (ev_t *e; (e = ev_pop_locked());) { free(e->json); free(e); }
    pthread_cond_broadcast(&g_ev_cond);
    pthread_mutex_unlock(&g_ev_lock);
}
