/*
 * Stand-in for the USB key and its library Sense4.dll; not the original, and no device.
 * One key, held in memory for the life of the process, with the calls NativeHelper declares.
 * The key starts with user PIN "11111111" and developer PIN "22222222". It cannot run the
 * key's own code: S4Execute hands the input back as the output. Built into Sense4.dll.so.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    unsigned int dwIndex;
    unsigned int dwVersion;
    unsigned long long hLock;
    unsigned char reserve[12];
    unsigned char bAtr[56];
    unsigned char bID[8];
    unsigned int dwAtrLen;
} SENSE4_CONTEXT;

/* The values of NativeHelper's constants that the stand-in uses. */
enum {
    S4_SUCCESS = 0, S4_INVALID_PARAMETER = 2, S4_INSUFFICIENT_BUFFER = 17, S4_UNSUPPORTED = 20,
    S4_FILE_NOT_FOUND = 0x6A82, S4_INSUFFICIENT_SECU_STATE = 0x6982, S4_DIRECTORY_EXIST = 0x6901,
    S4_FILE_EXIST = 0x6A80, S4_INSUFFICIENT_SPACE = 0x6A84, S4_OFFSET_BEYOND = 0x6B00,
    S4_FILE_TYPE_MISMATCH = 0x6981,
    S4_LED_UP = 4, S4_LED_DOWN = 8, S4_LED_WINK = 40, S4_GET_DEVICE_TYPE = 37,
    S4_GET_SERIAL_NUMBER = 38, S4_GET_VM_TYPE = 39, S4_GET_DEVICE_USABLE_SPACE = 41,
    S4_SET_DEVICE_ID = 42, S4_LOCAL_DEVICE = 0, S4_VM_51 = 0, S4_USER_PIN = 161, S4_DEV_PIN = 162,
    S4_EXE_FILE = 8, S4_CREATE_NEW = 165, S4_UPDATE_FILE = 166, S4_CREATE_ROOT_DIR = 171
};

#define SPACE 65536
#define MAX_DIRS 16
#define MAX_FILES 64
#define NAME 32

static unsigned char key_id[8] = { 0x53, 0x34, 0x00, 0x01, 0x12, 0x34, 0x56, 0x78 };
static unsigned char pins[2][24] = { "11111111", "22222222" }; /* user, developer */
static unsigned int pin_len[2] = { 8, 8 };
static int opened, verified[2];
static char dirs[MAX_DIRS][NAME + 2]; /* "\" and "\ID" paths; "" is a free slot */
static char cur[NAME + 2];
static struct { int used; char dir[NAME + 2], id[NAME]; unsigned int type, size; unsigned char *data; } files[MAX_FILES];

static unsigned int free_space(void)
{
    unsigned int used = 0;
    for (int i = 0; i < MAX_FILES; i++)
        if (files[i].used) used += files[i].size;
    return SPACE - used;
}

static int find_dir(const char *path)
{
    for (int i = 0; i < MAX_DIRS; i++)
        if (dirs[i][0] && !strcmp(dirs[i], path)) return i;
    return -1;
}

/* Sets path to the root "\" or to "\ID"; 0 when the ID is too long. */
static int dir_path(char *path, const char *dirId, int root)
{
    if (strlen(dirId) >= NAME) return 0;
    sprintf(path, root ? "\\" : "\\%s", dirId);
    return 1;
}

static int find_file(const char *dir, const char *id)
{
    for (int i = 0; i < MAX_FILES; i++)
        if (files[i].used && !strcmp(files[i].dir, dir) && !strcmp(files[i].id, id)) return i;
    return -1;
}

/* Index of a PIN type, or -1. */
static int pin_index(unsigned int type)
{
    return type == S4_USER_PIN ? 0 : type == S4_DEV_PIN ? 1 : -1;
}

static int pin_matches(const unsigned char *pin, unsigned int len, int i)
{
    return i >= 0 && len == pin_len[i] && !memcmp(pin, pins[i], len);
}

/* Erases directory i and its files, or every directory and file when it is the root. */
static void erase(int i)
{
    int all = !strcmp(dirs[i], "\\");
    for (int f = 0; f < MAX_FILES; f++)
        if (files[f].used && (all || !strcmp(files[f].dir, dirs[i]))) {
            free(files[f].data);
            files[f].used = 0;
        }
    for (int d = 0; d < MAX_DIRS; d++)
        if (all || d == i) dirs[d][0] = 0;
}

unsigned int S4Enum(SENSE4_CONTEXT *ctx, unsigned int *size)
{
    static const unsigned char atr[] = { 0x3B, 0x02, 0x53, 0x34 };
    if (ctx == NULL || *size < sizeof(SENSE4_CONTEXT)) {
        *size = sizeof(SENSE4_CONTEXT);
        return S4_INSUFFICIENT_BUFFER;
    }
    memset(ctx, 0, sizeof(SENSE4_CONTEXT));
    memcpy(ctx->bID, key_id, 8);
    memcpy(ctx->bAtr, atr, sizeof(atr));
    ctx->dwAtrLen = sizeof(atr);
    *size = sizeof(SENSE4_CONTEXT);
    return S4_SUCCESS;
}

unsigned int S4Open(SENSE4_CONTEXT *ctx)
{
    if (memcmp(ctx->bID, key_id, 8)) return S4_INVALID_PARAMETER;
    opened = 1;
    strcpy(cur, "\\");
    return S4_SUCCESS;
}

unsigned int S4Close(SENSE4_CONTEXT *ctx)
{
    if (!opened) return S4_INVALID_PARAMETER;
    opened = verified[0] = verified[1] = 0;
    return S4_SUCCESS;
}

unsigned int S4Control(SENSE4_CONTEXT *ctx, unsigned int code, unsigned char *in, unsigned int inLen,
                       unsigned char *out, unsigned int outLen, unsigned int *ret)
{
    unsigned char buf[8];
    unsigned int n = 0, space;
    if (!opened) return S4_INVALID_PARAMETER;
    switch (code) {
    case S4_LED_UP: case S4_LED_DOWN: case S4_LED_WINK:
        fprintf(stderr, "Sense4 stand-in: LED %s\n", code == S4_LED_UP ? "on" : code == S4_LED_DOWN ? "off" : "blinking");
        break;
    case S4_GET_DEVICE_TYPE: buf[n++] = S4_LOCAL_DEVICE; break;
    case S4_GET_SERIAL_NUMBER: memcpy(buf, key_id, n = 8); break;
    case S4_GET_VM_TYPE: buf[n++] = S4_VM_51; break;
    case S4_GET_DEVICE_USABLE_SPACE:
        for (space = free_space(); n < 4; n++) buf[n] = (unsigned char)(space >> (8 * n));
        break;
    case S4_SET_DEVICE_ID:
        if (!verified[1]) return S4_INSUFFICIENT_SECU_STATE;
        if (in == NULL || inLen < 8) return S4_INVALID_PARAMETER;
        memcpy(key_id, in, 8);
        break;
    default:
        return S4_UNSUPPORTED;
    }
    *ret = n;
    if (n > 0) {
        if (out == NULL || outLen < n) return S4_INSUFFICIENT_BUFFER;
        memcpy(out, buf, n);
    }
    return S4_SUCCESS;
}

unsigned int S4VerifyPin(SENSE4_CONTEXT *ctx, unsigned char *pin, unsigned int len, unsigned int type)
{
    int i = pin_index(type);
    if (!opened || !pin_matches(pin, len, i)) return S4_INVALID_PARAMETER;
    verified[i] = 1;
    return S4_SUCCESS;
}

unsigned int S4ChangePin(SENSE4_CONTEXT *ctx, unsigned char *oldPin, unsigned int oldLen,
                         unsigned char *newPin, unsigned int newLen, unsigned int type)
{
    int i = pin_index(type);
    if (!opened || !pin_matches(oldPin, oldLen, i) || newLen > 24) return S4_INVALID_PARAMETER;
    memcpy(pins[i], newPin, pin_len[i] = newLen);
    return S4_SUCCESS;
}

unsigned int S4CreateDir(SENSE4_CONTEXT *ctx, char *dirId, unsigned int dirSize, unsigned int flags)
{
    char path[NAME + 2];
    int root = flags == S4_CREATE_ROOT_DIR && !strcmp(dirId, "\\"), slot;
    if (!opened) return S4_INVALID_PARAMETER;
    if (!verified[1]) return S4_INSUFFICIENT_SECU_STATE;
    if (!dir_path(path, dirId, root)) return S4_INVALID_PARAMETER;
    if (!root && find_dir("\\") < 0) return S4_FILE_NOT_FOUND;
    if (find_dir(path) >= 0) return S4_DIRECTORY_EXIST;
    for (slot = 0; slot < MAX_DIRS && dirs[slot][0]; slot++) ;
    if (slot == MAX_DIRS) return S4_INSUFFICIENT_SPACE;
    strcpy(dirs[slot], path);
    return S4_SUCCESS;
}

unsigned int S4ChangeDir(SENSE4_CONTEXT *ctx, char *path)
{
    if (!opened) return S4_INVALID_PARAMETER;
    if (find_dir(path) < 0) return S4_FILE_NOT_FOUND;
    strcpy(cur, path);
    return S4_SUCCESS;
}

unsigned int S4EraseDir(SENSE4_CONTEXT *ctx, char *dirId)
{
    char path[NAME + 2];
    int i;
    if (!opened) return S4_INVALID_PARAMETER;
    if (!verified[1]) return S4_INSUFFICIENT_SECU_STATE;
    if (!dir_path(path, dirId, !strcmp(dirId, "\\")) || (i = find_dir(path)) < 0) return S4_FILE_NOT_FOUND;
    erase(i);
    return S4_SUCCESS;
}

unsigned int S4WriteFile(SENSE4_CONTEXT *ctx, char *fileId, unsigned int offset, unsigned char *buffer,
                         unsigned int bufferSize, unsigned int fileSize, unsigned int *written,
                         unsigned int flags, unsigned int fileType)
{
    int f;
    if (!opened) return S4_INVALID_PARAMETER;
    if (!verified[1]) return S4_INSUFFICIENT_SECU_STATE;
    if (find_dir(cur) < 0) return S4_FILE_NOT_FOUND;
    f = find_file(cur, fileId);
    if (flags == S4_CREATE_NEW) {
        if (f >= 0) return S4_FILE_EXIST;
        if (fileSize > free_space()) return S4_INSUFFICIENT_SPACE;
    } else if (flags != S4_UPDATE_FILE) {
        return S4_UNSUPPORTED;
    } else if (f < 0) {
        return S4_FILE_NOT_FOUND;
    }
    /* f < 0 here means a new file of fileSize bytes, made only once the write fits. */
    if ((unsigned long long)offset + bufferSize > (f < 0 ? fileSize : files[f].size)) return S4_OFFSET_BEYOND;
    if (f < 0) {
        if (strlen(fileId) >= NAME) return S4_INVALID_PARAMETER;
        for (f = 0; f < MAX_FILES && files[f].used; f++) ;
        if (f == MAX_FILES) return S4_INSUFFICIENT_SPACE;
        files[f].used = 1;
        strcpy(files[f].dir, cur);
        strcpy(files[f].id, fileId);
        files[f].type = fileType;
        files[f].size = fileSize;
        files[f].data = calloc(fileSize + 1, 1);
    }
    memcpy(files[f].data + offset, buffer, bufferSize);
    *written = bufferSize;
    return S4_SUCCESS;
}

unsigned int S4Execute(SENSE4_CONTEXT *ctx, char *fileId, unsigned char *in, unsigned int inSize,
                       unsigned char *out, unsigned int outSize, unsigned int *ret)
{
    int f;
    if (!opened) return S4_INVALID_PARAMETER;
    if (!verified[0] && !verified[1]) return S4_INSUFFICIENT_SECU_STATE;
    if ((f = find_file(cur, fileId)) < 0) return S4_FILE_NOT_FOUND;
    if (files[f].type != S4_EXE_FILE) return S4_FILE_TYPE_MISMATCH;
    *ret = inSize;
    if (outSize < inSize) return S4_INSUFFICIENT_BUFFER;
    memcpy(out, in, inSize);
    return S4_SUCCESS;
}
