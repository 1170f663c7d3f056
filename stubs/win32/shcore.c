/* Stand-in fuer Windows: shcore.dll als libshcore.so. Jeder Monitor meldet 96 DPI. */
#include "win32.h"

HRESULT GetDpiForMonitor(HMONITOR mon, int art, UINT *x, UINT *y) { *x = 96; *y = 96; return 0; }
