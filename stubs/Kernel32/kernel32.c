/*
 * Stand-in for the four profile-string (ini file) functions of the Windows system library that
 * the program calls (not the real library): GetPrivateProfileStringW, WritePrivateProfileStringW,
 * GetPrivateProfileSection and GetPrivateProfileSectionNames, with the documented behaviour the
 * program relies on. The W functions take UTF-16 strings, the others the runtime's 8-bit strings
 * (UTF-8 under Mono). Files are kept in UTF-8; a '\' in a file name separates folders as it does
 * on Windows. Section and key names match without regard to ASCII case.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static pthread_mutex_t Lock = PTHREAD_MUTEX_INITIALIZER;

/* One line of a loaded file: its text without line end, its section, and for a key line the trimmed key and value. */
typedef struct { char *Text; char *Copy; char *Section; char *Key; char *Value; } Line;
typedef struct { Line *Lines; int Count; const char *NewLine; } Ini;

static char *Trim(char *s)
{
    char *e;
    while (*s == ' ' || *s == '\t') s++;
    e = s + strlen(s);
    while (e > s && (e[-1] == ' ' || e[-1] == '\t')) *--e = 0;
    return s;
}

static char *FromUtf16(const uint16_t *s)
{
    size_t n = 0, i = 0;
    char *r;
    if (!s) return NULL;
    while (s[n]) n++;
    r = malloc(n * 3 + 1);
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) r[i++] = c;
        else if (c < 0x800) { r[i++] = 0xC0 | c >> 6; r[i++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { r[i++] = 0xE0 | c >> 12; r[i++] = 0x80 | (c >> 6 & 0x3F); r[i++] = 0x80 | (c & 0x3F); }
        else { r[i++] = 0xF0 | c >> 18; r[i++] = 0x80 | (c >> 12 & 0x3F); r[i++] = 0x80 | (c >> 6 & 0x3F); r[i++] = 0x80 | (c & 0x3F); }
    }
    r[i] = 0;
    return r;
}

/* Copies UTF-8 text into a UTF-16 buffer of Size units, truncated and terminated; returns the units copied. */
static int ToUtf16(const char *s, uint16_t *r, int Size)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    if (Size <= 0) return 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > Size - 1) break;
            r[n++] = 0xD800 + ((c - 0x10000) >> 10);
            r[n++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
        } else {
            if (n + 1 > Size - 1) break;
            r[n++] = c;
        }
    }
    r[n] = 0;
    return n;
}

static char *UnixPath(const char *File)
{
    char *p, *r = strdup(File);
    for (p = r; *p; p++) if (*p == '\\') *p = '/';
    return r;
}

/* Loads the file's lines; a missing file is an empty one. */
static void Load(const char *File, Ini *ini)
{
    char *path = UnixPath(File), *data, *p, *section = NULL;
    FILE *f = fopen(path, "rb");
    long size = 0;
    memset(ini, 0, sizeof *ini);
    ini->NewLine = "\r\n";
    free(path);
    if (!f) return;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    fseek(f, 0, SEEK_SET);
    data = malloc(size + 1);
    size = fread(data, 1, size, f);
    fclose(f);
    data[size] = 0;
    if (size && !strstr(data, "\r\n")) ini->NewLine = "\n";
    p = strncmp(data, "\xEF\xBB\xBF", 3) ? data : data + 3;
    while (*p) {
        char *end = strchr(p, '\n'), *text, *eq;
        Line *l;
        size_t len = end ? (size_t)(end - p) : strlen(p);
        if (len && p[len - 1] == '\r') len--;
        ini->Lines = realloc(ini->Lines, (ini->Count + 1) * sizeof(Line));
        l = &ini->Lines[ini->Count++];
        memset(l, 0, sizeof *l);
        l->Text = strndup(p, len);
        l->Copy = strdup(l->Text);
        text = Trim(l->Copy);
        if (text[0] == '[' && strchr(text, ']')) {
            *strchr(text, ']') = 0;
            section = Trim(text + 1);
        } else if (text[0] && text[0] != ';' && (eq = strchr(text, '=')) != NULL) {
            *eq = 0;
            l->Key = Trim(text);
            l->Value = Trim(eq + 1);
        } else if (text[0] && text[0] != ';') {
            l->Key = text;
        }
        l->Section = section;
        p = end ? end + 1 : p + strlen(p);
    }
    free(data);
}

static void Free(Ini *ini)
{
    int i;
    for (i = 0; i < ini->Count; i++) { free(ini->Lines[i].Text); free(ini->Lines[i].Copy); }
    free(ini->Lines);
}

static const char *Value(Ini *ini, const char *Section, const char *Key)
{
    int i;
    for (i = 0; i < ini->Count; i++)
        if (ini->Lines[i].Section && ini->Lines[i].Value && !strcasecmp(ini->Lines[i].Section, Section) && !strcasecmp(ini->Lines[i].Key, Key))
            return ini->Lines[i].Value;
    return NULL;
}

/* Copies a list of strings, each ending in a zero, with one more zero at the end, as the section
 * functions return it: cut to Size - 2 characters when the buffer is too small. */
static int CopyList(const char *List, int Length, char *r, int Size)
{
    if (Size <= 0) return 0;
    if (Size == 1) { r[0] = 0; return 0; }
    if (Length + 1 > Size) {
        memcpy(r, List, Size - 2);
        r[Size - 2] = r[Size - 1] = 0;
        return Size - 2;
    }
    memcpy(r, List, Length);
    r[Length] = 0;
    if (Length == 0 && Size > 1) r[1] = 0;
    return Length;
}

/* Copies the value of the key in the section, else the default, into the buffer of Size units. */
int GetPrivateProfileStringW(const uint16_t *AppName, const uint16_t *KeyName, const uint16_t *Default, uint16_t *Returned, int Size, const uint16_t *FileName)
{
    char *app = FromUtf16(AppName), *key = FromUtf16(KeyName), *def = FromUtf16(Default), *file = FromUtf16(FileName);
    const char *found = NULL;
    char *value;
    int n;
    Ini ini;
    pthread_mutex_lock(&Lock);
    Load(file, &ini);
    if (app && key) found = Value(&ini, app, key);
    value = strdup(found ? found : def ? def : "");
    if (!found) Trim(value); /* the default loses its trailing blanks */
    else if (strlen(value) >= 2 && (value[0] == '"' || value[0] == '\'') && value[strlen(value) - 1] == value[0]) {
        memmove(value, value + 1, strlen(value));
        value[strlen(value) - 1] = 0;
    }
    n = ToUtf16(value, Returned, Size);
    Free(&ini);
    pthread_mutex_unlock(&Lock);
    free(value); free(app); free(key); free(def); free(file);
    return n;
}

/* Sets the key in the section (adding the section or key when missing) and writes the file back. */
int WritePrivateProfileStringW(const uint16_t *AppName, const uint16_t *KeyName, const uint16_t *String, const uint16_t *FileName)
{
    char *app = FromUtf16(AppName), *key = FromUtf16(KeyName), *value = FromUtf16(String), *file = FromUtf16(FileName), *path;
    int i, at = -1, replace = 0, ok = 0;
    Ini ini;
    FILE *f;
    if (!app || !key || !value || !file) { free(app); free(key); free(value); free(file); return 0; }
    pthread_mutex_lock(&Lock);
    Load(file, &ini);
    for (i = 0; i < ini.Count; i++) {
        Line *l = &ini.Lines[i];
        if (!l->Section || strcasecmp(l->Section, app)) continue;
        if (l->Key && !strcasecmp(l->Key, key)) { at = i; replace = 1; break; }
        if (l->Key || at < 0) at = i;
    }
    path = UnixPath(file);
    f = fopen(path, "wb");
    if (f) {
        for (i = 0; i < ini.Count; i++) {
            if (!(replace && i == at)) fprintf(f, "%s%s", ini.Lines[i].Text, ini.NewLine);
            if (i == at) fprintf(f, "%s=%s%s", replace ? ini.Lines[i].Key : key, value, ini.NewLine);
        }
        if (at < 0) fprintf(f, "[%s]%s%s=%s%s", app, ini.NewLine, key, value, ini.NewLine);
        ok = fclose(f) == 0;
    }
    Free(&ini);
    pthread_mutex_unlock(&Lock);
    free(path); free(app); free(key); free(value); free(file);
    return ok;
}

/* Copies the section's entries ("key=value"), each ending in a zero, with a zero after the last. */
int GetPrivateProfileSection(const char *AppName, char *Returned, int Size, const char *FileName)
{
    char *list = malloc(1);
    int i, length = 0, n;
    Ini ini;
    pthread_mutex_lock(&Lock);
    Load(FileName, &ini);
    for (i = 0; i < ini.Count; i++) {
        Line *l = &ini.Lines[i];
        if (!l->Key || !l->Section || strcasecmp(l->Section, AppName)) continue;
        list = realloc(list, length + strlen(l->Key) + (l->Value ? strlen(l->Value) : 0) + 2);
        length += sprintf(list + length, l->Value ? "%s=%s" : "%s", l->Key, l->Value) + 1;
    }
    n = CopyList(list, length, Returned, Size);
    Free(&ini);
    pthread_mutex_unlock(&Lock);
    free(list);
    return n;
}

/* Copies the names of the file's sections, each ending in a zero, with a zero after the last. */
int GetPrivateProfileSectionNames(char *Returned, int Size, const char *FileName)
{
    char *list = malloc(1);
    const char *last = NULL;
    int i, length = 0, n;
    Ini ini;
    pthread_mutex_lock(&Lock);
    Load(FileName, &ini);
    for (i = 0; i < ini.Count; i++) {
        const char *section = ini.Lines[i].Section;
        if (!section || section == last) continue;
        last = section;
        list = realloc(list, length + strlen(section) + 1);
        length += sprintf(list + length, "%s", section) + 1;
    }
    n = CopyList(list, length, Returned, Size);
    Free(&ini);
    pthread_mutex_unlock(&Lock);
    free(list);
    return n;
}
