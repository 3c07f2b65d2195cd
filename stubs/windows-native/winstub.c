/* Stand-in for the Windows DLL imports of MachineSetup.dll (mpr.dll, user32.dll, kernel32.dll),
 * mapped by Mono's dllmap in the run script. Plain answers, no effect: a network share can't be
 * reached, and there is no console window to bring to the front. */
#include <stdint.h>

#define ERROR_BAD_NETPATH 53
#define ERROR_NOT_CONNECTED 2250

int WNetAddConnection2(void *netResource, const char *password, const char *username, uint32_t flags)
{
    return ERROR_BAD_NETPATH;
}

int WNetCancelConnection2(const char *name, uint32_t flags, int force)
{
    return ERROR_NOT_CONNECTED;
}

void *GetConsoleWindow(void) { return 0; }
int SetForegroundWindow(void *hWnd) { return 0; }
int ShowWindow(void *hWnd, int nCmdShow) { return 0; }
void *SetFocus(void *hWnd) { return 0; }
