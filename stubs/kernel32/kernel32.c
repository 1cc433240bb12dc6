/*
 * Stand-in for Windows' kernel32.dll under Mono: it holds only GetPrivateProfileString, the one
 * function that Brarovo.Common's IniFile imports from "kernel32". Brarovo.Common.csproj builds it
 * with gcc into libkernel32.so, which is copied beside the assemblies, where Mono looks for it.
 *
 * A null section gives all section names, a null key all key names of the section: each name
 * ended by '\0' and the list by one more '\0'. Otherwise the key's value, or the default (empty
 * for null). Names match ignoring case, white space around names and values is trimmed and
 * ';' comment lines are skipped. The result counts the characters copied without the last
 * terminator; output that does not fit the buffer is cut as Windows cuts it.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *text)
{
    char *end;
    while (isspace((unsigned char)*text))
        text++;
    end = text + strlen(text);
    while (end > text && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return text;
}

/* Adds a name and its terminator to a list; 0 once the list no longer fits and is cut. */
static int append_name(char *out, int size, int *length, const char *name)
{
    int n = (int)strlen(name);
    if (*length + n + 1 > size - 1) {
        int fits = size - 2 - *length;
        if (fits > 0)
            memcpy(out + *length, name, fits);
        out[size - 2] = '\0';
        out[size - 1] = '\0';
        *length = size - 2;
        return 0;
    }
    memcpy(out + *length, name, n + 1);
    *length += n + 1;
    return 1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *out, int size, const char *path)
{
    FILE *file;
    char *line = NULL, *value = NULL;
    size_t capacity = 0;
    int length = 0, in_section = 0, listing = section == NULL || key == NULL, fits = 1;

    if (size <= 0 || (listing && size < 2)) {
        if (size > 0)
            out[0] = '\0';
        return 0;
    }

    file = fopen(path, "r");
    while (file != NULL && fits && value == NULL && getline(&line, &capacity, file) != -1) {
        char *text = trim(line), *equals;
        if (*text == ';' || *text == '\0')
            continue;
        if (*text == '[') {
            char *close = strchr(text, ']');
            if (close != NULL)
                *close = '\0';
            text = trim(text + 1);
            in_section = section != NULL && strcasecmp(text, section) == 0;
            if (section == NULL)
                fits = append_name(out, size, &length, text);
            continue;
        }
        equals = strchr(text, '=');
        if (!in_section || equals == NULL)
            continue;
        *equals = '\0';
        if (key == NULL)
            fits = append_name(out, size, &length, trim(text));
        else if (strcasecmp(trim(text), key) == 0)
            value = strdup(trim(equals + 1));
    }
    if (file != NULL)
        fclose(file);
    free(line);

    if (listing) {
        if (fits) {
            out[length] = '\0';
            if (length == 0)
                out[1] = '\0';
        }
        return length;
    }

    {
        const char *result = value != NULL ? value : def != NULL ? def : "";
        length = (int)strlen(result);
        if (length > size - 1)
            length = size - 1;
        memcpy(out, result, length);
        out[length] = '\0';
    }
    free(value);
    return length;
}
