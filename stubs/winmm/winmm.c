/* Stand-in for a MIDI input device and the device side of Windows' winmm.dll, which these machines
 * lack: only the functions NAudio.Midi's MidiIn calls. The devices are the files named in
 * MIDI_IN_DEVICES, separated by ':'; a device's product name is its file's name. After midiInStart a
 * thread reads the file, one message a line, "<ms> <status> <data1> [<data2>]" (ms in decimal since
 * the start, bytes in hex), and hands each to the callback at its time, as a driver does on its own
 * thread. Stop and close end that thread before they return. As with most drivers, a device opens
 * once at a time: a second open before the close is refused. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_ALLOCATED 4
#define MMSYSERR_INVALHANDLE 5
#define MIM_DATA 0x3C3

typedef void (*midi_callback)(void *handle, unsigned int msg, uintptr_t instance, uintptr_t param1, uintptr_t param2);

typedef struct {
    uint16_t manufacturer_id, product_id;
    uint32_t driver_version;
    char product_name[32];
    int32_t support;
} midi_in_caps;

typedef struct {
    uintptr_t id;
    FILE *file;
    midi_callback callback;
    uintptr_t instance;
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    int running;
} device;

static char open_ids[256]; /* set while device id is open; ids beyond it are not tracked */

/* Copies the path of device id into path; returns 0 when there is no such device. */
static int device_path(uintptr_t id, char *path, size_t size)
{
    const char *list = getenv("MIDI_IN_DEVICES");
    for (uintptr_t i = 0; list && *list; i++) {
        size_t length = strcspn(list, ":");
        if (i == id) {
            snprintf(path, size, "%.*s", (int)length, list);
            return 1;
        }
        list += length + (list[length] == ':');
    }
    return 0;
}

int midiInGetNumDevs(void)
{
    char path[4096];
    int count = 0;
    while (device_path(count, path, sizeof path))
        count++;
    return count;
}

int midiInGetDevCaps(uintptr_t id, midi_in_caps *caps, int size)
{
    char path[4096];
    if (!device_path(id, path, sizeof path))
        return MMSYSERR_BADDEVICEID;
    const char *name = strrchr(path, '/');
    memset(caps, 0, size);
    snprintf(caps->product_name, sizeof caps->product_name, "%s", name ? name + 1 : path);
    return MMSYSERR_NOERROR;
}

int midiInOpen(device **handle, uintptr_t id, midi_callback callback, uintptr_t instance, uint32_t flags)
{
    char path[4096];
    FILE *file = device_path(id, path, sizeof path) ? fopen(path, "r") : NULL;
    if (!file)
        return MMSYSERR_BADDEVICEID;
    if (id < sizeof open_ids && __atomic_exchange_n(&open_ids[id], 1, __ATOMIC_SEQ_CST)) {
        fclose(file);
        return MMSYSERR_ALLOCATED;
    }
    device *dev = calloc(1, sizeof *dev);
    dev->id = id;
    dev->file = file;
    dev->callback = callback;
    dev->instance = instance;
    pthread_mutex_init(&dev->lock, NULL);
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&dev->wake, &attr);
    *handle = dev;
    return MMSYSERR_NOERROR;
}

static void *play(void *arg)
{
    device *dev = arg;
    struct timespec start, due;
    clock_gettime(CLOCK_MONOTONIC, &start);
    char line[256];
    long ms;
    unsigned int status, data1, data2;
    while (fgets(line, sizeof line, dev->file)) {
        data2 = 0;
        if (sscanf(line, "%ld %x %x %x", &ms, &status, &data1, &data2) < 3)
            continue;
        due.tv_sec = start.tv_sec + (start.tv_nsec / 1000000 + ms) / 1000;
        due.tv_nsec = ((start.tv_nsec / 1000000 + ms) % 1000) * 1000000 + start.tv_nsec % 1000000;
        pthread_mutex_lock(&dev->lock);
        while (dev->running && pthread_cond_timedwait(&dev->wake, &dev->lock, &due) == 0)
            ;
        int running = dev->running;
        pthread_mutex_unlock(&dev->lock);
        if (!running)
            break;
        dev->callback(dev, MIM_DATA, dev->instance, status | data1 << 8 | data2 << 16, ms);
    }
    return NULL;
}

int midiInStart(device *dev)
{
    if (!dev->running) {
        dev->running = 1;
        pthread_create(&dev->thread, NULL, play, dev);
    }
    return MMSYSERR_NOERROR;
}

int midiInStop(device *dev)
{
    if (!dev)
        return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&dev->lock);
    int running = dev->running;
    dev->running = 0;
    pthread_cond_signal(&dev->wake);
    pthread_mutex_unlock(&dev->lock);
    if (running)
        pthread_join(dev->thread, NULL);
    return MMSYSERR_NOERROR;
}

/* NAudio's finalizer closes a handle whose open failed too: that one is a null handle. */
int midiInClose(device *dev)
{
    if (midiInStop(dev))
        return MMSYSERR_INVALHANDLE;
    fclose(dev->file);
    if (dev->id < sizeof open_ids)
        __atomic_store_n(&open_ids[dev->id], 0, __ATOMIC_SEQ_CST);
    pthread_cond_destroy(&dev->wake);
    pthread_mutex_destroy(&dev->lock);
    free(dev);
    return MMSYSERR_NOERROR;
}
