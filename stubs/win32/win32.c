/* Stand-in for the Win32 libraries (user32, dwmapi, kernel32, ole32, winmm) under Linux/Mono: only
   the functions BriveTia declares or NAudio reaches, each answering as Windows does when nothing
   happens (0/false/NULL, hooks refused, COM class not registered, no sound device). The input
   functions print what they were asked to do to standard error, so remote control can be seen.
   Mapped by dllmap in BriveTia.exe.config (copied as NAudio.WinMM.dll.config for winmm). */
#include <stdint.h>
#include <stdio.h>

typedef void *HWND;
typedef int BOOL;

/* user32: Fenster */
BOOL FlashWindow(HWND h, BOOL invert) { return 0; }
BOOL ShowWindow(HWND h, int cmd) { return 0; }
BOOL ReleaseCapture(void) { return 0; }
intptr_t SendMessage(HWND h, int msg, intptr_t w, intptr_t l) { return 0; }
int GetSystemMetrics(int i) { return 0; }
BOOL IsZoomed(HWND h) { return 0; }
HWND GetForegroundWindow(void) { return NULL; }
short GetKeyState(int vk) { return 0; }

/* user32: Tastatur-Haken (abgelehnt) */
intptr_t SetWindowsHookEx(int id, void *f, intptr_t mod, unsigned thread) { return 0; }
BOOL UnhookWindowsHookEx(intptr_t h) { return 0; }
intptr_t CallNextHookEx(intptr_t h, int code, intptr_t w, intptr_t l) { return 0; }

/* user32: Eingabe, sichtbar auf stderr */
BOOL SetCursorPos(int x, int y)
{
    fprintf(stderr, "SetCursorPos %d %d\n", x, y);
    fflush(stderr);
    return 0;
}
void mouse_event(unsigned flags, int dx, int dy, int daten, intptr_t extra)
{
    fprintf(stderr, "mouse_event 0x%X %d %d %d\n", flags, dx, dy, daten);
    fflush(stderr);
}
void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, intptr_t extra)
{
    fprintf(stderr, "keybd_event 0x%X %s\n", vk, flags & 2 ? "up" : "down");
    fflush(stderr);
}

/* dwmapi */
int DwmSetWindowAttribute(HWND h, int attr, const int *wert, int groesse) { return 0; }
int DwmExtendFrameIntoClientArea(HWND h, const void *raender) { return 0; }

/* kernel32 */
void *GetModuleHandle(const void *name) { return NULL; }

/* ole32: keine Klasse registriert */
int CoCreateInstance(const void *clsid, intptr_t outer, unsigned ctx, const void *iid, intptr_t *obj)
{
    if (obj) *obj = 0;
    return (int)0x80040154; /* REGDB_E_CLASSNOTREG */
}

/* winmm: ein Rechner ohne Soundgeraet */
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
unsigned waveInGetNumDevs(void) { return 0; }
unsigned waveOutGetNumDevs(void) { return 0; }
int waveInOpen(void **h, uintptr_t geraet, const void *format, uintptr_t rueckruf, uintptr_t instanz, unsigned flags)
{
    if (h) *h = NULL;
    return MMSYSERR_BADDEVICEID;
}
int waveOutOpen(void **h, uintptr_t geraet, const void *format, uintptr_t rueckruf, uintptr_t instanz, unsigned flags)
{
    if (h) *h = NULL;
    return MMSYSERR_BADDEVICEID;
}
int waveInReset(void *h) { return MMSYSERR_INVALHANDLE; }
int waveInClose(void *h) { return MMSYSERR_INVALHANDLE; }
