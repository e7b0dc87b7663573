/*
 * Stand-in for the Windows host's user32.dll, so that OverlayForm runs under Mono on Linux. It is
 * built as libuser32.so and holds only what OverlayForm imports: one low-level keyboard hook, the
 * keys held down, and a taskbar window that can be hidden and shown. PressKey plays the keyboard.
 */
#include <stdint.h>
#include <string.h>

typedef intptr_t (*HOOKPROC)(int nCode, intptr_t wParam, intptr_t lParam);

#define TASKBAR ((intptr_t)1)
#define WM_KEYDOWN 0x0100
#define WM_KEYUP 0x0101

static HOOKPROC hook;
static unsigned char held[256];
static int taskbarVisible = 1;

intptr_t SetWindowsHookEx(int idHook, HOOKPROC lpfn, intptr_t hMod, unsigned dwThreadId)
{
    hook = lpfn;
    return hook ? 1 : 0;
}

int UnhookWindowsHookEx(intptr_t hhk)
{
    hook = 0;
    return 1;
}

intptr_t CallNextHookEx(intptr_t hhk, int nCode, intptr_t wParam, intptr_t lParam)
{
    return 0;
}

short GetAsyncKeyState(int vKey)
{
    return held[vKey & 0xff] ? (short)0x8000 : 0;
}

intptr_t FindWindow(const char *lpClassName, const char *lpWindowName)
{
    return lpClassName && strcmp(lpClassName, "Shell_TrayWnd") == 0 ? TASKBAR : 0;
}

// Returns nonzero when the window was visible before the call, as Windows does.
int ShowWindow(intptr_t hWnd, int nCmdShow)
{
    if (hWnd != TASKBAR)
    {
        return 0;
    }
    int was = taskbarVisible;
    taskbarVisible = nCmdShow != 0;
    return was;
}

// The keyboard: presses or releases a key through the installed hook, and returns the hook's
// answer, nonzero when it swallowed the key.
intptr_t PressKey(int vk, int down)
{
    struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } info = { (uint32_t)vk };
    held[vk & 0xff] = down != 0;
    return hook ? hook(0, down ? WM_KEYDOWN : WM_KEYUP, (intptr_t)&info) : 0;
}
