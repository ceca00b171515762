/* Stands in for the native half of the platform host module (part 006, PlatformHostNative) and the
 * runtime kernel calls it forwards, which the repository lacks: the user instances (a table of
 * users, each linked to clients of transports), hardware alarms, kernel tables, task wake-ups and
 * sleep, runtime-manager messages, and whether a management server is configured (an absolute
 * ManagementServerAddress in the "Name=Value" file that IXRORIO_CONFIGURATION names, else in
 * /usr/share/IXRORIO/Machine.config, as the IXRORIO configuration reads it).
 * The kernel records hardware alarms raised and reset, tables destroyed and tasks readied in its
 * journal, and queues the runtime-manager messages for its message task. Its own side, for the
 * host: PlatformHostNative_ReadLog takes the journal, PlatformHostNative_NextMessage the oldest
 * queued message.
 * Build: cc -shared -fPIC -o libPlatformHostNative.so PlatformHostNative.c */
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

/* A Windows user's record: size bytes of the user's security information. */
typedef struct { int size; unsigned char data[256]; } USERINFO_VAR;

typedef struct {
    const void *type;
    short hUser;
    char name[256];
    int localeId;
    unsigned char isClient, isWinUser;
    USERINFO_VAR winUserInfo;
    unsigned int loginId;
} USER;

#define MAX_USERS 256
#define MAX_LINKS 1024
#define MAX_MESSAGES 256

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static const char userType[] = "TorlerenUser";
static USER *users[MAX_USERS];
static unsigned int lastLoginId;
static struct { short hTran, hClient; USER *user; } links[MAX_LINKS];
static int linkCount;
static struct { int type, intField; char text[1024]; } messages[MAX_MESSAGES];
static int messageHead, messageCount;
static char journal[65536];
static size_t journalLen;

static void Log(const char *fmt, ...)
{
    va_list ap;
    pthread_mutex_lock(&lock);
    va_start(ap, fmt);
    int n = vsnprintf(journal + journalLen, sizeof journal - journalLen, fmt, ap);
    va_end(ap);
    if (n > 0 && journalLen + n < sizeof journal - 1) {
        journalLen += n;
        journal[journalLen++] = '\n';
        journal[journalLen] = 0;
    } else {
        journal[journalLen] = 0;
    }
    pthread_mutex_unlock(&lock);
}

/* The instance when it is in the table, else NULL (call with the lock held). */
static USER *Find(void *userInstance)
{
    for (int i = 0; i < MAX_USERS; i++)
        if (users[i] && users[i] == userInstance)
            return users[i];
    return NULL;
}

/* ---- user instances ---- */

void *ru(void) { return (void *)userType; }

short rv(void *userInstance)
{
    pthread_mutex_lock(&lock);
    USER *u = Find(userInstance);
    short h = u ? u->hUser : -1;
    pthread_mutex_unlock(&lock);
    return h;
}

char *rw(void *userInstance)
{
    pthread_mutex_lock(&lock);
    USER *u = Find(userInstance);
    pthread_mutex_unlock(&lock);
    return u ? u->name : NULL;
}

int rx(void *userInstance)
{
    pthread_mutex_lock(&lock);
    USER *u = Find(userInstance);
    int locale = u ? u->localeId : 0;
    pthread_mutex_unlock(&lock);
    return locale;
}

unsigned char ry(void *userInstance)
{
    pthread_mutex_lock(&lock);
    USER *u = Find(userInstance);
    unsigned char isClient = u ? u->isClient : 0;
    pthread_mutex_unlock(&lock);
    return isClient;
}

unsigned char rz(void *userInstance)
{
    pthread_mutex_lock(&lock);
    USER *u = Find(userInstance);
    unsigned char isWin = u ? u->isWinUser : 0;
    pthread_mutex_unlock(&lock);
    return isWin;
}

/* A copy of a Windows user's record, for the caller to free with xv; NULL for other users. */
USERINFO_VAR *sa(void *userInstance)
{
    USERINFO_VAR *copy = NULL;
    pthread_mutex_lock(&lock);
    USER *u = Find(userInstance);
    if (u && u->isWinUser && (copy = malloc(sizeof *copy)) != NULL)
        *copy = u->winUserInfo;
    pthread_mutex_unlock(&lock);
    return copy;
}

static void Link(short hTran, short hClient, USER *u)
{
    if (linkCount < MAX_LINKS) {
        links[linkCount].hTran = hTran;
        links[linkCount].hClient = hClient;
        links[linkCount].user = u;
        linkCount++;
    }
}

static void *AddUser(short hTran, short hClient, short hUser, const char *userName, const USERINFO_VAR *winUserInfo, int localeId, unsigned char isClient)
{
    USER *u = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_USERS; i++) {
        if (!users[i]) {
            if ((u = calloc(1, sizeof *u)) == NULL)
                break;
            u->type = userType;
            u->hUser = hUser;
            snprintf(u->name, sizeof u->name, "%s", userName ? userName : "");
            u->localeId = localeId;
            u->isClient = isClient != 0;
            if (winUserInfo) {
                u->isWinUser = 1;
                u->winUserInfo = *winUserInfo;
            }
            u->loginId = ++lastLoginId;
            users[i] = u;
            Link(hTran, hClient, u);
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return u;
}

void *sb(short hTran, short hClient, short hUser, const char *userName, int localeId, unsigned char isClient)
{
    return AddUser(hTran, hClient, hUser, userName, NULL, localeId, isClient);
}

void *sc(short hTran, short hClient, short hUser, const char *userName, USERINFO_VAR *winUserInfo, int localeId, unsigned char isClient)
{
    if (!winUserInfo || winUserInfo->size < 0 || winUserInfo->size > (int)sizeof winUserInfo->data)
        return NULL;
    return AddUser(hTran, hClient, hUser, userName, winUserInfo, localeId, isClient);
}

void *sd(short hTran, short hClient)
{
    USER *u = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < linkCount && !u; i++)
        if (links[i].hTran == hTran && links[i].hClient == hClient)
            u = links[i].user;
    pthread_mutex_unlock(&lock);
    return u;
}

/* The same user: name (any case), Windows or not, handle, locale and, unless ignored, client or not. */
static int SameUser(const USER *a, const USER *b, int ignoreIsClient)
{
    return a->isWinUser == b->isWinUser && a->hUser == b->hUser && a->localeId == b->localeId
        && (ignoreIsClient || a->isClient == b->isClient) && strcasecmp(a->name, b->name) == 0;
}

static short FindClient(short hTran, void *userInstance, int ignoreIsClient)
{
    short hClient = -1;
    pthread_mutex_lock(&lock);
    USER *u = Find(userInstance);
    for (int i = 0; u && i < linkCount && hClient == -1; i++)
        if (links[i].hTran == hTran && SameUser(links[i].user, u, ignoreIsClient))
            hClient = links[i].hClient;
    pthread_mutex_unlock(&lock);
    return hClient;
}

short se(short hTran, void *userInstance) { return FindClient(hTran, userInstance, 0); }

short sf(short hTran, void *userInstance) { return FindClient(hTran, userInstance, 1); }

void sg(short hTran, short hClient, void *userInstance)
{
    pthread_mutex_lock(&lock);
    USER *u = Find(userInstance);
    if (u)
        Link(hTran, hClient, u);
    pthread_mutex_unlock(&lock);
}

/* Removes the links of a user (of one client of a transport, or all when u is given alone). */
static void Unlink(int all, short hTran, short hClient, USER *u)
{
    int kept = 0;
    for (int i = 0; i < linkCount; i++)
        if (!(links[i].user == u && (all || (links[i].hTran == hTran && links[i].hClient == hClient))))
            links[kept++] = links[i];
    linkCount = kept;
}

void sh(short hTran, short hClient, void *userInstance)
{
    pthread_mutex_lock(&lock);
    USER *u = Find(userInstance);
    if (u)
        Unlink(0, hTran, hClient, u);
    pthread_mutex_unlock(&lock);
}

/* The client of the index-th user link of a transport, -1 past the last. */
short sj(short hTran, unsigned int index)
{
    short hClient = -1;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < linkCount && hClient == -1; i++)
        if (links[i].hTran == hTran && index-- == 0)
            hClient = links[i].hClient;
    pthread_mutex_unlock(&lock);
    return hClient;
}

/* Copies a Windows user's record data: 1 when it fits, 0 otherwise or for other users. */
unsigned char sk(void *userInstance, unsigned char *pUserInfo, int length)
{
    unsigned char done = 0;
    pthread_mutex_lock(&lock);
    USER *u = Find(userInstance);
    if (u && u->isWinUser && pUserInfo && u->winUserInfo.size <= length) {
        memcpy(pUserInfo, u->winUserInfo.data, u->winUserInfo.size);
        done = 1;
    }
    pthread_mutex_unlock(&lock);
    return done;
}

/* The user's login id and name: 1 when the name fits, 0 otherwise. */
unsigned char sl(void *userInstance, unsigned int *loginId, char *userName, int length)
{
    unsigned char done = 0;
    pthread_mutex_lock(&lock);
    USER *u = Find(userInstance);
    if (u && userName && (int)strlen(u->name) < length) {
        strcpy(userName, u->name);
        if (loginId)
            *loginId = u->loginId;
        done = 1;
    }
    pthread_mutex_unlock(&lock);
    return done;
}

void sm(void *userInstance)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_USERS; i++) {
        if (users[i] && users[i] == userInstance) {
            Unlink(1, 0, 0, users[i]);
            free(users[i]);
            users[i] = NULL;
        }
    }
    pthread_mutex_unlock(&lock);
}

void xv(USERINFO_VAR *winUserInfo) { free(winUserInfo); }

/* ---- configuration ---- */

unsigned char vq(void)
{
    const char *path = getenv("IXRORIO_CONFIGURATION");
    FILE *f = fopen(path ? path : "/usr/share/IXRORIO/Machine.config", "r");
    unsigned char configured = 0;
    char line[1024], name[256], value[1024];
    while (f && !configured && fgets(line, sizeof line, f)) {
        char *scheme;
        configured = sscanf(line, " %255[^=# \t\r\n] = %1023s", name, value) == 2 && strcasecmp(name, "ManagementServerAddress") == 0
            && (scheme = strstr(value, "://")) != NULL && scheme > value && scheme[3];
    }
    if (f)
        fclose(f);
    return configured;
}

/* ---- kernel ---- */

void TblDestroy(short hTbl) { if (hTbl >= 0) Log("TBLDESTROY %d", hTbl); }

void KerSleepEx(unsigned int milliseconds)
{
    struct timespec t = { milliseconds / 1000, (long)(milliseconds % 1000) * 1000000L };
    while (nanosleep(&t, &t) != 0)
        ;
}

void CodeReady(short hTask) { Log("READY %d", hTask); }

void PlatformHostErrUsrHwEx(short device, short entry, const char *process, const char *description, int argument)
{
    Log("HWALARM %d %d %s|%s|%d", device, entry, process ? process : "", description ? description : "", argument);
}

void PlatformHostErrUsrHwReset(short device, short entry, int argument)
{
    (void)device;
    Log("HWRESET %d %d", entry, argument);
}

void PlatformHostRuntimeManagerMessage(int type, int intField, const char *stringField)
{
    pthread_mutex_lock(&lock);
    if (messageCount < MAX_MESSAGES) {
        int i = (messageHead + messageCount++) % MAX_MESSAGES;
        messages[i].type = type;
        messages[i].intField = intField;
        snprintf(messages[i].text, sizeof messages[i].text, "%s", stringField ? stringField : "");
    }
    pthread_mutex_unlock(&lock);
}

/* ---- the kernel's own side ---- */

/* Copies the journal (cut to size) and empties it; returns its length. */
int PlatformHostNative_ReadLog(char *buf, int size)
{
    pthread_mutex_lock(&lock);
    int length = (int)journalLen;
    snprintf(buf, size, "%s", journal);
    journalLen = 0;
    journal[0] = 0;
    pthread_mutex_unlock(&lock);
    return length;
}

/* Takes the oldest queued runtime-manager message: 1, or 0 when none is queued. */
int PlatformHostNative_NextMessage(int *type, int *intField, char *text, int size)
{
    int taken = 0;
    pthread_mutex_lock(&lock);
    if (messageCount > 0) {
        *type = messages[messageHead].type;
        *intField = messages[messageHead].intField;
        snprintf(text, size, "%s", messages[messageHead].text);
        messageHead = (messageHead + 1) % MAX_MESSAGES;
        messageCount--;
        taken = 1;
    }
    pthread_mutex_unlock(&lock);
    return taken;
}
