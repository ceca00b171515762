/* Stands in for the Windows kernel32.dll time call that the IDE controls (part 025) use to stamp server-user
 * password hashes: GetSystemTimeAsFileTime, the current UTC time as a FILETIME (100 ns ticks since 1601-01-01).
 * Mono maps kernel32.dll to this library through QuariLixIDE.Controls.dll.config.
 * Build: gcc -shared -fPIC -o libkernel32_time.so kernel32_time.c */
#include <stdint.h>
#include <sys/time.h>

#define EPOCH_DIFFERENCE_TICKS 116444736000000000ULL

void GetSystemTimeAsFileTime(uint64_t *fileTime)
{
    struct timeval now;
    gettimeofday(&now, 0);
    *fileTime = EPOCH_DIFFERENCE_TICKS + (uint64_t)now.tv_sec * 10000000ULL + (uint64_t)now.tv_usec * 10ULL;
}
