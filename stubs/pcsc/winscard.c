/* Stands in for the Windows PC/SC subsystem (winscard.dll and the Smart Card service with its
 * readers): the SCard* calls of the service's PcscDeviceProvider, with their Windows signatures.
 *
 * The tester's state file (path in TALLATRO_PCSC_STATE, default $TMPDIR/tallatro-pcsc.txt, with
 * /tmp when TMPDIR is unset) is the resource manager: while it is missing the service is "not
 * running". Each other line names an attached reader, optionally followed by " = " and the UID
 * (hex) of the card lying on it. Lines starting with '#' are comments. The file is read again on
 * every call. */
#include <ctype.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t LONG;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef uintptr_t SCARDHANDLE;

#define SCARD_S_SUCCESS 0
#define SCARD_E_INVALID_HANDLE ((LONG)0x80100003)
#define SCARD_E_INVALID_PARAMETER ((LONG)0x80100004)
#define SCARD_E_NO_MEMORY ((LONG)0x80100006)
#define SCARD_E_INSUFFICIENT_BUFFER ((LONG)0x80100008)
#define SCARD_E_UNKNOWN_READER ((LONG)0x80100009)
#define SCARD_E_TIMEOUT ((LONG)0x8010000A)
#define SCARD_E_NO_SERVICE ((LONG)0x8010001D)
#define SCARD_E_NO_READERS_AVAILABLE ((LONG)0x8010002E)
#define SCARD_W_REMOVED_CARD ((LONG)0x80100069)

#define SCARD_STATE_CHANGED 0x2
#define SCARD_STATE_UNKNOWN 0x4
#define SCARD_STATE_EMPTY 0x10
#define SCARD_STATE_PRESENT 0x20
#define SCARD_PROTOCOL_T1 0x2
#define INFINITE 0xFFFFFFFFu

typedef struct { DWORD dwProtocol; DWORD cbPciLength; } SCARD_IO_REQUEST;
typedef struct {
    const WCHAR *szReader;
    void *pvUserData;
    DWORD dwCurrentState;
    DWORD dwEventState;
    DWORD cbAtr;
    unsigned char rgbAtr[36];
} SCARD_READERSTATEW;

#define MAX_READERS 32
#define NAME_LEN 256

/* What the resource manager knows of a reader over time: the card on it and how often that
 * changed, which Windows reports in the upper 16 bits of dwEventState. */
typedef struct { char name[NAME_LEN]; char uid[NAME_LEN]; int attached; DWORD count; } Reader;
typedef struct { SCARDHANDLE id; char reader[NAME_LEN]; DWORD count; } Card;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Reader readers[MAX_READERS];
static int reader_count;
static Card cards[64];
static uintptr_t next_handle = 1;

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* Reads the state file into readers[]; returns 0 when the service is "not running". Caller holds
 * the lock. */
static int load(void)
{
    const char *path = getenv("TALLATRO_PCSC_STATE"), *tmp = getenv("TMPDIR");
    char dflt[4096];
    snprintf(dflt, sizeof dflt, "%s/tallatro-pcsc.txt", tmp && *tmp ? tmp : "/tmp");
    FILE *f = fopen(path && *path ? path : dflt, "r");
    if (!f) return 0;
    for (int i = 0; i < reader_count; i++) readers[i].attached = 0;
    char line[2 * NAME_LEN];
    while (fgets(line, sizeof line, f)) {
        char *uid = strchr(line, '=');
        if (uid) *uid++ = 0;
        char *name = trim(line);
        uid = uid ? trim(uid) : "";
        if (!*name || *name == '#') continue;
        int i = 0;
        while (i < reader_count && strcmp(readers[i].name, name) != 0) i++;
        if (i == reader_count) {
            if (reader_count == MAX_READERS) continue;
            reader_count++;
            snprintf(readers[i].name, NAME_LEN, "%s", name);
            readers[i].uid[0] = 0;
        }
        if (strcmp(readers[i].uid, uid) != 0) {
            snprintf(readers[i].uid, NAME_LEN, "%s", uid);
            readers[i].count++;
        }
        readers[i].attached = 1;
    }
    fclose(f);
    /* A detached reader loses its card. */
    for (int i = 0; i < reader_count; i++)
        if (!readers[i].attached && readers[i].uid[0]) { readers[i].uid[0] = 0; readers[i].count++; }
    return 1;
}

static Reader *find(const char *name)
{
    for (int i = 0; i < reader_count; i++)
        if (readers[i].attached && strcmp(readers[i].name, name) == 0) return &readers[i];
    return NULL;
}

/* UTF-16 (Windows WCHAR) from and to the file's UTF-8, within the Basic Multilingual Plane. */
static void to_utf8(const WCHAR *w, char *out, size_t size)
{
    size_t n = 0;
    for (; *w && n + 4 < size; w++) {
        if (*w < 0x80) out[n++] = (char)*w;
        else if (*w < 0x800) { out[n++] = (char)(0xC0 | *w >> 6); out[n++] = (char)(0x80 | (*w & 0x3F)); }
        else { out[n++] = (char)(0xE0 | *w >> 12); out[n++] = (char)(0x80 | (*w >> 6 & 0x3F)); out[n++] = (char)(0x80 | (*w & 0x3F)); }
    }
    out[n] = 0;
}

static DWORD to_utf16(const char *s, WCHAR *out)
{
    DWORD n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        WCHAR c;
        if (*p < 0x80) c = *p++;
        else if (*p < 0xE0 && p[1]) { c = (WCHAR)((*p & 0x1F) << 6 | (p[1] & 0x3F)); p += 2; }
        else if (p[1] && p[2]) { c = (WCHAR)((*p & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F)); p += 3; }
        else break;
        if (out) out[n] = c;
        n++;
    }
    if (out) out[n] = 0;
    return n + 1;
}

LONG SCardEstablishContext(DWORD scope, const void *r1, const void *r2, SCARDHANDLE *context)
{
    (void)scope; (void)r1; (void)r2;
    pthread_mutex_lock(&lock);
    int up = load();
    if (up) *context = next_handle++;
    pthread_mutex_unlock(&lock);
    return up ? SCARD_S_SUCCESS : SCARD_E_NO_SERVICE;
}

LONG SCardReleaseContext(SCARDHANDLE context)
{
    return context ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

LONG SCardListReadersW(SCARDHANDLE context, const WCHAR *groups, WCHAR *list, DWORD *length)
{
    (void)groups;
    if (!context) return SCARD_E_INVALID_HANDLE;
    if (!length) return SCARD_E_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    LONG rc = SCARD_S_SUCCESS;
    DWORD needed = 1;
    if (!load()) rc = SCARD_E_NO_SERVICE;
    else {
        for (int i = 0; i < reader_count; i++)
            if (readers[i].attached) needed += to_utf16(readers[i].name, NULL);
        if (needed == 1) rc = SCARD_E_NO_READERS_AVAILABLE;
        else if (list && *length < needed) rc = SCARD_E_INSUFFICIENT_BUFFER;
        else if (list) {
            DWORD n = 0;
            for (int i = 0; i < reader_count; i++)
                if (readers[i].attached) n += to_utf16(readers[i].name, list + n);
            list[n] = 0;
        }
        *length = needed;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

/* Waits until a reader's state differs from what the caller last saw, polling the state file. */
LONG SCardGetStatusChangeW(SCARDHANDLE context, DWORD timeout, SCARD_READERSTATEW *states, DWORD count)
{
    if (!context) return SCARD_E_INVALID_HANDLE;
    struct timespec pause = { 0, 50 * 1000 * 1000 };
    for (DWORD waited = 0;; waited += 50) {
        int changed = 0;
        pthread_mutex_lock(&lock);
        int up = load();
        for (DWORD i = 0; up && i < count; i++) {
            char name[NAME_LEN];
            to_utf8(states[i].szReader, name, sizeof name);
            Reader *r = find(name);
            DWORD now = !r ? SCARD_STATE_UNKNOWN
                : (r->count << 16) | (r->uid[0] ? SCARD_STATE_PRESENT : SCARD_STATE_EMPTY);
            DWORD seen = states[i].dwCurrentState & ~(DWORD)SCARD_STATE_CHANGED;
            states[i].dwEventState = now;
            states[i].cbAtr = 0;
            if (now != seen) { states[i].dwEventState |= SCARD_STATE_CHANGED; changed = 1; }
        }
        pthread_mutex_unlock(&lock);
        if (!up) return SCARD_E_NO_SERVICE;
        if (changed) return SCARD_S_SUCCESS;
        if (timeout != INFINITE && waited >= timeout) return SCARD_E_TIMEOUT;
        nanosleep(&pause, NULL);
    }
}

LONG SCardConnectW(SCARDHANDLE context, const WCHAR *reader, DWORD share, DWORD protocols,
                   SCARDHANDLE *card, DWORD *active)
{
    (void)share; (void)protocols;
    if (!context) return SCARD_E_INVALID_HANDLE;
    char name[NAME_LEN];
    to_utf8(reader, name, sizeof name);
    pthread_mutex_lock(&lock);
    LONG rc = SCARD_E_NO_MEMORY;
    Reader *r = load() ? find(name) : NULL;
    if (!r) rc = SCARD_E_UNKNOWN_READER;
    else if (!r->uid[0]) rc = SCARD_W_REMOVED_CARD;
    else
        for (int i = 0; i < 64; i++)
            if (!cards[i].id) {
                cards[i].id = *card = next_handle++;
                snprintf(cards[i].reader, NAME_LEN, "%s", name);
                cards[i].count = r->count;
                *active = SCARD_PROTOCOL_T1;
                rc = SCARD_S_SUCCESS;
                break;
            }
    pthread_mutex_unlock(&lock);
    return rc;
}

LONG SCardDisconnect(SCARDHANDLE card, DWORD disposition)
{
    (void)disposition;
    LONG rc = SCARD_E_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 64; i++)
        if (card && cards[i].id == card) { cards[i].id = 0; rc = SCARD_S_SUCCESS; }
    pthread_mutex_unlock(&lock);
    return rc;
}

/* Answers the GET DATA command for the UID (FF CA 00 00 Le) as a contactless reader does; any
 * other command gets "instruction not supported" (6D 00). */
LONG SCardTransmit(SCARDHANDLE card, const SCARD_IO_REQUEST *send_pci, const unsigned char *apdu,
                   DWORD apdu_length, SCARD_IO_REQUEST *recv_pci, unsigned char *answer, DWORD *answer_length)
{
    (void)send_pci; (void)recv_pci;
    pthread_mutex_lock(&lock);
    Card *c = NULL;
    for (int i = 0; i < 64; i++)
        if (card && cards[i].id == card) c = &cards[i];
    Reader *r = c && load() ? find(c->reader) : NULL;
    LONG rc = !c ? SCARD_E_INVALID_HANDLE : !r || r->count != c->count ? SCARD_W_REMOVED_CARD : SCARD_S_SUCCESS;
    unsigned char out[130];
    DWORD n = 0;
    if (rc == SCARD_S_SUCCESS) {
        if (apdu_length == 5 && apdu[0] == 0xFF && apdu[1] == 0xCA && apdu[2] == 0 && apdu[3] == 0) {
            for (const char *h = r->uid; isxdigit((unsigned char)h[0]) && isxdigit((unsigned char)h[1]) && n < 128; h += 2)
                sscanf(h, "%2hhx", &out[n++]);
            if (apdu[4] && apdu[4] != n) { out[0] = 0x6C; out[1] = (unsigned char)n; n = 0; }
            else { out[n] = 0x90; out[n + 1] = 0x00; }
        } else { out[0] = 0x6D; out[1] = 0x00; }
        if (*answer_length < n + 2) rc = SCARD_E_INSUFFICIENT_BUFFER;
        else { memcpy(answer, out, n + 2); *answer_length = n + 2; }
    }
    pthread_mutex_unlock(&lock);
    return rc;
}
