/* Stand-in fuer Windows: wtsapi32.dll als libwtsapi32.so. Ohne Fenster keine Sitzungsmeldungen. */
#include "win32.h"

BOOL WTSRegisterSessionNotification(HWND h, DWORD flags) { return FALSE; }
BOOL WTSUnRegisterSessionNotification(HWND h) { return FALSE; }
