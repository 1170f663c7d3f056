/* Stand-in fuer Windows (kein Nachbau): gemeinsame Typen der Ersatzbibliotheken in stubs/win32.
 * Windows ist fuer DalveVik Skins ein Wirt. Unter Linux antworten diese Bibliotheken wie eine
 * Windows-Sitzung, deren Desktop kein solches Fenster, Geraet und keinen Decoder hat. */
#ifndef DALVEVIK_WIN32_H
#define DALVEVIK_WIN32_H
#include <stdint.h>
#include <string.h>

typedef int32_t BOOL;
typedef int32_t HRESULT;
typedef uint32_t UINT, DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE, *HWND, *HDC, *HMONITOR, *HGDIOBJ;
typedef intptr_t WPARAM, LPARAM, LRESULT;
typedef struct { int32_t left, top, right, bottom; } RECT;

#define FALSE 0
#define TRUE 1
#define E_FAIL ((HRESULT)0x80004005)
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu

#endif
