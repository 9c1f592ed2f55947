/* Stand-in for winmm.dll's MCI (mciSendString) on Linux, where Windows has no audio device layer
 * to call. Not a player: it makes no sound. It handles only the commands VoicePlayer sends and
 * keeps each opened clip "playing" for the clip's real length (a wav's length from its header;
 * any other file, whose length it cannot read, stops at once). Built by src/ClassBoardWidget.csproj
 * into libwinmm.so beside the exe; Mono resolves the winmm.dll import to it. */
#include <stdio.h>
#include <string.h>
#include <time.h>

#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define SLOTS 16

static struct clip { char alias[128]; long length_ms; double started; int open; } clips[SLOTS];

static double now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000.0 + t.tv_nsec / 1e6;
}

static unsigned long le(const unsigned char *p, int n)
{
    unsigned long v = 0;
    while (n-- > 0) v = (v << 8) | p[n];
    return v;
}

/* A RIFF/WAVE file's length: the data chunk's bytes over the fmt chunk's bytes a second. */
static long wav_length_ms(FILE *f)
{
    unsigned char h[12], c[8], fmt[16];
    unsigned long rate = 0;
    if (fread(h, 1, 12, f) != 12 || memcmp(h, "RIFF", 4) || memcmp(h + 8, "WAVE", 4)) return 0;
    while (fread(c, 1, 8, f) == 8)
    {
        unsigned long size = le(c + 4, 4);
        if (!memcmp(c, "fmt ", 4) && size >= 16)
        {
            if (fread(fmt, 1, 16, f) != 16) return 0;
            rate = le(fmt + 8, 4);
            size -= 16;
        }
        else if (!memcmp(c, "data", 4))
            return rate ? (long)(size * 1000.0 / rate) : 0;
        if (fseek(f, (long)(size + (size & 1)), SEEK_CUR)) return 0;
    }
    return 0;
}

static struct clip *find(const char *alias)
{
    for (int i = 0; i < SLOTS; i++)
        if (clips[i].open && !strcmp(clips[i].alias, alias)) return &clips[i];
    return NULL;
}

int mciSendString(const char *command, char *ret, int retLen, void *hwnd)
{
    char verb[16], alias[128], file[1024], what[32] = "";
    struct clip *c;
    (void)hwnd;
    if (ret && retLen > 0) ret[0] = 0;
    if (sscanf(command, "open \"%1023[^\"]\" type %*s alias %127s", file, alias) == 2)
    {
        FILE *f = fopen(file, "rb");
        if (!f) return MCIERR_FILE_NOT_FOUND;
        for (c = clips; c < clips + SLOTS && c->open; c++) ;
        if (c == clips + SLOTS) { fclose(f); return MCIERR_INVALID_DEVICE_NAME; }
        snprintf(c->alias, sizeof c->alias, "%s", alias);
        c->length_ms = wav_length_ms(f);
        c->started = -1;
        c->open = 1;
        fclose(f);
        return 0;
    }
    if (sscanf(command, "%15s %127s %31s", verb, alias, what) < 2) return MCIERR_UNRECOGNIZED_COMMAND;
    if (!(c = find(alias))) return MCIERR_INVALID_DEVICE_NAME;
    if (!strcmp(verb, "play")) c->started = now_ms();
    else if (!strcmp(verb, "stop")) c->started = -1;
    else if (!strcmp(verb, "close")) c->open = 0;
    else if (!strcmp(verb, "status") && !strcmp(what, "mode"))
    {
        int playing = c->started >= 0 && now_ms() - c->started < c->length_ms;
        if (ret && retLen > 0) snprintf(ret, (size_t)retLen, "%s", playing ? "playing" : "stopped");
    }
    else return MCIERR_UNRECOGNIZED_COMMAND;
    return 0;
}
