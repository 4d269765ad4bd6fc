/*
 * Stand-in for the two functions of the Windows shell (shell32.dll) that InstallerCleanup calls
 * by DllImport. Built into libshell32.so beside InstallerCleanup.exe, where Mono loads it for
 * "shell32.dll". Windows paths (backslashes) are taken as this machine's paths.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define CSIDL_COMMON_STARTUP 0x18
#define CSIDL_COMMON_DESKTOPDIRECTORY 0x19
#define MAX_PATH 260
#define SE_ERR_FNF 2
#define SE_ERR_ACCESSDENIED 5
#define SE_ERR_NOASSOC 31
#define DONE 42

/* The all-users autostart folder stands for the common startup folder, and the desktop that new users
 * are given for the common desktop. */
static const char common_startup[] = "/etc/xdg/autostart";
static const char common_desktop[] = "/etc/skel/Desktop";

/* SHGetSpecialFolderPath, CharSet.Unicode: the path goes into a UTF-16 buffer of MAX_PATH characters. */
int SHGetSpecialFolderPath(void *hwnd, uint16_t *path, int folder, int create)
{
	const char *local;
	size_t i;

	if (folder == CSIDL_COMMON_STARTUP)
	{
		local = common_startup;
	}
	else if (folder == CSIDL_COMMON_DESKTOPDIRECTORY)
	{
		local = common_desktop;
	}
	else
	{
		return 0;
	}

	for (i = 0; i <= strlen(local) && i < MAX_PATH; i++)
	{
		path[i] = (uint16_t)local[i];
	}

	return 1;
}

/* A copy of a Windows path with each backslash turned into a slash, or NULL. */
static char *local_path(const char *path)
{
	char *copy, *c;

	if (path == NULL)
	{
		return NULL;
	}

	copy = strdup(path);
	for (c = copy; *c; c++)
	{
		if (*c == '\\')
		{
			*c = '/';
		}
	}

	return copy;
}

static int error_code(int error)
{
	return error == ENOENT || error == ENOTDIR ? SE_ERR_FNF : SE_ERR_ACCESSDENIED;
}

/* Starts file, found on PATH, with parameters as its one argument; waits only until it runs. */
static int open_file(const char *file, const char *parameters, const char *directory)
{
	int pipe_fds[2], error = 0;
	pid_t child;

	if (pipe(pipe_fds) != 0 || fcntl(pipe_fds[1], F_SETFD, FD_CLOEXEC) != 0)
	{
		return SE_ERR_ACCESSDENIED;
	}

	child = fork();
	if (child == 0)
	{
		/* a second fork leaves the program to init, so that no zombie stays behind */
		close(pipe_fds[0]);
		if (fork() == 0)
		{
			if (directory == NULL || chdir(directory) == 0)
			{
				execlp(file, file, parameters, (char *)NULL);
			}

			error = errno;
			if (write(pipe_fds[1], &error, sizeof(error)) < 0)
			{
				_exit(127);
			}
		}

		_exit(0);
	}

	close(pipe_fds[1]);
	if (child < 0)
	{
		close(pipe_fds[0]);
		return SE_ERR_ACCESSDENIED;
	}

	waitpid(child, NULL, 0);
	if (read(pipe_fds[0], &error, sizeof(error)) <= 0)
	{
		error = 0;
	}

	close(pipe_fds[0]);
	return error == 0 ? DONE : error_code(error);
}

/* ShellExecute: the verbs "open" and "taskbarunpin"; above 32 when done, else an error code. */
intptr_t ShellExecute(void *hwnd, const char *operation, const char *file, const char *parameters, const char *directory, int show)
{
	char *local_file = local_path(file), *local_parameters = local_path(parameters), *local_directory = local_path(directory);
	int result = SE_ERR_NOASSOC;

	if (local_file == NULL)
	{
		result = SE_ERR_FNF;
	}
	else if (operation == NULL || strcmp(operation, "open") == 0)
	{
		result = open_file(local_file, local_parameters, local_directory);
	}
	else if (strcmp(operation, "taskbarunpin") == 0)
	{
		/* a pinned program is its shortcut in the user's pinned folder */
		result = unlink(local_file) == 0 ? DONE : error_code(errno);
	}

	free(local_file);
	free(local_parameters);
	free(local_directory);
	return result;
}
