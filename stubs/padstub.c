/*
 * Stand-in for the pads and for the Windows DLLs that reach them (xinput1_4, hid, setupapi and
 * kernel32), so that PadCaptureReader runs unchanged on Linux. It is no driver: it plays pads
 * from the text files in the folder named by PAD_STUB_DIR (see the README).
 * xinputN.txt: one XInput pad a file, each line buttons, left trigger, right trigger, LX, LY, RX, RY.
 * Any other *.txt: one HID pad a file, each line one input report as hex bytes.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define ERROR_DEVICE_NOT_CONNECTED 1167
#define MAX_HANDLES 65536

struct xinput_state {
    uint32_t packet;
    uint16_t buttons;
    uint8_t left_trigger;
    uint8_t right_trigger;
    int16_t lx;
    int16_t ly;
    int16_t rx;
    int16_t ry;
};

struct guid {
    uint32_t data1;
    uint16_t data2;
    uint16_t data3;
    uint8_t data4[8];
};

struct hid_attributes {
    int32_t size;
    uint16_t vendor;
    uint16_t product;
    uint16_t version;
};

struct interface_data {
    int32_t size;
    struct guid class_guid;
    int32_t flags;
    intptr_t reserved;
};

struct device_set {
    int count;
    char **paths;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cancel_changed = PTHREAD_COND_INITIALIZER;
static unsigned char cancelled[MAX_HANDLES];
static char xinput_folder[PATH_MAX];
static int xinput_line[4];

int XInputGetState(int index, struct xinput_state *state) {
    const char *folder = getenv("PAD_STUB_DIR");
    if (folder == NULL || index < 0 || index > 3) {
        return ERROR_DEVICE_NOT_CONNECTED;
    }
    char path[PATH_MAX];
    snprintf(path, sizeof path, "%s/xinput%d.txt", folder, index);
    FILE *file = fopen(path, "r");
    if (file == NULL) {
        return ERROR_DEVICE_NOT_CONNECTED;
    }
    pthread_mutex_lock(&lock);
    /* A new folder starts every pad from its first line. */
    if (strcmp(folder, xinput_folder) != 0) {
        snprintf(xinput_folder, sizeof xinput_folder, "%s", folder);
        memset(xinput_line, 0, sizeof xinput_line);
    }
    /* Reads up to this pad's next line; past the end the last line stays. */
    long values[7] = { 0 };
    char line[256];
    int count = 0;
    while (count <= xinput_line[index] && fgets(line, sizeof line, file) != NULL) {
        sscanf(line, "%li %li %li %li %li %li %li", &values[0], &values[1], &values[2], &values[3],
               &values[4], &values[5], &values[6]);
        count++;
    }
    if (count > xinput_line[index]) {
        xinput_line[index]++;
    }
    pthread_mutex_unlock(&lock);
    fclose(file);
    if (count == 0) {
        return ERROR_DEVICE_NOT_CONNECTED;
    }
    state->packet = (uint32_t)count;
    state->buttons = (uint16_t)values[0];
    state->left_trigger = (uint8_t)values[1];
    state->right_trigger = (uint8_t)values[2];
    state->lx = (int16_t)values[3];
    state->ly = (int16_t)values[4];
    state->rx = (int16_t)values[5];
    state->ry = (int16_t)values[6];
    return 0;
}

void HidD_GetHidGuid(struct guid *guid) {
    struct guid hid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
    *guid = hid;
}

/* The path of the pad file behind a handle, which is the file's own descriptor. */
static int handle_path(intptr_t handle, char *path, size_t size) {
    char link[64];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)handle);
    ssize_t length = readlink(link, path, size - 1);
    if (length < 0) {
        return 0;
    }
    path[length] = '\0';
    return 1;
}

int HidD_GetAttributes(intptr_t device, struct hid_attributes *attributes) {
    char path[PATH_MAX];
    if (!handle_path(device, path, sizeof path)) {
        return 0;
    }
    /* The ids stand in the file name as in a Windows HID path: vid_057e, pid_2009. */
    const char *name = strrchr(path, '/') + 1;
    const char *vendor = strcasestr(name, "vid_");
    const char *product = strcasestr(name, "pid_");
    attributes->vendor = vendor != NULL ? (uint16_t)strtoul(vendor + 4, NULL, 16) : 0;
    attributes->product = product != NULL ? (uint16_t)strtoul(product + 4, NULL, 16) : 0;
    attributes->version = 0;
    return 1;
}

int HidD_GetPreparsedData(intptr_t device, void **data) {
    *data = malloc(1);
    return *data != NULL;
}

int HidD_FreePreparsedData(void *data) {
    free(data);
    return 1;
}

int HidP_GetCaps(void *data, uint16_t *caps) {
    /* Usage, usage page, then the input and output report lengths. */
    caps[2] = 64;
    caps[3] = 64;
    return 0x00110000;
}

static int is_pad_file(const struct dirent *entry) {
    const char *name = entry->d_name;
    size_t length = strlen(name);
    if (length < 5 || strcmp(name + length - 4, ".txt") != 0) {
        return 0;
    }
    return !(length == 11 && strncmp(name, "xinput", 6) == 0 && name[6] >= '0' && name[6] <= '3');
}

void *SetupDiGetClassDevsW(struct guid *guid, void *enumerator, void *parent, int flags) {
    const char *folder = getenv("PAD_STUB_DIR");
    struct dirent **entries;
    int count = folder != NULL ? scandir(folder, &entries, is_pad_file, alphasort) : -1;
    if (count < 0) {
        return (void *)-1;
    }
    struct device_set *set = malloc(sizeof *set);
    set->count = count;
    set->paths = malloc(sizeof(char *) * (count > 0 ? count : 1));
    for (int index = 0; index < count; index++) {
        set->paths[index] = malloc(strlen(folder) + strlen(entries[index]->d_name) + 2);
        sprintf(set->paths[index], "%s/%s", folder, entries[index]->d_name);
        free(entries[index]);
    }
    free(entries);
    return set;
}

int SetupDiEnumDeviceInterfaces(struct device_set *set, void *info, struct guid *guid, int index,
                                struct interface_data *data) {
    if (index < 0 || index >= set->count) {
        return 0;
    }
    data->class_guid = *guid;
    data->flags = 1;
    data->reserved = index;
    return 1;
}

int SetupDiGetDeviceInterfaceDetailW(struct device_set *set, struct interface_data *data, uint8_t *detail,
                                     int size, int *required, void *info) {
    const char *path = set->paths[data->reserved];
    size_t length = strlen(path);
    /* A 4-byte cbSize, then the path as UTF-16 with its terminator. */
    *required = (int)(4 + (length + 1) * 2);
    if (detail == NULL || size < *required) {
        return 0;
    }
    /* Each byte of the path becomes one UTF-16 unit, and CreateFileW turns it back. */
    uint16_t *text = (uint16_t *)(detail + 4);
    for (size_t index = 0; index <= length; index++) {
        text[index] = (unsigned char)path[index];
    }
    return 1;
}

int SetupDiDestroyDeviceInfoList(struct device_set *set) {
    for (int index = 0; index < set->count; index++) {
        free(set->paths[index]);
    }
    free(set->paths);
    free(set);
    return 1;
}

intptr_t CreateFileW(const uint16_t *path, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, uint32_t flags, void *template_file) {
    char name[PATH_MAX];
    size_t length = 0;
    while (path[length] != 0 && length < sizeof name - 1) {
        name[length] = (char)path[length];
        length++;
    }
    name[length] = '\0';
    int file = open(name, O_RDONLY);
    if (file < 0 || file >= MAX_HANDLES) {
        if (file >= 0) {
            close(file);
        }
        return -1;
    }
    pthread_mutex_lock(&lock);
    cancelled[file] = 0;
    pthread_mutex_unlock(&lock);
    return file;
}

/* Reads one line of the pad file; -1 at its end. */
static int read_line(int file, char *line, int size) {
    int length = 0;
    char next;
    ssize_t got;
    while ((got = read(file, &next, 1)) == 1 && next != '\n') {
        if (length < size - 1) {
            line[length++] = next;
        }
    }
    line[length] = '\0';
    return got != 1 && length == 0 ? -1 : length;
}

int ReadFile(intptr_t handle, uint8_t *buffer, int size, int *read_count, void *overlapped) {
    int file = (int)handle;
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_nsec += 15000000;
    if (until.tv_nsec >= 1000000000) {
        until.tv_sec++;
        until.tv_nsec -= 1000000000;
    }
    char line[4096];
    int length = read_line(file, line, sizeof line);
    /* One report interval for the next line; after the last line, until the read is cancelled. */
    pthread_mutex_lock(&lock);
    int waited = 0;
    while (!cancelled[file] && waited != ETIMEDOUT) {
        waited = length < 0 ? pthread_cond_wait(&cancel_changed, &lock)
                            : pthread_cond_timedwait(&cancel_changed, &lock, &until);
    }
    int stop = cancelled[file];
    pthread_mutex_unlock(&lock);
    if (stop) {
        return 0;
    }
    int count = 0;
    char *next = line;
    char *end;
    for (unsigned long value = strtoul(next, &end, 16); end != next && count < size;
         value = strtoul(next, &end, 16)) {
        buffer[count++] = (uint8_t)value;
        next = end;
    }
    *read_count = count;
    return 1;
}

int WriteFile(intptr_t handle, const uint8_t *buffer, int size, int *written, void *overlapped) {
    char path[PATH_MAX + 8];
    if (!handle_path(handle, path, PATH_MAX)) {
        return 0;
    }
    /* Each command goes as one hex line to the pad file's name plus .written. */
    strcat(path, ".written");
    FILE *file = fopen(path, "a");
    if (file == NULL) {
        return 0;
    }
    for (int index = 0; index < size; index++) {
        fprintf(file, index == 0 ? "%02x" : " %02x", buffer[index]);
    }
    fputc('\n', file);
    fclose(file);
    *written = size;
    return 1;
}

int CancelIoEx(intptr_t handle, void *overlapped) {
    if (handle < 0 || handle >= MAX_HANDLES) {
        return 0;
    }
    pthread_mutex_lock(&lock);
    cancelled[handle] = 1;
    pthread_cond_broadcast(&cancel_changed);
    pthread_mutex_unlock(&lock);
    return 1;
}
