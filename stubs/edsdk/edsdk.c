/*
 * Stand-in for the Canon EDSDK on Linux: it plays one EOS body over the entry points that
 * Canon/EdsNative.cs declares. Built as EDSDK.dll.so so that DllImport("EDSDK.dll") finds it on
 * LD_LIBRARY_PATH. It is not the maker's library; it was written from the service's calls.
 *
 * The body: a camera list of one, a session, the properties the service reads and writes, a memory
 * card, a shutter that fires a shot and hands it over through the object event 0x208 delivered from
 * EdsGetEvent when SaveTo includes the host, a directory item whose download writes the JPEG it
 * generates, and live-view JPEG frames while Evf_OutputDevice includes the PC.
 * Settings, read at each call: EDSDK_STUB_CARD = ok (default), missing, locked or full;
 * EDSDK_STUB_FOCUS = ok (default) or fail, the autofocus result.
 * Strings for file names are UTF-16; structures follow EdsNative.cs.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <jpeglib.h>
#include <pthread.h>
#include <string.h>
#include <time.h>

typedef uint32_t EdsError;

#define ERR_OK 0x00
#define ERR_NOT_SUPPORTED 0x07
#define ERR_PROPERTIES_UNAVAILABLE 0x50
#define ERR_INVALID_PARAMETER 0x60
#define ERR_INVALID_HANDLE 0x61
#define ERR_STREAM_OPEN_ERROR 0xA3
#define ERR_STREAM_WRITE_ERROR 0xA8
#define ERR_SESSION_NOT_OPEN 0x2003
#define ERR_SESSION_ALREADY_OPEN 0x201E
#define ERR_AF_NG 0x8D01
#define ERR_NO_CARD_NG 0x8D06
#define ERR_CARD_NG 0x8D07
#define ERR_CARD_PROTECT_NG 0x8D08
#define ERR_OBJECT_NOTREADY 0xA102

#define FOCUS_POINTS 9
#define AF_SEARCH_MS 300

typedef EdsError (*ObjectHandler)(uint32_t event, void *ref, void *context);
typedef EdsError (*StateHandler)(uint32_t event, uint32_t data, void *context);

enum Kind { LIST = 1, CAMERA, VOLUME, MEMORY, FILESTREAM, EVFIMAGE, DIRITEM };

typedef struct Object
{
    int kind;
    unsigned char *data; /* memory stream or directory item: the bytes */
    uint64_t length, capacity;
    FILE *file;
    struct Object *stream; /* evf image: its memory stream */
    int number;            /* directory item: the shot number */
} Object;

typedef struct
{
    char szPortName[256];
    char szDeviceDescription[256];
    uint32_t DeviceSubType, reserved;
} EdsDeviceInfo;

typedef struct
{
    uint32_t StorageType, Access;
    uint64_t MaxCapacity, FreeSpaceInBytes;
    char szVolumeLabel[256];
} EdsVolumeInfo;

typedef struct
{
    uint64_t Size;
    int32_t isFolder;
    uint32_t GroupID, Option;
    char szFileName[256];
    uint32_t format, dateTime;
} EdsDirectoryItemInfo;

typedef struct
{
    int32_t Form, Access, NumElements;
    int32_t PropDesc[128];
} EdsPropertyDesc;

typedef struct
{
    int32_t NumberOfFreeClusters, BytesPerSector, Reset;
} EdsCapacity;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Object camera = {CAMERA};
static int session;
static ObjectHandler object_handler;
static void *object_context;
static Object *pending[16];
static int pending_count;
static int shots;
static unsigned frames;
static long long af_started; /* 0: no autofocus running */
static int af_done;          /* 0 idle, 1 focused, 2 failed */

static struct { uint32_t id, initial, value; } props[] = {
    {0x0B, 1},          /* SaveTo: camera */
    {0x100, 0x0013FF0F},/* ImageQuality */
    {0x400, 3},         /* AEMode: manual */
    {0x402, 0x48},      /* ISO 100 */
    {0x404, 0},         /* AFMode: one shot */
    {0x406, 0x68},      /* Tv 1/60 */
    {0x08, 100},        /* BatteryLevel */
    {0x10, 3},          /* BatteryQuality */
    {0x0100045E, 60},   /* AutoPowerOffSetting */
    {0x0100050D, 1},    /* ExposureSimMode */
    {0x500, 1},         /* Evf_OutputDevice: TFT */
    {0x501, 0},         /* Evf_Mode */
    {0x507, 1},         /* Evf_Zoom: fit */
    {0x50E, 0},         /* Evf_AFMode: quick */
};
#define PROP_COUNT (sizeof props / sizeof props[0])

static const char *setting(const char *name, const char *fallback)
{
    const char *v = getenv(name);
    return v && *v ? v : fallback;
}

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static uint32_t *prop(uint32_t id)
{
    for (size_t i = 0; i < PROP_COUNT; i++)
        if (props[i].id == id) return &props[i].value;
    return NULL;
}

static void reset(void)
{
    for (size_t i = 0; i < PROP_COUNT; i++) props[i].value = props[i].initial;
    for (int i = 0; i < pending_count; i++) free(pending[i]->data), free(pending[i]);
    pending_count = 0;
    session = 0;
    object_handler = NULL;
    af_started = 0;
    af_done = 0;
}

/* A JPEG of width x height: a gradient (red along x, green along y) crossed by a bar at bar_x. */
static unsigned char *make_jpeg(int width, int height, int bar_x, unsigned long *size)
{
    struct jpeg_compress_struct c;
    struct jpeg_error_mgr e;
    unsigned char *out = NULL;
    unsigned char *row = malloc((size_t)width * 3);
    c.err = jpeg_std_error(&e);
    jpeg_create_compress(&c);
    jpeg_mem_dest(&c, &out, size);
    c.image_width = width;
    c.image_height = height;
    c.input_components = 3;
    c.in_color_space = JCS_RGB;
    jpeg_set_defaults(&c);
    jpeg_set_quality(&c, 90, TRUE);
    jpeg_start_compress(&c, TRUE);
    while (c.next_scanline < c.image_height)
    {
        int y = c.next_scanline;
        for (int x = 0; x < width; x++)
        {
            int bar = bar_x >= 0 && x >= bar_x && x < bar_x + 16;
            row[x * 3] = bar ? 255 : (unsigned char)(x * 255 / (width - 1));
            row[x * 3 + 1] = bar ? 255 : (unsigned char)(y * 255 / (height - 1));
            row[x * 3 + 2] = bar ? 255 : 64;
        }
        jpeg_write_scanlines(&c, &row, 1);
    }
    jpeg_finish_compress(&c);
    jpeg_destroy_compress(&c);
    free(row);
    return out;
}

static EdsError write_stream(Object *stream, const unsigned char *data, uint64_t length)
{
    if (stream->kind == FILESTREAM)
        return fwrite(data, 1, length, stream->file) == length ? ERR_OK : ERR_STREAM_WRITE_ERROR;
    if (stream->kind != MEMORY) return ERR_INVALID_HANDLE;
    if (stream->length + length > stream->capacity)
    {
        stream->capacity = stream->length + length;
        stream->data = realloc(stream->data, stream->capacity);
    }
    memcpy(stream->data + stream->length, data, length);
    stream->length += length;
    return ERR_OK;
}

static void update_focus(void)
{
    if (af_started && now_ms() - af_started >= AF_SEARCH_MS)
    {
        af_done = strcmp(setting("EDSDK_STUB_FOCUS", "ok"), "fail") == 0 ? 2 : 1;
        af_started = 0;
    }
}

static int focus_fails(void)
{
    return strcmp(setting("EDSDK_STUB_FOCUS", "ok"), "fail") == 0;
}

/* The shutter fires: refused by the card, else a shot waits for the host when SaveTo asks for it. */
static EdsError fire(void)
{
    const char *card = setting("EDSDK_STUB_CARD", "ok");
    if (strcmp(card, "missing") == 0) return ERR_NO_CARD_NG;
    if (strcmp(card, "full") == 0) return ERR_CARD_NG;
    if (strcmp(card, "locked") == 0) return ERR_CARD_PROTECT_NG;
    shots++;
    if ((*prop(0x0B) & 2) && pending_count < 16)
    {
        Object *item = calloc(1, sizeof *item);
        unsigned long size = 0;
        item->kind = DIRITEM;
        item->number = shots;
        item->data = make_jpeg(1200, 800, -1, &size);
        item->length = size;
        pending[pending_count++] = item;
    }
    return ERR_OK;
}

EdsError EdsInitializeSDK(void)
{
    pthread_mutex_lock(&lock);
    reset();
    pthread_mutex_unlock(&lock);
    return ERR_OK;
}

EdsError EdsTerminateSDK(void)
{
    pthread_mutex_lock(&lock);
    reset();
    pthread_mutex_unlock(&lock);
    return ERR_OK;
}

EdsError EdsGetCameraList(Object **out)
{
    *out = calloc(1, sizeof **out);
    (*out)->kind = LIST;
    return ERR_OK;
}

EdsError EdsGetChildCount(Object *ref, int32_t *count)
{
    if (!ref) return ERR_INVALID_HANDLE;
    if (ref->kind == LIST) *count = 1;
    else if (ref->kind == CAMERA) *count = strcmp(setting("EDSDK_STUB_CARD", "ok"), "missing") == 0 ? 0 : 1;
    else return ERR_INVALID_HANDLE;
    return ERR_OK;
}

EdsError EdsGetChildAtIndex(Object *ref, int32_t index, Object **out)
{
    int count;
    EdsError err = EdsGetChildCount(ref, &count);
    if (err) return err;
    if (index < 0 || index >= count) return ERR_INVALID_PARAMETER;
    if (ref->kind == LIST)
    {
        *out = &camera;
        return ERR_OK;
    }
    *out = calloc(1, sizeof **out);
    (*out)->kind = VOLUME;
    return ERR_OK;
}

EdsError EdsGetVolumeInfo(Object *volume, EdsVolumeInfo *info)
{
    if (!volume || volume->kind != VOLUME) return ERR_INVALID_HANDLE;
    const char *card = setting("EDSDK_STUB_CARD", "ok");
    memset(info, 0, sizeof *info);
    info->StorageType = 2;
    info->Access = strcmp(card, "locked") == 0 ? 0 : 2;
    info->MaxCapacity = 32ULL << 30;
    info->FreeSpaceInBytes = strcmp(card, "full") == 0 ? 10ULL << 20 : 16ULL << 30;
    strcpy(info->szVolumeLabel, "SD1");
    return ERR_OK;
}

EdsError EdsGetDeviceInfo(Object *ref, EdsDeviceInfo *info)
{
    if (ref != &camera) return ERR_INVALID_HANDLE;
    memset(info, 0, sizeof *info);
    strcpy(info->szPortName, "usb:001,004");
    strcpy(info->szDeviceDescription, "Canon EOS 2000D");
    info->DeviceSubType = 1;
    return ERR_OK;
}

EdsError EdsOpenSession(Object *ref)
{
    if (ref != &camera) return ERR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    EdsError err = session ? ERR_SESSION_ALREADY_OPEN : ERR_OK;
    session = 1;
    pthread_mutex_unlock(&lock);
    return err;
}

EdsError EdsCloseSession(Object *ref)
{
    if (ref != &camera) return ERR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    EdsError err = session ? ERR_OK : ERR_SESSION_NOT_OPEN;
    session = 0;
    *prop(0x500) &= ~2u;
    pthread_mutex_unlock(&lock);
    return err;
}

EdsError EdsRelease(Object *ref)
{
    if (!ref) return ERR_INVALID_HANDLE;
    if (ref == &camera) return ERR_OK;
    if (ref->file) fclose(ref->file);
    free(ref->data);
    free(ref);
    return ERR_OK;
}

EdsError EdsGetPropertySize(Object *ref, uint32_t id, int32_t param, uint32_t *type, uint32_t *size)
{
    (void)param;
    if (ref != &camera) return ERR_INVALID_HANDLE;
    if (!session) return ERR_SESSION_NOT_OPEN;
    if (id == 0x104)
    {
        *type = 0;
        *size = 20 + FOCUS_POINTS * 32;
        return ERR_OK;
    }
    if (!prop(id)) return ERR_PROPERTIES_UNAVAILABLE;
    *type = 9;
    *size = 4;
    return ERR_OK;
}

EdsError EdsGetPropertyData(Object *ref, uint32_t id, int32_t param, int32_t size, void *out)
{
    (void)param;
    if (ref != &camera) return ERR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    EdsError err = ERR_OK;
    if (!session) err = ERR_SESSION_NOT_OPEN;
    else if (id == 0x104)
    {
        /* FocusInfo: a 20-byte header whose last field is the point count, then 32-byte points. */
        if (size < 20 + FOCUS_POINTS * 32) err = ERR_INVALID_PARAMETER;
        else
        {
            update_focus();
            uint32_t *words = out;
            memset(out, 0, size);
            words[4] = FOCUS_POINTS;
            for (int i = 0; i < FOCUS_POINTS; i++)
            {
                words[5 + i * 8] = 1;
                words[5 + i * 8 + 2] = af_done == 1 ? 0x11 : af_done == 2 ? 0x12 : 0;
            }
        }
    }
    else if (!prop(id)) err = ERR_PROPERTIES_UNAVAILABLE;
    else if (size != 4) err = ERR_INVALID_PARAMETER;
    else memcpy(out, prop(id), 4);
    pthread_mutex_unlock(&lock);
    return err;
}

EdsError EdsSetPropertyData(Object *ref, uint32_t id, int32_t param, int32_t size, const uint32_t *value)
{
    (void)param;
    if (ref != &camera) return ERR_INVALID_HANDLE;
    if (!session) return ERR_SESSION_NOT_OPEN;
    if (size != 4) return ERR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    uint32_t *p = prop(id);
    EdsError err = !p || id == 0x08 || id == 0x10 ? ERR_PROPERTIES_UNAVAILABLE : ERR_OK;
    if (!err) *p = *value;
    pthread_mutex_unlock(&lock);
    return err;
}

EdsError EdsGetPropertyDesc(Object *ref, uint32_t id, EdsPropertyDesc *desc)
{
    static const int32_t power_off[] = {0, 30, 60, 120, 240, 480, 900};
    static const int32_t iso[] = {0x48, 0x50, 0x58, 0x60, 0x68, 0x70, 0x78};
    if (ref != &camera) return ERR_INVALID_HANDLE;
    if (!session) return ERR_SESSION_NOT_OPEN;
    memset(desc, 0, sizeof *desc);
    const int32_t *values = id == 0x0100045E ? power_off : id == 0x402 ? iso : NULL;
    if (values)
    {
        desc->NumElements = 7;
        memcpy(desc->PropDesc, values, 7 * sizeof *values);
    }
    return ERR_OK;
}

EdsError EdsSetCapacity(Object *ref, EdsCapacity capacity)
{
    (void)capacity;
    if (ref != &camera) return ERR_INVALID_HANDLE;
    return session ? ERR_OK : ERR_SESSION_NOT_OPEN;
}

EdsError EdsCreateMemoryStream(uint64_t size, Object **out)
{
    *out = calloc(1, sizeof **out);
    (*out)->kind = MEMORY;
    (*out)->capacity = size;
    (*out)->data = size ? malloc(size) : NULL;
    return ERR_OK;
}

EdsError EdsCreateEvfImageRef(Object *stream, Object **out)
{
    if (!stream || stream->kind != MEMORY) return ERR_INVALID_HANDLE;
    *out = calloc(1, sizeof **out);
    (*out)->kind = EVFIMAGE;
    (*out)->stream = stream;
    return ERR_OK;
}

EdsError EdsDownloadEvfImage(Object *ref, Object *image)
{
    if (ref != &camera || !image || image->kind != EVFIMAGE) return ERR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    int ready = session && (*prop(0x500) & 2);
    unsigned frame = frames++;
    pthread_mutex_unlock(&lock);
    if (!session) return ERR_SESSION_NOT_OPEN;
    if (!ready) return ERR_OBJECT_NOTREADY;
    unsigned long size = 0;
    unsigned char *jpeg = make_jpeg(480, 320, (int)(frame * 8 % 464), &size);
    image->stream->length = 0;
    EdsError err = write_stream(image->stream, jpeg, size);
    free(jpeg);
    return err;
}

EdsError EdsGetPointer(Object *stream, void **out)
{
    if (!stream || stream->kind != MEMORY) return ERR_INVALID_HANDLE;
    *out = stream->data;
    return ERR_OK;
}

EdsError EdsGetLength(Object *stream, uint64_t *out)
{
    if (!stream || stream->kind != MEMORY) return ERR_INVALID_HANDLE;
    *out = stream->length;
    return ERR_OK;
}

EdsError EdsSendCommand(Object *ref, uint32_t command, int32_t param)
{
    if (ref != &camera) return ERR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    EdsError err = ERR_OK;
    update_focus();
    if (!session) err = ERR_SESSION_NOT_OPEN;
    else if (command == 0x00) /* TakePicture, with its own autofocus */
        err = focus_fails() ? ERR_AF_NG : fire();
    else if (command == 0x01) /* ExtendShutDownTimer */
        err = ERR_OK;
    else if (command == 0x04) /* PressShutterButton */
    {
        if (param == 0x00)
            af_started = 0, af_done = 0;
        else if (param == 0x01)
            af_started = now_ms(), af_done = 0;
        else if (param == 0x03)
            err = focus_fails() ? ERR_AF_NG : fire();
        else if (param == 0x10003)
            err = fire();
        else if (param != 0x10001)
            err = ERR_INVALID_PARAMETER;
    }
    else if (command == 0x102) /* DoEvfAf */
    {
        if (param == 1) af_started = now_ms(), af_done = 0;
        else af_started = 0, af_done = 0;
    }
    else err = ERR_NOT_SUPPORTED;
    pthread_mutex_unlock(&lock);
    return err;
}

EdsError EdsSetObjectEventHandler(Object *ref, uint32_t event, ObjectHandler handler, void *context)
{
    (void)event;
    if (ref != &camera) return ERR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    object_handler = handler;
    object_context = context;
    pthread_mutex_unlock(&lock);
    return ERR_OK;
}

/* The body never goes away, so no state event is ever sent. */
EdsError EdsSetCameraStateEventHandler(Object *ref, uint32_t event, StateHandler handler, void *context)
{
    (void)event, (void)handler, (void)context;
    return ref == &camera ? ERR_OK : ERR_INVALID_HANDLE;
}

/* Hands the oldest shot to the object handler, on the calling thread. */
EdsError EdsGetEvent(void)
{
    pthread_mutex_lock(&lock);
    Object *item = NULL;
    ObjectHandler handler = object_handler;
    void *context = object_context;
    if (pending_count && handler)
    {
        item = pending[0];
        memmove(pending, pending + 1, --pending_count * sizeof *pending);
    }
    pthread_mutex_unlock(&lock);
    if (item) handler(0x208, item, context);
    return ERR_OK;
}

EdsError EdsGetDirectoryItemInfo(Object *item, EdsDirectoryItemInfo *info)
{
    if (!item || item->kind != DIRITEM) return ERR_INVALID_HANDLE;
    memset(info, 0, sizeof *info);
    info->Size = item->length;
    info->format = 0xB108;
    snprintf(info->szFileName, sizeof info->szFileName, "IMG_%04d.JPG", item->number);
    return ERR_OK;
}

/* The path arrives in UTF-16 and is written to the file system in UTF-8. */
EdsError EdsCreateFileStreamEx(const uint16_t *name, uint32_t disposition, uint32_t access, Object **out)
{
    char path[4096];
    size_t n = 0;
    for (; *name && n + 4 < sizeof path; name++)
    {
        uint32_t c = *name;
        if (c >= 0xD800 && c < 0xDC00 && name[1] >= 0xDC00 && name[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++name - 0xDC00);
        if (c < 0x80) path[n++] = (char)c;
        else if (c < 0x800) path[n++] = (char)(0xC0 | c >> 6), path[n++] = (char)(0x80 | (c & 0x3F));
        else if (c < 0x10000)
            path[n++] = (char)(0xE0 | c >> 12), path[n++] = (char)(0x80 | (c >> 6 & 0x3F)),
            path[n++] = (char)(0x80 | (c & 0x3F));
        else
            path[n++] = (char)(0xF0 | c >> 18), path[n++] = (char)(0x80 | (c >> 12 & 0x3F)),
            path[n++] = (char)(0x80 | (c >> 6 & 0x3F)), path[n++] = (char)(0x80 | (c & 0x3F));
    }
    path[n] = 0;
    const char *mode = access == 0 ? "rb" : disposition == 2 || disposition == 3 ? "r+b" : "wb";
    FILE *file = fopen(path, mode);
    if (!file && disposition == 3) file = fopen(path, "w+b");
    if (!file) return ERR_STREAM_OPEN_ERROR;
    *out = calloc(1, sizeof **out);
    (*out)->kind = FILESTREAM;
    (*out)->file = file;
    return ERR_OK;
}

EdsError EdsDownload(Object *item, uint64_t size, Object *stream)
{
    if (!item || item->kind != DIRITEM || !stream) return ERR_INVALID_HANDLE;
    return write_stream(stream, item->data, size < item->length ? size : item->length);
}

EdsError EdsDownloadComplete(Object *item)
{
    return item && item->kind == DIRITEM ? ERR_OK : ERR_INVALID_HANDLE;
}

EdsError EdsDownloadCancel(Object *item)
{
    return item && item->kind == DIRITEM ? ERR_OK : ERR_INVALID_HANDLE;
}
