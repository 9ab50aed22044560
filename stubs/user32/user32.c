/* Stand-in for Windows' user32.dll (FindWindow, ShowWindow) for runs under Mono on Linux,
   built as libuser32.so beside CydaTro.exe. There are no Win32 windows here: FindWindow finds none. */
#include <stddef.h>

void *FindWindow(const char *lpClassName, const char *lpWindowName)
{
	(void)lpClassName;
	(void)lpWindowName;
	return NULL;
}

int ShowWindow(void *hWnd, int nCmdShow)
{
	(void)nCmdShow;
	return hWnd != NULL;
}
