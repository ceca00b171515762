/* Stands in for the native half of the alarm server and runtime alarm modules (parts 023 and
 * 010): the native alarm engine, the kernel's tag subscriptions and the alarm database server
 * API that the managed halves call. It keeps the alarm database in memory (a transition journal,
 * alarm summary records, users, archive volumes), tag values and the clusters' alarm servers set by
 * the host, and the kernel's data browse sessions, lets the host read the journal back
 * (NativeAlarmEngine_ReadLog) and reports the alarms that commands change to the host's handler
 * (NativeAlarmEngine_SetAlarmChanged).
 * Build: cc -shared -fPIC -o libNativeAlarmEngine.so NativeAlarmEngine.c */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdarg.h>

#pragma pack(push, 1)
typedef struct { unsigned char type; double value; unsigned int quality; unsigned char reserved[28]; } ELEMENT;
typedef struct { char cluster[64]; char tag[80]; } TAGREF;
typedef struct { char cluster[64]; char tag[80]; char value[129]; } ALM_NOTIFY_VAR_MSG_EX;
typedef struct { int hasSetpoint; float setpoint; int hasValue; float value; unsigned int quality; short acqError; } PropertyBlock;
typedef struct { long long hSubs; } NativeSubscription;
typedef struct { long long hCode; } CICODE64;
#pragma pack(pop)

static char journal[65536];
static size_t journalLen;

static void Log(const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(journal + journalLen, sizeof journal - journalLen, fmt, ap);
    va_end(ap);
    if (n > 0 && journalLen + n < sizeof journal - 1) {
        journalLen += n;
        journal[journalLen++] = '\n';
        journal[journalLen] = 0;
    }
}

/* ---- host side: the journal, tag values, users ---- */
#define MAX_ITEMS 256
static struct { char cluster[64]; char tag[80]; double value; } tags[MAX_ITEMS];
static int tagCount;
static char users[MAX_ITEMS][64];
static int userCount;
typedef struct { char id[32]; char tag[80]; long long onTime, offTime, ackTime; int milli; char comment[256]; int logged, deleted; } SUMMARY;
static SUMMARY summaries[MAX_ITEMS];
static int summaryCount;
typedef struct { char cluster[64]; char name[64]; int priority, listenerInterval, backoffTime, maxBackoffTime; } ALARMSERVER;
static char clusters[MAX_ITEMS][64];
static int clusterCount;
static ALARMSERVER alarmServers[MAX_ITEMS];
static int alarmServerCount;

int NativeAlarmEngine_ReadLog(char *buf, int size)
{
    snprintf(buf, size, "%s", journal);
    return (int)journalLen;
}

static void ResetKernel(void);

void NativeAlarmEngine_Reset(void)
{
    ResetKernel();
    journalLen = 0;
    journal[0] = 0;
    tagCount = userCount = summaryCount = clusterCount = alarmServerCount = 0;
}

void NativeAlarmEngine_SetTag(const char *cluster, const char *tag, double value)
{
    for (int i = 0; i < tagCount; i++)
        if (!strcasecmp(tags[i].cluster, cluster) && !strcasecmp(tags[i].tag, tag)) {
            tags[i].value = value;
            return;
        }
    if (tagCount < MAX_ITEMS) {
        snprintf(tags[tagCount].cluster, 64, "%s", cluster);
        snprintf(tags[tagCount].tag, 80, "%s", tag);
        tags[tagCount++].value = value;
    }
}

void NativeAlarmEngine_AddUser(const char *name)
{
    if (userCount < MAX_ITEMS)
        snprintf(users[userCount++], 64, "%s", name);
}

/* the project's clusters, each with its alarm servers in order */
void NativeAlarmEngine_AddAlarmServer(const char *cluster, const char *name, int priority, int listenerInterval, int backoffTime, int maxBackoffTime)
{
    int i = 0;
    while (i < clusterCount && strcasecmp(clusters[i], cluster)) i++;
    if (i == clusterCount && clusterCount < MAX_ITEMS)
        snprintf(clusters[clusterCount++], 64, "%s", cluster);
    if (alarmServerCount < MAX_ITEMS) {
        ALARMSERVER *s = &alarmServers[alarmServerCount++];
        snprintf(s->cluster, 64, "%s", cluster);
        snprintf(s->name, 64, "%s", name);
        s->priority = priority;
        s->listenerInterval = listenerInterval;
        s->backoffTime = backoffTime;
        s->maxBackoffTime = maxBackoffTime;
    }
}

/* ---- memory and C runtime of the native half ---- */
void *operator_new(unsigned long long size) { return calloc(1, size); }
void operator_delete(void *p) { free(p); }
void operator_delete_sized(void *p, unsigned long long size) { (void)size; free(p); }
void FreeNativeBuffer(void *p) { free(p); }
char *_strdup(const char *s) { return s ? strdup(s) : NULL; }
int _strnicmp(const char *a, const char *b, unsigned long long n) { return strncasecmp(a, b, n); }
void non_trivial_clear(PropertyBlock *p) { memset(p, 0, sizeof *p); }

/* ---- alarm database server API (transition thread) ---- */
static int dbServer;
void *create_TransitionThreadDBServerAPI_ptr(void) { return &dbServer; }
void AlarmDBPropertyDecoder_DestroyAlarmDBServer(void *p) { Log("DESTROY %s", p == &dbServer ? "db" : "?"); }

void etl_ProcessAlarmTransition(void *api, unsigned int objectId, int state, long long ts)
{
    (void)api; (void)ts;
    Log("STATE %u %d", objectId, state);
}

void etl_ProcessAlarmAction(void *api, unsigned int objectId, int action, long long ts, long long endTime, unsigned int user, const char *address, const char *message)
{
    (void)api; (void)ts; (void)endTime;
    Log("ACTION %u %d user=%u address=%s message=%s", objectId, action, user, address ? address : "", message ? message : "");
}

void etl_SetDtlAnalogProperties(void *api, unsigned int objectId, PropertyBlock *p)
{
    (void)api;
    if (!p) return;
    Log("PROPS %u setpoint=%s%g value=%s%g", objectId, p->hasSetpoint ? "" : "-", p->setpoint, p->hasValue ? "" : "-", p->value);
}

void etl_DeleteObject(void *api, unsigned int objectId, int flags) { (void)api; (void)flags; Log("DELETE %u", objectId); }

unsigned int etl_GetUserObjectId(void *api, const char *user)
{
    (void)api;
    for (int i = 0; i < userCount; i++)
        if (!strcasecmp(users[i], user)) return (unsigned int)i + 1;
    return 0;
}

static SUMMARY *FindSummary(const char *id)
{
    for (int i = 0; i < summaryCount; i++)
        if (!strcmp(summaries[i].id, id) && !summaries[i].deleted) return &summaries[i];
    return NULL;
}

static SUMMARY *NewSummary(const char *tag, long long onTime, char *id, int size)
{
    if (summaryCount >= MAX_ITEMS) return NULL;
    SUMMARY *s = &summaries[summaryCount];
    memset(s, 0, sizeof *s);
    snprintf(s->id, sizeof s->id, "S%d", ++summaryCount);
    snprintf(s->tag, sizeof s->tag, "%s", tag ? tag : "");
    s->onTime = onTime;
    snprintf(id, size, "%s", s->id);
    return s;
}

int etl_SummaryAppend(void *api, const char *tag, long long onTime, long long offTime, long long ackTime, const char *comment, const char *desc, const char *user, const char *address, char *id, int size)
{
    (void)api; (void)desc; (void)address;
    SUMMARY *s = NewSummary(tag, onTime, id, size);
    if (!s) return 1;
    s->offTime = offTime;
    s->ackTime = ackTime;
    snprintf(s->comment, sizeof s->comment, "%s", comment ? comment : "");
    Log("SUMMARY APPEND %s %s by %s", s->id, s->tag, user ? user : "");
    return 0;
}

int etl_SummarySplit(void *api, const char *recordId, long long time, const char *user, const char *address, char *id, int size)
{
    (void)api; (void)address;
    SUMMARY *old = FindSummary(recordId);
    if (!old) return 1;
    SUMMARY *s = NewSummary(old->tag, time, id, size);
    if (!s) return 1;
    Log("SUMMARY SPLIT %s -> %s by %s", recordId, s->id, user ? user : "");
    return 0;
}

int etl_SummarySetTime(void *api, const char *recordId, int timeType, long long time, const char *user, const char *address)
{
    (void)api; (void)address;
    SUMMARY *s = FindSummary(recordId);
    if (!s) return 1;
    if (timeType == 2) s->offTime = time; else if (timeType == 1) s->ackTime = time; else s->onTime = time;
    Log("SUMMARY SETTIME %s %d by %s", recordId, timeType, user ? user : "");
    return 0;
}

int etl_SummarySetTimeMs(void *api, const char *recordId, int timeType, int milli, const char *user, const char *address)
{
    (void)api; (void)address;
    SUMMARY *s = FindSummary(recordId);
    if (!s) return 1;
    s->milli = milli;
    Log("SUMMARY SETTIMEMS %s %d %d by %s", recordId, timeType, milli, user ? user : "");
    return 0;
}

int etl_SummarySetComment(void *api, const char *recordId, const char *comment, const char *user, const char *address)
{
    (void)api; (void)address;
    SUMMARY *s = FindSummary(recordId);
    if (!s) return 1;
    snprintf(s->comment, sizeof s->comment, "%s", comment ? comment : "");
    Log("SUMMARY COMMENT %s %s by %s", recordId, s->comment, user ? user : "");
    return 0;
}

int etl_SummarySetAsLogged(void *api, const char *recordId)
{
    (void)api;
    SUMMARY *s = FindSummary(recordId);
    if (!s) return 1;
    s->logged = 1;
    Log("SUMMARY LOGGED %s", recordId);
    return 0;
}

int etl_SummaryDelete(void *api, const char *recordId, const char *user, const char *address)
{
    (void)api; (void)address;
    SUMMARY *s = FindSummary(recordId);
    if (!s) return 1;
    s->deleted = 1;
    Log("SUMMARY DELETE %s by %s", recordId, user ? user : "");
    return 0;
}

int etl_SummaryMigrateDTData(void *api) { (void)api; Log("SUMMARY MIGRATE"); return 0; }

int etl_AddEventComment(void *api, const char *recordId, const char *comment, const char *user, const char *address)
{
    (void)api; (void)address;
    if (!recordId || !*recordId) return 1;
    Log("EVENT COMMENT %s %s by %s", recordId, comment ? comment : "", user ? user : "");
    return 0;
}

int etl_UserExists(void *api, const char *user) { return etl_GetUserObjectId(api, user) ? 0 : 1; }

int etl_Archive(void *api, const char *user, const char *object, const char *path)
{
    if (etl_UserExists(api, user)) return 1;
    Log("ARCHIVE %s %s", object, path);
    return 0;
}

int etl_Mount(void *api, const char *user, const char *object, const char *path)
{
    if (etl_UserExists(api, user)) return 1;
    Log("MOUNT %s %s", object, path);
    return 0;
}

int etl_Dismount(void *api, const char *user, const char *object)
{
    if (etl_UserExists(api, user)) return 1;
    Log("DISMOUNT %s", object);
    return 0;
}

int etl_GetPreviousAlarmRecord(void *api, const char *user, int recNo, long long endTime, char *fields, int size)
{
    (void)api; (void)user; (void)endTime;
    for (int i = (recNo > summaryCount ? summaryCount : recNo - 1) - 1; i >= 0; i--)
        if (!summaries[i].deleted) {
            snprintf(fields, size, "%s\t%s\t%s", summaries[i].id, summaries[i].tag, summaries[i].comment);
            return 0;
        }
    return 1;
}

/* ---- kernel: tag subscriptions, Cicode, notify-var log, alarm engine commands ---- */
int TagRefSubscribe(TAGREF *ref, int pollTime, double deadBand)
{
    (void)pollTime; (void)deadBand;
    for (int i = 0; i < tagCount; i++)
        if (!strcasecmp(tags[i].cluster, ref->cluster) && !strcasecmp(tags[i].tag, ref->tag)) return i;
    return -1;
}

void TagRefUnsubscribe(int hSubs) { (void)hSubs; }

int TagRefGetValueAsElement(TAGREF *ref, ELEMENT *e, int offset)
{
    int h = TagRefSubscribe(ref, 0, 0);
    (void)offset;
    if (h < 0) return 1;
    e->value = tags[h].value;
    e->quality = 192;
    return 0;
}

const char *ClusterGetName(short hCluster) { return hCluster >= 0 && hCluster < clusterCount ? clusters[hCluster] : NULL; }

const char *ClusterGetAlarmServer(short hCluster, short hServer, int *priority, int *listenerInterval, int *backoffTime, int *maxBackoffTime)
{
    const char *cluster = ClusterGetName(hCluster);
    for (int i = 0; cluster && i < alarmServerCount; i++)
        if (!strcasecmp(alarmServers[i].cluster, cluster) && hServer-- == 0) {
            *priority = alarmServers[i].priority;
            *listenerInterval = alarmServers[i].listenerInterval;
            *backoffTime = alarmServers[i].backoffTime;
            *maxBackoffTime = alarmServers[i].maxBackoffTime;
            return alarmServers[i].name;
        }
    return NULL;
}

/* data browse sessions (alarm tag and summary browse); the stand-in kernel runs one window, number 0 */
typedef struct { char filter[256]; char fields[256]; int type, mode, rowLimit; } DATA_BROWSE_OPEN;
static char browseOpen[MAX_ITEMS];
short WinNumber(void) { return 0; }

short MCDataBrowseOpen(DATA_BROWSE_OPEN *request, const char *cluster, unsigned char regional)
{
    (void)regional;
    for (int i = 0; i < MAX_ITEMS; i++)
        if (!browseOpen[i]) {
            browseOpen[i] = 1;
            Log("BROWSE OPEN %d %d %s %s", i, request->type, cluster ? cluster : "", request->filter);
            return (short)i;
        }
    return -1;
}

void MCDataBrowseClose(int session, short mode)
{
    (void)mode;
    if (session >= 0 && session < MAX_ITEMS && browseOpen[session]) {
        browseOpen[session] = 0;
        Log("BROWSE CLOSE %d", session);
    }
}

int CicodeSubscribe(CICODE64 *code, NativeSubscription *subs, int pollTime) { (void)code; (void)subs; (void)pollTime; return 0; }
int CicodeGetValueAsElement(CICODE64 *code, ELEMENT *e) { e->value = (double)code->hCode; return 0; }
void DestroyNativeSubscription(NativeSubscription *subs) { (void)subs; }

static int notificationLog;
void *GetNotificationLog(void) { return &notificationLog; }

void WriteNotification(void *log, ALM_NOTIFY_VAR_MSG_EX *msg)
{
    (void)log;
    Log("NOTIFY %s.%s=%s", msg->tag, msg->cluster, msg->value);
}

/* the host's handler of alarm changes: each alarm a command runs on is reported to it, as a transition is */
typedef void (*ALARM_CHANGED)(unsigned int objectId, int command, const char *user, const char *comment);
static ALARM_CHANGED alarmChanged;
void NativeAlarmEngine_SetAlarmChanged(ALARM_CHANGED handler) { alarmChanged = handler; }

int AlarmEngineExecuteCommand(unsigned int objectId, int command, const char *user, const char *address, const char *comment)
{
    (void)address;
    Log("COMMAND %u %d by %s %s", objectId, command, user ? user : "", comment ? comment : "");
    if (alarmChanged) alarmChanged(objectId, command, user, comment);
    return 0;
}

/* ---- runtime kernel of the client side (part 010): Cicode tasks, formats, user queues ---- */
#include <time.h>
#include <unistd.h>

static short nextCode = 100;
short CodeBlock(void) { return ++nextCode; }
short CodeCurrHnd(void) { return nextCode; }
void CodeReady(short hCode) { Log("READY %d", hCode); }
void CodeResult(short hCode, short type, void *result) { (void)result; Log("RESULT %d %d", hCode, type); }
short UsrErrTrap(int error, int halt) { if (error) Log("ERROR %d", error); (void)halt; return (short)error; }
short UsrErrTrapByHandle(short error, short halt, short hCode) { (void)halt; if (error) Log("ERROR %d code %d", error, hCode); return error; }
void KerSleepEx(unsigned int ms) { usleep(ms * 1000u); }
unsigned int KerTimeCount(void) { return (unsigned int)time(NULL); }
short _KerPause(void) { return 0; }
short IsSysExiting(void) { return 0; }
short IsSysAborting(void) { return 0; }
static short nextTask;
short KerTaskStart(const char *name) { Log("TASK %s", name); return ++nextTask; }
void KerKill(short hTask) { if (hTask != -1) Log("KILL %d", hTask); }
short ClientGetViewOnly(void) { return 0; }
/* no category of the stand-in project has actions */
short AlarmHasCategoryActions(void) { return 0; }

/* user queues: what is written is journalled */
short EventBroadcastOpen(void) { return 1; }
short UsrQueWrite(short hQue, int value, const char *text) { Log("QUE %d %d %s", hQue, value, text); return 0; }
short UsrQueClose(short hQue) { if (hQue != -1) Log("QUECLOSE %d", hQue); return 0; }

/* number and text formatting into a field of the given width */
static short Put(char *buf, short width, const char *text)
{
    int n = (int)strlen(text);
    if (n > width) n = width;
    memcpy(buf, text, n);
    buf[n] = 0;
    return (short)n;
}
void StrLengthCopy(char *dest, const char *src, short length)
{
    int n = src ? (int)strnlen(src, length) : 0;
    memcpy(dest, src, n);
    dest[n] = 0;
}
short StrTranslate(const char *text, int localeId, char *buf, short width) { (void)localeId; return Put(buf, width, text); }
short FmtStrToStr(const char *text, char *buf, short width) { return Put(buf, width, text); }
static short PutInt(long long v, char *buf, short width) { char t[32]; snprintf(t, sizeof t, "%lld", v); return Put(buf, width, t); }
short FmtIntToStr(int v, char *buf, short width) { return PutInt(v, buf, width); }
short FmtShortToStr(short v, char *buf, short width) { return PutInt(v, buf, width); }
short FmtUShortToStr(unsigned short v, char *buf, short width) { return PutInt(v, buf, width); }
short FmtByteToStr(int v, char *buf, short width) { return PutInt(v, buf, width); }
short FmtFloatToStr(float v, char *buf, short width, unsigned char regional) { char t[64]; (void)regional; snprintf(t, sizeof t, "%g", v); return Put(buf, width, t); }
/* format: the number of decimal places */
short FmtValueToFmtStr(int format, char *buf, short width, float v) { char t[64]; snprintf(t, sizeof t, "%.*f", format, v); return Put(buf, width, t); }

static char timeText[64];
char *UsrTimeToFmtStr(int t, const char *fmt) { time_t tt = t; strftime(timeText, sizeof timeText, fmt, gmtime(&tt)); return timeText; }
char *UsrTimeToStr(int t, short mode) { time_t tt = t; strftime(timeText, sizeof timeText, mode == 9 ? "%H:%M:%S" : "%Y-%m-%d %H:%M:%S", gmtime(&tt)); return timeText; }

/* formats: "{Name,width}" fields with literal text between them, as the project's format strings */
#define MAX_FIELDS 16
typedef struct { char spec[256]; int count; char name[MAX_FIELDS][32]; short width[MAX_FIELDS]; char value[MAX_FIELDS][256]; } FORMAT;
static FORMAT formats[8];
static int formatCount;
static char eventFormat[256];

short NativeAlarmEngine_FmtOpen(const char *spec)
{
    if (formatCount >= 8) return -1;
    FORMAT *f = &formats[formatCount];
    memset(f, 0, sizeof *f);
    snprintf(f->spec, sizeof f->spec, "%s", spec);
    for (const char *p = spec; (p = strchr(p, '{')) && f->count < MAX_FIELDS; p++) {
        int w = 0;
        sscanf(p + 1, "%31[^,}],%d", f->name[f->count], &w);
        f->width[f->count++] = (short)(w > 0 ? w : 255);
    }
    return (short)formatCount++;
}
void NativeAlarmEngine_SetEventFormat(const char *spec) { snprintf(eventFormat, sizeof eventFormat, "%s", spec); }
short EventFormatOpen(void) { return eventFormat[0] ? NativeAlarmEngine_FmtOpen(eventFormat) : -1; }
short FmtFieldCount(short h) { return (h >= 0 && h < formatCount) ? (short)formats[h].count : 0; }
short FmtGetFieldName(short h, short i, char *name, short size) { return Put(name, (short)(size - 1), formats[h].name[i]); }
short FmtGetFieldWidth(short h, short i) { return formats[h].width[i]; }
short FmtSetField(short h, short i, const char *text) { return Put(formats[h].value[i], 255, text); }
short FmtClose(short h) { (void)h; return 0; }

/* the formatted text: each field padded or cut to its width, literal text kept */
short FmtToStr(short h, char *buf, short size)
{
    FORMAT *f = &formats[h];
    int n = 0, field = 0;
    for (const char *p = f->spec; *p && n < size - 1; ) {
        if (*p == '{') {
            n += snprintf(buf + n, size - n, "%-*.*s", f->width[field], f->width[field], f->value[field]);
            field++;
            p = strchr(p, '}');
            p = p ? p + 1 : p + strlen(p);
        } else {
            buf[n++] = *p++;
        }
    }
    buf[n < size ? n : size - 1] = 0;
    return (short)n;
}

static void ResetKernel(void)
{
    formatCount = 0;
    eventFormat[0] = 0;
    memset(browseOpen, 0, sizeof browseOpen);
}
