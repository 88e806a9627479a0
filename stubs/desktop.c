/* Stand-in for the few Windows desktop calls (user32.dll, kernel32.dll) that the enrollment focus
 * window makes; built into both libuser32.so and libkernel32.so. There is no foreground window to
 * borrow input from, so the calls succeed and Mono's Form.Activate does the focusing under X. */
#define _GNU_SOURCE
#include <stdint.h>
#include <unistd.h>

void *GetForegroundWindow(void)
{
    return 0;
}

uint32_t GetWindowThreadProcessId(void *window, uint32_t *processId)
{
    if (processId) *processId = 0;
    return 0;
}

uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)gettid();
}

int32_t AttachThreadInput(uint32_t attach, uint32_t attachTo, int32_t doAttach)
{
    return 1;
}

int32_t SetForegroundWindow(void *window)
{
    return 1;
}
