/* Stand-in for Windows' shell32.dll under Mono (libshell32.so): only the functions the product imports.
   ShellExecute hands the file, folder or URL to its handler through xdg-open; the Downloads known folder is $HOME/Downloads. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/stat.h>
#include <sys/wait.h>

#define SE_ERR_FNF ((intptr_t)2)
#define SHELL_EXECUTE_OK ((intptr_t)42)
#define S_OK 0
#define E_FAIL ((int)0x80004005)

static const unsigned char FOLDERID_Downloads[16] = {
    0x90, 0xE2, 0x4D, 0x37, 0x3F, 0x12, 0x65, 0x45, 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B };

int SHChangeNotify(int eventId, int flags, void *item1, void *item2)
{
    return 0;
}

intptr_t ShellExecute(void *hwnd, const char *operation, const char *file, const char *parameters, const char *directory, int showCmd)
{
    struct stat st;
    if (file == NULL || (strstr(file, "://") == NULL && stat(file, &st) != 0))
        return SE_ERR_FNF;

    pid_t pid = fork();
    if (pid < 0)
        return SE_ERR_FNF;
    if (pid == 0)
    {
        /* detach, so that the handler outlives neither a wait nor a zombie of the caller */
        if (fork() == 0)
        {
            if (directory != NULL && *directory)
                chdir(directory);
            execlp("xdg-open", "xdg-open", file, (char *)NULL);
        }
        _exit(0);
    }
    waitpid(pid, NULL, 0);
    return SHELL_EXECUTE_OK;
}

int SHGetKnownFolderPath(const unsigned char *rfid, unsigned int flags, void *token, uint16_t **path)
{
    const char *home = getenv("HOME");
    *path = NULL;
    if (rfid == NULL || memcmp(rfid, FOLDERID_Downloads, 16) != 0 || home == NULL)
        return E_FAIL;

    char folder[4096];
    snprintf(folder, sizeof folder, "%s/Downloads", home);
    /* handed back as UTF-16, the way the caller reads and frees it (code points past U+FFFF are not expected in a path here) */
    uint16_t *result = malloc((strlen(folder) + 1) * sizeof(uint16_t));
    size_t n = 0;
    for (const unsigned char *c = (const unsigned char *)folder; *c; n++)
    {
        if (*c < 0x80)
            result[n] = *c++;
        else if (*c < 0xE0)
            result[n] = (uint16_t)((c[0] & 0x1F) << 6 | (c[1] & 0x3F)), c += 2;
        else
            result[n] = (uint16_t)((c[0] & 0x0F) << 12 | (c[1] & 0x3F) << 6 | (c[2] & 0x3F)), c += 3;
    }
    result[n] = 0;
    *path = result;
    return S_OK;
}
