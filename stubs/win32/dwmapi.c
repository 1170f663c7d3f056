/* Stand-in fuer Windows: dwmapi.dll als libdwmapi.so. Kein Desktopfenster-Manager. */
#include "win32.h"

HRESULT DwmSetWindowAttribute(HWND h, DWORD attr, const void *wert, DWORD groesse) { return E_FAIL; }
