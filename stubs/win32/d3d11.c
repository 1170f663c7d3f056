/* Stand-in fuer Windows: d3d11.dll als libd3d11.so. Kein Grafikgeraet. */
#include "win32.h"

HRESULT D3D11CreateDevice(void *adapter, int treiber, void *software, UINT flags, const int *stufen, UINT n, UINT sdk,
                          void **geraet, int *stufe, void **kontext)
{
    if (geraet) *geraet = 0;
    if (stufe) *stufe = 0;
    if (kontext) *kontext = 0;
    return E_FAIL;
}
