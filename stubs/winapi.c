/* Stand-in for the kernel32 and user32 calls of NativeMethods (Windows only), built into
 * libwinapi.so: each call writes its name and arguments to stderr. Power management and the
 * window manager's move loop belong to Windows; here they are only recorded. */
#include <stdint.h>
#include <stdio.h>

/* The execution state belongs to the calling thread; a thread starts with none requested. */
static __thread uint32_t execution_state = 0x80000000u;

uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = execution_state;
    execution_state = flags;
    fprintf(stderr, "SetThreadExecutionState(0x%08X)\n", flags);
    return previous;
}

int ReleaseCapture(void)
{
    fprintf(stderr, "ReleaseCapture()\n");
    return 1;
}

intptr_t SendMessageW(intptr_t window, int32_t message, intptr_t wparam, intptr_t lparam)
{
    fprintf(stderr, "SendMessageW(0x%lX, 0x%X, %ld, %ld)\n", (long)window, message, (long)wparam, (long)lparam);
    return 0;
}
