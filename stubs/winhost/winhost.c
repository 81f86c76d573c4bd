/*
 * Stand-in for the Windows host's kernel32.dll and setupapi.dll, for running the disk layer on
 * Linux under Mono. It exports the calls that DiskUtility's Api declares, with their Windows
 * signatures and x64 struct layouts, over a machine folder named by AGENT_MACHINE: raw disk
 * images disk0.img, disk1.img, ... and machine.txt, whose lines are
 *     C: 0 2                      drive letter of partition 2 of disk 0
 *     windows C:                  drive that holds the Windows folder
 *     caption Microsoft Windows Server 2019 Datacenter
 * Partitions come from each image's MBR (with its extended chain) or GPT. Errors are Win32 codes
 * left in errno, which Mono hands to Marshal.GetLastWin32Error.
 * Built with -DVSSADMIN it is the vssadmin stand-in: "create shadow /For=<volume path>" copies the
 * volume to <machine>/shadows/N, "delete shadows /Shadow=<id> /Quiet" removes it.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;

#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define E_FILE_NOT_FOUND 2
#define E_INVALID_HANDLE 6
#define E_NO_MORE_FILES 18
#define E_INVALID_FUNCTION 1
#define E_INVALID_PARAMETER 87
#define E_INSUFFICIENT_BUFFER 122
#define E_MORE_DATA 234
#define E_NO_MORE_ITEMS 259
#define E_UNRECOGNIZED_VOLUME 1005
#define FAIL(code) do { errno = (code); return 0; } while (0)

static const char DISK_CLASS[] = "53f56307-b6bf-11d0-94f2-00a0c91efb8b";
static const uint8_t MSR_TYPE[16] = {0x16,0xe3,0xc9,0xe3,0x5c,0x0b,0xb8,0x4d,0x81,0x7d,0xf9,0x2d,0xf0,0x02,0x15,0xae};
static const uint8_t LDM_META[16] = {0xaa,0xc8,0x08,0x58,0x8f,0x7e,0xe0,0x42,0x85,0xd2,0xe1,0xe9,0x04,0x34,0xcf,0xb3};
static const uint8_t LDM_DATA[16] = {0xa0,0x60,0x9b,0xaf,0x31,0x14,0x62,0x4f,0xbc,0x68,0x33,0x11,0x71,0x4a,0x69,0xad};

typedef struct { int number, volume, boot; int64_t offset, length; uint8_t mbr_type, type[16], id[16]; char letter; } part_t;
typedef struct { char path[4096]; int64_t size; int gpt; uint32_t signature; uint8_t disk_id[16]; int n; part_t p[128]; } disk_t;

/* Mono closes a SafeFileHandle itself and first reads words at the start of the handle; they stay
 * zero so that it leaves these handles alone. Handles are never freed for the same reason. */
typedef struct { char mono_guard[64]; int kind, disk, index; char path[4096]; int64_t base, length, pos; } handle_t;
enum { H_DISK = 1, H_VOLUME, H_FIND, H_DEVINFO };

static disk_t disks[16];
static int ndisks;
static char windows_drive = 'C';
static char machine[4096];

static uint32_t le32(const uint8_t *b) { return b[0] | b[1] << 8 | b[2] << 16 | (uint32_t)b[3] << 24; }
static uint64_t le64(const uint8_t *b) { return le32(b) | (uint64_t)le32(b + 4) << 32; }
static void put32(uint8_t *b, uint32_t v) { memcpy(b, &v, 4); }
static void put64(uint8_t *b, uint64_t v) { memcpy(b, &v, 8); }

static int read_at(const char *path, int64_t at, void *buf, int64_t n)
{
    int fd = open(path, O_RDONLY);
    if (fd < 0) return -1;
    int64_t got = 0, r;
    while (got < n && (r = pread(fd, (char *)buf + got, n - got, at + got)) > 0) got += r;
    close(fd);
    return (int)(got == n ? 0 : -1);
}

static void add_part(disk_t *d, int number, int64_t offset, int64_t length)
{
    part_t *p = &d->p[d->n++];
    memset(p, 0, sizeof *p);
    p->number = number; p->offset = offset; p->length = length;
}

static void load_mbr(disk_t *d, const uint8_t *s)
{
    d->signature = le32(s + 440);
    int logical = 5;
    for (int i = 0; i < 4; i++) {
        const uint8_t *e = s + 446 + 16 * i;
        if (!e[4]) continue;
        add_part(d, i + 1, (int64_t)le32(e + 8) * 512, (int64_t)le32(e + 12) * 512);
        part_t *p = &d->p[d->n - 1];
        p->mbr_type = e[4]; p->boot = e[0] == 0x80;
        p->volume = e[4] != 0x05 && e[4] != 0x0f && e[4] != 0x85 && e[4] != 0x42;
        /* MBR volumes get a GUID made of the disk signature and the offset. */
        put32(p->id, d->signature); put64(p->id + 4, p->offset); memcpy(p->id + 12, "MBRV", 4);
        if (p->volume) continue;
        if (e[4] == 0x42) continue;
        int64_t ext = p->offset, ebr = ext;
        uint8_t b[512];
        while (d->n < 128 && read_at(d->path, ebr, b, 512) == 0 && b[510] == 0x55 && b[511] == 0xaa && b[446 + 4]) {
            add_part(d, logical++, ebr + (int64_t)le32(b + 446 + 8) * 512, (int64_t)le32(b + 446 + 12) * 512);
            part_t *l = &d->p[d->n - 1];
            l->mbr_type = b[446 + 4]; l->volume = l->mbr_type != 0x42;
            put32(l->id, d->signature); put64(l->id + 4, l->offset); memcpy(l->id + 12, "MBRV", 4);
            if (!b[462 + 4]) break;
            ebr = ext + (int64_t)le32(b + 462 + 8) * 512;
        }
    }
}

static void load_gpt(disk_t *d, const uint8_t *h)
{
    d->gpt = 1;
    memcpy(d->disk_id, h + 56, 16);
    int64_t lba = le64(h + 72);
    uint32_t count = le32(h + 80), size = le32(h + 84);
    uint8_t e[512];
    for (uint32_t i = 0; i < count && i < 128 && d->n < 128; i++) {
        if (read_at(d->path, lba * 512 + (int64_t)i * size, e, 128)) break;
        static const uint8_t zero[16];
        if (!memcmp(e, zero, 16)) continue;
        add_part(d, i + 1, le64(e + 32) * 512, (le64(e + 40) - le64(e + 32) + 1) * 512);
        part_t *p = &d->p[d->n - 1];
        memcpy(p->type, e, 16); memcpy(p->id, e + 16, 16);
        p->volume = memcmp(e, MSR_TYPE, 16) && memcmp(e, LDM_META, 16) && memcmp(e, LDM_DATA, 16);
    }
}

/* Reads the machine folder again on each call that needs it, so a new folder is picked up. */
static int load(void)
{
    const char *m = getenv("AGENT_MACHINE");
    if (!m) return -1;
    snprintf(machine, sizeof machine, "%s", m);
    ndisks = 0;
    for (int i = 0; i < 16; i++) {
        disk_t *d = &disks[ndisks];
        struct stat st;
        snprintf(d->path, sizeof d->path, "%s/disk%d.img", m, i);
        if (stat(d->path, &st)) break;
        d->size = st.st_size; d->n = 0; d->gpt = 0; d->signature = 0;
        uint8_t s[1024];
        if (read_at(d->path, 0, s, 1024)) break;
        if (!memcmp(s + 512, "EFI PART", 8)) load_gpt(d, s + 512); else load_mbr(d, s);
        ndisks++;
    }
    char path[4200], line[512];
    snprintf(path, sizeof path, "%s/machine.txt", m);
    FILE *f = fopen(path, "r");
    while (f && fgets(line, sizeof line, f)) {
        char letter; int disk, number;
        if (sscanf(line, "windows %c:", &letter) == 1) windows_drive = letter;
        else if (sscanf(line, "%c: %d %d", &letter, &disk, &number) == 3 && disk < ndisks)
            for (int i = 0; i < disks[disk].n; i++)
                if (disks[disk].p[i].number == number) disks[disk].p[i].letter = letter;
    }
    if (f) fclose(f);
    return 0;
}

static void guid_text(const uint8_t *g, char *out)
{
    sprintf(out, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", le32(g), g[4] | g[5] << 8, g[6] | g[7] << 8,
            g[8], g[9], g[10], g[11], g[12], g[13], g[14], g[15]);
}

static void to_utf8(const WCHAR *w, char *out, int n)
{
    int i = 0;
    for (; w && w[i] && i < n - 1; i++) out[i] = (char)w[i];
    out[i] = 0;
}

static int put_wide(WCHAR *out, int n, const char *s)
{
    int len = (int)strlen(s);
    if (!out || len + 1 > n) return -1;
    for (int i = 0; i <= len; i++) out[i] = (WCHAR)(unsigned char)s[i];
    return len;
}

/* Finds the volume whose \\?\Volume{guid} path starts the given text. */
static part_t *find_volume(const char *path, int *disk)
{
    if (strncasecmp(path, "\\\\?\\Volume{", 11) || load()) return NULL;
    for (int d = 0; d < ndisks; d++)
        for (int i = 0; i < disks[d].n; i++) {
            char g[40];
            guid_text(disks[d].p[i].id, g);
            if (disks[d].p[i].volume && !strncasecmp(path + 11, g, 36) && path[47] == '}') {
                if (disk) *disk = d;
                return &disks[d].p[i];
            }
        }
    return NULL;
}

static part_t *find_letter(char letter, int *disk)
{
    if (load()) return NULL;
    for (int d = 0; d < ndisks; d++)
        for (int i = 0; i < disks[d].n; i++)
            if (disks[d].p[i].volume && (disks[d].p[i].letter & ~0x20) == (letter & ~0x20)) { *disk = d; return &disks[d].p[i]; }
    return NULL;
}

static void volume_path(const part_t *p, char *out)
{
    char g[40];
    guid_text(p->id, g);
    sprintf(out, "\\\\?\\Volume{%s}\\", g);
}

static handle_t *new_handle(int kind)
{
    handle_t *h = calloc(1, sizeof *h);
    h->kind = kind;
    return h;
}

void *CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *sa, uint32_t disposition, uint32_t flags, void *tmpl)
{
    char path[4096];
    int disk, n;
    to_utf8(name, path, sizeof path);
    part_t *p = find_volume(path, &disk);
    if (p) {
        handle_t *h = new_handle(H_VOLUME);
        strcpy(h->path, disks[disk].path); h->disk = disk; h->index = p->number;
        h->base = p->offset; h->length = p->length;
        return h;
    }
    if (sscanf(path, "\\\\?\\GLOBALROOT\\Device\\HarddiskVolumeShadowCopy%d", &n) == 1 && !load()) {
        handle_t *h = new_handle(H_VOLUME);
        struct stat st;
        snprintf(h->path, sizeof h->path, "%s/shadows/%d", machine, n);
        if (!stat(h->path, &st)) { h->disk = -1; h->length = st.st_size; return h; }
    }
    if (sscanf(path, "\\\\?\\stubdisk#%d#", &n) == 1 && !load() && n < ndisks) {
        handle_t *h = new_handle(H_DISK);
        strcpy(h->path, disks[n].path); h->disk = n; h->length = disks[n].size;
        return h;
    }
    errno = E_FILE_NOT_FOUND;
    return INVALID_HANDLE;
}

BOOL ReadFile(handle_t *h, void *buffer, uint32_t size, uint32_t *read, void *overlapped)
{
    *read = 0;
    if (!h || h == INVALID_HANDLE || (h->kind != H_DISK && h->kind != H_VOLUME)) FAIL(E_INVALID_HANDLE);
    int64_t n = h->length - h->pos < size ? h->length - h->pos : size;
    if (n < 0) n = 0;
    if (n && read_at(h->path, h->base + h->pos, buffer, n)) FAIL(1117); /* ERROR_IO_DEVICE */
    h->pos += n; *read = (uint32_t)n;
    return 1;
}

BOOL SetFilePointerEx(handle_t *h, int64_t distance, int64_t *newpos, uint32_t method)
{
    if (!h || h == INVALID_HANDLE || (h->kind != H_DISK && h->kind != H_VOLUME)) FAIL(E_INVALID_HANDLE);
    int64_t to = distance + (method == 1 ? h->pos : method == 2 ? h->length : 0);
    if (to < 0) FAIL(131); /* ERROR_NEGATIVE_SEEK */
    h->pos = to;
    if (newpos) *newpos = to;
    return 1;
}

void *FindFirstVolumeW(WCHAR *name, uint32_t length);
BOOL FindNextVolumeW(handle_t *h, WCHAR *name, uint32_t length)
{
    if (!h || h->kind != H_FIND || load()) FAIL(E_INVALID_HANDLE);
    for (int k = 0, d = 0; d < ndisks; d++)
        for (int i = 0; i < disks[d].n; i++) {
            if (!disks[d].p[i].volume || k++ != h->index) continue;
            char path[64];
            volume_path(&disks[d].p[i], path);
            if (put_wide(name, length, path) < 0) FAIL(E_MORE_DATA);
            h->index++;
            return 1;
        }
    FAIL(E_NO_MORE_FILES);
}

void *FindFirstVolumeW(WCHAR *name, uint32_t length)
{
    handle_t *h = new_handle(H_FIND);
    if (load() || !FindNextVolumeW(h, name, length)) { errno = E_NO_MORE_FILES; return INVALID_HANDLE; }
    return h;
}

BOOL FindVolumeClose(handle_t *h) { return h && h->kind == H_FIND ? 1 : (errno = E_INVALID_HANDLE, 0); }

uint32_t GetDriveTypeW(const WCHAR *root)
{
    char path[4096];
    to_utf8(root, path, sizeof path);
    return find_volume(path, NULL) ? 3 /* DRIVE_FIXED */ : 1 /* DRIVE_NO_ROOT_DIR */;
}

BOOL GetVolumePathNamesForVolumeNameW(const WCHAR *volume, WCHAR *names, uint32_t length, uint32_t *returned)
{
    char path[4096], list[8] = {0};
    to_utf8(volume, path, sizeof path);
    part_t *p = find_volume(path, NULL);
    if (!p) FAIL(E_INVALID_PARAMETER);
    int n = p->letter ? 5 : 1; /* "C:\" and the list's closing '\0', or the empty list */
    if (p->letter) snprintf(list, sizeof list, "%c:\\", p->letter);
    if (returned) *returned = n;
    if (length < (uint32_t)n + 1) FAIL(E_MORE_DATA);
    for (int i = 0; i <= n; i++) names[i] = (WCHAR)list[i];
    return 1;
}

/* The file system named by a volume's boot sector: NTFS, FAT32, or none. */
static const char *file_system(const char *path, int64_t base)
{
    uint8_t b[512];
    if (read_at(path, base, b, 512)) return NULL;
    if (!memcmp(b + 3, "NTFS    ", 8)) return "NTFS";
    if (!memcmp(b + 82, "FAT32   ", 8)) return "FAT32";
    if (!memcmp(b + 54, "FAT", 3)) return "FAT";
    return NULL;
}

BOOL GetVolumeInformationW(const WCHAR *root, WCHAR *label, uint32_t labelSize, uint32_t *serial, uint32_t *maxComponent,
                           uint32_t *flags, WCHAR *fsName, uint32_t fsNameSize)
{
    char path[4096];
    int disk;
    to_utf8(root, path, sizeof path);
    part_t *p = find_volume(path, &disk);
    if (!p) FAIL(E_INVALID_PARAMETER);
    const char *fs = file_system(disks[disk].path, p->offset);
    if (!fs) FAIL(E_UNRECOGNIZED_VOLUME);
    if (serial) *serial = le32(p->id);
    if (maxComponent) *maxComponent = 255;
    if (flags) *flags = 0;
    if (label && labelSize) label[0] = 0;
    if (fsName && put_wide(fsName, fsNameSize, fs) < 0) FAIL(E_INSUFFICIENT_BUFFER);
    return 1;
}

uint32_t GetWindowsDirectoryW(WCHAR *buffer, uint32_t size)
{
    char path[16];
    if (load()) FAIL(E_FILE_NOT_FOUND);
    snprintf(path, sizeof path, "%c:\\Windows", windows_drive);
    return put_wide(buffer, size, path) < 0 ? (uint32_t)strlen(path) + 1 : (uint32_t)strlen(path);
}

BOOL GetVolumePathNameW(const WCHAR *file, WCHAR *out, uint32_t length)
{
    char path[4] = {(char)file[0], ':', '\\', 0};
    if (!file[0] || file[1] != ':') FAIL(E_INVALID_PARAMETER);
    return put_wide(out, length, path) < 0 ? (errno = 206, 0) : 1;
}

BOOL GetVolumeNameForVolumeMountPointW(const WCHAR *mountPoint, WCHAR *out, uint32_t length)
{
    char path[64];
    int disk;
    part_t *p = mountPoint[0] && mountPoint[1] == ':' ? find_letter((char)mountPoint[0], &disk) : NULL;
    if (!p) FAIL(E_INVALID_PARAMETER);
    volume_path(p, path);
    return put_wide(out, length, path) < 0 ? (errno = 206, 0) : 1;
}

/* Fills the NTFS_VOLUME_DATA_BUFFER fields from the boot sector; bitmap gets one bit per
 * cluster, set where the cluster holds a non-zero byte. */
static int ntfs_volume(handle_t *h, int64_t *clusters, uint32_t *bytesPerSector, uint32_t *bytesPerCluster, int64_t *sectors, int64_t *mft)
{
    uint8_t b[512];
    if (h->kind != H_VOLUME || read_at(h->path, h->base, b, 512) || memcmp(b + 3, "NTFS    ", 8)) return -1;
    *bytesPerSector = b[11] | b[12] << 8;
    *bytesPerCluster = *bytesPerSector * b[13];
    *sectors = le64(b + 40);
    *clusters = *sectors / b[13];
    *mft = le64(b + 48);
    return *bytesPerCluster ? 0 : -1;
}

/* Sets bit i of bits (when given) for each cluster start + i of n that holds a non-zero byte;
 * returns how many do. */
static int64_t scan_clusters(handle_t *h, int64_t start, int64_t n, uint32_t size, uint8_t *bits)
{
    int fd = open(h->path, O_RDONLY);
    int64_t used = 0, per = (1 << 20) / size ? (1 << 20) / size : 1;
    uint8_t *buf = malloc(per * size);
    for (int64_t i = 0; fd >= 0 && i < n; i += per) {
        int64_t count = n - i < per ? n - i : per;
        ssize_t got = pread(fd, buf, count * size, h->base + (start + i) * size);
        for (int64_t c = 0; c < count; c++) {
            int any = 0;
            for (int64_t b = c * size; !any && b < (c + 1) * size && b < got; b++) any = buf[b] != 0;
            if (any && bits) bits[(i + c) / 8] |= 1 << ((i + c) % 8);
            used += any;
        }
    }
    free(buf);
    if (fd >= 0) close(fd);
    return used;
}

BOOL DeviceIoControl(handle_t *h, uint32_t code, void *in, uint32_t inSize, void *outBuffer, uint32_t outSize, uint32_t *returned, void *overlapped)
{
    uint8_t *out = outBuffer;
    *returned = 0;
    if (!h || h == INVALID_HANDLE || load()) FAIL(E_INVALID_HANDLE);
    disk_t *d = h->disk >= 0 ? &disks[h->disk] : NULL;
    int64_t clusters, sectors, mft;
    uint32_t bps, bpc;
    switch (code) {
    case 0x560000: /* IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS */
        if (h->kind != H_VOLUME || !d) FAIL(E_INVALID_FUNCTION);
        if (outSize < 32) FAIL(E_MORE_DATA);
        memset(out, 0, 32);
        put32(out, 1); put32(out + 8, h->disk); put64(out + 16, h->base); put64(out + 24, h->length);
        *returned = 32;
        return 1;
    case 0x70050: { /* IOCTL_DISK_GET_DRIVE_LAYOUT_EX */
        if (h->kind != H_DISK) FAIL(E_INVALID_FUNCTION);
        /* MBR lists its four primary slots, empty ones too, then the logical drives. */
        int count = 0, slots[132];
        if (!d->gpt) for (int s = 1; s <= 4; s++) slots[count++] = -s;
        for (int i = 0; i < d->n; i++) if (d->gpt || d->p[i].number > 4) slots[count++] = i;
        for (int i = 0; i < d->n && !d->gpt; i++) if (d->p[i].number <= 4) slots[d->p[i].number - 1] = i;
        uint32_t need = 48 + 144 * count;
        if (outSize < need) FAIL(E_INSUFFICIENT_BUFFER);
        memset(out, 0, need);
        put32(out, d->gpt); put32(out + 4, count);
        if (d->gpt) { memcpy(out + 8, d->disk_id, 16); put64(out + 24, 34 * 512); put64(out + 32, d->size - 67 * 512); put32(out + 40, 128); }
        else put32(out + 8, d->signature);
        for (int k = 0; k < count; k++) {
            uint8_t *e = out + 48 + 144 * k;
            put32(e, d->gpt);
            if (slots[k] < 0) continue;
            part_t *p = &d->p[slots[k]];
            put64(e + 8, p->offset); put64(e + 16, p->length); put32(e + 24, p->number);
            if (d->gpt) { memcpy(e + 32, p->type, 16); memcpy(e + 48, p->id, 16); }
            else { e[32] = p->mbr_type; e[33] = (uint8_t)p->boot; e[34] = 1; put32(e + 36, (uint32_t)(p->offset / 512)); }
        }
        *returned = need;
        return 1;
    }
    case 0x700a0: /* IOCTL_DISK_GET_DRIVE_GEOMETRY_EX */
        if (h->kind != H_DISK) FAIL(E_INVALID_FUNCTION);
        if (outSize < 32) FAIL(E_INSUFFICIENT_BUFFER);
        memset(out, 0, 32);
        put64(out, d->size / (255 * 63 * 512)); put32(out + 8, 12 /* FixedMedia */);
        put32(out + 12, 255); put32(out + 16, 63); put32(out + 20, 512); put64(out + 24, d->size);
        *returned = 32;
        return 1;
    case 0x2d1080: /* IOCTL_STORAGE_GET_DEVICE_NUMBER */
        if (!d) FAIL(E_INVALID_FUNCTION);
        if (outSize < 12) FAIL(E_INSUFFICIENT_BUFFER);
        put32(out, 7 /* FILE_DEVICE_DISK */); put32(out + 4, h->disk); put32(out + 8, h->kind == H_VOLUME ? h->index : 0);
        *returned = 12;
        return 1;
    case 0x90064: { /* FSCTL_GET_NTFS_VOLUME_DATA */
        if (ntfs_volume(h, &clusters, &bps, &bpc, &sectors, &mft)) FAIL(E_INVALID_PARAMETER);
        if (outSize < 96) FAIL(E_INSUFFICIENT_BUFFER);
        int64_t used = scan_clusters(h, 0, clusters, bpc, NULL);
        memset(out, 0, 96);
        put64(out + 8, sectors); put64(out + 16, clusters); put64(out + 24, clusters - used);
        put32(out + 40, bps); put32(out + 44, bpc); put32(out + 48, 1024);
        put64(out + 64, mft); put64(out + 80, mft); put64(out + 88, mft);
        *returned = 96;
        return 1;
    }
    case 0x9006f: { /* FSCTL_GET_VOLUME_BITMAP */
        if (ntfs_volume(h, &clusters, &bps, &bpc, &sectors, &mft)) FAIL(E_INVALID_PARAMETER);
        if (!in || inSize < 8 || outSize < 16) FAIL(E_INSUFFICIENT_BUFFER);
        int64_t start = (int64_t)le64(in) & ~7LL;
        if (start >= clusters) FAIL(E_INVALID_PARAMETER);
        int64_t bits = clusters - start, room = (int64_t)(outSize - 16) * 8;
        int64_t n = bits < room ? bits : room;
        put64(out, start); put64(out + 8, bits);
        memset(out + 16, 0, (n + 7) / 8);
        scan_clusters(h, start, n, bpc, out + 16);
        *returned = 16 + (uint32_t)((n + 7) / 8);
        if (n < bits) FAIL(E_MORE_DATA);
        return 1;
    }
    }
    FAIL(E_INVALID_FUNCTION);
}

/* SP_DEVICE_INTERFACE_DATA: cbSize, InterfaceClassGuid, Flags, Reserved (the device index + 1). */
void *SetupDiGetClassDevsW(const uint8_t *classGuid, void *enumerator, void *parent, uint32_t flags)
{
    char g[40];
    handle_t *h = new_handle(H_DEVINFO);
    guid_text(classGuid, g);
    h->index = !strcasecmp(g, DISK_CLASS) && !load() ? ndisks : 0;
    return h;
}

BOOL SetupDiEnumDeviceInterfaces(handle_t *h, void *deviceInfo, const uint8_t *classGuid, uint32_t index, uint8_t *data)
{
    if (!h || h->kind != H_DEVINFO) FAIL(E_INVALID_HANDLE);
    if (index >= (uint32_t)h->index) FAIL(E_NO_MORE_ITEMS);
    memcpy(data + 4, classGuid, 16); put32(data + 20, 1);
    put64(data + 24, index + 1);
    return 1;
}

BOOL SetupDiGetDeviceInterfaceDetailW(handle_t *h, const uint8_t *data, uint8_t *detail, uint32_t size, uint32_t *required, void *deviceInfo)
{
    char path[128];
    if (!h || h->kind != H_DEVINFO) FAIL(E_INVALID_HANDLE);
    snprintf(path, sizeof path, "\\\\?\\stubdisk#%d#{%s}", (int)le64(data + 24) - 1, DISK_CLASS);
    uint32_t need = 4 + 2 * ((uint32_t)strlen(path) + 1);
    if (required) *required = need;
    if (!detail || size < need) FAIL(E_INSUFFICIENT_BUFFER);
    if (le32(detail) != 8) FAIL(1784); /* ERROR_INVALID_USER_BUFFER */
    put_wide((WCHAR *)(detail + 4), (size - 4) / 2, path);
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(handle_t *h) { return h && h->kind == H_DEVINFO ? 1 : (errno = E_INVALID_HANDLE, 0); }

#ifdef VSSADMIN
int main(int argc, char **argv)
{
    char dir[4200], file[4300], id[64];
    if (load()) { fprintf(stderr, "AGENT_MACHINE is not set\n"); return 1; }
    snprintf(dir, sizeof dir, "%s/shadows", machine);
    mkdir(dir, 0755);
    if (argc == 4 && !strcmp(argv[1], "create") && !strncasecmp(argv[3], "/For=", 5)) {
        int disk, n = 1;
        /* Mono's shell-style argument split turns the leading \\ into one backslash. */
        char path[4096];
        snprintf(path, sizeof path, "%s%s", strncmp(argv[3] + 5, "\\\\?", 3) ? "\\" : "", argv[3] + 5);
        part_t *p = find_volume(path, &disk);
        if (!p) { fprintf(stderr, "Error: the volume %s was not found.\n", argv[3] + 5); return 2; }
        for (struct stat st; snprintf(file, sizeof file, "%s/%d", dir, n), !stat(file, &st); n++) {}
        int in = open(disks[disk].path, O_RDONLY), out = open(file, O_WRONLY | O_CREAT | O_TRUNC, 0644);
        char *buf = malloc(1 << 20);
        for (int64_t done = 0, r; done < p->length; done += r) {
            int64_t want = p->length - done < (1 << 20) ? p->length - done : (1 << 20);
            if ((r = pread(in, buf, want, p->offset + done)) <= 0 || write(out, buf, r) != r) { fprintf(stderr, "Error: copy failed.\n"); return 3; }
        }
        close(in); close(out); free(buf);
        uint8_t g[16];
        FILE *rnd = fopen("/dev/urandom", "rb");
        if (!rnd || fread(g, 1, 16, rnd) != 16) return 4;
        fclose(rnd);
        id[0] = '{'; guid_text(g, id + 1); strcat(id, "}");
        snprintf(file, sizeof file, "%s/%d.id", dir, n);
        FILE *f = fopen(file, "w");
        fprintf(f, "%s\n", id); fclose(f);
        printf("Successfully created shadow copy for '%s'\n    Shadow Copy ID: %s\n"
               "    Shadow Copy Volume Name: \\\\?\\GLOBALROOT\\Device\\HarddiskVolumeShadowCopy%d\n", argv[3] + 5, id, n);
        return 0;
    }
    if (argc >= 4 && !strcmp(argv[1], "delete") && !strncasecmp(argv[3], "/Shadow=", 8)) {
        for (int n = 1; n < 10000; n++) {
            snprintf(file, sizeof file, "%s/%d.id", dir, n);
            FILE *f = fopen(file, "r");
            if (!f) continue;
            int match = fgets(id, sizeof id, f) && !strncasecmp(id, argv[3] + 8, strlen(argv[3] + 8));
            fclose(f);
            if (!match) continue;
            unlink(file);
            snprintf(file, sizeof file, "%s/%d", dir, n);
            unlink(file);
            printf("Successfully deleted 1 shadow copy.\n");
            return 0;
        }
        fprintf(stderr, "Error: the shadow copy %s was not found.\n", argv[3] + 8);
        return 2;
    }
    fprintf(stderr, "usage: vssadmin create shadow /For=<volume> | delete shadows /Shadow=<id> /Quiet\n");
    return 1;
}
#endif
