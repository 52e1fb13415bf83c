/* Stand-in for the console calls of Windows' kernel32.dll, for machines without Windows.
   Each standard stream (-10 input, -11 output, -12 error) has a handle and a console mode,
   which GetConsoleMode reads and SetConsoleMode writes. */
#include <stdint.h>

static int modes[3] = { 0x1F7, 0x3, 0x3 };

static int *modeOf(intptr_t hConsoleHandle)
{
    return hConsoleHandle >= 1 && hConsoleHandle <= 3 ? &modes[hConsoleHandle - 1] : 0;
}

intptr_t GetStdHandle(int nStdHandle)
{
    return nStdHandle <= -10 && nStdHandle >= -12 ? -9 - nStdHandle : -1;
}

int GetConsoleMode(intptr_t hConsoleHandle, int *lpMode)
{
    int *mode = modeOf(hConsoleHandle);
    if (mode)
        *lpMode = *mode;
    return mode != 0;
}

int SetConsoleMode(intptr_t hConsoleHandle, int dwMode)
{
    int *mode = modeOf(hConsoleHandle);
    if (mode)
        *mode = dwMode;
    return mode != 0;
}
