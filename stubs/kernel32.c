/* Stand-in for the Windows API kernel32.dll, built as libkernel32.so beside SynRet.exe: only
   GetPrivateProfileString, the one call SynRet makes, reading a key of a section of an INI file. */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) {
        s++;
    }
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) {
        *--end = 0;
    }
    return s;
}

int GetPrivateProfileString(const char *section, const char *key, const char *defaultValue, char *returned, int size, const char *fileName)
{
    char path[4096], line[4096], *p, *sep;
    const char *value = defaultValue;
    int inSection = 0, n;
    FILE *f;

    snprintf(path, sizeof path, "%s", fileName);
    for (p = path; *p; p++) {
        if (*p == '\\') {
            *p = '/';
        }
    }
    if ((f = fopen(path, "r")) != NULL) {
        while (fgets(line, sizeof line, f)) {
            p = trim(line);
            if (*p == '[' && (sep = strchr(p, ']')) != NULL) {
                *sep = 0;
                inSection = strcasecmp(trim(p + 1), section) == 0;
            } else if (inSection && (sep = strchr(p, '=')) != NULL) {
                *sep = 0;
                if (strcasecmp(trim(p), key) == 0) {
                    value = trim(sep + 1);
                    break;
                }
            }
        }
        fclose(f);
    }
    n = (int)strlen(value);
    if (n > size - 1) {
        n = size - 1;
    }
    memcpy(returned, value, n);
    returned[n] = 0;
    return n;
}
