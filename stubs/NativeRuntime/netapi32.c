/* Stands in for the Windows netapi32.dll calls with which the IDE's deployment login panel (part 025, SecurityViewModel)
 * asks whether the machine is joined to a domain: NetGetJoinInformation answers that it is joined to none (no name
 * returned), NetApiBufferFree frees what the former would return. Mono maps netapi32.dll to this library through
 * QuariLixIDE.Controls.dll.config.
 * Build: gcc -shared -fPIC -o libnetapi32.so netapi32.c */
#include <stdlib.h>

#define NERR_Success 0
#define NetSetupUnjoined 1

int NetGetJoinInformation(const void *server, void **name, int *status)
{
    (void)server;
    *name = 0;
    *status = NetSetupUnjoined;
    return NERR_Success;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NERR_Success;
}
