/* Stand-in fuer Windows: mfreadwrite.dll als libmfreadwrite.so. Kein Quellenleser. */
#include "win32.h"

HRESULT MFCreateSourceReaderFromURL(const WCHAR *url, void *attr, void **leser) { *leser = 0; return E_FAIL; }
