/*
 * Stand-in for the Windows calls that File Servant and its installer actions make
 * (user32.dll and kernel32.dll), for running them with Mono where Windows isn't.
 * The build compiles it as libuser32.so and libkernel32.so beside the programs.
 * The "foreground window" is the process the command was typed into: the parent process.
 */
#include <unistd.h>
#include <stdint.h>

void *GetForegroundWindow(void)
{
	return (void *)(intptr_t)getppid();
}

uint32_t GetWindowThreadProcessId(void *hWnd, int32_t *lpdwProcessId)
{
	if (lpdwProcessId)
		*lpdwProcessId = (int32_t)(intptr_t)hWnd;
	return (uint32_t)(intptr_t)hWnd;
}

/* The console is inherited here: attaching and freeing always succeed. */
int AttachConsole(int32_t dwProcessId)
{
	return 1;
}

int FreeConsole(void)
{
	return 1;
}

/* No window listens for broadcasts here: the message is taken as delivered. */
void *SendMessageTimeout(void *hWnd, uint32_t Msg, uintptr_t wParam, const void *lParam,
	uint32_t fuFlags, uint32_t uTimeout, uintptr_t *lpdwResult)
{
	if (lpdwResult)
		*lpdwResult = 0;
	return (void *)1;
}
