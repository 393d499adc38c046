/*
 * Stand-in for the two Windows console-window calls that WindowConfig makes (kernel32.dll
 * GetConsoleWindow, user32.dll ShowWindow), so the program runs off Windows. There is no console
 * window to hide: GetConsoleWindow returns none and ShowWindow returns false.
 * The build compiles it into libkernel32.dll.so and libuser32.dll.so beside the program.
 */
#include <stddef.h>

void *GetConsoleWindow(void)
{
    return NULL;
}

int ShowWindow(void *hWnd, int nCmdShow)
{
    return 0;
}
