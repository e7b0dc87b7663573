/*
 * Stand-in for the Windows host's kernel32.dll, so that OverlayForm runs under Mono on Linux. It
 * holds only GetModuleHandle, which answers with a handle that is not null for the module the
 * keyboard hook is installed from. Mono's own configuration sends kernel32.dll to the runtime
 * itself, so this library, libkernel32.so, is loaded through LD_PRELOAD.
 */
#include <stdint.h>

intptr_t GetModuleHandle(const char *lpModuleName)
{
    return 1;
}
