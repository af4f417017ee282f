/*
 * Stand-in for the Windows device manager (setupapi.dll and cfgmgr32.dll), built as
 * libsetupapi.so; libcfgmgr32.so and libCfgMgr32.so point at it.
 *
 * The device table is $STUB_DIR/devices.txt, one device a line: "CLASS-GUID STATUS ID[;ID...]"
 * ("-" for no IDs, "#" starts a comment line). STATUS is started, problem, disabled or removed.
 * A device's devInst is its line number. Every call reads the table and writes back any change
 * at once, under a lock; every change also appends "disable N ID", "enable N ID", "remove N ID"
 * or "rescan" to $STUB_DIR/devices.log. Mono reads the last error from errno right after a
 * call, so each function sets errno last.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <unistd.h>

#define MAX_LINES 512
#define LINE_SIZE 1024
#define IDS_SIZE 900

#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259

#define CR_SUCCESS 0x00
#define CR_NO_SUCH_DEVNODE 0x0D
#define DN_STARTED 0x00000008
#define DN_HAS_PROBLEM 0x00000400
#define CM_PROB_FAILED_START 0x0A
#define CM_PROB_DISABLED 0x16

#define SPDRP_HARDWAREID 1
#define DICS_ENABLE 1
#define DICS_DISABLE 2

enum status { STARTED, PROBLEM, DISABLED, REMOVED, UNKNOWN };
static const char *status_names[] = { "started", "problem", "disabled", "removed" };

typedef struct
{
    unsigned int cbSize;
    unsigned char classGuid[16];
    unsigned int devInst;
    void *reserved;
} SP_DEVINFO_DATA;

typedef struct
{
    unsigned int cbSize;
    unsigned int InstallFunction;
    unsigned int StateChange;
    unsigned int Scope;
    unsigned int HwProfile;
} SP_PROPCHANGE_PARAMS;

/* A device information set: the state change kept for each devInst. */
typedef struct
{
    unsigned int state_change[MAX_LINES + 1];
} DEVICE_SET;

struct table
{
    int fd;
    int lines;
    int changed;
    char text[MAX_LINES][LINE_SIZE];
};

static int is_device(const char *line)
{
    while (*line == ' ' || *line == '\t')
        line++;
    return *line && *line != '#' && *line != '\n';
}

static struct table *open_table(void)
{
    char path[4096];
    struct table *t = calloc(1, sizeof *t);
    FILE *f;

    snprintf(path, sizeof path, "%s/devices.txt", getenv("STUB_DIR") ? getenv("STUB_DIR") : ".");
    t->fd = open(path, O_RDWR | O_CREAT, 0644);
    flock(t->fd, LOCK_EX);
    f = fdopen(dup(t->fd), "r");
    while (t->lines < MAX_LINES && fgets(t->text[t->lines], LINE_SIZE, f))
        t->lines++;
    fclose(f);
    return t;
}

static void close_table(struct table *t)
{
    int i;

    if (t->changed)
    {
        ftruncate(t->fd, 0);
        lseek(t->fd, 0, SEEK_SET);
        for (i = 0; i < t->lines; i++)
            write(t->fd, t->text[i], strlen(t->text[i]));
    }
    close(t->fd);
    free(t);
}

/* The line of device number index (0-based, file order), or -1. */
static int device_line(struct table *t, unsigned int index)
{
    int i;

    for (i = 0; i < t->lines; i++)
        if (is_device(t->text[i]) && index-- == 0)
            return i;
    return -1;
}

/* The line of devInst, or -1 for the root and unknown numbers. */
static int devinst_line(struct table *t, unsigned int devinst)
{
    if (devinst < 1 || devinst > (unsigned int)t->lines || !is_device(t->text[devinst - 1]))
        return -1;
    return devinst - 1;
}

/* Splits a device line into its class, status and IDs. */
static enum status parse(const char *line, char *cls, char *ids)
{
    char status[32];
    int i;

    ids[0] = 0;
    if (sscanf(line, "%63s %31s %899s", cls, status, ids) < 2)
        return UNKNOWN;
    for (i = STARTED; i <= REMOVED; i++)
        if (!strcmp(status, status_names[i]))
            return i;
    return UNKNOWN;
}

/* Appends one line to the journal, $STUB_DIR/devices.log. */
static void journal(const char *action, int i, const char *ids)
{
    char path[4096];
    FILE *log;

    snprintf(path, sizeof path, "%s/devices.log", getenv("STUB_DIR") ? getenv("STUB_DIR") : ".");
    log = fopen(path, "a");
    if (i >= 0)
        fprintf(log, "%s %d %.*s\n", action, i + 1, (int)strcspn(ids, ";"), ids);
    else
        fprintf(log, "%s\n", action);
    fclose(log);
}

/* Sets the status of the device on line i, and journals action unless it is NULL. */
static void set_status(struct table *t, int i, enum status status, const char *action)
{
    char cls[64], ids[IDS_SIZE];

    parse(t->text[i], cls, ids);
    snprintf(t->text[i], LINE_SIZE, "%s %s %s\n", cls, status_names[status], ids);
    t->changed = 1;
    if (action)
        journal(action, i, ids);
}

static int parse_guid(const char *text, unsigned char *guid)
{
    unsigned int d1, d2, d3, b[8];
    int i;

    if (*text == '{')
        text++;
    if (sscanf(text, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d1, &d2, &d3,
               &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) != 11)
        return 0;
    memcpy(guid, &d1, 4);
    guid[4] = d2;
    guid[5] = d2 >> 8;
    guid[6] = d3;
    guid[7] = d3 >> 8;
    for (i = 0; i < 8; i++)
        guid[8 + i] = b[i];
    return 1;
}

void *SetupDiGetClassDevsW(const void *class_guid, const unsigned short *enumerator, void *parent,
                           unsigned int flags)
{
    void *set = calloc(1, sizeof(DEVICE_SET));

    errno = 0;
    return set;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    free(set);
    errno = 0;
    return 1;
}

int SetupDiEnumDeviceInfo(void *set, unsigned int index, SP_DEVINFO_DATA *data)
{
    struct table *t = open_table();
    int i = device_line(t, index);
    char cls[64], ids[IDS_SIZE];

    if (i >= 0)
    {
        parse(t->text[i], cls, ids);
        memset(data, 0, sizeof *data);
        data->cbSize = sizeof *data;
        parse_guid(cls, data->classGuid);
        data->devInst = i + 1;
    }
    close_table(t);
    errno = i >= 0 ? 0 : ERROR_NO_MORE_ITEMS;
    return i >= 0;
}

int SetupDiGetDeviceRegistryPropertyW(void *set, SP_DEVINFO_DATA *data, unsigned int property,
                                      unsigned int *reg_type, unsigned char *buffer,
                                      unsigned int buffer_size, unsigned int *required_size)
{
    struct table *t = open_table();
    int i = devinst_line(t, data->devInst), error = 0;
    unsigned int n = 0, size;
    char cls[64], ids[IDS_SIZE];

    ids[0] = 0;
    if (i >= 0)
        parse(t->text[i], cls, ids);
    close_table(t);
    if (property != SPDRP_HARDWAREID || !ids[0] || !strcmp(ids, "-"))
    {
        errno = ERROR_INVALID_DATA;
        return 0;
    }
    /* REG_MULTI_SZ in UTF-16: each ID ends in a 0, and one more 0 ends the list. */
    size = (strlen(ids) + 2) * 2;
    *reg_type = 7;
    if (required_size)
        *required_size = size;
    if (size > buffer_size)
        error = ERROR_INSUFFICIENT_BUFFER;
    else
    {
        for (n = 0; ids[n]; n++)
        {
            buffer[2 * n] = ids[n] == ';' ? 0 : ids[n];
            buffer[2 * n + 1] = 0;
        }
        memset(buffer + 2 * n, 0, 4);
    }
    errno = error;
    return !error;
}

int SetupDiSetClassInstallParams(DEVICE_SET *set, SP_DEVINFO_DATA *data, SP_PROPCHANGE_PARAMS *params,
                                 unsigned int size)
{
    if (data->devInst > MAX_LINES)
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    set->state_change[data->devInst] = params->StateChange;
    errno = 0;
    return 1;
}

int SetupDiChangeState(DEVICE_SET *set, SP_DEVINFO_DATA *data)
{
    struct table *t = open_table();
    int i = devinst_line(t, data->devInst);
    unsigned int change = i >= 0 ? set->state_change[data->devInst] : 0;

    if (change == DICS_ENABLE)
        set_status(t, i, STARTED, "enable");
    else if (change == DICS_DISABLE)
        set_status(t, i, DISABLED, "disable");
    close_table(t);
    errno = change == DICS_ENABLE || change == DICS_DISABLE ? 0 : ERROR_INVALID_PARAMETER;
    return !errno;
}

int SetupDiRemoveDevice(void *set, SP_DEVINFO_DATA *data)
{
    struct table *t = open_table();
    int i = devinst_line(t, data->devInst);

    if (i >= 0)
        set_status(t, i, REMOVED, "remove");
    close_table(t);
    errno = i >= 0 ? 0 : ERROR_INVALID_PARAMETER;
    return i >= 0;
}

int CM_Get_DevNode_Status(int *status, int *problem, unsigned int devinst, int flags)
{
    struct table *t = open_table();
    int i = devinst_line(t, devinst), result = CR_SUCCESS;
    char cls[64], ids[IDS_SIZE];
    enum status state = i >= 0 ? parse(t->text[i], cls, ids) : UNKNOWN;

    close_table(t);
    if (state == STARTED)
    {
        *status = DN_STARTED;
        *problem = 0;
    }
    else if (state == PROBLEM || state == DISABLED)
    {
        *status = DN_HAS_PROBLEM;
        *problem = state == PROBLEM ? CM_PROB_FAILED_START : CM_PROB_DISABLED;
    }
    else
        result = CR_NO_SUCH_DEVNODE;
    errno = 0;
    return result;
}

/* Disables or enables a device node that is there. */
static unsigned int change_devnode(unsigned int devinst, enum status status, const char *action)
{
    struct table *t = open_table();
    int i = devinst_line(t, devinst);
    char cls[64], ids[IDS_SIZE];
    unsigned int result = CR_NO_SUCH_DEVNODE;

    if (i >= 0 && parse(t->text[i], cls, ids) != REMOVED)
    {
        set_status(t, i, status, action);
        result = CR_SUCCESS;
    }
    close_table(t);
    errno = 0;
    return result;
}

unsigned int CM_Disable_DevNode(unsigned int devinst, unsigned int flags)
{
    return change_devnode(devinst, DISABLED, "disable");
}

unsigned int CM_Enable_DevNode(unsigned int devinst, unsigned int flags)
{
    return change_devnode(devinst, STARTED, "enable");
}

unsigned int CM_Locate_DevNode(unsigned int *devinst, const char *device_id, unsigned int flags)
{
    errno = 0;
    if (device_id)
        return CR_NO_SUCH_DEVNODE;
    *devinst = 0;
    return CR_SUCCESS;
}

/* Re-enumerating brings removed devices back, started. */
unsigned int CM_Reenumerate_DevNode(unsigned int devinst, unsigned int flags)
{
    struct table *t = open_table();
    char cls[64], ids[IDS_SIZE];
    int i;

    for (i = 0; i < t->lines; i++)
        if (is_device(t->text[i]) && parse(t->text[i], cls, ids) == REMOVED)
            set_status(t, i, STARTED, NULL);
    journal("rescan", -1, NULL);
    close_table(t);
    errno = 0;
    return CR_SUCCESS;
}
