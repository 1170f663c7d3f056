/* Stand-in fuer Windows: shell32.dll als libshell32.so. Ohne Explorer-Shell: keine bekannten
 * Ordner, keine Ordnereinstellungen, keine Vorschaubilder und Eigenschaften; Benachrichtigungen gehen ins Leere. */
#include "win32.h"

HRESULT SHCreateItemFromParsingName(const WCHAR *pfad, void *bindung, const void *iid, void **fabrik)
{
    if (fabrik) *fabrik = 0;
    return E_FAIL;
}
void SHChangeNotify(int ereignis, UINT flags, const void *eins, const void *zwei) { }
HRESULT SHGetKnownFolderPath(const void *id, DWORD flags, HANDLE token, WCHAR **pfad) { if (pfad) *pfad = 0; return E_FAIL; }
HRESULT SHGetPropertyStoreFromParsingName(const WCHAR *pfad, void *bindung, int flags, const void *iid, void **speicher)
{
    if (speicher) *speicher = 0;
    return E_FAIL;
}
HRESULT SHGetSetFolderCustomSettings(void *einstellungen, const WCHAR *pfad, DWORD art) { return E_FAIL; }
