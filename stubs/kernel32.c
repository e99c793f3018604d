/* A stand-in for Windows' kernel32 profile functions (GetPrivateProfileString,
 * GetPrivateProfileSectionNames, WritePrivateProfileString), used under Mono, where
 * TalviVel.dll.config maps kernel32.dll to this library. Written from TalviVel's callers
 * and the documented behaviour of the Windows functions.
 * Strings come and go as UTF-8, sizes and counts in bytes. A file that starts with FF FE
 * is read and written as UTF-16LE, any other as UTF-8. Written lines end in CR LF. */
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { const char *text; size_t len; } Span;

typedef struct {
    char *data;      /* the file as UTF-8, BOM left out */
    size_t size;
    int utf16;
    Span *lines;     /* each line with its own line end */
    size_t count;
} Doc;

enum { OTHER, SECTION, KEY };

static char *convert(const char *to, const char *from, const char *in, size_t n, size_t *outn)
{
    iconv_t cd = iconv_open(to, from);
    size_t cap = n * 2 + 4, left = cap;
    char *out = malloc(cap), *dst = out, *src = (char *)in;
    if (cd == (iconv_t)-1)
    {
        free(out);
        return NULL;
    }
    if (iconv(cd, &src, &n, &dst, &left) == (size_t)-1)
    {
        free(out);
        out = NULL;
    }
    iconv_close(cd);
    *outn = cap - left;
    return out;
}

/* Reads the file; a missing file is an empty one. */
static int load(const char *path, Doc *doc)
{
    FILE *f = fopen(path, "rb");
    char *raw = NULL;
    long n = 0;
    size_t start;
    memset(doc, 0, sizeof *doc);
    if (f)
    {
        fseek(f, 0, SEEK_END);
        n = ftell(f);
        fseek(f, 0, SEEK_SET);
        raw = malloc(n + 1);
        n = (long)fread(raw, 1, n, f);
        fclose(f);
    }
    if (n >= 2 && (unsigned char)raw[0] == 0xFF && (unsigned char)raw[1] == 0xFE)
    {
        doc->utf16 = 1;
        doc->data = convert("UTF-8", "UTF-16LE", raw + 2, n - 2, &doc->size);
        free(raw);
        if (!doc->data)
            return 0;
    }
    else
    {
        doc->data = raw;
        doc->size = n;
    }
    doc->lines = malloc((doc->size + 1) * sizeof(Span));
    for (start = 0; start < doc->size; doc->count++)
    {
        const char *nl = memchr(doc->data + start, '\n', doc->size - start);
        size_t end = nl ? (size_t)(nl - doc->data) + 1 : doc->size;
        doc->lines[doc->count].text = doc->data + start;
        doc->lines[doc->count].len = end - start;
        start = end;
    }
    return 1;
}

static void unload(Doc *doc)
{
    free(doc->data);
    free(doc->lines);
}

static Span trim(const char *s, size_t n)
{
    Span t;
    while (n && strchr(" \t\r\n", s[n - 1]))
        n--;
    while (n && (*s == ' ' || *s == '\t'))
    {
        s++;
        n--;
    }
    t.text = s;
    t.len = n;
    return t;
}

/* What a line is: a section header with its name, or key=value with both, or other. */
static int parse(Span line, Span *name, Span *value)
{
    Span t = trim(line.text, line.len);
    const char *mark;
    if (t.len && t.text[0] == '[' && (mark = memchr(t.text, ']', t.len)))
    {
        *name = trim(t.text + 1, mark - t.text - 1);
        return SECTION;
    }
    if ((mark = memchr(t.text, '=', t.len)))
    {
        *name = trim(t.text, mark - t.text);
        *value = trim(mark + 1, t.text + t.len - mark - 1);
        return KEY;
    }
    return OTHER;
}

static int same(Span name, const char *s)
{
    Span t = trim(s, strlen(s));
    return name.len == t.len && strncasecmp(name.text, t.text, t.len) == 0;
}

/* The first line of the section (its header), or -1; *end is the line after its last. */
static long find_section(Doc *doc, const char *section, size_t *end)
{
    Span name, value;
    long found = -1;
    size_t i;
    for (i = 0; i < doc->count; i++)
    {
        if (parse(doc->lines[i], &name, &value) != SECTION)
            continue;
        if (found >= 0)
            break;
        if (same(name, section))
            found = (long)i;
    }
    *end = i;
    return found;
}

/* Adds a name to a list of names, each ended by a NUL; names that don't fit are left out. */
static void list_add(char *buf, unsigned size, unsigned *pos, Span name)
{
    if (*pos + name.len + 2 > size)
        return;
    memcpy(buf + *pos, name.text, name.len);
    *pos += name.len;
    buf[(*pos)++] = '\0';
}

/* Ends a list with one more NUL; the count returned leaves it out. */
static unsigned list_end(char *buf, unsigned size, unsigned pos)
{
    if (size >= 2)
    {
        buf[pos] = '\0';
        if (pos == 0)
            buf[1] = '\0';
    }
    return pos;
}

unsigned GetPrivateProfileSectionNames(char *buf, unsigned size, const char *path)
{
    Doc doc;
    Span name, value;
    unsigned pos = 0;
    size_t i;
    if (load(path, &doc))
        for (i = 0; i < doc.count; i++)
            if (parse(doc.lines[i], &name, &value) == SECTION)
                list_add(buf, size, &pos, name);
    unload(&doc);
    return list_end(buf, size, pos);
}

unsigned GetPrivateProfileString(const char *section, const char *key, const char *def,
                                 char *buf, unsigned size, const char *path)
{
    Doc doc;
    Span name, value, result = { def ? def : "", def ? strlen(def) : 0 };
    unsigned pos = 0;
    size_t i, end;
    long sec;
    if (section == NULL)
        return GetPrivateProfileSectionNames(buf, size, path);
    if (!load(path, &doc))
        sec = -1;
    else
        sec = find_section(&doc, section, &end);
    for (i = sec + 1; sec >= 0 && i < end; i++)
    {
        if (parse(doc.lines[i], &name, &value) != KEY)
            continue;
        if (key == NULL)
            list_add(buf, size, &pos, name);
        else if (same(name, key))
        {
            result = value;
            break;
        }
    }
    if (key == NULL)
    {
        unload(&doc);
        return list_end(buf, size, pos);
    }
    if (size == 0)
        pos = 0;
    else
    {
        pos = result.len < size - 1 ? (unsigned)result.len : size - 1;
        memcpy(buf, result.text, pos);
        buf[pos] = '\0';
    }
    unload(&doc);
    return pos;
}

static void put(char **out, size_t *n, const char *s, size_t len)
{
    *out = realloc(*out, *n + len + 2);
    memcpy(*out + *n, s, len);
    *n += len;
}

/* Puts a whole line, ending it in CR LF where it has no line end. */
static void put_line(char **out, size_t *n, const char *s, size_t len)
{
    put(out, n, s, len);
    if (len == 0 || s[len - 1] != '\n')
        put(out, n, "\r\n", 2);
}

static void put_pair(char **out, size_t *n, const char *key, const char *value)
{
    put(out, n, key, strlen(key));
    put(out, n, "=", 1);
    put_line(out, n, value, strlen(value));
}

static int save(const char *path, Doc *doc, const char *text, size_t n)
{
    char *wide = doc->utf16 ? convert("UTF-16LE", "UTF-8", text, n, &n) : NULL;
    FILE *f = doc->utf16 && !wide ? NULL : fopen(path, "wb");
    int ok = f != NULL;
    if (f)
    {
        ok = (!wide || fwrite("\xFF\xFE", 1, 2, f) == 2) && fwrite(wide ? wide : text, 1, n, f) == n;
        ok = fclose(f) == 0 && ok;
    }
    free(wide);
    return ok;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    Doc doc;
    Span name, other;
    char *out = NULL;
    size_t n = 0, i, end, last;
    long sec, line = -1;
    int ok;
    if (section == NULL)
        return key == NULL && value == NULL; /* flushes: nothing is cached */
    if (!load(path, &doc))
        return 0;
    sec = find_section(&doc, section, &end);
    last = sec;
    for (i = sec + 1; sec >= 0 && i < end; i++)
    {
        if (key && line < 0 && parse(doc.lines[i], &name, &other) == KEY && same(name, key))
            line = (long)i;
        if (trim(doc.lines[i].text, doc.lines[i].len).len)
            last = i;
    }
    for (i = 0; i < doc.count; i++)
    {
        if (key == NULL && sec >= 0 && i >= (size_t)sec && i < end)
            continue; /* the section goes, with its keys */
        if ((long)i == line)
        {
            if (value)
                put_pair(&out, &n, key, value);
            continue;
        }
        put_line(&out, &n, doc.lines[i].text, doc.lines[i].len);
        if (key && value && line < 0 && sec >= 0 && i == last)
            put_pair(&out, &n, key, value);
    }
    if (key && value && sec < 0)
    {
        put(&out, &n, "[", 1);
        put(&out, &n, section, strlen(section));
        put_line(&out, &n, "]", 1);
        put_pair(&out, &n, key, value);
    }
    ok = save(path, &doc, out ? out : "", n);
    free(out);
    unload(&doc);
    return ok;
}
