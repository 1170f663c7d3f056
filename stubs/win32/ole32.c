/* Stand-in fuer Windows: ole32.dll als libole32.so. Keine COM-Laufzeit. */
#include "win32.h"

HRESULT CoInitializeEx(void *reserviert, DWORD art) { return E_FAIL; }
void CoUninitialize(void) { }
