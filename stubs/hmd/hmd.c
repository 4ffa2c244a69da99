/*
 * Stand-in for the USB HID headset: a FUSE file system holding one file, hidraw0, that answers
 * the hidraw calls HidSharp makes (report descriptor, feature reports, input and output reports).
 * Started by stubs/hmd/run, which builds the fake sysfs entries that lead HidSharp to it.
 * Environment: HMD_SERIAL (customer serial, feature report 0x0A), HMD_PCBA_SN (PCBA serial,
 * feature report 0x0D), HMD_OUT_LOG (file that gets one hex line per output report).
 */
#define FUSE_USE_VERSION 35
#include <fuse.h>
#include <sys/ioctl.h>
#include <linux/hidraw.h>
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define REPORT_SIZE 64

/* One application collection, usage page 0xFF05, usage 0x07; every report 63 bytes after its ID:
 * input 0x01, output 0x0E, feature 0x0A, 0x0B, 0x0D and 0x50. */
static const unsigned char descriptor[] = {
    0x06, 0x05, 0xFF, 0x09, 0x07, 0xA1, 0x01,
    0x15, 0x00, 0x26, 0xFF, 0x00, 0x75, 0x08, 0x95, 0x3F,
    0x85, 0x01, 0x09, 0x01, 0x81, 0x02,
    0x85, 0x0E, 0x09, 0x02, 0x91, 0x02,
    0x85, 0x0A, 0x09, 0x03, 0xB1, 0x02,
    0x85, 0x0B, 0x09, 0x04, 0xB1, 0x02,
    0x85, 0x0D, 0x09, 0x05, 0xB1, 0x02,
    0x85, 0x50, 0x09, 0x06, 0xB1, 0x02,
    0xC0,
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static unsigned char features[256][REPORT_SIZE];
static unsigned int samples;
static const char *out_log;

/* HidSharp on Linux hands HIDIOCGFEATURE the caller's buffer from byte 1 on, so device byte k
 * lands at the caller's byte k + 1: a serial kept from byte 2 reaches the caller at byte 3. */
static void keep_serial(unsigned char id, const char *serial, size_t max)
{
    features[id][0] = id;
    memcpy(features[id] + 2, serial, strnlen(serial, max));
}

static int hmd_getattr(const char *path, struct stat *st, struct fuse_file_info *fi)
{
    memset(st, 0, sizeof *st);
    if (strcmp(path, "/") == 0) {
        st->st_mode = S_IFDIR | 0755;
        st->st_nlink = 2;
    } else if (strcmp(path, "/hidraw0") == 0) {
        st->st_mode = S_IFREG | 0666;
        st->st_nlink = 1;
    } else
        return -ENOENT;
    return 0;
}

static int hmd_readdir(const char *path, void *buf, fuse_fill_dir_t fill, off_t off,
                       struct fuse_file_info *fi, enum fuse_readdir_flags flags)
{
    fill(buf, ".", NULL, 0, 0);
    fill(buf, "..", NULL, 0, 0);
    fill(buf, "hidraw0", NULL, 0, 0);
    return 0;
}

static int hmd_open(const char *path, struct fuse_file_info *fi)
{
    if (strcmp(path, "/hidraw0") != 0)
        return -ENOENT;
    fi->direct_io = 1;
    fi->nonseekable = 1;
    return 0;
}

/* Input report 0x01: a sample counter and a raw sensor value, both little-endian 16 bit. */
static int hmd_read(const char *path, char *buf, size_t size, off_t off, struct fuse_file_info *fi)
{
    unsigned char report[REPORT_SIZE] = { 0x01 };
    usleep(5000);
    pthread_mutex_lock(&lock);
    unsigned int n = samples++;
    pthread_mutex_unlock(&lock);
    unsigned int raw = 512 + (n * 37) % 256;
    report[1] = n & 0xFF;
    report[2] = (n >> 8) & 0xFF;
    report[3] = raw & 0xFF;
    report[4] = (raw >> 8) & 0xFF;
    if (size > REPORT_SIZE)
        size = REPORT_SIZE;
    memcpy(buf, report, size);
    return size;
}

/* Output report: one hex line a report in the log. */
static int hmd_write(const char *path, const char *buf, size_t size, off_t off,
                     struct fuse_file_info *fi)
{
    pthread_mutex_lock(&lock);
    FILE *log = fopen(out_log, "a");
    if (log) {
        for (size_t i = 0; i < size; i++)
            fprintf(log, "%02x", (unsigned char)buf[i]);
        fputc('\n', log);
        fclose(log);
    }
    pthread_mutex_unlock(&lock);
    return log ? (int)size : -EIO;
}

static int hmd_ioctl(const char *path, unsigned int cmd, void *arg, struct fuse_file_info *fi,
                     unsigned int flags, void *data)
{
    size_t len = _IOC_SIZE(cmd);
    unsigned char *report = data;
    int result = -ENOTTY;

    if (cmd == HIDIOCGRDESCSIZE) {
        *(int *)data = sizeof descriptor;
        return 0;
    }
    if (cmd == HIDIOCGRDESC) {
        struct hidraw_report_descriptor *desc = data;
        memcpy(desc->value, descriptor, sizeof descriptor);
        return 0;
    }
    if (len == 0)
        return -EINVAL;
    if (len > REPORT_SIZE)
        len = REPORT_SIZE;
    pthread_mutex_lock(&lock);
    if (cmd == HIDIOCSFEATURE(_IOC_SIZE(cmd))) {
        memcpy(features[report[0]], report, len);
        result = len;
    } else if (cmd == HIDIOCGFEATURE(_IOC_SIZE(cmd))) {
        unsigned char id = report[0];
        memcpy(report, features[id], len);
        report[0] = id;
        result = len;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

static const struct fuse_operations hmd_ops = {
    .getattr = hmd_getattr,
    .readdir = hmd_readdir,
    .open = hmd_open,
    .read = hmd_read,
    .write = hmd_write,
    .ioctl = hmd_ioctl,
};

static const char *env(const char *name, const char *fallback)
{
    const char *value = getenv(name);
    return value ? value : fallback;
}

int main(int argc, char *argv[])
{
    keep_serial(0x0A, env("HMD_SERIAL", ""), 37);
    keep_serial(0x0D, env("HMD_PCBA_SN", ""), 17);
    out_log = env("HMD_OUT_LOG", "/dev/null");
    return fuse_main(argc, argv, &hmd_ops, NULL);
}
