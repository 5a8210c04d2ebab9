/* Stand-in for iFlytek's MSC SDK (msc.dll, offline text-to-speech), which can't be had here.
 * Built into libmsc.so, which Mono loads for [DllImport("msc.dll")] beside the calling assembly.
 * It holds only the functions that TTS.cs calls, and hands the synthesis on to espeak-ng:
 * the voice xiaoyan, the only one the callers name, is espeak-ng's Mandarin voice cmn, and
 * espeak-ng's own data replaces the vendor's resource files. No account is checked. */
#include <espeak-ng/speak_lib.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { ERR_NOT_LOGGED_IN = 1, ERR_NO_SESSION, ERR_ENGINE };
enum { STILL_HAVE_DATA = 1, DATA_END = 2 };
#define CHUNK_BYTES 8000
#define MAX_SESSIONS 16

typedef struct {
    char id[32];
    int used, sample_rate;
    short *pcm;
    size_t samples, given;
} Session;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int logged_in, engine_rate, next_id;
static Session sessions[MAX_SESSIONS];
static short *heard;
static size_t heard_count;

static int on_synth(short *wav, int count, espeak_EVENT *events)
{
    (void)events;
    if (count > 0) {
        heard = realloc(heard, (heard_count + count) * sizeof(short));
        memcpy(heard + heard_count, wav, count * sizeof(short));
        heard_count += count;
    }
    return 0;
}

static Session *find(const char *id)
{
    for (int i = 0; i < MAX_SESSIONS; i++)
        if (sessions[i].used && id && strcmp(sessions[i].id, id) == 0)
            return &sessions[i];
    return NULL;
}

int MSPLogin(const char *user, const char *password, const char *configs)
{
    (void)user; (void)password; (void)configs;
    pthread_mutex_lock(&lock);
    /* started again after espeak_Terminate, espeak-ng hangs in its next synthesis: it starts once and stays */
    if (engine_rate <= 0) {
        engine_rate = espeak_Initialize(AUDIO_OUTPUT_SYNCHRONOUS, 0, NULL, espeakINITIALIZE_DONT_EXIT);
        if (engine_rate > 0 && espeak_SetVoiceByName("cmn") != EE_OK)
            engine_rate = 0;
        if (engine_rate > 0)
            espeak_SetSynthCallback(on_synth);
    }
    logged_in = engine_rate > 0;
    int ret = logged_in ? 0 : ERR_ENGINE;
    pthread_mutex_unlock(&lock);
    return ret;
}

/* the sign-in ends, and every session begun under it with it */
int MSPLogout(void)
{
    pthread_mutex_lock(&lock);
    logged_in = 0;
    for (int i = 0; i < MAX_SESSIONS; i++)
        sessions[i].used = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

const char *QTTSSessionBegin(const char *params, int *errorCode)
{
    Session *s = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; logged_in && i < MAX_SESSIONS && !s; i++)
        if (!sessions[i].used)
            s = &sessions[i];
    if (s) {
        const char *rate = params ? strstr(params, "sample_rate") : NULL;
        s->sample_rate = rate && (rate = strchr(rate, '=')) ? atoi(rate + 1) : 16000;
        snprintf(s->id, sizeof s->id, "msc-session-%d", ++next_id);
        s->used = 1;
        free(s->pcm);
        s->pcm = NULL;
        s->samples = s->given = 0;
    }
    *errorCode = !logged_in ? ERR_NOT_LOGGED_IN : s ? 0 : ERR_NO_SESSION;
    pthread_mutex_unlock(&lock);
    return s ? s->id : NULL;
}

int QTTSTextPut(const char *sessionID, const char *textString, unsigned int textLen, const char *params)
{
    (void)params;
    pthread_mutex_lock(&lock);
    Session *s = find(sessionID);
    int ret = s ? 0 : ERR_NO_SESSION;
    if (s) {
        char *text = strndup(textString, textLen);
        heard_count = 0;
        if (espeak_Synth(text, textLen + 1, 0, POS_CHARACTER, 0, espeakCHARS_UTF8, NULL, NULL) != EE_OK
            || espeak_Synchronize() != EE_OK)
            ret = ERR_ENGINE;
        free(text);
        /* espeak-ng speaks at its own rate: resample linearly to the session's sample_rate */
        size_t out = heard_count * (size_t)s->sample_rate / engine_rate;
        free(s->pcm);
        s->pcm = malloc((out + 1) * sizeof(short));
        for (size_t i = 0; i < out; i++) {
            double at = (double)i * engine_rate / s->sample_rate;
            size_t k = (size_t)at;
            double next = k + 1 < heard_count ? heard[k + 1] : heard[k];
            s->pcm[i] = (short)(heard[k] + (next - heard[k]) * (at - k));
        }
        s->samples = ret == 0 ? out : 0;
        s->given = 0;
    }
    pthread_mutex_unlock(&lock);
    return ret;
}

const void *QTTSAudioGet(const char *sessionID, unsigned int *audioLen, int *synthStatus, int *errorCode)
{
    pthread_mutex_lock(&lock);
    Session *s = find(sessionID);
    const void *data = NULL;
    *audioLen = 0;
    *errorCode = s ? 0 : ERR_NO_SESSION;
    if (s) {
        size_t left = (s->samples - s->given) * sizeof(short);
        *audioLen = left < CHUNK_BYTES ? left : CHUNK_BYTES;
        data = s->pcm + s->given;
        s->given += *audioLen / sizeof(short);
        *synthStatus = s->given < s->samples ? STILL_HAVE_DATA : DATA_END;
    }
    pthread_mutex_unlock(&lock);
    return data;
}

int QTTSSessionEnd(const char *sessionID, const char *hints)
{
    (void)hints;
    pthread_mutex_lock(&lock);
    Session *s = find(sessionID);
    if (s) {
        free(s->pcm);
        s->pcm = NULL;
        s->used = 0;
    }
    pthread_mutex_unlock(&lock);
    return s ? 0 : ERR_NO_SESSION;
}
