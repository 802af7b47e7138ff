/*
 * Stand-in for wininet.dll's InternetGetConnectedState, which Mono lacks. Built into
 * libwininet.so beside the build outputs, where Mono finds it for NetWorkIdentifierUtils.
 * Connected means a network interface other than loopback is up.
 */
#include <ifaddrs.h>
#include <net/if.h>

#define INTERNET_CONNECTION_LAN 0x02

int InternetGetConnectedState(unsigned int *flags, unsigned int reserved)
{
    struct ifaddrs *list, *entry;
    int connected = 0;

    (void)reserved;
    if (flags)
        *flags = 0;
    if (getifaddrs(&list) != 0)
        return 0;
    for (entry = list; entry; entry = entry->ifa_next)
        if ((entry->ifa_flags & IFF_UP) && !(entry->ifa_flags & IFF_LOOPBACK))
            connected = 1;
    freeifaddrs(list);
    if (connected && flags)
        *flags = INTERNET_CONNECTION_LAN;
    return connected;
}
