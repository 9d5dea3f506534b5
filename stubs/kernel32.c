/*
 * A stand-in for a Windows optical drive, for running cd-helper on Linux.
 * It is not kernel32: it answers only the two calls cd-helper makes,
 * CreateFile and DeviceIoControl, the way a CD/DVD drive would.
 *
 *   gcc -shared -fPIC -o DIR/kernel32.dll.so stubs/kernel32.c
 *
 * .NET loads "kernel32.dll" as kernel32.dll.so from the program's own
 * folder or from LD_LIBRARY_PATH.
 *
 * Drives are folders: drive E: is the subfolder E of the folder that the
 * environment variable CDROM_DRIVES names. A drive folder may hold:
 *   disc.cue, disc.bin  an audio CD. disc.bin is raw 2352-byte sectors from
 *                       LBA 0, and the leadout is its size / 2352. The
 *                       tracks are the cue's "TRACK nn TYPE" lines, each
 *                       starting at its "INDEX 01 mm:ss:ff" (type AUDIO is
 *                       audio, any other data).
 *   disc.dvd            a DVD: one line, its CPST byte and its region byte.
 *   ejected             the tray is open. Eject makes this file; removing
 *                       it closes the tray.
 *   no-c2               a drive that refuses raw reads with C2 data.
 *   errors              a damaged disc: lines "FIRST[-LAST] A1 A2 ...", the
 *                       answers to the 1st, 2nd, ... read of each of those
 *                       sectors since the drive was opened, the last one
 *                       repeating. A number N is a read that succeeds with N
 *                       C2 bytes set and the sector's first N audio bytes
 *                       inverted; eW a read that fails with Win32 error W.
 * With no disc file, or with "ejected", the drive is empty.
 *
 * A failure returns -1 (CreateFile) or 0 with errno set to the Win32
 * error, which .NET hands back through Marshal.GetLastWin32Error.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define AUDIO_BYTES 2352
#define C2_BYTES 294
#define MODE_CDDA 2
#define MODE_RAW_WITH_C2 4

#define IOCTL_CDROM_READ_TOC 0x24000
#define IOCTL_CDROM_RAW_READ 0x2403E
#define IOCTL_STORAGE_MEDIA_REMOVAL 0x2D4804
#define IOCTL_STORAGE_EJECT_MEDIA 0x2D4808
#define FSCTL_LOCK_VOLUME 0x90018
#define FSCTL_DISMOUNT_VOLUME 0x90020
#define IOCTL_DVD_READ_STRUCTURE 0x335140

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_NOT_READY 21
#define ERROR_SECTOR_NOT_FOUND 27
#define ERROR_INVALID_PARAMETER 87
#define ERROR_UNRECOGNIZED_MEDIA 1785

/* How often each sector has been read since the drive was opened. */
static int *reads;

static int fail(int err)
{
    errno = err;
    return 0;
}

static int has(int dir, const char *name)
{
    return faccessat(dir, name, F_OK, 0) == 0;
}

static FILE *open_at(int dir, const char *name)
{
    int fd = openat(dir, name, O_RDONLY);
    return fd < 0 ? NULL : fdopen(fd, "r");
}

static long sectors(int dir)
{
    struct stat st;
    return fstatat(dir, "disc.bin", &st, 0) == 0 ? st.st_size / AUDIO_BYTES : 0;
}

/* A TOC address: M:S:F of LBA + 150, after a zero byte. */
static void msf(unsigned char *p, long lba)
{
    lba += 150;
    p[0] = 0;
    p[1] = lba / 4500;
    p[2] = lba / 75 % 60;
    p[3] = lba % 75;
}

intptr_t CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                    uint32_t disposition, uint32_t flags, void *template)
{
    const char *root = getenv("CDROM_DRIVES");
    char path[4096];
    int fd = -1;
    /* \\.\E: is the folder E */
    if (root != NULL && name[0] == '\\' && name[1] == '\\' && name[2] == '.' && name[3] == '\\'
        && name[4] != 0 && name[4] < 128 && name[5] == ':' && name[6] == 0)
    {
        snprintf(path, sizeof path, "%s/%c", root, (char)name[4]);
        fd = open(path, O_RDONLY | O_DIRECTORY);
    }
    free(reads);
    reads = NULL;
    if (fd < 0)
        errno = ERROR_FILE_NOT_FOUND;
    return fd;
}

/* CDROM_TOC: big-endian length, first and last track, then an 8-byte
   descriptor per track and one for the leadout (point 0xAA). */
static int read_toc(int dir, unsigned char *out, int size, int *returned)
{
    char line[256], type[32];
    int count = 0, n, m, s, f, length;
    FILE *cue = open_at(dir, "disc.cue");
    if (cue == NULL)
        return fail(ERROR_UNRECOGNIZED_MEDIA);
    memset(out, 0, size);
    while (fgets(line, sizeof line, cue) != NULL && 4 + (count + 2) * 8 <= size)
    {
        if (sscanf(line, " TRACK %d %31s", &n, type) == 2)
        {
            unsigned char *d = out + 4 + count++ * 8;
            d[1] = 0x10 | (strcmp(type, "AUDIO") == 0 ? 0 : 4);  /* ADR 1, Control */
            d[2] = n;
        }
        else if (count > 0 && sscanf(line, " INDEX 01 %d:%d:%d", &m, &s, &f) == 3)
            msf(out + 4 + (count - 1) * 8 + 4, (m * 60 + s) * 75 + f);
    }
    fclose(cue);
    if (count == 0)
        return fail(ERROR_UNRECOGNIZED_MEDIA);
    out[4 + count * 8 + 1] = 0x10;
    out[4 + count * 8 + 2] = 0xAA;
    msf(out + 4 + count * 8 + 4, sectors(dir));
    length = 2 + (count + 1) * 8;
    out[0] = length >> 8;
    out[1] = length & 0xFF;
    out[2] = out[4 + 2];
    out[3] = out[4 + (count - 1) * 8 + 2];
    *returned = length + 2;
    return 1;
}

/* The errors file's answer to the k-th read of a sector: the C2 bytes it
   flags, or minus the Win32 error the read fails with. */
static int answer(FILE *errors, long lba, int k)
{
    char line[1024], token[16];
    long first, last;
    int used, i, a = 0;
    rewind(errors);
    while (fgets(line, sizeof line, errors) != NULL)
    {
        char *p = line;
        if (sscanf(p, "%ld%n", &first, &used) != 1)
            continue;
        p += used;
        last = first;
        if (sscanf(p, "-%ld%n", &last, &used) == 1)
            p += used;
        if (lba < first || lba > last)
            continue;
        for (i = 1; i <= k && sscanf(p, "%15s%n", token, &used) == 1; i++)
        {
            p += used;
            a = token[0] == 'e' ? -atoi(token + 1) : atoi(token);
        }
        break;
    }
    return a;
}

/* RAW_READ_INFO: DiskOffset (LBA * 2048), SectorCount, TrackMode. */
static int raw_read(int dir, const unsigned char *in, unsigned char *out, int size, int *returned)
{
    int64_t offset;
    int32_t count, mode;
    long lba, total = sectors(dir);
    int per, i, j, a, err = 0, bin;
    FILE *errors;
    memcpy(&offset, in, 8);
    memcpy(&count, in + 8, 4);
    memcpy(&mode, in + 12, 4);
    if (mode != MODE_CDDA && (mode != MODE_RAW_WITH_C2 || has(dir, "no-c2")))
        return fail(ERROR_INVALID_PARAMETER);
    lba = offset / 2048;
    if (lba < 0 || count < 0 || lba + count > total)
        return fail(ERROR_SECTOR_NOT_FOUND);
    per = mode == MODE_RAW_WITH_C2 ? AUDIO_BYTES + C2_BYTES : AUDIO_BYTES;
    if (count * per > size)
        count = size / per;
    if (reads == NULL)
        reads = calloc(total, sizeof *reads);
    errors = open_at(dir, "errors");
    bin = openat(dir, "disc.bin", O_RDONLY);
    for (i = 0; i < count; i++)
    {
        unsigned char *s = out + i * per;
        a = errors == NULL ? 0 : answer(errors, lba + i, ++reads[lba + i]);
        if (a < 0)
        {
            if (err == 0)
                err = -a;
            a = 0;
        }
        pread(bin, s, AUDIO_BYTES, (lba + i) * AUDIO_BYTES);
        for (j = 0; j < a && j < AUDIO_BYTES; j++)
            s[j] ^= 0xFF;
        if (mode == MODE_RAW_WITH_C2)
        {
            memset(s + AUDIO_BYTES, 0, C2_BYTES);
            memset(s + AUDIO_BYTES, 0xFF, a < C2_BYTES ? a : C2_BYTES);
        }
    }
    if (errors != NULL)
        fclose(errors);
    close(bin);
    if (err != 0)
        return fail(err);
    *returned = count * per;
    return 1;
}

/* A DVD's copyright descriptor: the 4-byte header, then CPST and region. */
static int read_dvd(int dir, unsigned char *out, int *returned)
{
    int cpst, region;
    FILE *dvd = open_at(dir, "disc.dvd");
    int ok = dvd != NULL && fscanf(dvd, "%d %d", &cpst, &region) == 2;
    if (dvd != NULL)
        fclose(dvd);
    if (!ok)
        return fail(ERROR_INVALID_FUNCTION);
    memset(out, 0, 8);
    out[1] = 6;
    out[4] = cpst;
    out[5] = region;
    *returned = 8;
    return 1;
}

int DeviceIoControl(intptr_t device, uint32_t code, const unsigned char *in, int in_size,
                    unsigned char *out, int out_size, int *returned, void *overlapped)
{
    int dir = (int)device;
    *returned = 0;
    switch (code)
    {
    case FSCTL_DISMOUNT_VOLUME:
    case IOCTL_STORAGE_MEDIA_REMOVAL:
        return 1;
    case IOCTL_STORAGE_EJECT_MEDIA:
        close(openat(dir, "ejected", O_CREAT | O_WRONLY, 0644));
        return 1;
    case FSCTL_LOCK_VOLUME:
    case IOCTL_CDROM_READ_TOC:
    case IOCTL_CDROM_RAW_READ:
    case IOCTL_DVD_READ_STRUCTURE:
        if (has(dir, "ejected") || !(has(dir, "disc.cue") || has(dir, "disc.dvd")))
            return fail(ERROR_NOT_READY);
        if (code == IOCTL_CDROM_READ_TOC)
            return read_toc(dir, out, out_size, returned);
        if (code == IOCTL_CDROM_RAW_READ)
            return raw_read(dir, in, out, out_size, returned);
        if (code == IOCTL_DVD_READ_STRUCTURE)
            return read_dvd(dir, out, returned);
        return 1;
    }
    return fail(ERROR_INVALID_FUNCTION);
}
