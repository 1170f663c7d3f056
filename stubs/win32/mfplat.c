/* Stand-in fuer Windows: mfplat.dll als libmfplat.so. Media Foundation fehlt: kein Start,
 * keine Attribute, kein Geraetemanager, kein registrierter Decoder. Es wird nichts dekodiert. */
#include "win32.h"

HRESULT MFCreateAttributes(void **attr, UINT anzahl) { *attr = 0; return E_FAIL; }
HRESULT MFCreateDXGIDeviceManager(UINT *token, void **manager) { *token = 0; *manager = 0; return E_FAIL; }
HRESULT MFCreateMediaType(void **typ) { *typ = 0; return E_FAIL; }
HRESULT MFShutdown(void) { return E_FAIL; }
HRESULT MFStartup(DWORD version, DWORD flags) { return E_FAIL; }
HRESULT MFTEnumEx(const void *kategorie, UINT flags, const void *ein, const void *aus, void **aktivierungen, UINT *anzahl)
{
    *aktivierungen = 0;
    *anzahl = 0;
    return 0;
}
