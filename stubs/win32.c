/* Stand-in for the two Windows DLL functions the program calls, for running it under Mono on Linux.
   Built twice by stubs/run: as libuser32.so (SetProcessDPIAware) and as libwintrust.so (WinVerifyTrust).
   WinVerifyTrust hands the Authenticode check to Debian's osslsigncode, trusting only $STUB_ROOT_CA. */
#include <stdint.h>
#include <fcntl.h>
#include <stdlib.h>
#include <sys/wait.h>
#include <unistd.h>

int SetProcessDPIAware(void) { return 1; }

/* WINTRUST_DATA.pFile sits at byte 40 on 64-bit, WINTRUST_FILE_INFO.pcwszFilePath at byte 8 (UTF-16). */
int32_t WinVerifyTrust(void *hwnd, void *action, char *data)
{
    const uint16_t *wide = *(const uint16_t **)(*(char **)(data + 40) + 8);
    char path[4096]; size_t n = 0;
    for (; *wide && n < sizeof path - 4; wide++) {
        uint32_t c = *wide;
        if (c >= 0xD800 && c < 0xDC00 && wide[1] >= 0xDC00 && wide[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++wide - 0xDC00);
        if (c < 0x80) path[n++] = c;
        else if (c < 0x800) { path[n++] = 0xC0 | c >> 6; path[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { path[n++] = 0xE0 | c >> 12; path[n++] = 0x80 | (c >> 6 & 63); path[n++] = 0x80 | (c & 63); }
        else { path[n++] = 0xF0 | c >> 18; path[n++] = 0x80 | (c >> 12 & 63); path[n++] = 0x80 | (c >> 6 & 63); path[n++] = 0x80 | (c & 63); }
    }
    path[n] = 0;
    const char *ca = getenv("STUB_ROOT_CA");
    pid_t pid = fork();
    if (pid == 0) {
        int null = open("/dev/null", O_WRONLY); dup2(null, 1); dup2(null, 2);
        execlp("osslsigncode", "osslsigncode", "verify", "-CAfile", ca ? ca : "/nonexistent", "-in", path, (char *)0);
        _exit(127);
    }
    int status;
    if (pid < 0 || waitpid(pid, &status, 0) < 0 || !WIFEXITED(status) || WEXITSTATUS(status) != 0)
        return (int32_t)0x800B0004; /* TRUST_E_SUBJECT_NOT_TRUSTED */
    return 0;
}
