/* Stand-in for the Windows API calls of the launcher (user32.dll, kernel32.dll, advapi32.dll),
   which don't exist under Mono. Mono looks for them as libuser32.so, libkernel32.so and
   libadvapi32.so beside Launcher.exe: win32.targets builds this file and lays it there under
   the three names. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <sys/socket.h>
#include <sys/stat.h>

/* No Windows window is ever in front here. */
void *GetForegroundWindow(void) { return NULL; }

/* Under Mono a pipe's handle is the fd of its Unix socket; the serving process is the peer. */
int GetNamedPipeServerProcessId(intptr_t pipe, uint32_t *processId)
{
    struct ucred peer;
    socklen_t length = sizeof peer;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &peer, &length) != 0) return 0;
    *processId = (uint32_t)peer.pid;
    return 1;
}

/* A process handle is the pid itself. */
intptr_t OpenProcess(uint32_t access, int inheritHandle, uint32_t processId) { return processId; }

/* A token is the uid that owns the process: Mono's WindowsIdentity(IntPtr) reads it as a uid. */
int OpenProcessToken(intptr_t process, uint32_t access, intptr_t *token)
{
    char path[32];
    struct stat owner;
    snprintf(path, sizeof path, "/proc/%ld", (long)process);
    if (stat(path, &owner) != 0) return 0;
    *token = owner.st_uid;
    return 1;
}

int CloseHandle(intptr_t handle) { return 1; }
