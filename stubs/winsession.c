/*
 * Stand-in for the Windows session host (kernel32, wtsapi32, userenv and advapi32 functions that
 * CxProcess calls), so that the service can run under Mono on Linux. Not part of the product.
 * Every session belongs to this machine's current user; a user token is that user's uid plus one;
 * the environment block is this process's own; CreateProcessAsUser starts the program with
 * posix_spawn, backslashes in its path mapped to '/', and gives its pid back.
 * Built as libwtsapi32.so, libuserenv.so and libadvapi32.so beside ValtaBex.exe and loaded with
 * LD_PRELOAD for the kernel32 functions (see the README).
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <pwd.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

typedef struct {
    void *hProcess;
    void *hThread;
    int dwProcessId;
    int dwThreadId;
} PROCESS_INFORMATION;

int WTSGetActiveConsoleSessionId(void) { return 1; }

int CloseHandle(void *handle) { return handle != NULL; }

int WTSQuerySessionInformation(void *server, int sessionId, int infoClass, char **buffer, int *bytes)
{
    struct passwd *user = getpwuid(getuid());
    if (infoClass != 5 || user == NULL)
        return 0;
    *buffer = strdup(user->pw_name);
    *bytes = (int)strlen(*buffer) + 1;
    return 1;
}

void WTSFreeMemory(void *memory) { free(memory); }

int WTSQueryUserToken(int sessionId, void **token)
{
    *token = (void *)(intptr_t)(getuid() + 1);
    return 1;
}

int CreateEnvironmentBlock(void **environment, void *token, int inherit)
{
    *environment = environ;
    return 1;
}

int DestroyEnvironmentBlock(void *environment) { return 1; }

/* Reaps the child, as Windows does once its handles are closed, so that it leaves no zombie. */
static void *reap(void *pid)
{
    waitpid((pid_t)(intptr_t)pid, NULL, 0);
    return NULL;
}

/* Splits the command line at spaces; double quotes group. */
static void split(char *line, char **argv, int max)
{
    int argc = 0;
    while (*line && argc < max - 1) {
        while (*line == ' ')
            line++;
        if (!*line)
            break;
        char quote = (*line == '"') ? *line++ : ' ';
        argv[argc++] = line;
        while (*line && *line != quote)
            line++;
        if (*line)
            *line++ = '\0';
    }
    argv[argc] = NULL;
}

int CreateProcessAsUser(void *token, const char *applicationName, char *commandLine, void *processAttributes,
    void *threadAttributes, int inheritHandles, unsigned flags, void *environment, const char *currentDirectory,
    void *startupInfo, PROCESS_INFORMATION *processInformation)
{
    char *path = strdup(applicationName), *line = strdup(commandLine), *argv[64];
    pid_t pid;
    pthread_t reaper;
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    split(line, argv, 64);
    argv[0] = path;
    int error = posix_spawn(&pid, path, NULL, NULL, argv, (char **)environment);
    free(path);
    free(line);
    if (error != 0)
        return 0;
    pthread_create(&reaper, NULL, reap, (void *)(intptr_t)pid);
    pthread_detach(reaper);
    memset(processInformation, 0, sizeof *processInformation);
    processInformation->hProcess = (void *)(intptr_t)pid;
    processInformation->dwProcessId = pid;
    return 1;
}
