/* Stand-in for Windows' kernel32: only the three calls that FileHash makes with -M
   (OpenMutex, WaitForSingleObject, CloseHandle), for Mono on Linux.
   The named mutex N is the file /tmp/N; the process that holds an exclusive flock on it
   holds the mutex. Mono looks kernel32.dll's functions up in the process's own symbols,
   so the library is loaded with LD_PRELOAD. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <sys/file.h>
#include <unistd.h>

/* 0 when the mutex is missing; errno stays ENOENT, Windows' ERROR_FILE_NOT_FOUND (2). */
intptr_t OpenMutex(uint32_t dwDesiredAccess, int bInheritHandle, const char *lpName) {
    char sPath[4096];
    snprintf(sPath, sizeof sPath, "/tmp/%s", lpName);
    int nFd = open(sPath, O_RDONLY | O_CLOEXEC);
    return nFd < 0 ? 0 : nFd;
}

/* Never waits: 0 when taken (WAIT_OBJECT_0), 258 when another holds it (WAIT_TIMEOUT),
   else 0xFFFFFFFF (WAIT_FAILED). */
uint32_t WaitForSingleObject(intptr_t hHandle, uint32_t dwMilliseconds) {
    if (flock((int)hHandle, LOCK_EX | LOCK_NB) == 0) {
        return 0;
    }
    return errno == EWOULDBLOCK ? 258 : 0xFFFFFFFF;
}

int CloseHandle(intptr_t hHandle) {
    return close((int)hHandle) == 0;
}
