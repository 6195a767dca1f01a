/* Stand-in for Windows' Netapi32.dll: the two calls that UserAuthentication.IsInDomain makes.
   This machine is not joined to a domain: it reports a workgroup, and hands out no buffer to free. */
#include <stddef.h>

enum { NetSetupWorkgroupName = 2 };

int NetGetJoinInformation(const void *server, void **domain, int *status)
{
    (void)server;
    *domain = NULL;
    *status = NetSetupWorkgroupName;
    return 0;
}

int NetApiBufferFree(void *buffer)
{
    (void)buffer;
    return 0;
}
