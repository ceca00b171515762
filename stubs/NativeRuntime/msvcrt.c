/* Stands in for the secure string functions of the Windows C runtime (msvcrt.dll) that the
 * transport glue (part 008) calls: strcpy_s and strncpy_s, with their Windows semantics (sizes as
 * 32-bit values, count 0xFFFFFFFF = _TRUNCATE). Mono maps msvcrt.dll to this library through
 * Torleren.PelnoVik.PlatformTran.dll.config. Build: gcc -shared -fPIC -o libmsvcrt_s.so msvcrt.c */
#include <string.h>

#define EINVAL 22
#define ERANGE 34
#define STRUNCATE 80

int strcpy_s(char *dest, unsigned int size, const char *src)
{
    if (!dest || size == 0)
        return EINVAL;
    if (!src) {
        dest[0] = 0;
        return EINVAL;
    }
    size_t len = strlen(src);
    if (len >= size) {
        dest[0] = 0;
        return ERANGE;
    }
    memcpy(dest, src, len + 1);
    return 0;
}

int strncpy_s(char *dest, unsigned int size, const char *src, unsigned int count)
{
    if (!dest || size == 0)
        return EINVAL;
    if (!src) {
        dest[0] = 0;
        return EINVAL;
    }
    size_t len = strnlen(src, count);
    if (len < size) {
        memcpy(dest, src, len);
        dest[len] = 0;
        return 0;
    }
    if (count == 0xFFFFFFFFu) {
        memcpy(dest, src, size - 1);
        dest[size - 1] = 0;
        return STRUNCATE;
    }
    dest[0] = 0;
    return ERANGE;
}
