/* Stand-in fuer Windows: d3dcompiler_47.dll als libd3dcompiler_47.so. Kein Shader-Uebersetzer. */
#include "win32.h"

HRESULT D3DCompile(const char *quelle, size_t laenge, const char *name, const void *makros, void *einbinden,
                   const char *einstieg, const char *ziel, UINT f1, UINT f2, void **code, void **fehler)
{
    if (code) *code = 0;
    if (fehler) *fehler = 0;
    return E_FAIL;
}
