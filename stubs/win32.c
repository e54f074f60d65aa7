/* Stand-in for the Windows API that the launcher calls through DllImport and Linux lacks:
   kernel32 AttachConsole and user32 IsIconic, ShowWindowAsync, SetForegroundWindow.
   Each call writes one line naming itself and its arguments to standard error. */
#include <stdio.h>

int AttachConsole(int dwProcessId) { fprintf(stderr, "AttachConsole(%d)\n", dwProcessId); return 0; }
int IsIconic(void *hWnd) { fprintf(stderr, "IsIconic(0x%lx)\n", (unsigned long)hWnd); return 0; }
int ShowWindowAsync(void *hWnd, int nCmdShow) { fprintf(stderr, "ShowWindowAsync(0x%lx, %d)\n", (unsigned long)hWnd, nCmdShow); return 1; }
int SetForegroundWindow(void *hWnd) { fprintf(stderr, "SetForegroundWindow(0x%lx)\n", (unsigned long)hWnd); return 1; }
