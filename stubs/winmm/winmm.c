/*
 * Stand-in for winmm.dll under Mono (stubs/winmm).
 *
 * Windows' winmm.dll is not there under Mono and these machines have no sound device, so this
 * library takes its place for DllImport("winmm.dll"): Mono loads it as libwinmm.so from
 * LD_LIBRARY_PATH. It is a player that keeps time and makes no sound. It implements only what
 * AudioEngine and MonitorAudioPlayer call:
 *
 *   mciSendString / mciSendStringW (UTF-16 strings, as CharSet.Unicode passes them) with
 *     open "file" [type mpegvideo] alias X     reads the real length with libsndfile
 *     set X time format milliseconds
 *     play X [from N] [to M]
 *     pause X, stop X, seek X to N | start | end, close X
 *     setaudio X volume to N
 *     status X length | position | mode | volume
 *   waveOutGetNumDevs / waveOutGetDevCapsW, which report no output device.
 *
 * Times are milliseconds. While an alias plays, its position moves with the clock from the
 * from point and stops at the to point or the end, where the mode turns "stopped". Every alias
 * is independent. Errors are answered with Windows' MCI error numbers.
 *
 * Build: gcc -shared -fPIC -O2 -o stubs/winmm/libwinmm.so stubs/winmm/winmm.c -lsndfile -lpthread
 */

#include <errno.h>
#include <pthread.h>
#include <sndfile.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>

#define MCIERR_BASE 256
#define MCIERR_UNRECOGNIZED_KEYWORD (MCIERR_BASE + 3)
#define MCIERR_UNRECOGNIZED_COMMAND (MCIERR_BASE + 5)
#define MCIERR_INVALID_DEVICE_NAME (MCIERR_BASE + 7)
#define MCIERR_OUT_OF_MEMORY (MCIERR_BASE + 8)
#define MCIERR_PARAM_OVERFLOW (MCIERR_BASE + 12)
#define MCIERR_BAD_INTEGER (MCIERR_BASE + 14)
#define MCIERR_MISSING_PARAMETER (MCIERR_BASE + 17)
#define MCIERR_FILE_NOT_FOUND (MCIERR_BASE + 19)
#define MCIERR_OUTOFRANGE (MCIERR_BASE + 26)
#define MCIERR_DUPLICATE_ALIAS (MCIERR_BASE + 33)
#define MCIERR_MISSING_DEVICE_NAME (MCIERR_BASE + 36)
#define MCIERR_BAD_TIME_FORMAT (MCIERR_BASE + 37)
#define MCIERR_NO_CLOSING_QUOTE (MCIERR_BASE + 38)
#define MCIERR_INVALID_FILE (MCIERR_BASE + 40)

#define MMSYSERR_BADDEVICEID 2

#define MAX_COMMAND 4096
#define MAX_TOKENS 16

enum mode { MODE_STOPPED, MODE_PLAYING, MODE_PAUSED };

struct device
{
    char *alias;
    long length;
    /* The position at the last open, play, pause, stop or seek. */
    long position;
    /* While playing: the clock time of the play, and where it stops. */
    double started;
    long to;
    enum mode mode;
    long volume;
    struct device *next;
};

static struct device *devices;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static double now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000.0 + ts.tv_nsec / 1000000.0;
}

/* The position now: while playing, the position at the play plus the time since, up to the to
 * point. */
static long position_of(const struct device *dev)
{
    if (dev->mode != MODE_PLAYING)
    {
        return dev->position;
    }
    long position = dev->position + (long)(now_ms() - dev->started);
    return position < dev->to ? position : dev->to;
}

/* A playing device that has reached its to point stops there. */
static void advance(struct device *dev)
{
    if (dev->mode == MODE_PLAYING && position_of(dev) >= dev->to)
    {
        dev->position = dev->to;
        dev->mode = MODE_STOPPED;
    }
}

static struct device *find_device(const char *alias)
{
    for (struct device *dev = devices; dev != NULL; dev = dev->next)
    {
        if (strcasecmp(dev->alias, alias) == 0)
        {
            return dev;
        }
    }
    return NULL;
}

static void remove_device(struct device *dev)
{
    for (struct device **link = &devices; *link != NULL; link = &(*link)->next)
    {
        if (*link == dev)
        {
            *link = dev->next;
            free(dev->alias);
            free(dev);
            return;
        }
    }
}

/* UTF-16 in, UTF-8 out; returns 0 when the text does not fit. */
static int utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t used = 0;
    for (; *in != 0; in++)
    {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00);
            in++;
        }
        char bytes[4];
        size_t n;
        if (c < 0x80)
        {
            bytes[0] = (char)c;
            n = 1;
        }
        else if (c < 0x800)
        {
            bytes[0] = (char)(0xC0 | (c >> 6));
            bytes[1] = (char)(0x80 | (c & 0x3F));
            n = 2;
        }
        else if (c < 0x10000)
        {
            bytes[0] = (char)(0xE0 | (c >> 12));
            bytes[1] = (char)(0x80 | ((c >> 6) & 0x3F));
            bytes[2] = (char)(0x80 | (c & 0x3F));
            n = 3;
        }
        else
        {
            bytes[0] = (char)(0xF0 | (c >> 18));
            bytes[1] = (char)(0x80 | ((c >> 12) & 0x3F));
            bytes[2] = (char)(0x80 | ((c >> 6) & 0x3F));
            bytes[3] = (char)(0x80 | (c & 0x3F));
            n = 4;
        }
        if (used + n >= size)
        {
            return 0;
        }
        memcpy(out + used, bytes, n);
        used += n;
    }
    out[used] = 0;
    return 1;
}

/* Splits the command at spaces in place; a double-quoted token may hold spaces. */
static int tokenize(char *text, char **tokens, int *count)
{
    *count = 0;
    while (*text != 0)
    {
        while (*text == ' ' || *text == '\t')
        {
            text++;
        }
        if (*text == 0)
        {
            break;
        }
        if (*count == MAX_TOKENS)
        {
            return MCIERR_PARAM_OVERFLOW;
        }
        if (*text == '"')
        {
            text++;
            tokens[(*count)++] = text;
            char *end = strchr(text, '"');
            if (end == NULL)
            {
                return MCIERR_NO_CLOSING_QUOTE;
            }
            *end = 0;
            text = end + 1;
        }
        else
        {
            tokens[(*count)++] = text;
            while (*text != 0 && *text != ' ' && *text != '\t')
            {
                text++;
            }
            if (*text != 0)
            {
                *text++ = 0;
            }
        }
    }
    return 0;
}

static int parse_nonnegative(const char *text, long *value)
{
    char *end;
    errno = 0;
    long parsed = strtol(text, &end, 10);
    if (*text == 0 || *end != 0 || errno != 0 || parsed < 0)
    {
        return MCIERR_BAD_INTEGER;
    }
    *value = parsed;
    return 0;
}

/* Writes an ASCII answer into the caller's UTF-16 buffer of size characters. */
static int answer(uint16_t *ret, int size, const char *text)
{
    if (ret == NULL || size <= 0)
    {
        return 0;
    }
    size_t length = strlen(text);
    if (length + 1 > (size_t)size)
    {
        return MCIERR_PARAM_OVERFLOW;
    }
    for (size_t i = 0; i <= length; i++)
    {
        ret[i] = (unsigned char)text[i];
    }
    return 0;
}

static int open_file(char **tokens, int count)
{
    /* open "file" [type mpegvideo] alias X */
    const char *alias = NULL;
    for (int i = 2; i + 1 < count; i += 2)
    {
        if (strcasecmp(tokens[i], "alias") == 0)
        {
            alias = tokens[i + 1];
        }
        else if (strcasecmp(tokens[i], "type") != 0)
        {
            return MCIERR_UNRECOGNIZED_KEYWORD;
        }
    }
    if (count < 2 || alias == NULL)
    {
        return MCIERR_MISSING_PARAMETER;
    }
    if (find_device(alias) != NULL)
    {
        return MCIERR_DUPLICATE_ALIAS;
    }

    /* A URL is no file here, so it is not found like any other missing file. */
    struct stat st;
    if (stat(tokens[1], &st) != 0 || !S_ISREG(st.st_mode))
    {
        return MCIERR_FILE_NOT_FOUND;
    }
    SF_INFO info;
    memset(&info, 0, sizeof(info));
    SNDFILE *file = sf_open(tokens[1], SFM_READ, &info);
    if (file == NULL)
    {
        return MCIERR_INVALID_FILE;
    }
    sf_close(file);
    if (info.samplerate <= 0 || info.frames < 0)
    {
        return MCIERR_INVALID_FILE;
    }

    struct device *dev = calloc(1, sizeof(struct device));
    if (dev == NULL || (dev->alias = strdup(alias)) == NULL)
    {
        free(dev);
        return MCIERR_OUT_OF_MEMORY;
    }
    dev->length = (long)(info.frames * 1000 / info.samplerate);
    dev->mode = MODE_STOPPED;
    dev->volume = 1000;
    dev->next = devices;
    devices = dev;
    return 0;
}

static int play(struct device *dev, char **tokens, int count)
{
    /* play X [from N] [to M]: without from it goes on from the position, without to it plays up
     * to the end. */
    long from = position_of(dev);
    long to = dev->length;
    for (int i = 2; i < count; i += 2)
    {
        long *target;
        if (strcasecmp(tokens[i], "from") == 0)
        {
            target = &from;
        }
        else if (strcasecmp(tokens[i], "to") == 0)
        {
            target = &to;
        }
        else
        {
            return MCIERR_UNRECOGNIZED_KEYWORD;
        }
        if (i + 1 >= count)
        {
            return MCIERR_MISSING_PARAMETER;
        }
        int error = parse_nonnegative(tokens[i + 1], target);
        if (error != 0)
        {
            return error;
        }
    }
    if (from > dev->length || to > dev->length || to < from)
    {
        return MCIERR_OUTOFRANGE;
    }
    dev->position = from;
    dev->to = to;
    dev->started = now_ms();
    dev->mode = MODE_PLAYING;
    return 0;
}

static int seek(struct device *dev, char **tokens, int count)
{
    /* seek X to N | start | end; a seek ends playback. */
    if (count != 4 || strcasecmp(tokens[2], "to") != 0)
    {
        return MCIERR_MISSING_PARAMETER;
    }
    long position;
    if (strcasecmp(tokens[3], "start") == 0)
    {
        position = 0;
    }
    else if (strcasecmp(tokens[3], "end") == 0)
    {
        position = dev->length;
    }
    else
    {
        int error = parse_nonnegative(tokens[3], &position);
        if (error != 0)
        {
            return error;
        }
        if (position > dev->length)
        {
            return MCIERR_OUTOFRANGE;
        }
    }
    dev->position = position;
    dev->mode = MODE_STOPPED;
    return 0;
}

static int status(struct device *dev, char **tokens, int count, uint16_t *ret, int size)
{
    if (count != 3)
    {
        return MCIERR_MISSING_PARAMETER;
    }
    char text[32];
    if (strcasecmp(tokens[2], "length") == 0)
    {
        snprintf(text, sizeof(text), "%ld", dev->length);
    }
    else if (strcasecmp(tokens[2], "position") == 0)
    {
        snprintf(text, sizeof(text), "%ld", position_of(dev));
    }
    else if (strcasecmp(tokens[2], "mode") == 0)
    {
        const char *mode = dev->mode == MODE_PLAYING ? "playing" : dev->mode == MODE_PAUSED ? "paused" : "stopped";
        snprintf(text, sizeof(text), "%s", mode);
    }
    else if (strcasecmp(tokens[2], "volume") == 0)
    {
        snprintf(text, sizeof(text), "%ld", dev->volume);
    }
    else
    {
        return MCIERR_UNRECOGNIZED_KEYWORD;
    }
    return answer(ret, size, text);
}

static int run(char **tokens, int count, uint16_t *ret, int size)
{
    if (count == 0)
    {
        return MCIERR_UNRECOGNIZED_COMMAND;
    }
    const char *verb = tokens[0];
    if (strcasecmp(verb, "open") == 0)
    {
        return open_file(tokens, count);
    }
    if (strcasecmp(verb, "set") != 0 && strcasecmp(verb, "play") != 0 && strcasecmp(verb, "pause") != 0
        && strcasecmp(verb, "stop") != 0 && strcasecmp(verb, "seek") != 0 && strcasecmp(verb, "close") != 0
        && strcasecmp(verb, "setaudio") != 0 && strcasecmp(verb, "status") != 0)
    {
        return MCIERR_UNRECOGNIZED_COMMAND;
    }
    if (count < 2)
    {
        return MCIERR_MISSING_DEVICE_NAME;
    }
    struct device *dev = find_device(tokens[1]);
    if (dev == NULL)
    {
        return MCIERR_INVALID_DEVICE_NAME;
    }
    advance(dev);

    if (strcasecmp(verb, "set") == 0)
    {
        /* set X time format milliseconds: the only time format kept here. */
        if (count != 5 || strcasecmp(tokens[2], "time") != 0 || strcasecmp(tokens[3], "format") != 0)
        {
            return MCIERR_UNRECOGNIZED_KEYWORD;
        }
        if (strcasecmp(tokens[4], "milliseconds") != 0 && strcasecmp(tokens[4], "ms") != 0)
        {
            return MCIERR_BAD_TIME_FORMAT;
        }
        return 0;
    }
    if (strcasecmp(verb, "play") == 0)
    {
        return play(dev, tokens, count);
    }
    if (strcasecmp(verb, "pause") == 0)
    {
        if (dev->mode == MODE_PLAYING)
        {
            dev->position = position_of(dev);
            dev->mode = MODE_PAUSED;
        }
        return 0;
    }
    if (strcasecmp(verb, "stop") == 0)
    {
        dev->position = position_of(dev);
        dev->mode = MODE_STOPPED;
        return 0;
    }
    if (strcasecmp(verb, "seek") == 0)
    {
        return seek(dev, tokens, count);
    }
    if (strcasecmp(verb, "close") == 0)
    {
        remove_device(dev);
        return 0;
    }
    if (strcasecmp(verb, "setaudio") == 0)
    {
        /* setaudio X volume to N, with N from 0 to 1000. */
        if (count != 5 || strcasecmp(tokens[2], "volume") != 0 || strcasecmp(tokens[3], "to") != 0)
        {
            return MCIERR_UNRECOGNIZED_KEYWORD;
        }
        long volume;
        int error = parse_nonnegative(tokens[4], &volume);
        if (error != 0)
        {
            return error;
        }
        if (volume > 1000)
        {
            return MCIERR_OUTOFRANGE;
        }
        dev->volume = volume;
        return 0;
    }
    return status(dev, tokens, count, ret, size);
}

int mciSendStringW(const uint16_t *command, uint16_t *returnString, int returnLength, void *callback)
{
    (void)callback;
    char text[MAX_COMMAND];
    char *tokens[MAX_TOKENS];
    int count;

    if (returnString != NULL && returnLength > 0)
    {
        returnString[0] = 0;
    }
    if (command == NULL)
    {
        return MCIERR_UNRECOGNIZED_COMMAND;
    }
    if (!utf16_to_utf8(command, text, sizeof(text)))
    {
        return MCIERR_PARAM_OVERFLOW;
    }
    int error = tokenize(text, tokens, &count);
    if (error != 0)
    {
        return error;
    }

    pthread_mutex_lock(&lock);
    error = run(tokens, count, returnString, returnLength);
    pthread_mutex_unlock(&lock);
    return error;
}

int mciSendString(const uint16_t *command, uint16_t *returnString, int returnLength, void *callback)
{
    return mciSendStringW(command, returnString, returnLength, callback);
}

/* No sound device: there is no output device to list. */
unsigned int waveOutGetNumDevs(void)
{
    return 0;
}

unsigned int waveOutGetDevCapsW(uintptr_t deviceId, void *caps, unsigned int size)
{
    (void)deviceId;
    (void)caps;
    (void)size;
    return MMSYSERR_BADDEVICEID;
}
