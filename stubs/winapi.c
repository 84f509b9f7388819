/*
 * Stand-in for the Windows APIs that ProcessHost calls (iphlpapi.dll: GetExtendedTcpTable;
 * kernel32.dll: OpenProcess, QueryFullProcessImageName, GetProcessTimes, WaitForSingleObject,
 * CloseHandle), built as libwinapi.so and mapped in by ProcessHost.exe.config. It does the real
 * work on Linux from /proc: listening IPv4 sockets from /proc/net/tcp, their owners through
 * /proc/<pid>/fd, paths and start times from /proc/<pid>/exe and /proc/<pid>/stat.
 */
#include <dirent.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { uint32_t state, local_address, local_port, remote_address, remote_port, pid; } row_t;
typedef struct { uint32_t low, high; } filetime_t;
typedef struct { uint32_t pid; unsigned long long start; } handle_t;

/* Reads state and start time (clock ticks since boot) and CPU times from /proc/<pid>/stat. */
static int read_stat(uint32_t pid, char *state, unsigned long long *start,
                     unsigned long long *user, unsigned long long *kernel) {
    char path[64], line[1024];
    snprintf(path, sizeof path, "/proc/%u/stat", pid);
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    char *end = fgets(line, sizeof line, file) ? strrchr(line, ')') : NULL;
    fclose(file);
    /* After the command name: state, then fields 4..22 of which 14, 15 and 22 are wanted. */
    return end && sscanf(end + 2, "%c %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %llu %llu"
                         " %*s %*s %*s %*s %*s %*s %llu", state, user, kernel, start) == 4;
}

uint32_t GetExtendedTcpTable(void *table, uint32_t *size, int order, uint32_t family,
                             uint32_t table_class, uint32_t reserved) {
    if (family != 2 || table_class != 3) return 87; /* ERROR_INVALID_PARAMETER */
    FILE *file = fopen("/proc/net/tcp", "r");
    if (!file) return 1; /* ERROR_INVALID_FUNCTION */
    char line[512];
    row_t *rows = NULL;
    unsigned long *inodes = NULL;
    uint32_t count = 0;
    unsigned address, port, state;
    unsigned long inode;
    fgets(line, sizeof line, file);
    while (fgets(line, sizeof line, file)) {
        if (sscanf(line, " %*d: %x:%x %*x:%*x %x %*s %*s %*s %*s %*s %lu",
                   &address, &port, &state, &inode) != 4 || state != 0x0A) continue;
        rows = realloc(rows, (count + 1) * sizeof *rows);
        inodes = realloc(inodes, (count + 1) * sizeof *inodes);
        rows[count] = (row_t){ 2, address, (port & 0xFF) << 8 | port >> 8, 0, 0, 0 };
        inodes[count++] = inode;
    }
    fclose(file);

    DIR *processes = opendir("/proc");
    struct dirent *process, *descriptor;
    while (count && processes && (process = readdir(processes))) {
        uint32_t pid = (uint32_t)strtoul(process->d_name, NULL, 10);
        char path[300], link[64];
        snprintf(path, sizeof path, "/proc/%s/fd", process->d_name);
        DIR *fds = pid ? opendir(path) : NULL;
        while (fds && (descriptor = readdir(fds))) {
            snprintf(path, sizeof path, "/proc/%u/fd/%s", pid, descriptor->d_name);
            ssize_t length = readlink(path, link, sizeof link - 1);
            if (length <= 0) continue;
            link[length] = 0;
            if (sscanf(link, "socket:[%lu]", &inode) != 1) continue;
            for (uint32_t index = 0; index < count; index++)
                if (inodes[index] == inode && !rows[index].pid) rows[index].pid = pid;
        }
        if (fds) closedir(fds);
    }
    if (processes) closedir(processes);

    uint32_t needed = 4 + count * (uint32_t)sizeof(row_t), status = 0;
    if (!table || *size < needed) {
        status = 122; /* ERROR_INSUFFICIENT_BUFFER */
    } else {
        memcpy(table, &count, 4);
        memcpy((char *)table + 4, rows, count * sizeof(row_t));
    }
    *size = needed;
    free(rows);
    free(inodes);
    return status;
}

void *OpenProcess(uint32_t access, int inherit, uint32_t pid) {
    handle_t *handle = malloc(sizeof *handle);
    char state;
    unsigned long long user, kernel;
    if (handle && read_stat(pid, &state, &handle->start, &user, &kernel)) {
        handle->pid = pid;
        return handle;
    }
    free(handle);
    return NULL;
}

int QueryFullProcessImageName(handle_t *handle, uint32_t flags, char *name, uint32_t *size) {
    char path[64], image[4096];
    snprintf(path, sizeof path, "/proc/%u/exe", handle->pid);
    ssize_t length = readlink(path, image, sizeof image);
    if (length <= 0 || length == sizeof image) return 0;
    iconv_t convert = iconv_open("UTF-16LE", "UTF-8");
    char *in = image, *out = name;
    size_t left_in = (size_t)length, left_out = (*size - 1) * 2;
    size_t done = iconv(convert, &in, &left_in, &out, &left_out);
    iconv_close(convert);
    if (done == (size_t)-1) return 0;
    out[0] = out[1] = 0;
    *size = (uint32_t)((out - name) / 2);
    return 1;
}

/* Creation time as a FILETIME: 100 ns units since 1601, from the boot time and the start tick. */
int GetProcessTimes(handle_t *handle, filetime_t *created, filetime_t *exited,
                    filetime_t *kernel, filetime_t *user) {
    char state, line[256];
    unsigned long long start, user_ticks, kernel_ticks, boot = 0, ticks = sysconf(_SC_CLK_TCK);
    FILE *file = fopen("/proc/stat", "r");
    while (file && fgets(line, sizeof line, file) && sscanf(line, "btime %llu", &boot) != 1) {}
    if (file) fclose(file);
    if (!boot || !read_stat(handle->pid, &state, &start, &user_ticks, &kernel_ticks)) return 0;
    unsigned long long times[4] = {
        (boot + 11644473600ULL) * 10000000ULL + start * (10000000ULL / ticks), 0,
        kernel_ticks * (10000000ULL / ticks), user_ticks * (10000000ULL / ticks) };
    filetime_t *targets[4] = { created, exited, kernel, user };
    for (int index = 0; index < 4; index++)
        *targets[index] = (filetime_t){ (uint32_t)times[index], (uint32_t)(times[index] >> 32) };
    return 1;
}

/* Only a zero timeout is served: 0x102 (WAIT_TIMEOUT) while the same process runs, else 0. */
uint32_t WaitForSingleObject(handle_t *handle, uint32_t milliseconds) {
    char state;
    unsigned long long start, user, kernel;
    return read_stat(handle->pid, &state, &start, &user, &kernel) && start == handle->start
        && state != 'Z' && state != 'X' ? 0x102 : 0;
}

int CloseHandle(handle_t *handle) {
    free(handle);
    return 1;
}
