/*
 * Stand-in for the display (user32's GetDC and ReleaseDC, gdi32's GetDeviceGammaRamp and
 * SetDeviceGammaRamp), built as libgdi32.so; libuser32.so points at it. The gamma ramp lies in
 * $STUB_DIR/gamma.txt, three lines (red, green, blue) of 256 values each. As on Windows, a process
 * holds at most 10000 GDI objects: each DC not yet released counts, and past that GetDC gives
 * NULL, which the gamma calls refuse. Mono reads the last error from errno right after a call, so
 * each function sets errno last.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>

#define RAMP_SIZE (3 * 256)

#define GDI_QUOTA 10000

static int screen_token;
static int dcs_held;

static void gamma_path(char *path, size_t size)
{
    snprintf(path, size, "%s/gamma.txt", getenv("STUB_DIR") ? getenv("STUB_DIR") : ".");
}

void *GetDC(void *hwnd)
{
    if (dcs_held == GDI_QUOTA)
    {
        errno = 0;
        return NULL;
    }
    dcs_held++;
    errno = 0;
    return &screen_token;
}

int ReleaseDC(void *hwnd, void *hdc)
{
    if (hdc != &screen_token || dcs_held == 0)
    {
        errno = 0;
        return 0;
    }
    dcs_held--;
    errno = 0;
    return 1;
}

/* Reads the ramp back; a linear ramp of 256 * i when none was set. */
int GetDeviceGammaRamp(void *hdc, unsigned short *ramp)
{
    char path[4096];
    unsigned int value;
    int i, n = 0;
    FILE *f;

    if (hdc != &screen_token)
    {
        errno = 0;
        return 0;
    }
    gamma_path(path, sizeof path);
    f = fopen(path, "r");
    while (f && n < RAMP_SIZE && fscanf(f, "%u", &value) == 1)
        ramp[n++] = value;
    if (f)
        fclose(f);
    for (i = n == RAMP_SIZE ? RAMP_SIZE : 0; i < RAMP_SIZE; i++)
        ramp[i] = 256 * (i % 256);
    errno = 0;
    return 1;
}

int SetDeviceGammaRamp(void *hdc, const unsigned short *ramp)
{
    char path[4096];
    int i;
    FILE *f;

    gamma_path(path, sizeof path);
    f = hdc == &screen_token ? fopen(path, "w") : NULL;
    if (!f)
    {
        errno = 0;
        return 0;
    }
    for (i = 0; i < RAMP_SIZE; i++)
        fprintf(f, "%u%c", ramp[i], i % 256 == 255 ? '\n' : ' ');
    fclose(f);
    errno = 0;
    return 1;
}
