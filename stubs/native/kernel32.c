/*
 * Stand-in for kernel32.dll, the Windows core system library. The mod calls VirtualQuery to
 * learn whether an address is committed, readable memory before it reads it (SafeMemory,
 * NativeReadScope); here the answer comes from the process's own /proc/self/maps. The other
 * kernel32 functions the mod imports are called inside try/catch or not at all, so they are
 * not exported.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

/* MEMORY_BASIC_INFORMATION as Windows x64 lays it out (48 bytes). */
typedef struct {
    uint64_t BaseAddress;
    uint64_t AllocationBase;
    uint32_t AllocationProtect;
    uint16_t PartitionId;
    uint64_t RegionSize;
    uint32_t State;
    uint32_t Protect;
    uint32_t Type;
} MEMORY_BASIC_INFORMATION;

#define PAGE_NOACCESS 0x01u
#define PAGE_READONLY 0x02u
#define PAGE_READWRITE 0x04u
#define PAGE_EXECUTE 0x10u
#define PAGE_EXECUTE_READ 0x20u
#define PAGE_EXECUTE_READWRITE 0x40u
#define MEM_COMMIT 0x1000u
#define MEM_FREE 0x10000u
#define MEM_PRIVATE 0x20000u
#define MEM_MAPPED 0x40000u
#define MEM_IMAGE 0x1000000u

/* Maps an rwx permission string to the Windows page protection with the same access. */
static uint32_t protect_from_perms(const char *perms)
{
    int r = perms[0] == 'r', w = perms[1] == 'w', x = perms[2] == 'x';
    if (x)
        return w ? PAGE_EXECUTE_READWRITE : r ? PAGE_EXECUTE_READ : PAGE_EXECUTE;
    return w ? PAGE_READWRITE : r ? PAGE_READONLY : PAGE_NOACCESS;
}

size_t VirtualQuery(const void *address, MEMORY_BASIC_INFORMATION *info, size_t length)
{
    if (info == NULL || length < sizeof(MEMORY_BASIC_INFORMATION)) {
        errno = EINVAL;
        return 0;
    }

    FILE *maps = fopen("/proc/self/maps", "r");
    if (maps == NULL)
        return 0;

    uint64_t addr = (uint64_t)(uintptr_t)address;
    uint64_t page = (uint64_t)sysconf(_SC_PAGESIZE);
    uint64_t base = addr & ~(page - 1);
    uint64_t start, end, inode;
    char perms[5];
    int found = 0;

    /* Each line: start-end perms offset dev inode [path]; the path is skipped whatever its length. */
    while (fscanf(maps, "%lx-%lx %4s %*s %*s %lu%*[^\n]", &start, &end, perms, &inode) == 4) {
        if (addr < start) {
            /* A gap before this mapping: free, up to where the mapping begins. */
            memset(info, 0, sizeof *info);
            info->BaseAddress = base;
            info->RegionSize = start - base;
            info->State = MEM_FREE;
            info->Protect = PAGE_NOACCESS;
            found = 1;
            break;
        }
        if (addr < end) {
            memset(info, 0, sizeof *info);
            info->BaseAddress = base;
            info->AllocationBase = start;
            info->AllocationProtect = protect_from_perms(perms);
            info->RegionSize = end - base;
            info->State = MEM_COMMIT;
            info->Protect = info->AllocationProtect;
            /* Private file mappings are loaded modules; shared ones are mapped files. */
            info->Type = inode == 0 ? MEM_PRIVATE : perms[3] == 'p' ? MEM_IMAGE : MEM_MAPPED;
            found = 1;
            break;
        }
    }
    fclose(maps);

    /* Above the last mapping lies the top of the address space, which VirtualQuery refuses. */
    if (!found) {
        errno = EINVAL;
        return 0;
    }
    return sizeof(MEMORY_BASIC_INFORMATION);
}
