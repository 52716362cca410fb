/*
 * Stand-in for the Windows spooler (winspool.drv) on Linux: the entry points that
 * WinPrinterProbe calls, answered from CUPS through libcups. Built as libwinspool.drv.so so that
 * DllImport("winspool.drv") finds it on LD_LIBRARY_PATH.
 *
 * The queue's device URI stands for the port, its make and model for the driver, its state and
 * state reasons for the status bits, its active jobs for EnumJobs; SetJob's delete cancels a job
 * and clearing PRINTER_ATTRIBUTE_WORK_OFFLINE makes a queue that rejects jobs accept them again.
 * Strings are UTF-16, BOOL is 4 bytes, the last error is errno.
 */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t BOOL;
typedef uint16_t WCHAR;

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_INVALID_LEVEL 124
#define ERROR_NOT_SUPPORTED 50

#define PRINTER_ATTRIBUTE_NETWORK 0x00000010
#define PRINTER_ATTRIBUTE_WORK_OFFLINE 0x00000400
#define JOB_CONTROL_DELETE 5

typedef struct
{
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

typedef struct
{
    uint32_t cVersion;
    WCHAR *pName, *pEnvironment, *pDriverPath, *pDataFile, *pConfigFile, *pHelpFile, *pDependentFiles;
    WCHAR *pMonitorName, *pDefaultDataType, *pszzPreviousNames;
    uint32_t ftDriverDateLow, ftDriverDateHigh;
    uint64_t dwlDriverVersion;
    WCHAR *pszMfgName, *pszOEMUrl, *pszHardwareID, *pszProvider;
} DRIVER_INFO_6;

typedef struct
{
    uint16_t Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
} SYSTEMTIME;

typedef struct
{
    uint32_t JobId;
    WCHAR *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    uint32_t Status, Priority, Position, TotalPages, PagesPrinted;
    SYSTEMTIME Submitted;
} JOB_INFO_1;

typedef struct
{
    char name[256];
} Handle;

/* UTF-16 to UTF-8, surrogate pairs included. */
static void to_utf8(const WCHAR *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++)
    {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* Code units needed for a UTF-8 string in UTF-16, terminator included. */
static size_t utf16_units(const char *s)
{
    size_t n = 1;
    const unsigned char *p = (const unsigned char *)(s ? s : "");
    for (; *p; p++)
    {
        if ((*p & 0xC0) == 0x80) continue;
        n += *p >= 0xF0 ? 2 : 1;
    }
    return n;
}

/* Writes s as UTF-16 at *cursor and returns where it stands. */
static WCHAR *put(char **cursor, const char *s)
{
    WCHAR *out = (WCHAR *)*cursor, *w = out;
    const unsigned char *p = (const unsigned char *)(s ? s : "");
    while (*p)
    {
        uint32_t c;
        if (*p < 0x80) c = *p++;
        else if (*p < 0xE0) { c = (*p++ & 0x1F) << 6; c |= *p ? (*p++ & 0x3F) : 0; }
        else if (*p < 0xF0) { c = (*p++ & 0x0F) << 12; c |= *p ? (*p++ & 0x3F) << 6 : 0; c |= *p ? (*p++ & 0x3F) : 0; }
        else { c = (*p++ & 0x07) << 18; c |= *p ? (*p++ & 0x3F) << 12 : 0; c |= *p ? (*p++ & 0x3F) << 6 : 0; c |= *p ? (*p++ & 0x3F) : 0; }
        if (c >= 0x10000) { c -= 0x10000; *w++ = 0xD800 + (c >> 10); *w++ = 0xDC00 + (c & 0x3FF); }
        else *w++ = (WCHAR)c;
    }
    *w++ = 0;
    *cursor = (char *)w;
    return out;
}

static BOOL fail(int error)
{
    errno = error;
    return 0;
}

/* Checks the size: sets *needed and fails with ERROR_INSUFFICIENT_BUFFER when the buffer is short. */
static BOOL fits(size_t size, void *buffer, int32_t cbBuf, int32_t *needed)
{
    *needed = (int32_t)size;
    if (!buffer || (size_t)cbBuf < size) return fail(ERROR_INSUFFICIENT_BUFFER);
    return 1;
}

static const char *option(cups_dest_t *dest, const char *name)
{
    const char *value = cupsGetOption(name, dest->num_options, dest->options);
    return value ? value : "";
}

static BOOL open_printer(const WCHAR *name, Handle **out)
{
    char utf8[256];
    to_utf8(name, utf8, sizeof utf8);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, utf8, NULL);
    if (!dest) { *out = NULL; return fail(ERROR_INVALID_PRINTER_NAME); }
    cupsFreeDests(1, dest);
    Handle *h = calloc(1, sizeof *h);
    strcpy(h->name, utf8);
    *out = h;
    return 1;
}

BOOL OpenPrinter(const WCHAR *name, Handle **handle, void *defaults)
{
    (void)defaults;
    return open_printer(name, handle);
}

BOOL OpenPrinterW(const WCHAR *name, Handle **handle, void *defaults)
{
    (void)defaults;
    return open_printer(name, handle);
}

BOOL ClosePrinter(Handle *handle)
{
    free(handle);
    return 1;
}

/* Status bits of PRINTER_INFO_2 from the queue's state and its state reasons. */
static uint32_t status_of(cups_dest_t *dest)
{
    static const struct { const char *reason; uint32_t bit; } map[] = {
        { "paused", 0x00000001 }, { "media-jam", 0x00000008 }, { "media-empty", 0x00000010 },
        { "media-needed", 0x00000010 }, { "media-low", 0x00000040 }, { "door-open", 0x00400000 },
        { "cover-open", 0x00400000 }, { "output-area-full", 0x00000800 }, { "offline", 0x00000080 },
        { "moving-to-paused", 0x00000001 }, { "marker-supply-empty", 0x00100000 },
        { "connecting-to-device", 0x00001000 },
    };
    uint32_t status = 0;
    if (atoi(option(dest, "printer-state")) == IPP_PSTATE_STOPPED) status |= 0x00000001;
    const char *reasons = option(dest, "printer-state-reasons");
    for (size_t i = 0; i < sizeof map / sizeof map[0]; i++)
        if (strstr(reasons, map[i].reason)) status |= map[i].bit;
    if (strstr(reasons, "-error")) status |= 0x00000002;
    return status;
}

static int is_network(const char *uri)
{
    return !strncmp(uri, "ipp", 3) || !strncmp(uri, "http", 4) || !strncmp(uri, "socket:", 7)
        || !strncmp(uri, "lpd:", 4) || !strncmp(uri, "dnssd:", 6);
}

static int active_jobs(const char *name, cups_job_t **jobs)
{
    return cupsGetJobs2(CUPS_HTTP_DEFAULT, jobs, name, 0, CUPS_WHICHJOBS_ACTIVE);
}

BOOL GetPrinterW(Handle *handle, int32_t level, void *buffer, int32_t cbBuf, int32_t *needed)
{
    if (level != 2) return fail(ERROR_INVALID_LEVEL);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, handle->name, NULL);
    if (!dest) return fail(ERROR_INVALID_PRINTER_NAME);
    const char *uri = option(dest, "device-uri"), *model = option(dest, "printer-make-and-model");
    const char *info = option(dest, "printer-info"), *location = option(dest, "printer-location");
    size_t size = sizeof(PRINTER_INFO_2) + 2 * (utf16_units(handle->name) + utf16_units(uri)
        + utf16_units(model) + utf16_units(info) + utf16_units(location));
    if (!fits(size, buffer, cbBuf, needed)) { cupsFreeDests(1, dest); return 0; }

    PRINTER_INFO_2 *p = buffer;
    memset(p, 0, sizeof *p);
    char *cursor = (char *)(p + 1);
    p->pPrinterName = put(&cursor, handle->name);
    p->pPortName = put(&cursor, uri);
    p->pDriverName = put(&cursor, model);
    p->pComment = put(&cursor, info);
    p->pLocation = put(&cursor, location);
    p->Status = status_of(dest);
    if (is_network(uri)) p->Attributes |= PRINTER_ATTRIBUTE_NETWORK;
    if (!strcmp(option(dest, "printer-is-accepting-jobs"), "false")) p->Attributes |= PRINTER_ATTRIBUTE_WORK_OFFLINE;
    cups_job_t *jobs;
    int count = active_jobs(handle->name, &jobs);
    p->cJobs = count > 0 ? (uint32_t)count : 0;
    cupsFreeJobs(count, jobs);
    cupsFreeDests(1, dest);
    return 1;
}

BOOL SetPrinter(Handle *handle, int32_t level, void *buffer, int32_t command)
{
    (void)command;
    if (level != 2 || !buffer) return fail(ERROR_INVALID_LEVEL);
    if (((PRINTER_INFO_2 *)buffer)->Attributes & PRINTER_ATTRIBUTE_WORK_OFFLINE) return 1;
    ipp_t *request = ippNewRequest(IPP_OP_CUPS_ACCEPT_JOBS);
    char uri[512];
    httpAssembleURIf(HTTP_URI_CODING_ALL, uri, sizeof uri, "ipp", NULL, "localhost", 0, "/printers/%s", handle->name);
    ippAddString(request, IPP_TAG_OPERATION, IPP_TAG_URI, "printer-uri", NULL, uri);
    ippAddString(request, IPP_TAG_OPERATION, IPP_TAG_NAME, "requesting-user-name", NULL, cupsUser());
    ippDelete(cupsDoRequest(CUPS_HTTP_DEFAULT, request, "/admin/"));
    return cupsLastError() <= IPP_STATUS_OK_CONFLICTING ? 1 : fail(ERROR_NOT_SUPPORTED);
}

BOOL GetPrinterDriver(Handle *handle, const WCHAR *environment, int32_t level, void *buffer, int32_t cbBuf, int32_t *needed)
{
    (void)environment;
    if (level != 6) return fail(ERROR_INVALID_LEVEL);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, handle->name, NULL);
    if (!dest) return fail(ERROR_INVALID_PRINTER_NAME);
    char model[256], maker[256];
    strncpy(model, option(dest, "printer-make-and-model"), sizeof model - 1);
    model[sizeof model - 1] = 0;
    cupsFreeDests(1, dest);
    strcpy(maker, model);
    char *space = strchr(maker, ' ');
    if (space) *space = 0;
    size_t size = sizeof(DRIVER_INFO_6) + 2 * (utf16_units(model) + utf16_units(maker));
    if (!fits(size, buffer, cbBuf, needed)) return 0;

    DRIVER_INFO_6 *d = buffer;
    memset(d, 0, sizeof *d);
    char *cursor = (char *)(d + 1);
    d->cVersion = 3;
    d->pName = put(&cursor, model);
    d->pszMfgName = put(&cursor, maker);
    return 1;
}

static uint32_t job_status(ipp_jstate_t state)
{
    switch (state)
    {
    case IPP_JSTATE_HELD: return 0x00000001;      /* JOB_STATUS_PAUSED */
    case IPP_JSTATE_PROCESSING: return 0x00000010; /* JOB_STATUS_PRINTING */
    case IPP_JSTATE_STOPPED: return 0x00000002;    /* JOB_STATUS_ERROR */
    default: return 0;
    }
}

BOOL EnumJobs(Handle *handle, int32_t firstJob, int32_t noJobs, int32_t level, void *buffer, int32_t cbBuf,
              int32_t *needed, int32_t *returned)
{
    *returned = 0;
    if (level != 1) return fail(ERROR_INVALID_LEVEL);
    cups_job_t *jobs;
    int count = active_jobs(handle->name, &jobs);
    int first = firstJob < count ? firstJob : count;
    int listed = count - first < noJobs ? count - first : noJobs;
    if (listed < 0) listed = 0;
    size_t size = 0;
    for (int i = first; i < first + listed; i++)
        size += sizeof(JOB_INFO_1) + 2 * (utf16_units(handle->name) + utf16_units(jobs[i].user)
            + utf16_units(jobs[i].title) + utf16_units(jobs[i].format) + utf16_units("localhost"));
    if (size == 0) { *needed = 0; cupsFreeJobs(count, jobs); return 1; }
    if (!fits(size, buffer, cbBuf, needed)) { cupsFreeJobs(count, jobs); return 0; }

    JOB_INFO_1 *out = buffer;
    char *cursor = (char *)(out + listed);
    for (int i = 0; i < listed; i++)
    {
        cups_job_t *job = &jobs[first + i];
        JOB_INFO_1 *j = &out[i];
        memset(j, 0, sizeof *j);
        j->JobId = (uint32_t)job->id;
        j->pPrinterName = put(&cursor, handle->name);
        j->pMachineName = put(&cursor, "localhost");
        j->pUserName = put(&cursor, job->user);
        j->pDocument = put(&cursor, job->title);
        j->pDatatype = put(&cursor, job->format);
        j->Status = job_status(job->state);
        j->Priority = (uint32_t)job->priority;
        j->Position = (uint32_t)(first + i + 1);
        struct tm t;
        gmtime_r(&job->creation_time, &t);
        j->Submitted = (SYSTEMTIME){ (uint16_t)(t.tm_year + 1900), (uint16_t)(t.tm_mon + 1), (uint16_t)t.tm_wday,
                                     (uint16_t)t.tm_mday, (uint16_t)t.tm_hour, (uint16_t)t.tm_min, (uint16_t)t.tm_sec, 0 };
    }
    *returned = listed;
    cupsFreeJobs(count, jobs);
    return 1;
}

BOOL SetJob(Handle *handle, int32_t jobId, int32_t level, void *job, int32_t command)
{
    (void)level;
    (void)job;
    if (command != JOB_CONTROL_DELETE) return fail(ERROR_NOT_SUPPORTED);
    return cupsCancelJob2(CUPS_HTTP_DEFAULT, handle->name, jobId, 0) == IPP_STATUS_OK ? 1 : fail(ERROR_NOT_SUPPORTED);
}
