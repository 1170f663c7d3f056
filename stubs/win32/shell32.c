/* Stand-in fuer Windows: shell32.dll als libshell32.so. Ohne Explorer-Shell: keine bekannten
 * Ordner, keine Ordnereinstellungen; Benachrichtigungen gehen ins Leere. */
#include "win32.h"

void SHChangeNotify(int ereignis, UINT flags, const void *eins, const void *zwei) { }
HRESULT SHGetKnownFolderPath(const void *id, DWORD flags, HANDLE token, WCHAR **pfad) { if (pfad) *pfad = 0; return E_FAIL; }
HRESULT SHGetSetFolderCustomSettings(void *einstellungen, const WCHAR *pfad, DWORD art) { return E_FAIL; }
