/* Stand-in for the Windows user32/kernel32 entry points that cMessageBoxEx reaches through
 * DllImport, so that its message boxes run under mono. There are no Windows hooks or dialog
 * items here: a hook is accepted and never called, and captions stay as mono draws them. */
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

static int next_hook = 0;

int SetWindowsHookEx(int idHook, void *lpfn, void *hInstance, int threadId) { return ++next_hook; }
int UnhookWindowsHookEx(int idHook) { return idHook > 0 && idHook <= next_hook; }
int CallNextHookEx(int idHook, int nCode, void *wParam, void *lParam) { return 0; }
int SetDlgItemText(void *hWnd, int nIDDlgItem, const uint16_t *lpString) { return 0; }
int GetDlgItemText(void *hWnd, int nIDDlgItem, void *lpString, int nMaxCount) { return 0; }
unsigned int GetCurrentThreadId(void) { return (unsigned int)syscall(SYS_gettid); }
