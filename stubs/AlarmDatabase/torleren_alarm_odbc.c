/*
 * Stands in for the "Torleren Alarm Driver" ODBC driver of the alarm server, which cannot be had.
 * It is an ODBC driver that hands every call to the SQLite ODBC driver (libsqlite3odbc) over a
 * SQLite file that plays the alarm database, and adapts the two things SQLite lacks:
 *  - the connection: Server=<name> selects the file <dir>/<name>.db, where <dir> is the
 *    TORLEREN_ALARM_DB_DIR environment variable, else the DatabaseDirectory key of the driver's
 *    odbcinst.ini section; the alarm driver's own keys (SystemsXml, Locale, Uid, Pwd) are dropped.
 *  - the SQL dialect: "SELECT TOP(n) ..." becomes "SELECT ... LIMIT n".
 * Build: see setup.sh.
 */
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <sql.h>
#include <sqlext.h>
#include <odbcinst.h>

#ifndef REAL_DRIVER
#define REAL_DRIVER "libsqlite3odbc.so"
#endif
#define DRIVER_NAME "Torleren Alarm Driver"

static void *real_driver(void)
{
    static void *handle;
    if (!handle) {
        handle = dlopen(REAL_DRIVER, RTLD_NOW | RTLD_LOCAL);
        if (!handle) {
            fprintf(stderr, "torleren alarm odbc: %s\n", dlerror());
            abort();
        }
    }
    return handle;
}

#define FORWARD(name, params, args) \
    SQLRETURN SQL_API name params \
    { \
        static SQLRETURN (SQL_API *fn) params; \
        if (!fn) fn = dlsym(real_driver(), #name); \
        return fn args; \
    }

#include "forward.inc"

#define REAL(name, params) \
    static SQLRETURN (SQL_API *fn) params; \
    if (!fn) fn = dlsym(real_driver(), #name);

/* Copies a (possibly SQL_NTS-terminated) ODBC string into a new C string. */
static char *copy_text(SQLCHAR *text, SQLINTEGER length)
{
    size_t n = (length == SQL_NTS) ? strlen((const char *)text) : (size_t)length;
    char *result = malloc(n + 1);
    memcpy(result, text, n);
    result[n] = 0;
    return result;
}

/* "SELECT TOP(n) rest" -> "SELECT rest LIMIT n"; other statements unchanged (new string). */
static char *rewrite_sql(const char *sql)
{
    const char *p = sql;
    while (isspace((unsigned char)*p)) p++;
    if (strncasecmp(p, "SELECT", 6) == 0) {
        const char *q = p + 6;
        while (isspace((unsigned char)*q)) q++;
        if (strncasecmp(q, "TOP", 3) == 0) {
            q += 3;
            while (isspace((unsigned char)*q)) q++;
            if (*q == '(') {
                char *end;
                long n = strtol(q + 1, &end, 10);
                while (isspace((unsigned char)*end)) end++;
                if (*end == ')') {
                    size_t size = strlen(end) + 64;
                    char *result = malloc(size);
                    snprintf(result, size, "SELECT %s LIMIT %ld", end + 1, n);
                    return result;
                }
            }
        }
    }
    return strdup(sql);
}

SQLRETURN SQL_API SQLExecDirect(SQLHSTMT statement, SQLCHAR *text, SQLINTEGER length)
{
    REAL(SQLExecDirect, (SQLHSTMT, SQLCHAR *, SQLINTEGER));
    char *sql = copy_text(text, length);
    char *rewritten = rewrite_sql(sql);
    SQLRETURN rc = fn(statement, (SQLCHAR *)rewritten, SQL_NTS);
    free(sql);
    free(rewritten);
    return rc;
}

SQLRETURN SQL_API SQLPrepare(SQLHSTMT statement, SQLCHAR *text, SQLINTEGER length)
{
    REAL(SQLPrepare, (SQLHSTMT, SQLCHAR *, SQLINTEGER));
    char *sql = copy_text(text, length);
    char *rewritten = rewrite_sql(sql);
    SQLRETURN rc = fn(statement, (SQLCHAR *)rewritten, SQL_NTS);
    free(sql);
    free(rewritten);
    return rc;
}

/* Value of key in a "k=v;k=v" connection string, or "" (case-insensitive key). */
static void attribute(const char *in, const char *key, char *value, size_t size)
{
    size_t keylen = strlen(key);
    const char *p = in;
    value[0] = 0;
    while (*p) {
        while (*p == ';' || isspace((unsigned char)*p)) p++;
        if (strncasecmp(p, key, keylen) == 0 && p[keylen] == '=') {
            const char *v = p + keylen + 1;
            size_t n = strcspn(v, ";");
            if (*v == '{') {
                v++;
                n = strcspn(v, "}");
            }
            if (n >= size) n = size - 1;
            memcpy(value, v, n);
            value[n] = 0;
            return;
        }
        p += strcspn(p, ";");
    }
}

SQLRETURN SQL_API SQLDriverConnect(SQLHDBC connection, SQLHWND window, SQLCHAR *inText, SQLSMALLINT inLength, SQLCHAR *outText,
                                   SQLSMALLINT outMax, SQLSMALLINT *outLength, SQLUSMALLINT completion)
{
    REAL(SQLDriverConnect, (SQLHDBC, SQLHWND, SQLCHAR *, SQLSMALLINT, SQLCHAR *, SQLSMALLINT, SQLSMALLINT *, SQLUSMALLINT));
    char *in = copy_text(inText, inLength);
    char server[512], dir[1024], connect[2048];
    attribute(in, "Server", server, sizeof server);
    const char *env = getenv("TORLEREN_ALARM_DB_DIR");
    if (env && *env) {
        snprintf(dir, sizeof dir, "%s", env);
    } else {
        SQLGetPrivateProfileString(DRIVER_NAME, "DatabaseDirectory", "/var/lib/torleren-alarm", dir, sizeof dir, "odbcinst.ini");
    }
    snprintf(connect, sizeof connect, "Database=%s/%s.db", dir, server[0] ? server : "alarm");
    free(in);
    return fn(connection, window, (SQLCHAR *)connect, SQL_NTS, outText, outMax, outLength, completion);
}
