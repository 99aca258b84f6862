/*
 * Stand-in for Windows networking (mpr.dll), which this machine lacks: the two calls that
 * NetworkConnection makes. A UNC path such as //host/share names a folder of this machine, so
 * "connecting" checks that the folder is there; credentials are not checked, as no server
 * holds them. Built by the service's build as libmpr.so beside the exe, where Mono finds it.
 */
#include <sys/stat.h>

#define NO_ERROR 0
#define ERROR_BAD_NET_NAME 67

typedef struct {
    int scope, type, displayType, usage;
    const char *localName, *remoteName, *comment, *provider;
} NETRESOURCE;

int WNetAddConnection2(const NETRESOURCE *netResource, const char *password, const char *userName, int flags)
{
    struct stat st;
    if (netResource->remoteName == 0 || stat(netResource->remoteName, &st) != 0 || !S_ISDIR(st.st_mode))
        return ERROR_BAD_NET_NAME;
    return NO_ERROR;
}

int WNetCancelConnection2(const char *name, int flags, int force)
{
    return NO_ERROR;
}
