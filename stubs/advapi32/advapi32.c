/* Stand-in for the Windows sign-in to the file server (advapi32.dll LogonUser), built to libadvapi32.so
   beside QuameZa.exe. There is no file server to sign in to here: it hands back the current user's
   token (the uid, which Mono's WindowsIdentity takes as a token on Linux) and reports success. */
#include <stdint.h>
#include <unistd.h>

int LogonUser(const char *user, const char *domain, const char *password, int logonType, int provider, intptr_t *token)
{
    *token = (intptr_t)getuid();
    return 1;
}
