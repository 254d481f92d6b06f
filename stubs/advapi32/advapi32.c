/* Stand-in for the one function of the Windows library advapi32.dll that the project calls, LogonUser: the SharePoint
 * COM library logs on the machine account the agent names before it browses with a certificate, and impersonates it.
 * On this machine an account is a local user (getpwnam): LogonUser succeeds for a user name that exists here (the
 * domain is ignored; the machine keeps no Windows password, so the password is not checked) and gives the user's id as
 * the token, which is what Mono's WindowsIdentity takes on Unix. An unknown user fails with ERROR_LOGON_FAILURE (1326)
 * and an invalid token (-1), with which Mono's impersonation fails, as it does on Windows. Strings are UTF-16
 * (CharSet.Unicode). */
#include <errno.h>
#include <pwd.h>
#include <stddef.h>
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))
#define ERROR_LOGON_FAILURE 1326

static void narrow(const uint16_t *wide, char *out, size_t size)
{
    size_t i = 0;
    for (; wide != NULL && wide[i] != 0 && i + 1 < size; i++) out[i] = wide[i] < 128 ? (char)wide[i] : '?';
    out[i] = 0;
}

EXPORT int LogonUser(const uint16_t *user, const uint16_t *domain, const uint16_t *password, int logonType, int logonProvider, intptr_t *token)
{
    char name[256];
    struct passwd *account;
    (void)domain; (void)password; (void)logonType; (void)logonProvider;
    narrow(user, name, sizeof name);
    account = name[0] != 0 ? getpwnam(name) : NULL;
    if (account == NULL)
    {
        *token = -1;
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    *token = (intptr_t)account->pw_uid;
    return 1;
}
