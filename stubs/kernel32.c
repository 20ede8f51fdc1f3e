/*
 * Stand-in for Windows' kernel32.dll on Linux, built by SymSync.csproj as libkernel32.dll.so.
 * It holds the two calls that SymSync makes (Kernel32.cs): LoadLibrary reads the image file
 * into memory and returns its address, FreeLibrary releases it.
 */
#include <stdio.h>
#include <stdlib.h>

void *LoadLibrary(const char *path)
{
    FILE *f = fopen(path, "rb");
    char *image;
    long size;

    if (!f)
        return NULL;

    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    image = malloc(size > 0 ? size : 1);
    if (fread(image, 1, size, f) != (size_t)size)
    {
        free(image);
        image = NULL;
    }
    fclose(f);
    return image;
}

int FreeLibrary(void *module)
{
    free(module);
    return 1;
}
