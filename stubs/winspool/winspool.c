/*
 * Stand-in for the Windows print spooler (winspool.drv) on Linux: only the calls that RawPrinter
 * makes. Each RAW document is collected in a temporary file and handed to the CUPS queue of the
 * same name with `lp -d NAME -o raw`. OpenPrinterW fails for a name that CUPS does not know.
 * Strings arrive as UTF-16, as the P/Invoke declarations use CharSet.Unicode.
 */
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

typedef struct { char name[512]; char path[64]; FILE *file; } printer_t;

static void utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

static int run(char *const argv[])
{
    pid_t pid;
    int status;
    posix_spawn_file_actions_t actions;
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_addopen(&actions, 1, "/dev/null", 1, 0);
    posix_spawn_file_actions_addopen(&actions, 2, "/dev/null", 1, 0);
    int failed = posix_spawnp(&pid, argv[0], &actions, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&actions);
    if (failed || waitpid(pid, &status, 0) < 0) return 0;
    return WIFEXITED(status) && WEXITSTATUS(status) == 0;
}

int OpenPrinterW(const uint16_t *name, void **handle, void *defaults)
{
    (void)defaults;
    printer_t *printer = calloc(1, sizeof(printer_t));
    if (!printer) return 0;
    utf16_to_utf8(name, printer->name, sizeof printer->name);
    char *argv[] = { "lpstat", "-p", printer->name, NULL };
    if (!printer->name[0] || !run(argv)) { free(printer); *handle = NULL; return 0; }
    *handle = printer;
    return 1;
}

int StartDocPrinterW(void *handle, uint32_t level, void *info)
{
    (void)level; (void)info;
    printer_t *printer = handle;
    strcpy(printer->path, "/tmp/winspool-XXXXXX");
    int fd = mkstemp(printer->path);
    if (fd < 0) return 0;
    printer->file = fdopen(fd, "wb");
    return printer->file ? 1 : 0;
}

int StartPagePrinter(void *handle) { return handle != NULL; }

int WritePrinter(void *handle, const void *bytes, uint32_t count, uint32_t *written)
{
    printer_t *printer = handle;
    *written = printer->file ? (uint32_t)fwrite(bytes, 1, count, printer->file) : 0;
    return *written == count;
}

int EndPagePrinter(void *handle) { return handle != NULL; }

int EndDocPrinter(void *handle)
{
    printer_t *printer = handle;
    if (!printer->file) return 0;
    int ok = fclose(printer->file) == 0;
    printer->file = NULL;
    char *argv[] = { "lp", "-d", printer->name, "-o", "raw", printer->path, NULL };
    ok = ok && run(argv);
    unlink(printer->path);
    return ok;
}

int ClosePrinter(void *handle)
{
    printer_t *printer = handle;
    if (printer && printer->file) fclose(printer->file);
    free(printer);
    return 1;
}
