/* Stands in for the native project compiler (ctcmp32) that loads the graphics step (part 026):
 * the lexer path, the symbol table search over the master entries and the compile-message
 * report. The compiler's message table counts codes 2000-2999 as warnings, all others as errors.
 * SymAdd, CmpGetMessages and CmpResetMessages are the host's own use (filling the table, reading
 * the report). Build: gcc -shared -fPIC -o libctcmp32.so ctcmp32.c */
#include <stdio.h>
#include <string.h>
#include <strings.h>

#define MAX_SYMS 256
static struct { int table; char name[260]; short value; } syms[MAX_SYMS];
static int symCount;
static char lexPath[260];
static char report[16384];

void LexSetPath(const char *path)
{
    snprintf(lexPath, sizeof lexPath, "%s", path ? path : "");
}

void SymAdd(int table, const char *name, short value)
{
    if (symCount < MAX_SYMS) {
        syms[symCount].table = table;
        snprintf(syms[symCount].name, sizeof syms[symCount].name, "%s", name);
        syms[symCount].value = value;
        symCount++;
    }
}

short SymSearch(int table, const char *name)
{
    for (int i = 0; i < symCount; i++)
        if (syms[i].table == table && strcasecmp(syms[i].name, name) == 0)
            return syms[i].value;
    return -1;
}

static void Append(const char *line)
{
    size_t used = strlen(report);
    snprintf(report + used, sizeof report - used, "%s\n", line);
}

short CmpAigMessage(int code, const char *name, const char *context, const char *file, int id)
{
    char line[1024];
    int error = code < 2000 || code > 2999;
    snprintf(line, sizeof line, "%s %d|%s|%s|%s|%d", error ? "E" : "W", code,
             name ? name : "", context ? context : "", file ? file : "", id);
    Append(line);
    return (short)error;
}

void CmpAigWarning(const char *message, const char *context, const char *graphic)
{
    char line[1024];
    snprintf(line, sizeof line, "W|%s|%s|%s", message ? message : "", context ? context : "", graphic ? graphic : "");
    Append(line);
}

int CmpGetMessages(char *buffer, int size)
{
    snprintf(buffer, size, "%s", report);
    return (int)strlen(report);
}

void CmpResetMessages(void)
{
    report[0] = 0;
    symCount = 0;
}
