/* Stand-in fuer Windows: gdi32.dll als libgdi32.so (AlreZo.exe.config leitet gdi32.dll hierher,
 * weil Mono sie sonst auf libgdiplus legt). Ohne Fenster gibt es keinen Geraetekontext: es wird nichts gemalt. */
#include "win32.h"

BOOL BitBlt(HDC dc, int x, int y, int b, int h, HDC quelle, int qx, int qy, DWORD rop) { return FALSE; }
HDC CreateCompatibleDC(HDC dc) { return 0; }
HGDIOBJ CreateRoundRectRgn(int x1, int y1, int x2, int y2, int b, int h) { return 0; }
BOOL DeleteDC(HDC dc) { return FALSE; }
BOOL DeleteObject(HGDIOBJ o) { return FALSE; }
HGDIOBJ SelectObject(HDC dc, HGDIOBJ o) { return 0; }
int SetDIBitsToDevice(HDC dc, int x, int y, DWORD b, DWORD h, int qx, int qy, UINT start, UINT zeilen,
                      const void *bits, const void *info, UINT art) { return 0; }
