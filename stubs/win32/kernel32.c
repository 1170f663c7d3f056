/* Stand-in fuer Windows: kernel32.dll als libkernel32.so. Nur die Eintraege, die der Code
 * erklaert; CopyMemory & Co. bildet Mono selbst ab. Keine fremden Handles, keine Konsole,
 * kein Akku; der Faden hat seine echte Nummer. */
#define _GNU_SOURCE
#include "win32.h"
#include <unistd.h>
#include <sys/syscall.h>

#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)

BOOL AttachConsole(DWORD pid) { return FALSE; }
BOOL CloseHandle(HANDLE h) { return FALSE; }
HANDLE CreateFileW(const WCHAR *pfad, DWORD zugriff, DWORD teilen, void *sa, DWORD art, DWORD flags, HANDLE vorlage)
{
    return INVALID_HANDLE_VALUE;
}
BOOL CreateProcessW(const WCHAR *app, WCHAR *zeile, void *pa, void *ta, BOOL erben, DWORD flags, void *umgebung,
                    const WCHAR *ordner, void *si, void *pi)
{
    memset(pi, 0, 2 * sizeof(HANDLE) + 2 * sizeof(DWORD));
    return FALSE;
}
HANDLE CreateWaitableTimerExW(void *attr, const WCHAR *name, DWORD flags, DWORD zugriff) { return 0; }
BOOL DeviceIoControl(HANDLE h, DWORD code, void *ein, DWORD einLen, void *aus, DWORD ausLen, DWORD *n, void *ov)
{
    if (n) *n = 0;
    return FALSE;
}
DWORD GetCurrentThreadId(void) { return (DWORD)syscall(SYS_gettid); }
BOOL GetExitCodeThread(HANDLE h, DWORD *code) { return FALSE; }
DWORD GetFileAttributesW(const WCHAR *pfad) { return 0xFFFFFFFFu; }
DWORD GetFinalPathNameByHandleW(HANDLE h, WCHAR *pfad, DWORD laenge, DWORD flags) { return 0; }
BOOL GetNamedPipeServerProcessId(HANDLE rohr, DWORD *pid) { if (pid) *pid = 0; return FALSE; }
/* Kein Eintrag: der Vorgabewert kommt zurueck, wie bei einer fehlenden INI-Datei. */
DWORD GetPrivateProfileStringW(const WCHAR *abschnitt, const WCHAR *schluessel, const WCHAR *vorgabe, WCHAR *aus,
                               DWORD groesse, const WCHAR *datei)
{
    DWORD i = 0;
    if (!aus || groesse == 0) return 0;
    for (; vorgabe && vorgabe[i] && i + 1 < groesse; i++) aus[i] = vorgabe[i];
    aus[i] = 0;
    return i;
}
HANDLE GetStdHandle(DWORD art) { return 0; }
BOOL GetSystemPowerStatus(void *stand) { memset(stand, 0, 12); return FALSE; }
BOOL GetThreadContext(HANDLE h, void *kontext) { return FALSE; }
BOOL GetThreadTimes(HANDLE h, void *erstellt, void *beendet, void *kern, void *nutzer) { return FALSE; }
BOOL MoveFileExW(const WCHAR *alt, const WCHAR *neu, DWORD flags) { return FALSE; }
HANDLE OpenProcess(DWORD zugriff, BOOL erben, DWORD pid) { return 0; }
HANDLE OpenThread(DWORD zugriff, BOOL erben, DWORD faden) { return 0; }
BOOL ProcessIdToSessionId(DWORD pid, DWORD *sitzung) { if (sitzung) *sitzung = 0; return FALSE; }
BOOL ReadProcessMemory(HANDLE prozess, const void *adresse, void *puffer, size_t groesse, size_t *gelesen)
{
    if (gelesen) *gelesen = 0;
    return FALSE;
}
DWORD ResumeThread(HANDLE h) { return 0xFFFFFFFFu; }
BOOL SetWaitableTimer(HANDLE h, const int64_t *faellig, int32_t periode, void *fertig, void *arg, BOOL wecken) { return FALSE; }
DWORD SuspendThread(HANDLE h) { return 0xFFFFFFFFu; }
/* Ein Handle, das nicht von hier stammt, wird nie signalisiert: die Frist laeuft ab. */
DWORD WaitForSingleObject(HANDLE h, DWORD ms)
{
    if (h == 0 || ms == INFINITE) return WAIT_FAILED;
    usleep((useconds_t)ms * 1000u);
    return WAIT_TIMEOUT;
}
BOOL WritePrivateProfileStringW(const WCHAR *abschnitt, const WCHAR *schluessel, const WCHAR *wert, const WCHAR *datei)
{
    return FALSE;
}
