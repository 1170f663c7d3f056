/* Stand-in fuer Windows: advapi32.dll als libadvapi32.so. Kein Prozess-Token zu lesen. */
#include "win32.h"

BOOL OpenProcessToken(HANDLE prozess, DWORD zugriff, HANDLE *token) { if (token) *token = 0; return FALSE; }
