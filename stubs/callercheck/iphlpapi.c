/*
 * Заміна двох викликів Windows, якими користується CallerCheck, для Linux (Mono):
 *   GetExtendedTcpTable (iphlpapi.dll)  — таблиця TCP-зʼєднань IPv4 з PID власника, з /proc/net/tcp;
 *   ProcessIdToSessionId (kernel32.dll) — «сеанс» процесу: 0 для користувача агента, uid+1 для інших.
 * Mono знаходить бібліотеку як libiphlpapi.so поруч з exe; kernel32.dll — через LD_PRELOAD.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <arpa/inet.h>

#define AF_INET_WIN 2
#define TCP_TABLE_OWNER_PID_CONNECTIONS 4
#define NO_ERROR 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_SUPPORTED 50

typedef struct { uint32_t state, localAddr, localPort, remoteAddr, remotePort, owningPid; } row_t;

/* Стани Linux (include/net/tcp_states.h) → MIB_TCP_STATE Windows. */
static const uint32_t states[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

/* Рядок таблиці з inode його сокета, за яким шукається власник. */
typedef struct { row_t row; unsigned long inode; } entry_t;

/* PID власників: один обхід посилань socket:[inode] у /proc/<pid>/fd; перший знайдений процес — власник. */
static void owners(entry_t *e, size_t count)
{
    char path[600], link[64];
    DIR *proc = opendir("/proc");
    struct dirent *p, *f;
    unsigned long inode;
    if (!proc) return;
    while ((p = readdir(proc))) {
        if (p->d_name[0] < '0' || p->d_name[0] > '9') continue;
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
        DIR *fds = opendir(path);
        if (!fds) continue;
        while ((f = readdir(fds))) {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, f->d_name);
            ssize_t n = readlink(path, link, sizeof link - 1);
            if (n <= 0) continue;
            link[n] = 0;
            if (sscanf(link, "socket:[%lu]", &inode) != 1 || !inode) continue;
            for (size_t i = 0; i < count; i++)
                if (e[i].inode == inode && !e[i].row.owningPid) e[i].row.owningPid = (uint32_t)atol(p->d_name);
        }
        closedir(fds);
    }
    closedir(proc);
}

uint32_t GetExtendedTcpTable(void *table, uint32_t *size, int order, uint32_t af, int cls, uint32_t reserved)
{
    (void)order; (void)reserved;
    if (!size) return ERROR_INVALID_PARAMETER;
    if (af != AF_INET_WIN || cls != TCP_TABLE_OWNER_PID_CONNECTIONS) return ERROR_NOT_SUPPORTED;
    FILE *f = fopen("/proc/net/tcp", "r");
    if (!f) return ERROR_NOT_SUPPORTED;
    entry_t *rows = NULL;
    size_t count = 0, cap = 0;
    char line[512];
    if (!fgets(line, sizeof line, f)) line[0] = 0; /* рядок заголовка */
    while (fgets(line, sizeof line, f)) {
        unsigned int la, lp, ra, rp, st;
        unsigned long inode;
        if (sscanf(line, " %*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*u %*d %lu", &la, &lp, &ra, &rp, &st, &inode) != 6) continue;
        if (st == 10) continue; /* LISTEN — не зʼєднання */
        if (count == cap) {
            cap = cap ? cap * 2 : 64;
            entry_t *more = realloc(rows, cap * sizeof *rows);
            if (!more) { free(rows); fclose(f); return ERROR_NOT_SUPPORTED; }
            rows = more;
        }
        /* Адреси в /proc — уже в порядку мережі, порти — у порядку хоста; Windows дає обидва мережевими. */
        entry_t r = { { st < 12 ? states[st] : 0, la, htons((uint16_t)lp), ra, htons((uint16_t)rp), 0 }, inode };
        rows[count++] = r;
    }
    fclose(f);
    uint32_t need = (uint32_t)(4 + count * sizeof(row_t));
    if (!table || *size < need) { *size = need; free(rows); return ERROR_INSUFFICIENT_BUFFER; }
    owners(rows, count);
    *(uint32_t *)table = (uint32_t)count;
    for (size_t i = 0; i < count; i++) memcpy((char *)table + 4 + i * sizeof(row_t), &rows[i].row, sizeof(row_t));
    *size = need;
    free(rows);
    return NO_ERROR;
}

int ProcessIdToSessionId(uint32_t pid, uint32_t *session)
{
    char path[64];
    struct stat st;
    snprintf(path, sizeof path, "/proc/%u", pid);
    if (!session || stat(path, &st) != 0) return 0;
    *session = st.st_uid == getuid() ? 0 : st.st_uid + 1;
    return 1;
}
