/* Stand-in for the Windows Biometric Service and its fingerprint sensor (winbio.dll), built into
 * libwinbio.so: only the functions src/WinBio.cs declares, with its layouts and the API's codes.
 * Its state is the folder named by WINBIO_STUB_DIR:
 *   units      one attached sensor a line: device instance id, a tab, description (unit ids 1, 2, ...)
 *   sensor     a named pipe, made when a session opens; each line written to it is one touch:
 *              the name of the finger that touched, or "-" for a press the sensor rejects
 *   templates  the enrolled templates, a line each: GUID, sub-factor, finger */
#define _GNU_SOURCE
#include <fcntl.h>
#include <iconv.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>
#include <sys/stat.h>
#include <unistd.h>

#define S_OK 0
#define E_HANDLE ((int32_t)0x80070006)
#define E_OUTOFMEMORY ((int32_t)0x8007000E)
#define E_INVALIDARG ((int32_t)0x80070057)
#define WINBIO_I_MORE_DATA 0x00090001
#define WINBIO_E_UNKNOWN_ID ((int32_t)0x80098003)
#define WINBIO_E_CANCELED ((int32_t)0x80098004)
#define WINBIO_E_BAD_CAPTURE ((int32_t)0x80098008)
#define WINBIO_ID_TYPE_GUID 2
#define WINBIO_SUBTYPE_ANY 0xFF
#define WINBIO_FP_POOR_QUALITY 7
#define WINBIO_FP_MERGE_FAILURE 10
#define WINBIO_TYPE_FINGERPRINT 8
#define WINBIO_POOL_SYSTEM 1
#define SAMPLES_NEEDED 4
#define MAX_SESSIONS 16

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } Guid;
typedef struct { uint32_t type; union { Guid templateGuid; uint8_t accountSid[72]; } value; } Identity;
typedef struct
{
    uint32_t unitId, poolType, biometricFactor, sensorSubType, capabilities;
    uint16_t deviceInstanceId[256], description[256], manufacturer[256], model[256], serialNumber[256];
    uint32_t firmwareMajor, firmwareMinor;
} UnitSchema;
typedef struct
{
    uint32_t biometricFactor;
    Guid databaseId, dataFormat;
    uint32_t attributes;
    uint16_t filePath[256], connectionString[256];
} StorageSchema;
typedef struct { Guid id; unsigned subFactor; char finger[64]; } Template;
typedef struct { int open; uint32_t unitId; int cancel[2]; uint8_t subFactor; int samples; char finger[64]; } Session;

/* The sensor's system database; stubs/install-driver writes the same id into the registry. */
static const Guid SystemDatabase = { 0x6C1E2A47, 0x3B58, 0x4D92, { 0xA0, 0xF1, 0x7E, 0x85, 0xC3, 0x9B, 0x2D, 0x64 } };
static const Guid DataFormat = { 0xA9F3C0D2, 0x4E71, 0x4B8A, { 0x9C, 0x65, 0x1D, 0x2E, 0x3F, 0x40, 0x51, 0x62 } };
static const uint32_t DatabaseAttributes = 1;

static Session sessions[MAX_SESSIONS];
static int sensor = -1;
static char pending[1024];
static size_t pendingLength;

static char *statePath(const char *name, char *path, size_t size)
{
    const char *dir = getenv("WINBIO_STUB_DIR");
    if (!dir) return NULL;
    snprintf(path, size, "%s/%s", dir, name);
    return path;
}

static FILE *openState(const char *name, const char *mode)
{
    char path[4096];
    return statePath(name, path, sizeof path) ? fopen(path, mode) : NULL;
}

static Session *findSession(uint32_t handle)
{
    return handle >= 1 && handle <= MAX_SESSIONS && sessions[handle - 1].open ? &sessions[handle - 1] : NULL;
}

static void widen(const char *text, uint16_t *out)
{
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    char *in = (char *)text, *to = (char *)out;
    size_t inLeft = strlen(text), outLeft = 255 * sizeof *out;
    iconv(cd, &in, &inLeft, &to, &outLeft);
    iconv_close(cd);
}

static void chomp(char *line)
{
    size_t n = strlen(line);
    while (n > 0 && (line[n - 1] == '\n' || line[n - 1] == '\r' || line[n - 1] == ' ')) line[--n] = 0;
}

/* Waits for the next touch; 0 when the session is canceled first. A cancel only ends an operation
 * that is already waiting, as WinBioCancel does. */
static int waitTouch(Session *s, char *touch, size_t size)
{
    char drain[64];
    while (read(s->cancel[0], drain, sizeof drain) > 0) { }
    for (;;)
    {
        char *end = memchr(pending, '\n', pendingLength);
        if (end)
        {
            size_t n = end - pending;
            snprintf(touch, size, "%.*s", (int)n, pending);
            memmove(pending, end + 1, pendingLength - n - 1);
            pendingLength -= n + 1;
            chomp(touch);
            if (touch[0]) return 1;
            continue;
        }
        if (pendingLength == sizeof pending) pendingLength = 0;
        struct pollfd fds[2] = { { s->cancel[0], POLLIN, 0 }, { sensor, POLLIN, 0 } };
        if (poll(fds, 2, -1) < 0) continue;
        if (fds[0].revents) return 0;
        ssize_t n = read(sensor, pending + pendingLength, sizeof pending - pendingLength);
        if (n > 0) pendingLength += n;
    }
}

static void formatGuid(const Guid *g, char *text)
{
    sprintf(text, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->data1, g->data2, g->data3,
        g->data4[0], g->data4[1], g->data4[2], g->data4[3], g->data4[4], g->data4[5], g->data4[6], g->data4[7]);
}

static int nextTemplate(FILE *f, Template *t)
{
    char line[256];
    uint8_t *d = t->id.data4;
    while (f && fgets(line, sizeof line, f))
        if (sscanf(line, "%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx\t%u\t%63s", &t->id.data1, &t->id.data2,
                &t->id.data3, &d[0], &d[1], &d[2], &d[3], &d[4], &d[5], &d[6], &d[7], &t->subFactor, t->finger) == 13)
            return 1;
    return 0;
}

/* The first enrolled template of a finger, of any sub-factor when subFactor is negative. */
static int findTemplate(const char *finger, int subFactor, Template *t)
{
    FILE *f = openState("templates", "r");
    int found = 0;
    while (!found && nextTemplate(f, t))
        found = strcmp(t->finger, finger) == 0 && (subFactor < 0 || t->subFactor == (unsigned)subFactor);
    if (f) fclose(f);
    return found;
}

static void writeTemplate(FILE *f, const Template *t)
{
    char text[40];
    formatGuid(&t->id, text);
    fprintf(f, "%s\t%u\t%s\n", text, t->subFactor, t->finger);
}

int32_t WinBioEnumBiometricUnits(uint32_t factor, UnitSchema **units, size_t *count)
{
    FILE *f = openState("units", "r");
    char line[1024];
    *units = NULL;
    *count = 0;
    while (f && fgets(line, sizeof line, f))
    {
        chomp(line);
        if (!line[0]) continue;
        char *tab = strchr(line, '\t');
        if (tab) *tab++ = 0;
        UnitSchema *grown = realloc(*units, (*count + 1) * sizeof **units);
        if (!grown) break;
        *units = grown;
        UnitSchema *u = &grown[*count];
        memset(u, 0, sizeof *u);
        u->unitId = ++*count;
        u->poolType = WINBIO_POOL_SYSTEM;
        u->biometricFactor = WINBIO_TYPE_FINGERPRINT;
        widen(line, u->deviceInstanceId);
        widen(tab ? tab : "", u->description);
    }
    if (f) fclose(f);
    return S_OK;
}

int32_t WinBioEnumDatabases(uint32_t factor, StorageSchema **schemas, size_t *count)
{
    StorageSchema *s = calloc(1, sizeof *s);
    if (!s) return E_OUTOFMEMORY;
    s->biometricFactor = WINBIO_TYPE_FINGERPRINT;
    s->databaseId = SystemDatabase;
    s->dataFormat = DataFormat;
    s->attributes = DatabaseAttributes;
    *schemas = s;
    *count = 1;
    return S_OK;
}

int32_t WinBioFree(void *address)
{
    free(address);
    return S_OK;
}

int32_t WinBioOpenSession(uint32_t factor, uint32_t poolType, uint32_t flags, const uint32_t *unitArray,
    size_t unitCount, const Guid *databaseId, uint32_t *sessionHandle)
{
    char path[4096];
    for (int i = 0; i < MAX_SESSIONS; i++)
    {
        Session *s = &sessions[i];
        if (s->open) continue;
        if (pipe2(s->cancel, O_NONBLOCK | O_CLOEXEC) != 0) return E_OUTOFMEMORY;
        s->open = 1;
        s->unitId = unitCount > 0 ? unitArray[0] : 1;
        s->samples = 0;
        if (sensor < 0 && statePath("sensor", path, sizeof path))
        {
            mkfifo(path, 0666);
            sensor = open(path, O_RDWR | O_NONBLOCK | O_CLOEXEC);
        }
        *sessionHandle = i + 1;
        return S_OK;
    }
    return E_OUTOFMEMORY;
}

int32_t WinBioCloseSession(uint32_t sessionHandle)
{
    Session *s = findSession(sessionHandle);
    if (!s) return E_HANDLE;
    close(s->cancel[0]);
    close(s->cancel[1]);
    s->open = 0;
    return S_OK;
}

int32_t WinBioCancel(uint32_t sessionHandle)
{
    Session *s = findSession(sessionHandle);
    if (!s) return E_HANDLE;
    return write(s->cancel[1], "c", 1) == 1 ? S_OK : E_OUTOFMEMORY;
}

int32_t WinBioLockUnit(uint32_t sessionHandle, uint32_t unitId)
{
    return findSession(sessionHandle) ? S_OK : E_HANDLE;
}

int32_t WinBioUnlockUnit(uint32_t sessionHandle, uint32_t unitId)
{
    return findSession(sessionHandle) ? S_OK : E_HANDLE;
}

int32_t WinBioEnrollBegin(uint32_t sessionHandle, uint8_t subFactor, uint32_t unitId)
{
    Session *s = findSession(sessionHandle);
    if (!s) return E_HANDLE;
    if (subFactor > 10) return E_INVALIDARG;
    s->subFactor = subFactor;
    s->samples = 0;
    return S_OK;
}

int32_t WinBioEnrollCapture(uint32_t sessionHandle, uint32_t *rejectDetail)
{
    Session *s = findSession(sessionHandle);
    char touch[64];
    *rejectDetail = 0;
    if (!s) return E_HANDLE;
    if (!waitTouch(s, touch, sizeof touch)) return WINBIO_E_CANCELED;
    if (strcmp(touch, "-") == 0) *rejectDetail = WINBIO_FP_POOR_QUALITY;
    else if (s->samples > 0 && strcmp(touch, s->finger) != 0) *rejectDetail = WINBIO_FP_MERGE_FAILURE;
    if (*rejectDetail) return WINBIO_E_BAD_CAPTURE;
    snprintf(s->finger, sizeof s->finger, "%s", touch);
    return ++s->samples < SAMPLES_NEEDED ? WINBIO_I_MORE_DATA : S_OK;
}

int32_t WinBioEnrollCommit(uint32_t sessionHandle, Identity *identity, uint8_t *isNewTemplate)
{
    Session *s = findSession(sessionHandle);
    Template t;
    memset(identity, 0, sizeof *identity);
    *isNewTemplate = 0;
    if (!s) return E_HANDLE;
    identity->type = WINBIO_ID_TYPE_GUID;
    s->samples = 0;
    if (findTemplate(s->finger, s->subFactor, &t))
    {
        identity->value.templateGuid = t.id;
        return S_OK;
    }
    getrandom(&t.id, sizeof t.id, 0);
    t.id.data3 = (t.id.data3 & 0x0FFF) | 0x4000;
    t.id.data4[0] = (t.id.data4[0] & 0x3F) | 0x80;
    t.subFactor = s->subFactor;
    snprintf(t.finger, sizeof t.finger, "%s", s->finger);
    FILE *f = openState("templates", "a");
    if (!f) return E_OUTOFMEMORY;
    writeTemplate(f, &t);
    fclose(f);
    identity->value.templateGuid = t.id;
    *isNewTemplate = 1;
    return S_OK;
}

int32_t WinBioEnrollDiscard(uint32_t sessionHandle)
{
    Session *s = findSession(sessionHandle);
    if (!s) return E_HANDLE;
    s->samples = 0;
    return S_OK;
}

int32_t WinBioIdentify(uint32_t sessionHandle, uint32_t *unitId, Identity *identity, uint8_t *subFactor,
    uint32_t *rejectDetail)
{
    Session *s = findSession(sessionHandle);
    char touch[64];
    Template t;
    *unitId = 0;
    memset(identity, 0, sizeof *identity);
    *subFactor = 0;
    *rejectDetail = 0;
    if (!s) return E_HANDLE;
    if (!waitTouch(s, touch, sizeof touch)) return WINBIO_E_CANCELED;
    *unitId = s->unitId;
    if (strcmp(touch, "-") == 0)
    {
        *rejectDetail = WINBIO_FP_POOR_QUALITY;
        return WINBIO_E_BAD_CAPTURE;
    }
    if (!findTemplate(touch, -1, &t)) return WINBIO_E_UNKNOWN_ID;
    identity->type = WINBIO_ID_TYPE_GUID;
    identity->value.templateGuid = t.id;
    *subFactor = t.subFactor;
    return S_OK;
}

int32_t WinBioDeleteTemplate(uint32_t sessionHandle, uint32_t unitId, const Identity *identity, uint8_t subFactor)
{
    char path[4096], newPath[4096];
    Template t;
    int found = 0;
    if (!findSession(sessionHandle)) return E_HANDLE;
    if (identity->type != WINBIO_ID_TYPE_GUID) return WINBIO_E_UNKNOWN_ID;
    FILE *f = openState("templates", "r");
    FILE *kept = f ? openState("templates.new", "w") : NULL;
    if (!kept)
    {
        if (f) fclose(f);
        return WINBIO_E_UNKNOWN_ID;
    }
    while (nextTemplate(f, &t))
    {
        int match = memcmp(&t.id, &identity->value.templateGuid, sizeof t.id) == 0
            && (subFactor == WINBIO_SUBTYPE_ANY || subFactor == t.subFactor);
        if (match) found = 1;
        else writeTemplate(kept, &t);
    }
    fclose(f);
    fclose(kept);
    rename(statePath("templates.new", newPath, sizeof newPath), statePath("templates", path, sizeof path));
    return found ? S_OK : WINBIO_E_UNKNOWN_ID;
}
