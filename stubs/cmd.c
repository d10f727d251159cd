/*
 * Stand-in for the Windows command prompt: "cmd /c COMMAND ARGS..." runs one command
 * as its child and waits for it, so that File Servant finds that it was started from
 * a process named cmd. The build compiles it as stubs/cmd.
 */
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <sys/wait.h>

int main(int argc, char **argv)
{
	int status;
	pid_t child;

	if (argc < 3 || strcasecmp(argv[1], "/c") != 0)
	{
		fprintf(stderr, "usage: cmd /c COMMAND [ARGS...]\n");
		return 1;
	}

	child = fork();
	if (child == 0)
	{
		execvp(argv[2], argv + 2);
		perror(argv[2]);
		_exit(127);
	}
	if (child < 0 || waitpid(child, &status, 0) < 0)
		return 1;
	return WIFEXITED(status) ? WEXITSTATUS(status) : 1;
}
