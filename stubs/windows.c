/* Stand-in for the Windows DLLs that Desk.exe calls: kernel32's loader calls and python312's
   Py_Main. Desk.exe.config maps kernel32.dll and python312.dll to this library. Py_Main hands
   on to Debian's Python 3.11, which runs desk_entry.py for real. */
#include <dlfcn.h>
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

/* Desk declares these with CharSet.Unicode, so every string comes as UTF-16. */
static char *utf8(const uint16_t *text)
{
    size_t units = 0;
    while (text[units]) units++;
    size_t left = units * 2, room = units * 3 + 1;
    char *in = (char *)text, *out = calloc(room, 1), *end = out;
    iconv_t convert = iconv_open("UTF-8", "UTF-16LE");
    iconv(convert, &in, &left, &end, &room);
    iconv_close(convert);
    return out;
}

int SetDefaultDllDirectories(uint32_t flags)
{
    return 1;
}

void *AddDllDirectory(const uint16_t *path)
{
    return (void *)path;
}

/* The placeholders in runtime/ are empty, so a file that is there counts as loaded; its name
   serves as the handle. */
void *LoadLibraryEx(const uint16_t *name, void *file, uint32_t flags)
{
    char *path = utf8(name);
    if (access(path, F_OK) == 0) return path;
    free(path);
    errno = ENOENT;
    return NULL;
}

int Py_Main(int argc, uint16_t **argv)
{
    /* RTLD_GLOBAL lets the standard library's extension modules find libpython's symbols. */
    void *python = dlopen("libpython3.11.so.1.0", RTLD_NOW | RTLD_GLOBAL);
    if (!python) { fprintf(stderr, "%s\n", dlerror()); return 1; }
    int (*run)(int, char **) = (int (*)(int, char **))dlsym(python, "Py_BytesMain");
    char **values = calloc(argc + 1, sizeof(char *));
    for (int i = 0; i < argc; i++) values[i] = utf8(argv[i]);
    return run(argc, values);
}
