/* Stand-in for the Windows wininet.dll: the one call the browser makes, InternetGetConnectedState.
   Built by gcc into libwininet.so beside the program, where Mono looks for "wininet.dll". */
#include <stddef.h>
#include <ifaddrs.h>
#include <net/if.h>

#define INTERNET_CONNECTION_LAN 0x02

int InternetGetConnectedState(int *lpdwFlags, int dwReserved)
{
    struct ifaddrs *list, *item;
    int connected = 0;
    if (getifaddrs(&list) == 0)
    {
        for (item = list; item != NULL; item = item->ifa_next)
            if ((item->ifa_flags & IFF_UP) && (item->ifa_flags & IFF_RUNNING) && !(item->ifa_flags & IFF_LOOPBACK))
                connected = 1;
        freeifaddrs(list);
    }
    *lpdwFlags = connected ? INTERNET_CONNECTION_LAN : 0;
    return connected;
}
