/* Stand-in for the Windows calls that src/ makes, for Mono on Linux. Names arrive as UTF-16. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

static char *Utf8(const uint16_t *text, char *buffer, size_t size)
{
    size_t length = 0;
    while (text[length]) length++;
    char *in = (char *)text, *out = buffer;
    size_t left = length * 2, room = size - 1;
    iconv_t convert = iconv_open("UTF-8", "UTF-16LE");
    iconv(convert, &in, &left, &out, &room);
    iconv_close(convert);
    *out = 0;
    return buffer;
}

/* Like LOAD_LIBRARY_SEARCH_SYSTEM32: the handle is the open file in $SystemRoot/System32. */
void *LoadLibraryExW(const uint16_t *name, void *reserved, uint32_t flags)
{
    char file[4096], path[8192];
    const char *root = getenv("SystemRoot");
    if (!root) return NULL;
    snprintf(path, sizeof path, "%s/System32/%s", root, Utf8(name, file, sizeof file));
    return fopen(path, "rb");
}

int FreeLibrary(void *module)
{
    return fclose(module) == 0;
}

void SHChangeNotify(uint32_t events, uint32_t flags, const uint16_t *item1, void *item2)
{
    char path[4096];
    fprintf(stderr, "SHChangeNotify 0x%x 0x%x %s\n", events, flags, item1 ? Utf8(item1, path, sizeof path) : "(null)");
}
