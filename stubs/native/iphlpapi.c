/* Stand-in for Windows' iphlpapi.dll: GetExtendedTcpTable for AF_INET and TCP_TABLE_OWNER_PID_ALL,
   read from Linux's /proc/net/tcp, each socket's owner found by its inode under /proc/<pid>/fd. */
#include <arpa/inet.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define TCP_TABLE_OWNER_PID_ALL 5

typedef struct
{
    unsigned int state, localAddr, localPort, remoteAddr, remotePort, owningPid;
} tcp_row;

/* Linux's states, ESTABLISHED (1) to CLOSING (11), as MIB_TCP_STATE numbers. */
static const unsigned int k_States[] = {1, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9};

static void find_owners(tcp_row *rows, const unsigned long *inodes, int count)
{
    DIR *proc = opendir("/proc");
    struct dirent *process;
    while (proc && (process = readdir(proc)))
    {
        int pid = atoi(process->d_name);
        char path[300], link[64];
        if (pid <= 0)
            continue;
        snprintf(path, sizeof path, "/proc/%d/fd", pid);
        DIR *fds = opendir(path);
        struct dirent *fd;
        while (fds && (fd = readdir(fds)))
        {
            unsigned long inode;
            snprintf(path, sizeof path, "/proc/%d/fd/%s", pid, fd->d_name);
            ssize_t length = readlink(path, link, sizeof link - 1);
            if (length <= 0)
                continue;
            link[length] = 0;
            if (sscanf(link, "socket:[%lu]", &inode) != 1 || inode == 0)
                continue;
            for (int i = 0; i < count; i++)
                if (inodes[i] == inode)
                    rows[i].owningPid = pid;
        }
        if (fds)
            closedir(fds);
    }
    if (proc)
        closedir(proc);
}

unsigned int GetExtendedTcpTable(void *table, int *size, int sort, int af, int tableClass, unsigned int reserved)
{
    if (af != AF_INET || tableClass != TCP_TABLE_OWNER_PID_ALL)
        return ERROR_INVALID_PARAMETER;
    FILE *file = fopen("/proc/net/tcp", "r");
    if (!file)
        return ERROR_NOT_SUPPORTED;

    tcp_row *rows = NULL;
    unsigned long *inodes = NULL;
    int count = 0, capacity = 0;
    char line[512];
    while (fgets(line, sizeof line, file))
    {
        unsigned int local, localPort, remote, remotePort, state;
        unsigned long inode;
        if (sscanf(line, " %*d: %X:%X %X:%X %X %*s %*s %*s %*s %*s %lu",
                   &local, &localPort, &remote, &remotePort, &state, &inode) != 6)
            continue;
        if (count == capacity)
        {
            capacity = capacity ? capacity * 2 : 64;
            rows = realloc(rows, capacity * sizeof *rows);
            inodes = realloc(inodes, capacity * sizeof *inodes);
        }
        tcp_row row = {state < 12 ? k_States[state] : 1, local, htons(localPort), remote, htons(remotePort), 0};
        rows[count] = row;
        inodes[count++] = inode;
    }
    fclose(file);

    /* Like the native table: the count, then at least one row's room. */
    int needed = sizeof(unsigned int) + (count ? count : 1) * sizeof(tcp_row);
    unsigned int result = 0;
    if (!table || *size < needed)
    {
        *size = needed;
        result = ERROR_INSUFFICIENT_BUFFER;
    }
    else
    {
        find_owners(rows, inodes, count);
        *(unsigned int *)table = count;
        memcpy((char *)table + sizeof(unsigned int), rows, count * sizeof(tcp_row));
    }
    free(rows);
    free(inodes);
    return result;
}
