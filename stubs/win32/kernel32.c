/* Stand-in for Windows' kernel32.dll under Mono (libkernel32.so): only the functions the product imports.
   Linux paths have no 8.3 short form, so GetShortPathName gives the path back as it is. */
#include <string.h>

int GetShortPathName(const char *longPath, char *shortPath, int shortPathLength)
{
    int length = (int)strlen(longPath);
    if (shortPath == NULL || length >= shortPathLength)
        return length + 1;
    memcpy(shortPath, longPath, length + 1);
    return length;
}
