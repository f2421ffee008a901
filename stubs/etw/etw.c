/*
 * Stand-in for Windows event tracing on Linux: the advapi32 and tdh calls that
 * ETWNativeMethods imports, built as libadvapi32.so and libtdh.so. It is not the
 * Windows kernel logger: a session is only a name, and the events of a trace are the
 * lines of the file named by ETW_EVENTS_FILE, one a line:
 *   <event id> <pid> <remote IPv4> <remote port> <size>
 * delivered as kernel network provider events whose properties are PID, size,
 * daddr and dport.
 */
#include <arpa/inet.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_ALREADY_EXISTS 183
#define ERROR_NOT_FOUND 1168
#define ERROR_NO_SYSTEM_RESOURCES 1450
#define ERROR_WMI_INSTANCE_NOT_FOUND 4201
#define EVENT_TRACE_CONTROL_STOP 1
#define INVALID_PROCESSTRACE_HANDLE 0xFFFFFFFFull
#define MAX_SESSIONS 8
#define MAX_TRACES 8
#define NAME_SIZE 128
#define TRACE_HANDLE_BASE 0x10000

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

typedef struct {
    uint16_t Id; uint8_t Version, Channel, Level, Opcode; uint16_t Task; uint64_t Keyword;
} EVENT_DESCRIPTOR;

typedef struct {
    uint16_t Size, HeaderType, Flags, EventProperty;
    uint32_t ThreadId, ProcessId;
    int64_t TimeStamp;
    GUID ProviderId;
    EVENT_DESCRIPTOR EventDescriptor;
    uint64_t ProcessorTime;
    GUID ActivityId;
} EVENT_HEADER;

typedef struct {
    EVENT_HEADER EventHeader;
    uint32_t BufferContext;
    uint16_t ExtendedDataCount, UserDataLength;
    void *ExtendedData, *UserData, *UserContext;
} EVENT_RECORD;

typedef void (*EVENT_RECORD_CALLBACK)(EVENT_RECORD *);

typedef struct {
    uint16_t *LogFileName, *LoggerName;
    int64_t CurrentTime;
    uint32_t BuffersRead, LogFileMode;
    uint8_t CurrentEvent[88], LogfileHeader[280];
    void *BufferCallback;
    uint32_t BufferSize, Filled, EventsLost;
    EVENT_RECORD_CALLBACK EventRecordCallback;
    uint32_t IsKernelTrace;
    void *Context;
} EVENT_TRACE_LOGFILEW;

typedef struct {
    GUID ProviderGuid, EventGuid;
    EVENT_DESCRIPTOR EventDescriptor;
    int32_t DecodingSource;
    uint8_t Rest[84];
} TRACE_EVENT_INFO;

typedef struct { uint64_t PropertyName; uint32_t ArrayIndex, Reserved; } PROPERTY_DATA_DESCRIPTOR;

/* The user data of every event, as the properties are laid out in it. */
typedef struct { uint32_t PID, size; uint8_t daddr[4]; uint16_t dport; } NETWORK_EVENT_DATA;

_Static_assert(sizeof(EVENT_HEADER) == 80, "EVENT_HEADER");
_Static_assert(sizeof(EVENT_RECORD) == 112, "EVENT_RECORD");
_Static_assert(offsetof(EVENT_TRACE_LOGFILEW, EventRecordCallback) == 424, "callback");
_Static_assert(sizeof(EVENT_TRACE_LOGFILEW) == 448, "EVENT_TRACE_LOGFILEW");
_Static_assert(sizeof(TRACE_EVENT_INFO) == 136, "TRACE_EVENT_INFO");

static const GUID kernel_network_provider =
    { 0x7DD42A49, 0x5329, 0x4832, { 0x8D, 0xFD, 0x43, 0xD9, 0x79, 0x15, 0x3A, 0x88 } };

static const struct { const char *name; size_t offset, size; } properties[] = {
    { "PID", offsetof(NETWORK_EVENT_DATA, PID), 4 },
    { "size", offsetof(NETWORK_EVENT_DATA, size), 4 },
    { "daddr", offsetof(NETWORK_EVENT_DATA, daddr), 4 },
    { "dport", offsetof(NETWORK_EVENT_DATA, dport), 2 },
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char sessions[MAX_SESSIONS][NAME_SIZE];
static struct { int open, closed; EVENT_RECORD_CALLBACK callback; } traces[MAX_TRACES];

/* Copies a UTF-16 name into a narrow one; characters past ASCII become '?'. */
static void narrow(const uint16_t *wide, char *out)
{
    size_t i = 0;
    for (; wide && wide[i] && i < NAME_SIZE - 1; i++)
        out[i] = wide[i] < 128 ? (char)wide[i] : '?';
    out[i] = 0;
}

uint32_t StartTrace(uint64_t *handle, const uint16_t *session_name, void *properties)
{
    char name[NAME_SIZE];
    int i, free_slot = -1;
    narrow(session_name, name);
    pthread_mutex_lock(&lock);
    for (i = MAX_SESSIONS - 1; i >= 0; i--) {
        if (sessions[i][0] && strcmp(sessions[i], name) == 0) {
            pthread_mutex_unlock(&lock);
            return ERROR_ALREADY_EXISTS;
        }
        if (!sessions[i][0])
            free_slot = i;
    }
    if (free_slot >= 0) {
        strcpy(sessions[free_slot], name);
        *handle = (uint64_t)free_slot + 1;
    }
    pthread_mutex_unlock(&lock);
    return free_slot >= 0 ? ERROR_SUCCESS : ERROR_NO_SYSTEM_RESOURCES;
}

/* Ends the session of that name, or of that handle when no name is given. */
static uint32_t end_session(uint64_t handle, const uint16_t *session_name)
{
    char name[NAME_SIZE];
    uint32_t status = ERROR_WMI_INSTANCE_NOT_FOUND;
    int i;
    narrow(session_name, name);
    pthread_mutex_lock(&lock);
    for (i = 0; i < MAX_SESSIONS; i++) {
        if (sessions[i][0] && (name[0] ? strcmp(sessions[i], name) == 0 : handle == (uint64_t)i + 1)) {
            sessions[i][0] = 0;
            status = ERROR_SUCCESS;
        }
    }
    pthread_mutex_unlock(&lock);
    return status;
}

uint32_t ControlTrace(uint64_t handle, const uint16_t *session_name, void *properties, uint32_t control_code)
{
    return control_code == EVENT_TRACE_CONTROL_STOP ? end_session(handle, session_name) : ERROR_SUCCESS;
}

uint32_t StopTrace(uint64_t handle, const uint16_t *session_name, void *properties)
{
    return end_session(handle, session_name);
}

uint32_t EnableTraceEx2(uint64_t handle, const GUID *provider, uint32_t control_code, uint8_t level,
                        uint64_t match_any, uint64_t match_all, uint32_t timeout, void *parameters)
{
    return ERROR_SUCCESS;
}

uint64_t OpenTrace(EVENT_TRACE_LOGFILEW *logfile)
{
    uint64_t handle = INVALID_PROCESSTRACE_HANDLE;
    int i;
    pthread_mutex_lock(&lock);
    for (i = 0; i < MAX_TRACES && handle == INVALID_PROCESSTRACE_HANDLE; i++) {
        if (!traces[i].open) {
            traces[i].open = 1;
            traces[i].closed = 0;
            traces[i].callback = logfile->EventRecordCallback;
            handle = TRACE_HANDLE_BASE + (uint64_t)i;
        }
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

static int trace_index(uint64_t handle)
{
    return handle >= TRACE_HANDLE_BASE && handle < TRACE_HANDLE_BASE + MAX_TRACES ? (int)(handle - TRACE_HANDLE_BASE) : -1;
}

uint32_t CloseTrace(uint64_t handle)
{
    int i = trace_index(handle);
    uint32_t status = ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    if (i >= 0 && traces[i].open && !traces[i].closed) {
        traces[i].closed = 1;
        status = ERROR_SUCCESS;
    }
    pthread_mutex_unlock(&lock);
    return status;
}

static int is_closed(int i)
{
    int closed;
    pthread_mutex_lock(&lock);
    closed = traces[i].closed;
    pthread_mutex_unlock(&lock);
    return closed;
}

/* Hands one line of the events file to the callback; a line that doesn't parse is skipped. */
static void deliver(const char *line, EVENT_RECORD_CALLBACK callback)
{
    unsigned id, pid, port, size;
    char address[64];
    NETWORK_EVENT_DATA data;
    EVENT_RECORD record;

    if (sscanf(line, "%u %u %63s %u %u", &id, &pid, address, &port, &size) != 5 || id > 0xFFFF || port > 0xFFFF
        || inet_pton(AF_INET, address, data.daddr) != 1)
        return;
    data.PID = pid;
    data.size = size;
    data.dport = htons((uint16_t)port);

    memset(&record, 0, sizeof record);
    record.EventHeader.Size = sizeof record.EventHeader;
    record.EventHeader.ProcessId = pid;
    record.EventHeader.ProviderId = kernel_network_provider;
    record.EventHeader.EventDescriptor.Id = (uint16_t)id;
    record.UserData = &data;
    record.UserDataLength = sizeof data;
    callback(&record);
}

/* Delivers the lines of the events file, those there and those appended, until the first handle is closed. */
uint32_t ProcessTrace(const uint64_t *handles, uint32_t handle_count, void *start_time, void *end_time)
{
    int i = handle_count > 0 ? trace_index(handles[0]) : -1;
    const char *path = getenv("ETW_EVENTS_FILE");
    FILE *file = NULL;
    char line[1024];
    long position = 0;

    if (i < 0 || !traces[i].open)
        return ERROR_INVALID_HANDLE;
    while (!is_closed(i)) {
        if (path && !file)
            file = fopen(path, "r");
        if (file && fgets(line, sizeof line, file)) {
            if (strchr(line, '\n')) {
                position = ftell(file);
                deliver(line, traces[i].callback);
                continue;
            }
            /* The rest of the line is not written yet. */
            fseek(file, position, SEEK_SET);
        }
        if (file)
            clearerr(file);
        usleep(20000);
    }
    if (file)
        fclose(file);
    pthread_mutex_lock(&lock);
    traces[i].open = 0;
    pthread_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}

uint32_t TdhGetEventInformation(EVENT_RECORD *record, uint32_t context_count, void *context,
                                TRACE_EVENT_INFO *info, uint32_t *buffer_size)
{
    if (*buffer_size < sizeof *info) {
        *buffer_size = sizeof *info;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    memset(info, 0, sizeof *info);
    info->ProviderGuid = record->EventHeader.ProviderId;
    info->EventDescriptor = record->EventHeader.EventDescriptor;
    info->DecodingSource = 0;
    return ERROR_SUCCESS;
}

uint32_t TdhGetProperty(EVENT_RECORD *record, uint32_t context_count, void *context, uint32_t descriptor_count,
                        PROPERTY_DATA_DESCRIPTOR *descriptor, uint32_t buffer_size, uint8_t *buffer)
{
    char name[NAME_SIZE];
    size_t i;
    narrow((const uint16_t *)(uintptr_t)descriptor->PropertyName, name);
    for (i = 0; i < sizeof properties / sizeof properties[0]; i++) {
        if (strcmp(properties[i].name, name) == 0 && properties[i].offset + properties[i].size <= record->UserDataLength) {
            if (buffer_size < properties[i].size)
                return ERROR_INSUFFICIENT_BUFFER;
            memcpy(buffer, (uint8_t *)record->UserData + properties[i].offset, properties[i].size);
            return ERROR_SUCCESS;
        }
    }
    return ERROR_NOT_FOUND;
}
