/*
 * Stand-in for Windows' Debug Help Library (dbghelp.dll) on Linux, built by SymSync.csproj as
 * libdbghelp.dll.so. It holds only the functions that SymSync calls (DbgHelp.cs). The symbols
 * are the portable PDBs that .NET builds: a module's source files are the PDB's documents, and
 * its source index is the PDB's Source Link.
 */
#include <fnmatch.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define IMAGEHLP_MODULE64_SIZE 1672

typedef struct
{
    uint64_t ModBase;
    uint16_t *FileName;
} SOURCEFILE;

typedef struct Module
{
    uint64_t base;
    char *image;
    char *pdb;
    char *sourceLink;
    char **documents;
    uint32_t count;
    uint32_t imageSize;
    uint32_t timeDateStamp;
    uint32_t checkSum;
    uint8_t guid[16];
    uint32_t age;
    struct Module *next;
} Module;

static const uint8_t SOURCE_LINK[16] =
{
    0x56, 0x05, 0x11, 0xCC, 0x91, 0xA0, 0x38, 0x4D, 0x9F, 0xEC, 0x25, 0xAB, 0x9A, 0x35, 0x1A, 0x6A
};

static uint32_t _options;
static char *_searchPath;
static char _home[4096];
static Module *_modules;

static uint32_t u16(const uint8_t *p)
{
    return p[0] | p[1] << 8;
}

static uint32_t u32(const uint8_t *p)
{
    return u16(p) | u16(p + 2) << 16;
}

static uint64_t u64(const uint8_t *p)
{
    return u32(p) | (uint64_t)u32(p + 4) << 32;
}

static uint32_t field(const uint8_t *p, int size)
{
    return size == 2 ? u16(p) : u32(p);
}

/* Reads a compressed unsigned integer of ECMA-335 and moves p past it. */
static uint32_t compressed(const uint8_t **p)
{
    const uint8_t *b = *p;

    if (b[0] < 0x80)
    {
        *p += 1;
        return b[0];
    }
    if (b[0] < 0xC0)
    {
        *p += 2;
        return (b[0] & 0x3F) << 8 | b[1];
    }
    *p += 4;
    return (uint32_t)(b[0] & 0x1F) << 24 | b[1] << 16 | b[2] << 8 | b[3];
}

static long convert(const char *to, const char *from, const void *in, size_t inSize, void *out, size_t outSize)
{
    iconv_t cd = iconv_open(to, from);
    char *ip = (char *)in, *op = out;
    size_t r = iconv(cd, &ip, &inSize, &op, &outSize);

    iconv_close(cd);
    return r == (size_t)-1 ? -1 : op - (char *)out;
}

/* A new UTF-8 copy of a UTF-16 string, NULL for NULL. */
static char *narrow(const uint16_t *w)
{
    size_t n = 0;
    char *s;
    long length;

    if (!w)
        return NULL;
    while (w[n])
        n++;
    s = malloc(n * 3 + 1);
    length = convert("UTF-8", "UTF-16LE", w, n * 2, s, n * 3);
    s[length < 0 ? 0 : length] = 0;
    return s;
}

/* Writes s as UTF-16 into w, at most size units with the NUL; FALSE when it doesn't fit. */
static int widen(const char *s, uint16_t *w, int size)
{
    long length = size > 0 ? convert("UTF-16LE", "UTF-8", s, strlen(s), w, (size - 1) * 2) : -1;

    if (length < 0)
        return 0;
    w[length / 2] = 0;
    return 1;
}

static uint8_t *read_file(const char *path, size_t *size)
{
    FILE *f = fopen(path, "rb");
    uint8_t *data;
    long n;

    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    rewind(f);
    data = malloc(n > 0 ? n : 1);
    *size = fread(data, 1, n, f);
    fclose(f);
    return data;
}

static Module *find(uint64_t base)
{
    Module *m = _modules;

    while (m && m->base != base)
        m = m->next;
    return m;
}

/* Reads the PE headers and returns the PDB path of the CodeView record, or NULL. */
static char *read_image(Module *m, const uint8_t *data, size_t size)
{
    const uint8_t *pe, *opt, *dir, *sec;
    uint32_t sections, rva, offset = 0, i;

    if (size < 0x40 || u32(data + 0x3C) + 24 > size || memcmp(data + u32(data + 0x3C), "PE\0\0", 4))
        return NULL;

    pe = data + u32(data + 0x3C);
    sections = u16(pe + 6);
    m->timeDateStamp = u32(pe + 8);
    opt = pe + 24;
    m->imageSize = u32(opt + 56);
    m->checkSum = u32(opt + 64);
    dir = opt + (u16(opt) == 0x20b ? 112 : 96) + 6 * 8;
    rva = u32(dir);

    for (i = 0, sec = opt + u16(pe + 20); i < sections; i++, sec += 40)
    {
        if (rva >= u32(sec + 12) && rva < u32(sec + 12) + u32(sec + 8))
            offset = rva - u32(sec + 12) + u32(sec + 20);
    }

    for (i = 0; offset && i < u32(dir + 4) / 28; i++)
    {
        const uint8_t *entry = data + offset + i * 28;
        const uint8_t *cv = data + u32(entry + 24);

        if (u32(entry + 12) == 2 && !memcmp(cv, "RSDS", 4))
        {
            memcpy(m->guid, cv + 4, 16);
            m->age = u32(cv + 20);
            return strdup((const char *)cv + 24);
        }
    }
    return NULL;
}

/* A Document's name: its parts joined by its separator. */
static char *document_name(const uint8_t *blobs, uint32_t index)
{
    const uint8_t *p = blobs + index, *end;
    char separator, *name = malloc(1);
    size_t n = 0;
    int first = 1;
    uint32_t size = compressed(&p);

    end = p + size;
    separator = *p++;
    while (p < end)
    {
        const uint8_t *part = blobs + compressed(&p);
        uint32_t length = compressed(&part);

        name = realloc(name, n + length + 2);
        if (!first && separator)
            name[n++] = separator;
        memcpy(name + n, part, length);
        n += length;
        first = 0;
    }
    name[n] = 0;
    return name;
}

/* Reads the u32 row count at p of each table in mask; returns what follows. */
static const uint8_t *row_counts(uint64_t mask, const uint8_t *p, uint32_t *rows)
{
    uint32_t t;

    for (t = 0; t < 64; t++)
    {
        if (mask >> t & 1)
        {
            rows[t] = u32(p);
            p += 4;
        }
    }
    return p;
}

/* Takes the portable PDB at path when its id starts with the image's GUID: its documents and Source Link. */
static int read_pdb(Module *m, const char *path)
{
    size_t size;
    uint8_t *data = read_file(path, &size);
    const uint8_t *pdb = NULL, *tables = NULL, *blobs = NULL, *guids = NULL, *p, *row;
    uint32_t rows[64] = { 0 }, width[8], streams, i, t;
    int s, g, b, parent = 2;

    if (!data || size < 20 || memcmp(data, "BSJB", 4))
    {
        free(data);
        return 0;
    }

    p = data + 16 + u32(data + 12);
    streams = u16(p + 2);
    for (i = 0, p += 4; i < streams; i++)
    {
        const char *name = (const char *)p + 8;
        const uint8_t *stream = data + u32(p);

        if (!strcmp(name, "#Pdb"))
            pdb = stream;
        else if (!strcmp(name, "#~"))
            tables = stream;
        else if (!strcmp(name, "#Blob"))
            blobs = stream;
        else if (!strcmp(name, "#GUID"))
            guids = stream;
        p += 8 + ((strlen(name) + 4) & ~3);
    }

    if (!pdb || !tables || !blobs || memcmp(pdb, m->guid, 16))
    {
        free(data);
        return 0;
    }

    /* row counts: the type-system tables from #Pdb, the PDB tables 0x30 to 0x37 from #~ */
    row_counts(u64(pdb + 24), pdb + 32, rows);
    p = row_counts(u64(tables + 8), tables + 24, rows);
    for (t = 0; t < 0x36; t++)
    {
        if (t != 0x31 && rows[t] >= 2048)
            parent = 4;
    }

#define INDEX(t) (rows[t] < 65536 ? 2 : 4)
    s = tables[6] & 1 ? 4 : 2;
    g = tables[6] & 2 ? 4 : 2;
    b = tables[6] & 4 ? 4 : 2;
    width[0] = b + g + b + g;
    width[1] = INDEX(0x30) + b;
    width[2] = INDEX(0x06) + INDEX(0x35) + INDEX(0x33) + INDEX(0x34) + 8;
    width[3] = 4 + s;
    width[4] = s + b;
    width[5] = INDEX(0x35) + b;
    width[6] = 2 * INDEX(0x06);
    width[7] = parent + g + b;

    m->count = rows[0x30];
    m->documents = calloc(m->count + 1, sizeof(char *));
    for (i = 0, row = p; i < m->count; i++, row += width[0])
        m->documents[i] = document_name(blobs, field(row, b));

    for (t = 0x30; t < 0x37; t++)
        p += rows[t] * width[t - 0x30];
    for (i = 0, row = p; i < rows[0x37]; i++, row += width[7])
    {
        uint32_t kind = field(row + parent, g);

        if (kind && guids && !memcmp(guids + (kind - 1) * 16, SOURCE_LINK, 16))
        {
            const uint8_t *value = blobs + field(row + parent + g, b);
            uint32_t length = compressed(&value);

            m->sourceLink = strndup((const char *)value, length);
        }
    }

    free(data);
    return 1;
}

/* Reads the JSON string that starts at the quote *p, and moves *p past it. */
static char *json_string(const char **p)
{
    const char *s = *p + 1;
    char *text = malloc(strlen(s) + 1), *o = text;

    for (; *s && *s != '"'; s++)
    {
        if (*s != '\\')
            *o++ = *s;
        else if (*++s != 'u')
            *o++ = *s;
        else
        {
            char hex[5] = { 0 }, *u;
            uint16_t c[2] = { 0 };

            strncpy(hex, s + 1, 4);
            c[0] = strtoul(hex, NULL, 16);
            u = narrow(c);
            o = stpcpy(o, u);
            free(u);
            s += 4;
        }
    }
    *o = 0;
    *p = *s ? s + 1 : s;
    return text;
}

/* The URL that the Source Link JSON gives for path: the longest matching key wins. */
static char *source_link(const char *json, const char *path)
{
    const char *p = strstr(json, "\"documents\"");
    char *url = NULL;
    size_t best = 0;

    if (!p || !(p = strchr(p, '{')))
        return NULL;

    while ((p = strpbrk(p, "\"}")) && *p == '"')
    {
        char *key = json_string(&p), *value, *star;
        size_t n = strlen(key);
        int wild = n > 0 && key[n - 1] == '*';

        if (!(p = strchr(p, '"')))
        {
            free(key);
            break;
        }
        value = json_string(&p);
        if ((wild ? !strncmp(path, key, n - 1) : !strcmp(path, key)) && n > best)
        {
            char *rest = strdup(wild ? path + n - 1 : ""), *c;

            for (c = rest; *c; c++)
            {
                if (*c == '\\')
                    *c = '/';
            }
            star = strchr(value, '*');
            free(url);
            url = malloc(strlen(value) + strlen(rest) + 1);
            if (star && wild)
                sprintf(url, "%.*s%s%s", (int)(star - value), value, rest, star + 1);
            else
                strcpy(url, value);
            best = n;
            free(rest);
        }
        free(key);
        free(value);
    }
    return url;
}

uint32_t SymGetOptions(void)
{
    return _options;
}

uint32_t SymSetOptions(uint32_t options)
{
    return _options = options;
}

int SymInitializeW(int hProcess, const uint16_t *searchPath, int invade)
{
    free(_searchPath);
    _searchPath = narrow(searchPath);
    return 1;
}

int SymCleanup(int hProcess)
{
    free(_searchPath);
    _searchPath = NULL;
    return 1;
}

void *SymSetHomeDirectoryW(int hProcess, const uint16_t *dir)
{
    char *s = narrow(dir);

    snprintf(_home, sizeof(_home), "%s", s ? s : "");
    free(s);
    return _home;
}

char *SymGetHomeDirectory(uint32_t type, char *dir, int size)
{
    static const char *folders[] = { "", "/sym", "/src" };
    char cwd[4096];

    if (type > 2)
        return NULL;
    snprintf(dir, size, "%s%s", _home[0] ? _home : getcwd(cwd, sizeof(cwd)), folders[type]);
    return dir;
}

uint64_t SymLoadModuleExW(int hProcess, void *hFile, const uint16_t *imageName, const uint16_t *moduleName,
    uint64_t baseOfDll, uint32_t dllSize, void *data, uint32_t flags)
{
    Module *m;
    size_t size;
    char *image = narrow(imageName), *pdb, *folders, *folder, *slash;
    uint8_t *file = image ? read_file(image, &size) : NULL;

    if (!file)
    {
        free(image);
        return 0;
    }

    m = calloc(1, sizeof(Module));
    m->base = baseOfDll;
    m->image = image;
    pdb = read_image(m, file, size);
    free(file);

    /* the PDB of the CodeView record's file name: in each folder of the search path, then beside the image */
    if (pdb)
    {
        char *name = pdb, *c;

        for (c = pdb; *c; c++)
        {
            if (*c == '/' || *c == '\\')
                name = c + 1;
        }

        slash = strrchr(image, '/');
        folders = malloc((_searchPath ? strlen(_searchPath) : 0) + strlen(image) + 3);
        sprintf(folders, "%s;%.*s", _searchPath ? _searchPath : "",
            slash ? (int)(slash - image) : 1, slash ? image : ".");
        for (folder = strtok(folders, ";"); folder && !m->pdb; folder = strtok(NULL, ";"))
        {
            char *path = malloc(strlen(folder) + strlen(name) + 2);

            sprintf(path, "%s/%s", folder, name);
            if (read_pdb(m, path))
                m->pdb = path;
            else
                free(path);
        }
        free(folders);
        free(pdb);
    }

    m->next = _modules;
    _modules = m;
    return baseOfDll;
}

int SymUnloadModule64(int hProcess, uint64_t base)
{
    Module **p = &_modules, *m;
    uint32_t i;

    while (*p && (*p)->base != base)
        p = &(*p)->next;
    if (!(m = *p))
        return 0;

    *p = m->next;
    for (i = 0; i < m->count; i++)
        free(m->documents[i]);
    free(m->documents);
    free(m->image);
    free(m->pdb);
    free(m->sourceLink);
    free(m);
    return 1;
}

int SymGetModuleInfo64(int hProcess, uint64_t addr, void *info)
{
    Module *m = find(addr);
    uint8_t *p = info;
    uint32_t symType, lineNumbers, sourceIndexed;
    const char *name, *dot;

    if (!m)
        return 0;

    name = strrchr(m->image, '/') ? strrchr(m->image, '/') + 1 : m->image;
    dot = strrchr(name, '.') ? strrchr(name, '.') : name + strlen(name);
    symType = m->pdb ? 3 : 0;
    lineNumbers = m->count > 0;
    sourceIndexed = m->sourceLink != NULL;

    memset(p + 8, 0, IMAGEHLP_MODULE64_SIZE - 8);
    memcpy(p + 8, &m->base, 8);
    memcpy(p + 16, &m->imageSize, 4);
    memcpy(p + 20, &m->timeDateStamp, 4);
    memcpy(p + 24, &m->checkSum, 4);
    memcpy(p + 32, &symType, 4);
    snprintf((char *)p + 36, 32, "%.*s", (int)(dot - name), name);
    snprintf((char *)p + 68, 256, "%s", m->image);
    snprintf((char *)p + 324, 256, "%s", m->image);
    snprintf((char *)p + 580, 256, "%s", m->pdb ? m->pdb : "");
    memcpy(p + 1624, m->guid, 16);
    memcpy(p + 1640, &m->age, 4);
    memcpy(p + 1652, &lineNumbers, 4);
    memcpy(p + 1664, &sourceIndexed, 4);
    return 1;
}

int SymEnumSourceFilesW(int hProcess, uint64_t base, const uint16_t *mask, int (*callback)(SOURCEFILE *, void *), void *context)
{
    Module *m = find(base);
    char *pattern = narrow(mask);
    uint32_t i;
    int more = 1;

    if (!m)
    {
        free(pattern);
        return 0;
    }

    for (i = 0; more && i < m->count; i++)
    {
        size_t n = strlen(m->documents[i]) + 1;
        SOURCEFILE file = { base, NULL };

        if (pattern && *pattern && fnmatch(pattern, m->documents[i], 0))
            continue;
        file.FileName = malloc(n * 2);
        widen(m->documents[i], file.FileName, n);
        more = callback(&file, context);
        free(file.FileName);
    }
    free(pattern);
    return 1;
}

int SymGetSourceFileW(int hProcess, uint64_t base, const uint16_t *params, const uint16_t *fileSpec, uint16_t *filePath, int size)
{
    Module *m = find(base);
    char *path = narrow(fileSpec);
    char *url = m && m->sourceLink && path ? source_link(m->sourceLink, path) : NULL;
    int found = url && widen(url, filePath, size);

    free(path);
    free(url);
    return found;
}
