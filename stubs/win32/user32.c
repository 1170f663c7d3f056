/* Stand-in fuer Windows: user32.dll als libuser32.so. Eine Sitzung ohne Explorer-Desktop:
 * kein Fenster (Handles 0, BOOL FALSE, keine Nachrichten). Behalten wird nur, was ein Job
 * zuruecklesen muss: der Hintergrundpfad (SystemParametersInfoW, fuer die Sitzung in ~/.dalvevik-win32-hintergrund),
 * das Neuladen der Zeiger, DPI 96. */
#include "win32.h"
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

static WCHAR hintergrund[1024];

/* Der Hintergrund gilt fuer die ganze Sitzung, nicht nur fuer einen Prozess: er liegt in einer Datei. */
static FILE *Sitzung(const char *art)
{
    char pfad[1024];
    snprintf(pfad, sizeof pfad, "%s/.dalvevik-win32-hintergrund", getenv("HOME") ? getenv("HOME") : "/tmp");
    return fopen(pfad, art);
}

BOOL AllowSetForegroundWindow(DWORD pid) { return FALSE; }
HDC BeginPaint(HWND h, void *ps) { return 0; }
HWND CreateWindowExW(DWORD ex, const WCHAR *klasse, const WCHAR *name, DWORD stil, int x, int y, int b, int hoehe,
                     HWND eltern, void *menue, void *modul, void *param) { return 0; }
LRESULT DefWindowProcW(HWND h, UINT m, WPARAM w, LPARAM l) { return 0; }
BOOL DestroyWindow(HWND h) { return FALSE; }
LRESULT DispatchMessageA(void *msg) { return 0; }
BOOL EndPaint(HWND h, const void *ps) { return FALSE; }
BOOL EnumThreadWindows(DWORD faden, void *proc, LPARAM l) { return FALSE; }
BOOL EnumWindows(void *proc, LPARAM l) { return FALSE; }
HWND FindWindowExW(HWND eltern, HWND nach, const WCHAR *klasse, const WCHAR *name) { return 0; }
HWND FindWindowW(const WCHAR *klasse, const WCHAR *name) { return 0; }
int GetClassNameW(HWND h, WCHAR *name, int max) { if (name && max > 0) name[0] = 0; return 0; }
BOOL GetClientRect(HWND h, RECT *rc) { memset(rc, 0, sizeof *rc); return FALSE; }
HDC GetDC(HWND h) { return 0; }
UINT GetDpiForWindow(HWND h) { return 96; }
HWND GetForegroundWindow(void) { return 0; }
BOOL GetLayeredWindowAttributes(HWND h, DWORD *schluessel, uint8_t *alpha, DWORD *flags) { return FALSE; }
/* Ohne Fenster gibt es keine Nachricht: die Schleife endet (WM_QUIT). */
BOOL GetMessageA(void *msg, HWND h, UINT von, UINT bis) { memset(msg, 0, 48); ((UINT *)msg)[2] = 0x12; return 0; }
BOOL GetMonitorInfoW(HMONITOR mon, void *info) { return FALSE; }
HWND GetParent(HWND h) { return 0; }
DWORD GetQueueStatus(UINT flags) { return 0; }
HWND GetWindow(HWND h, UINT art) { return 0; }
int32_t GetWindowLongA(HWND h, int index) { return 0; }
BOOL GetWindowRect(HWND h, RECT *rc) { memset(rc, 0, sizeof *rc); return FALSE; }
DWORD GetWindowThreadProcessId(HWND h, DWORD *pid) { if (pid) *pid = 0; return 0; }
BOOL InvalidateRect(HWND h, const RECT *rc, BOOL loeschen) { return FALSE; }
BOOL IsIconic(HWND h) { return FALSE; }
BOOL IsWindow(HWND h) { return FALSE; }
BOOL IsWindowVisible(HWND h) { return FALSE; }
BOOL IsZoomed(HWND h) { return FALSE; }
BOOL KillTimer(HWND h, uintptr_t id) { return FALSE; }
int MapWindowPoints(HWND von, HWND nach, void *punkte, UINT n) { return 0; }
HMONITOR MonitorFromWindow(HWND h, DWORD flags) { return 0; }
/* Ohne Handles wartet sie nur auf Eingabe, die nie kommt: die Frist laeuft ab. */
DWORD MsgWaitForMultipleObjects(DWORD n, const HANDLE *h, BOOL alle, DWORD ms, DWORD maske)
{
    if (n != 0 || ms == INFINITE) return WAIT_FAILED;
    usleep((useconds_t)ms * 1000u);
    return WAIT_TIMEOUT;
}
BOOL PeekMessageA(void *msg, HWND h, UINT von, UINT bis, UINT entfernen) { return FALSE; }
BOOL PostMessageA(HWND h, UINT m, WPARAM w, LPARAM l) { return FALSE; }
void PostQuitMessage(int code) { }
BOOL RedrawWindow(HWND h, const RECT *rc, void *rgn, UINT flags) { return FALSE; }
uint16_t RegisterClassW(const void *klasse) { return 0; }
BOOL RegisterHotKey(HWND h, int id, UINT mods, UINT taste) { return FALSE; }
void *RegisterPowerSettingNotification(HANDLE h, const void *guid, DWORD flags) { return 0; }
BOOL ReleaseCapture(void) { return FALSE; }
int ReleaseDC(HWND h, HDC dc) { return 0; }
LRESULT SendMessageA(HWND h, UINT m, WPARAM w, LPARAM l) { return 0; }
LRESULT SendMessageTimeoutW(HWND h, UINT m, WPARAM w, LPARAM l, UINT flags, UINT frist, uintptr_t *ergebnis)
{
    if (ergebnis) *ergebnis = 0;
    return 0;
}
BOOL SetLayeredWindowAttributes(HWND h, DWORD schluessel, uint8_t alpha, DWORD flags) { return FALSE; }
HWND SetParent(HWND kind, HWND eltern) { return 0; }
uintptr_t SetTimer(HWND h, uintptr_t id, UINT ms, void *proc) { return 0; }
void *SetWinEventHook(DWORD von, DWORD bis, void *modul, void *proc, DWORD pid, DWORD faden, DWORD flags) { return 0; }
int32_t SetWindowLongA(HWND h, int index, int32_t wert) { return 0; }
intptr_t SetWindowLongPtrW(HWND h, int index, intptr_t wert) { return 0; }
BOOL SetWindowPos(HWND h, HWND nach, int x, int y, int b, int hoehe, UINT flags) { return FALSE; }
BOOL ShowWindow(HWND h, int art) { return FALSE; }

/* SPI_SETDESKWALLPAPER merkt den Pfad, SPI_GETDESKWALLPAPER gibt ihn zurueck, SPI_SETCURSORS laedt neu. */
BOOL SystemParametersInfoW(UINT aktion, UINT param, void *wert, UINT ini)
{
    size_t i;
    FILE *f;
    switch (aktion) {
    case 0x0014: /* SPI_SETDESKWALLPAPER */
        for (i = 0; wert && ((WCHAR *)wert)[i] && i + 1 < sizeof hintergrund / sizeof *hintergrund; i++)
            hintergrund[i] = ((WCHAR *)wert)[i];
        hintergrund[i] = 0;
        if ((f = Sitzung("wb"))) { fwrite(hintergrund, sizeof *hintergrund, i, f); fclose(f); }
        return TRUE;
    case 0x0073: /* SPI_GETDESKWALLPAPER */
        if (!wert || param == 0) return FALSE;
        memset(hintergrund, 0, sizeof hintergrund);
        if ((f = Sitzung("rb"))) { fread(hintergrund, sizeof *hintergrund, sizeof hintergrund / sizeof *hintergrund - 1, f); fclose(f); }
        for (i = 0; hintergrund[i] && i + 1 < param; i++) ((WCHAR *)wert)[i] = hintergrund[i];
        ((WCHAR *)wert)[i] = 0;
        return TRUE;
    case 0x0057: /* SPI_SETCURSORS */
        return TRUE;
    }
    return FALSE;
}
BOOL TranslateMessage(const void *msg) { return FALSE; }
BOOL UnhookWinEvent(void *haken) { return FALSE; }
BOOL UnregisterClassW(const WCHAR *klasse, void *modul) { return FALSE; }
BOOL UnregisterHotKey(HWND h, int id) { return FALSE; }
BOOL UnregisterPowerSettingNotification(void *h) { return FALSE; }
