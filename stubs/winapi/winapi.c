/*
 * Stand-in for the Windows system DLLs (crypt32, advapi32, secur32, kernel32, ...) that the
 * product's [DllImport]s reach in a run here. Every library named in winapi.targets is this file
 * built as lib<name>.so, so each one exports all functions below. They return plain success values;
 * the certificate store itself is Mono's, and no logon session is made.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pwd.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint32_t NTSTATUS;
#define STATUS_SUCCESS 0

/* crypt32: certificate context properties. Mono's store keeps none, so a set is accepted and a
   get finds no property (FALSE), as for a certificate that carries none. */
BOOL CertSetCertificateContextProperty(void *context, int32_t propId, int32_t flags, void *data) { return 1; }
BOOL CertGetCertificateContextProperty(void *context, uint32_t propId, void *data, uint32_t *length) { return 0; }

/* advapi32 */
static uint64_t next_luid = 1000;
uint32_t LsaNtStatusToWinError(NTSTATUS status) { return status; }
BOOL AllocateLocallyUniqueId(uint64_t *luid) { *luid = __sync_fetch_and_add(&next_luid, 1); return 1; }

/* secur32: the LSA accepts the connection, knows every package and logs the user on, handing out
   a profile buffer (freed with LsaFreeReturnBuffer) and a token handle (closed with CloseHandle). */
NTSTATUS LsaConnectUntrusted(void **lsaHandle) { *lsaHandle = (void *)1; return STATUS_SUCCESS; }
NTSTATUS LsaDeregisterLogonProcess(void *lsaHandle) { return STATUS_SUCCESS; }
NTSTATUS LsaLookupAuthenticationPackage(void *lsaHandle, void *packageName, uint32_t *package)
{
    *package = 0;
    return STATUS_SUCCESS;
}

/* QUOTA_LIMITS: five SIZE_T and a LARGE_INTEGER. */
typedef struct { size_t limits[5]; int64_t timeLimit; } QUOTA_LIMITS;

NTSTATUS LsaFreeReturnBuffer(void *buffer) { free(buffer); return STATUS_SUCCESS; }

NTSTATUS LsaLogonUser(void *lsaHandle, void *originName, int32_t logonType, uint32_t package,
                      void *authInfo, uint32_t authInfoLength, void *localGroups, void *sourceContext,
                      void **profileBuffer, uint32_t *profileBufferLength, uint64_t *logonId,
                      void **token, QUOTA_LIMITS *quotas, NTSTATUS *subStatus)
{
    *profileBufferLength = 16;
    *profileBuffer = calloc(1, *profileBufferLength);
    AllocateLocallyUniqueId(logonId);
    *token = (void *)2;
    memset(quotas, 0, sizeof(QUOTA_LIMITS));
    *subStatus = STATUS_SUCCESS;
    return STATUS_SUCCESS;
}

/* kernel32 */
BOOL CloseHandle(void *objectHandle) { return 1; }
void RtlMoveMemory(void *destination, const void *source, size_t length) { memmove(destination, source, length); }
void RtlFillMemory(void *destination, size_t length, uint8_t fill) { memset(destination, fill, length); }

/* kernel32: the console control handler is accepted and never called; session 1 is the console. */
BOOL SetConsoleCtrlHandler(void *handler, BOOL add) { return 1; }
uint32_t WTSGetActiveConsoleSessionId(void) { return 1; }

/* ole32: process-wide COM security is accepted (S_OK). */
int32_t CoInitializeSecurity(void *descriptor, int32_t authServices, void *authServiceList, void *reserved1,
                             int32_t authnLevel, int32_t impLevel, void *authList, int32_t capabilities, void *reserved3)
{
    return 0;
}

/* wtsapi32: the console session's user is the user this process runs as, in UTF-16. */
BOOL WTSQuerySessionInformationW(void *server, uint32_t sessionId, int32_t infoClass, uint16_t **buffer, uint32_t *bytes)
{
    struct passwd *account = getpwuid(geteuid());
    const char *user = account ? account->pw_name : NULL;
    size_t length = user ? strlen(user) : 0;
    uint16_t *text = calloc(length + 1, sizeof(uint16_t));
    for (size_t i = 0; i < length; i++)
    {
        text[i] = (unsigned char)user[i];
    }
    *buffer = text;
    *bytes = (uint32_t)((length + 1) * sizeof(uint16_t));
    return 1;
}

void WTSFreeMemory(void *memory) { free(memory); }
