/*
 * Stand-in for Lclxclnt.dll, the agent's native helper that PolicyData's PolicyAPI imports
 * (ExecuteWithElevatedRightNoWait, ExecuteWithElevatedRight, LoggedOnUserLocalAppDataDir).
 * Built with gcc as libLclxclnt.so, which Mono finds for DllImport("Lclxclnt.dll").
 * Strings come in as UTF-8 (CharSet.Auto under Mono).
 *
 * A command line is a Windows one: a program path, quoted or not, then its arguments. A program
 * ending in .exe is run through mono, with its backslashes turned into slashes; anything else is
 * run as it is. There is no elevation here: the program runs as the calling user.
 */
#include <ctype.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <sys/wait.h>

/* Splits a Windows command line into argv (quotes group and are dropped), with mono in front of
 * an .exe. Returns a malloc'd, NULL-terminated array whose strings live in *buf. */
static char **split_command(const char *cmdLine, char **buf)
{
    size_t n = strlen(cmdLine);
    const char *p = cmdLine, *exe = NULL;
    char **argv = calloc(n + 3, sizeof(char *));
    char *out = *buf = malloc(n + 1);
    int argc = 1, quoted;

    /* The program: up to its closing quote, or up to the first ".exe" that ends a word (an
     * unquoted path may hold spaces), or else the first word. */
    while (isspace((unsigned char)*p))
        p++;
    argv[1] = out;
    if (*p == '"') {
        for (p++; *p && *p != '"'; p++)
            *out++ = *p;
        if (*p)
            p++;
    } else {
        const char *q;
        for (q = p; *q; q++)
            if (strncasecmp(q, ".exe", 4) == 0 && (q[4] == '\0' || isspace((unsigned char)q[4]))) {
                exe = q + 4;
                break;
            }
        while (*p && (exe ? p < exe : !isspace((unsigned char)*p)))
            *out++ = *p++;
    }
    *out++ = '\0';
    for (char *c = argv[1]; *c; c++)
        if (*c == '\\')
            *c = '/';

    /* The arguments: split at blanks outside quotes. */
    for (;;) {
        while (isspace((unsigned char)*p))
            p++;
        if (!*p)
            break;
        argv[++argc] = out;
        for (quoted = 0; *p && (quoted || !isspace((unsigned char)*p)); p++) {
            if (*p == '"')
                quoted = !quoted;
            else
                *out++ = *p;
        }
        *out++ = '\0';
    }
    argv[argc + 1] = NULL;

    n = strlen(argv[1]);
    if (n > 4 && strcasecmp(argv[1] + n - 4, ".exe") == 0) {
        argv[0] = "mono";
        return argv;
    }
    memmove(argv, argv + 1, (argc + 1) * sizeof(char *));
    return argv;
}

/* Starts the command line; detached, the program is started from a short-lived child so that it
 * is nobody's child here and leaves no zombie behind. Returns the child's pid, or -1. */
static pid_t start(const char *cmdLine, int detach)
{
    char *buf;
    char **argv;
    pid_t pid;

    if (cmdLine == NULL)
        return -1;
    argv = split_command(cmdLine, &buf);
    pid = fork();
    if (pid == 0) {
        if (detach) {
            setsid();
            if (fork() != 0)
                _exit(0);
        }
        execvp(argv[0], argv);
        _exit(127);
    }
    free(argv);
    free(buf);
    return pid;
}

/* Runs the command line and returns its exit code, or -1 when it cannot be run. */
int ExecuteWithElevatedRight(const char *cmdLine)
{
    int status;
    pid_t pid = start(cmdLine, 0);

    if (pid < 0 || waitpid(pid, &status, 0) != pid)
        return -1;
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

/* Starts the command line and returns at once. */
void ExecuteWithElevatedRightNoWait(const char *cmdLine)
{
    int status;
    pid_t pid = start(cmdLine, 1);

    if (pid > 0)
        waitpid(pid, &status, 0);
}

/* Fills ldapInfo (len bytes) with the logged-on user's local application data folder: the same
 * folder Mono gives for LocalApplicationData, $XDG_DATA_HOME or else $HOME/.local/share. */
int LoggedOnUserLocalAppDataDir(char *ldapInfo, int len)
{
    const char *data = getenv("XDG_DATA_HOME");
    const char *home = getenv("HOME");
    size_t need;

    if (data != NULL && *data) {
        need = strlen(data) + 1;
        if (ldapInfo == NULL || len <= 0 || need > (size_t)len)
            return 0;
        strcpy(ldapInfo, data);
        return 1;
    }
    if (home == NULL || !*home)
        return 0;
    need = strlen(home) + strlen("/.local/share") + 1;
    if (ldapInfo == NULL || len <= 0 || need > (size_t)len)
        return 0;
    strcpy(ldapInfo, home);
    strcat(ldapInfo, "/.local/share");
    return 1;
}
