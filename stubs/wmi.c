/*
 * Stand-in for the BIOS's WMI interface (advapi32's WmiOpenBlock, WmiExecuteMethodW and
 * WmiCloseBlock), built as libadvapi32.so. Each method call keeps the latest value of each
 * (method, sub-command = in[0]) as value = in[1] in $STUB_DIR/bios.txt, one line
 * "METHOD SUBCOMMAND VALUE" each.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <unistd.h>

#define MAX_ENTRIES 256

static int handle_token;

unsigned int WmiOpenBlock(void *guid, unsigned int access, void **handle)
{
    *handle = &handle_token;
    return 0;
}

unsigned int WmiExecuteMethodW(void *handle, const unsigned short *instance, unsigned int method,
                               unsigned int in_size, const unsigned char *in,
                               unsigned int *out_size, unsigned char *out)
{
    char path[4096];
    unsigned int methods[MAX_ENTRIES], subs[MAX_ENTRIES], values[MAX_ENTRIES];
    unsigned int m, s, v, sub = in_size > 0 ? in[0] : 0, value = in_size > 1 ? in[1] : 0;
    int n = 0, i;
    FILE *f;

    snprintf(path, sizeof path, "%s/bios.txt", getenv("STUB_DIR") ? getenv("STUB_DIR") : ".");
    f = fopen(path, "a+");
    if (!f)
        return 1;
    flock(fileno(f), LOCK_EX);
    rewind(f);
    while (n < MAX_ENTRIES && fscanf(f, "%u %u %u", &m, &s, &v) == 3)
    {
        if (m == method && s == sub)
            continue;
        methods[n] = m;
        subs[n] = s;
        values[n++] = v;
    }
    ftruncate(fileno(f), 0);
    fseek(f, 0, SEEK_SET);
    for (i = 0; i < n; i++)
        fprintf(f, "%u %u %u\n", methods[i], subs[i], values[i]);
    fprintf(f, "%u %u %u\n", method, sub, value);
    fclose(f);
    return 0;
}

unsigned int WmiCloseBlock(void *handle)
{
    return 0;
}
