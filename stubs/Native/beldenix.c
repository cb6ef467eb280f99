/*
 * Stand-in for beldenix.dll, the native library of the Beldenix (GarveBex) in-game ad service, as the game's ad SDK
 * imports it (Beldenix.cs, UnityAudio.cs, UnityVideo.cs, NativeUrlRegistry.cs, Beldenix.PluginTexture.cs,
 * BeldenixPlacement.cs): every function under the entry point its DllImport names, cdecl. Built into the game's
 * output folder as beldenix.dll.so, the first name .NET probes on Linux for DllImport("beldenix.dll").
 * No ad network, no revenue, no impressions.
 *
 * It keeps the settings it is given and counts request, resource and ad-content ids (from 1). The ad formats are
 * answered from their names: BannerWxH and AudioWxH are W×H pixels, Video16x9 and Video4x3 that ratio at 720 lines,
 * RewardedVideo a 1280×720 full-screen video; no name gives a corner radius (0).
 * The ad server is the game id (SetGameId, from the preferences' gameId): the game's https address on the stand-in
 * server, e.g. https://localhost:5443/beldenix/eltedor-gym; its creatives are GAMEID/video.mp4 and GAMEID/audio.wav,
 * an ad's landing page GAMEID/click/CONTENT. A game id that is not an https address leaves every placement with no ad.
 *
 * Everything happens on the caller's thread. What the SDK reports comes through the callbacks registered with
 * RegisterEventCallback, delivered during Update, SetEventsSimulatedDelay seconds (of Update time) after it happened:
 *  - Init: Ready (the country of the locale's LANG, GdprApplies as set, no IP: the stand-in sends no request);
 *  - once initialised and while ads loading is enabled, each placement of a display format gets one ad content
 *    (CreateAdContent, AdContentPlacements with that placement), within MaxActiveAdContents live contents and
 *    MaxConcurrentAdRequests loading ones (negative: no limit), its resource named to the placement by a
 *    PlacementInteraction not pressed (the one event that joins a placement and a resource): a video format's
 *    content is the server's video, played through the video bridge at the format's size, Loaded (and its
 *    resource ready) when the bridge reports its first frame; a banner's is a blank image made here
 *    (ResourceTexture, ResourceReady), Loaded at once, its pixels given to Unity's texture-update callback
 *    (GetUpdateTextureCallback: opaque white); a content that goes (RemoveAdContent) releases its resource
 *    (ResourceReleased). NoAd when there is no ad server or the media type is not supported
 *    (SetSupportedMediaType), Failed when the player reports an error;
 *  - a loaded content is Visible (once) when the visibility checker's last scores for its placement
 *    (SetPlacementVisibility) give it screen area, facing and less than full occlusion, and, when the placement's
 *    position and the visibility ray are known, it lies within the placement's near and far distances of the ray's
 *    origin (far 0: no limit); positions and the ray are taken in the SetRayAxisOrder order, a disabled axis as 0;
 *  - a video's volume is sent to its player: 0 when muted, else master volume × its own volume, times, for
 *    placements with position-dependant volume, 1 up to the max-volume distance from the ray's origin, falling
 *    linearly to 0 at the mute distance;
 *  - RequestAudioAd: AnotherAudioAdActive, MissingAudioPlacement (no placement of an audio format),
 *    VolumeTooLowOrMuted (master volume 0) or NoAd, else Loading, then the server's audio through the audio bridge
 *    (played at once when autoplay, else ReadyToPlay until the same request asks again with autoplay), Playing with
 *    AudioAdProgress while it plays, then, when it stops, FinishedComplete if it ran to its end (finished, or at its
 *    end or rewound), else FinishedIncomplete; a player error is NetworkError or InvalidData; StopAudioAd: Stopped;
 *  - a tap (PlacementInteract) inside a clickable placement with a loaded content: PlacementInteraction (pressed,
 *    with the content's resource), Clicked, then the landing page's address through the URL relay;
 *  - log lines go to the logger relay at or below SetLogLevel (from Error), with SetLogFormat's prefix and clock.
 * Strings and arrays it returns are malloc'd, freed by FreeCscPointer; strings it is handed stay the caller's.
 * Bridge callbacks it hands the managed players are handles (resource id × 8 + role) that the CallN functions
 * resolve. Dispose releases the players and forgets placements and contents, keeping settings and registrations.
 */
#include <math.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { EV_READY = 0, EV_INTERACTION = 4, EV_CREATE = 5, EV_PLACEMENTS = 6, EV_CONTENT = 7, EV_REMOVE = 9,
       EV_AUDIO_STATUS = 26, EV_AUDIO_PROGRESS = 27, EV_RES_READY = 28, EV_RES_RELEASED = 29, EV_RES_TEXTURE = 30,
       EV_COUNT = 33, EV_URL = 100 };
enum { LOADED = 1, FAILED = -1, VISIBLE = 2, CLICKED = 4, NO_AD = 5 };
enum { KIND_IMAGE = 1, KIND_VIDEO = 3, KIND_AUDIO = 4 };
enum { A_LOADING = 1, A_READY = 2, A_PLAYING = 3, A_COMPLETE = 4, A_UNKNOWN = -1, A_NETWORK = -2, A_INVALID = -3,
       A_VOLUME = -4, A_ANOTHER = -6, A_MISSING = -7, A_NO_AD = -8, A_INCOMPLETE = -9, A_STOPPED = -11 };
enum { ROLE_STATE = 1, ROLE_SIZE, ROLE_MESSAGE, ROLE_ERROR, ROLE_DONE };
enum { C_PLACEMENTS, C_CONTENTS, C_LOADED, C_VISIBLE, C_CLICKED, C_NO_AD, C_FAILED, C_AUDIO, C_AUDIO_DONE, C_N };
static const char *counter_names[C_N] = { "placements", "adContents", "loaded", "visible", "clicked", "noAd",
                                          "failed", "audioAds", "audioCompleted" };

typedef void (*fn_i)(int);
typedef void (*fn_ii)(int, int);
typedef void (*fn_iii)(int, int, int);
typedef void (*fn_s)(const char *);
typedef void (*fn_log)(int, const char *, const char *, int);
typedef void (*fn_vol)(int, double, double);
typedef void (*fn_release)(int, void *);
typedef void (*fn_video)(int, int, int, int, const char *, int, int, void *, void *, void *, void *);
typedef void (*fn_audio)(int, const char *, int, void *, void *, void *);

typedef struct { double due; int type, a, b, c, d, e, f; double x; } event_t;
typedef struct
{
    int used, index, format, channel, clickable, loading_mode, fallback, volume_control, has_position, has_scores;
    char *remote_id;
    double position[3], size, width, height, near_distance, far_distance, area, facing, occlusion;
    int content, resource, kind, loaded, visible, muted; /* its ad content (0: none yet); loaded -1: failed */
    double volume, sent_volume;
} placement_t;

static void *events[EV_COUNT], *video_bridge[5], *audio_bridge[5];
static fn_s url_relay;
static fn_log logger;
static event_t *queue;
static int queued, queue_size;
static placement_t placements[256];
static int bound, initialized, loading_enabled = 1, log_level = 1, log_clock, texture_format, request_ids,
           resource_ids, content_ids, audit_ids, force_sandbox, max_requests = -1, max_contents = -1, user_age = -1,
           user_gender, gdpr_applies = -1, gdpr_consent = -1, coppa, consent_dialog, overlay,
           axis[3] = { 1, 2, 3 }, axis_on[3] = { 1, 1, 1 }, unsupported[8], ray_set, counters[C_N];
static char *game_id, *user_id, *bundle_id, *tag_filter, *tag_value, *consent_string, *log_prefix;
static double clock_now, event_delay, master_volume = 1, loud_distance, mute_distance, ray[6];
static struct { int active, request, resource, autoplay, skippable, status; } audio;
static struct { int active, start[C_N], stop[C_N]; } audits[64];

static char *copy(const char *s) { return s ? strdup(s) : NULL; }
static void keep(char **field, const char *s) { free(*field); *field = copy(s); }
static void *handle(int resource, int role) { return (void *)(intptr_t)(resource * 8 + role); }
static const char *server(void) { return game_id && strncmp(game_id, "https://", 8) == 0 ? game_id : NULL; }

static void say(int level, const char *format, ...)
{
    char text[1024], line[1400];
    va_list args;
    if (!logger || level > log_level) return;
    va_start(args, format);
    vsnprintf(text, sizeof text, format, args);
    va_end(args);
    if (log_clock) snprintf(line, sizeof line, "%s[%.3f] %s", log_prefix ? log_prefix : "", clock_now, text);
    else snprintf(line, sizeof line, "%s%s", log_prefix ? log_prefix : "", text);
    logger(level, line, NULL, -1);
}

static void push(event_t e)
{
    if (queued == queue_size)
    {
        queue_size = queue_size ? queue_size * 2 : 32;
        queue = realloc(queue, queue_size * sizeof *queue);
    }
    e.due = clock_now + event_delay;
    queue[queued++] = e;
}

static char *country(void)
{
    const char *names[] = { "LC_ALL", "LC_MESSAGES", "LANG" }, *lang = NULL, *under;
    char code[3] = "";
    for (int i = 0; i < 3 && !lang; i++) if (getenv(names[i]) && *getenv(names[i])) lang = getenv(names[i]);
    if (lang && (under = strchr(lang, '_')) && strlen(under) >= 3) { code[0] = under[1]; code[1] = under[2]; }
    return strdup(code);
}

static void deliver(const event_t *e)
{
    void *cb = e->type < EV_COUNT ? events[e->type] : NULL;
    if (e->type == EV_URL)
    {
        char url[1200];
        if (!url_relay || !server()) return;
        snprintf(url, sizeof url, "%s/click/%d", server(), e->a);
        url_relay(url);
        return;
    }
    if (!cb) return;
    switch (e->type)
    {
    case EV_READY: ((void (*)(char *, int, char *))cb)(country(), e->a, strdup("")); break;
    case EV_CREATE: case EV_REMOVE: ((fn_i)cb)(e->a); break;
    case EV_AUDIO_STATUS: case EV_RES_READY: case EV_RES_RELEASED: ((fn_ii)cb)(e->a, e->b); break;
    case EV_INTERACTION: case EV_CONTENT: ((fn_iii)cb)(e->a, e->b, e->c); break;
    case EV_AUDIO_PROGRESS: ((void (*)(int, int, double, int))cb)(e->a, e->b, e->x, e->c); break;
    case EV_RES_TEXTURE: ((void (*)(int, int, int, int, int, int))cb)(e->a, e->b, e->c, e->d, e->e, e->f); break;
    case EV_PLACEMENTS:
    {
        int32_t *list = malloc(2 * sizeof *list); /* length, then the placement indexes */
        list[0] = 1;
        list[1] = e->b;
        ((void (*)(int, int32_t *, int))cb)(e->a, list, e->c);
        break;
    }
    }
}

/* ---- ad formats (Beldenix.AdFormat), from their names ---- */

static const struct { int id, width, height, banner, video, audio; } formats[] = {
    { 1, 960, 720, 0, 1, 0 },   { 2, 1280, 720, 0, 1, 0 },  { 3, 300, 250, 1, 0, 0 },   { 4, 728, 90, 1, 0, 0 },
    { 5, 160, 600, 1, 0, 0 },   { 6, 300, 600, 1, 0, 0 },   { 7, 970, 250, 1, 0, 0 },   { 8, 320, 50, 1, 0, 0 },
    { 9, 320, 320, 1, 0, 0 },   { 10, 300, 250, 0, 0, 1 },  { 11, 728, 90, 0, 0, 1 },   { 101, 1280, 720, 0, 1, 0 },
};
static int format_at(int id)
{
    for (int i = 0; i < (int)(sizeof formats / sizeof *formats); i++) if (formats[i].id == id) return i;
    return -1;
}
int CS_GarveBex_AdFormatIsValid(int f) { return format_at(f) >= 0; }
int CS_GarveBex_AdFormatWidth(int f) { return format_at(f) >= 0 ? formats[format_at(f)].width : 0; }
int CS_GarveBex_AdFormatHeight(int f) { return format_at(f) >= 0 ? formats[format_at(f)].height : 0; }
int CS_GarveBex_AdFormatIsBanner(int f) { return format_at(f) >= 0 && formats[format_at(f)].banner; }
int CS_GarveBex_AdFormatIsVideo(int f) { return format_at(f) >= 0 && formats[format_at(f)].video; }
int CS_GarveBex_AdFormatIsAudio(int f) { return format_at(f) >= 0 && formats[format_at(f)].audio; }
int CS_GarveBex_AdFormatCornerRadius(int f) { (void)f; return 0; }

/* ---- placements and their ad contents ---- */

static placement_t *placement(int index, int create)
{
    placement_t *free_slot = NULL;
    for (int i = 0; i < 256; i++)
    {
        if (placements[i].used && placements[i].index == index) return &placements[i];
        if (!placements[i].used && !free_slot) free_slot = &placements[i];
    }
    if (!create || !free_slot) return NULL;
    memset(free_slot, 0, sizeof *free_slot);
    free_slot->used = 1;
    free_slot->index = index;
    free_slot->volume = 1;
    free_slot->sent_volume = -1;
    return free_slot;
}

static placement_t *by_resource(int resource)
{
    for (int i = 0; i < 256 && resource; i++)
        if (placements[i].used && placements[i].resource == resource) return &placements[i];
    return NULL;
}

static void drop_content(placement_t *p)
{
    if (!p->content) return;
    if (p->kind == KIND_VIDEO && video_bridge[4])
        ((fn_release)video_bridge[4])(p->resource, handle(p->resource, ROLE_DONE));
    if (p->resource) push((event_t){ .type = EV_RES_RELEASED, .a = p->resource, .b = p->kind });
    push((event_t){ .type = EV_REMOVE, .a = p->content });
    p->content = p->resource = p->kind = p->loaded = p->visible = 0;
    p->sent_volume = -1;
}

static void content_event(placement_t *p, int value)
{
    push((event_t){ .type = EV_CONTENT, .a = p->content, .b = value, .c = p->format });
}

static void fill(placement_t *p)
{
    int at = format_at(p->format), live = 0, loading = 0;
    char url[1200];
    for (int i = 0; i < 256; i++)
        if (placements[i].used && placements[i].resource) { live++; loading += placements[i].loaded == 0; }
    if ((max_contents >= 0 && live >= max_contents) || (max_requests >= 0 && loading >= max_requests)) return;
    p->content = ++content_ids;
    counters[C_CONTENTS]++;
    push((event_t){ .type = EV_CREATE, .a = p->content });
    push((event_t){ .type = EV_PLACEMENTS, .a = p->content, .b = p->index, .c = p->format });
    if (!server() || unsupported[formats[at].video ? 2 : 1])
    {
        counters[C_NO_AD]++;
        say(2, "Beldenix: no ad for placement %d (%s)", p->index,
            server() ? "media type not supported" : "no ad server: the game id is not an https address");
        content_event(p, NO_AD);
        return;
    }
    p->resource = ++resource_ids;
    push((event_t){ .type = EV_INTERACTION, .a = p->index, .b = 0, .c = p->resource });
    if (formats[at].video)
    {
        p->kind = KIND_VIDEO;
        snprintf(url, sizeof url, "%s/video.mp4", server());
        if (video_bridge[0])
            ((fn_video)video_bridge[0])(p->resource, formats[at].width, formats[at].height, 0, url, 1, 0,
                handle(p->resource, ROLE_STATE), handle(p->resource, ROLE_SIZE), handle(p->resource, ROLE_MESSAGE),
                handle(p->resource, ROLE_ERROR));
        if (video_bridge[1]) ((fn_i)video_bridge[1])(p->resource);
        say(5, "Beldenix: ad content %d on placement %d: video %s", p->content, p->index, url);
        return;
    }
    p->kind = KIND_IMAGE;
    p->loaded = 1;
    counters[C_LOADED]++;
    push((event_t){ .type = EV_RES_TEXTURE, .a = p->resource, .b = KIND_IMAGE, .c = texture_format,
                    .d = formats[at].width, .e = formats[at].height });
    push((event_t){ .type = EV_RES_READY, .a = p->resource, .b = KIND_IMAGE });
    content_event(p, LOADED);
    say(3, "Beldenix: ad content %d loaded on placement %d (image)", p->content, p->index);
}

static void mapped(const double *v, double *out)
{
    for (int i = 0; i < 3; i++) out[i] = axis_on[i] && axis[i] >= 1 && axis[i] <= 3 ? v[axis[i] - 1] : 0;
}

/* the placement's distance from the visibility ray's origin, -1 when either is unknown */
static double distance_to(const placement_t *p)
{
    double at[3], eye[3], d, distance = 0;
    if (!ray_set || !p->has_position) return -1;
    mapped(p->position, at);
    mapped(ray, eye);
    for (int i = 0; i < 3; i++) { d = at[i] - eye[i]; distance += d * d; }
    return sqrt(distance);
}

/* on screen by the visibility checker's last scores, and within its distances when they can be told */
static int shown(const placement_t *p, double distance)
{
    return p->has_scores && p->area > 0 && p->facing > 0 && p->occlusion < 1
        && (distance < 0 || (distance >= p->near_distance && (p->far_distance <= 0 || distance <= p->far_distance)));
}

/* ---- the bridges' callbacks into this library ---- */

static void end_audio(int status)
{
    if (!audio.active) return;
    if (status) push((event_t){ .type = EV_AUDIO_STATUS, .a = audio.request, .b = status });
    if (audio.resource)
    {
        if (audio_bridge[4]) ((fn_release)audio_bridge[4])(audio.resource, handle(audio.resource, ROLE_DONE));
        push((event_t){ .type = EV_RES_RELEASED, .a = audio.resource, .b = KIND_AUDIO });
    }
    audio.active = audio.resource = 0;
}

static void audio_status(int status)
{
    if (audio.status == status) return;
    audio.status = status;
    push((event_t){ .type = EV_AUDIO_STATUS, .a = audio.request, .b = status });
}

static void relay(void *h, int a, int b, int c, double x, double y, const char *text)
{
    int resource = (int)((intptr_t)h / 8), role = (int)((intptr_t)h % 8);
    placement_t *p = by_resource(resource);
    if (role == ROLE_MESSAGE) say(5, "Beldenix: resource %d: %s", resource, text ? text : "");
    if (role == ROLE_DONE && !a) say(5, "Beldenix: resource %d not released: %s", resource, text ? text : "");
    if (audio.active && resource == audio.resource)
    {
        if (role == ROLE_STATE && (b || (audio.status == A_PLAYING && !a)))
        {
            int complete = b || x <= 0 || x >= y - 0.05; /* a clip that ran to its end has rewound */
            counters[C_AUDIO_DONE] += complete;
            end_audio(complete ? A_COMPLETE : A_INCOMPLETE);
        }
        else if (role == ROLE_STATE && a)
        {
            audio_status(A_PLAYING);
            push((event_t){ .type = EV_AUDIO_PROGRESS, .a = resource, .x = y > 0 ? x / y : 0, .c = audio.skippable });
        }
        else if (role == ROLE_STATE && audio.status == A_LOADING) audio_status(A_READY);
        else if (role == ROLE_ERROR)
        {
            say(1, "Beldenix: audio ad %d failed: %s", audio.request, text ? text : "");
            end_audio(a == 1 ? A_NETWORK : a == 2 ? A_INVALID : A_UNKNOWN);
        }
        return;
    }
    if (!p) return;
    if (role == ROLE_SIZE && c && p->loaded == 0)
    {
        p->loaded = 1;
        counters[C_LOADED]++;
        push((event_t){ .type = EV_RES_READY, .a = resource, .b = KIND_VIDEO });
        content_event(p, LOADED);
        say(3, "Beldenix: ad content %d loaded on placement %d (video %dx%d)", p->content, p->index, a, b);
    }
    if (role == ROLE_ERROR && p->loaded >= 0)
    {
        p->loaded = -1; /* its player stays until the placement goes */
        counters[C_FAILED]++;
        say(1, "Beldenix: ad content %d failed on placement %d: %s", p->content, p->index, text ? text : "");
        content_event(p, FAILED);
    }
}

void CS_GarveBex_Support_UnityAudio_CallN_StringVoid(void *cb, const char *s) { relay(cb, 0, 0, 0, 0, 0, s); }
void CS_GarveBex_Support_UnityAudio_CallN_StringIntVoid(void *cb, const char *s, int i) { relay(cb, i, 0, 0, 0, 0, s); }
void CS_GarveBex_Support_UnityAudio_CallN_BoolBoolDoubleDoubleVoid(void *cb, int a, int b, double x, double y)
{
    relay(cb, a, b, 0, x, y, NULL);
}
void CS_GarveBex_Support_UnityAudio_CallN_BoolStringVoid(void *cb, int a, const char *s) { relay(cb, a, 0, 0, 0, 0, s); }
void CS_GarveBex_Support_UnityVideo_CallN_StringVoid(void *cb, const char *s) { relay(cb, 0, 0, 0, 0, 0, s); }
void CS_GarveBex_Support_UnityVideo_CallN_StringIntVoid(void *cb, const char *s, int i) { relay(cb, i, 0, 0, 0, 0, s); }
void CS_GarveBex_Support_UnityVideo_CallN_BoolBoolDoubleDoubleVoid(void *cb, int a, int b, double x, double y)
{
    relay(cb, a, b, 0, x, y, NULL);
}
void CS_GarveBex_Support_UnityVideo_CallN_BoolStringVoid(void *cb, int a, const char *s) { relay(cb, a, 0, 0, 0, 0, s); }
void CS_GarveBex_Support_UnityVideo_CallN_IntIntBoolVoid(void *cb, int a, int b, int c) { relay(cb, a, b, c, 0, 0, NULL); }

/* slots: 0 create, 1 play, 2 pause, 3 volume, 4 release */
void CS_GarveBex_Support_UnityAudio_RegisterMethod(int slot, void *fn) { if (slot >= 0 && slot < 5) audio_bridge[slot] = fn; }
void CS_GarveBex_Support_UnityVideo_RegisterMethod(int slot, void *fn) { if (slot >= 0 && slot < 5) video_bridge[slot] = fn; }
void CS_GarveBex_Support_UnityNative_RegisterMethod(int slot, void *fn) { if (slot == 0) url_relay = (fn_s)fn; }
void CS_GarveBex_Support_UnityLogger_RegisterMethod(int slot, void *fn) { if (slot == 0) logger = (fn_log)fn; }

/* Unity's texture-update plugin event (IUnityRenderingExtensions: UpdateTextureBeginV2 9, EndV2 10) */
typedef struct { void *data; intptr_t texture; unsigned int user, format, width, height, bpp; } texture_update_t;
static void update_texture(int event, void *data)
{
    texture_update_t *u = data;
    placement_t *p;
    if (event == 9)
    {
        size_t size = (size_t)u->width * u->height * u->bpp;
        p = by_resource((int)u->user);
        u->data = p && p->kind == KIND_IMAGE ? memset(malloc(size), 0xFF, size) : NULL;
    }
    else if (event == 10)
    {
        free(u->data);
        u->data = NULL;
    }
}
void *CS_GarveBex_GetUpdateTextureCallback(void) { return (void *)update_texture; }

/* ---- life cycle ---- */

char *CS_GarveBex_SdkVersion(void) { return strdup("0.1.0-standin"); }
char *CS_GarveBex_SdkCommit(void) { return strdup("standin"); }
void CS_GarveBex_FreeCscPointer(void *pointer) { free(pointer); }
void CS_GarveBex_UnityBind(void) { bound = 1; }
void CS_GarveBex_CreateThread(void) { say(5, "Beldenix: the stand-in works on the Update thread, no worker thread"); }
void CS_GarveBex_RegisterEventCallback(int type, void *callback) { if (type >= 0 && type < EV_COUNT) events[type] = callback; }
int CS_GarveBex_NextRequestId(void) { return ++request_ids; }
int CS_GarveBex_NextResourceId(void) { return ++resource_ids; }
int CS_GarveBex_CanPlayAudioAdsWithCurrentDeviceVolume(void) { return master_volume > 0; }

void CS_GarveBex_Init(void)
{
    if (initialized)
    {
        say(2, "Beldenix: already initialised");
        return;
    }
    initialized = 1;
    push((event_t){ .type = EV_READY, .a = gdpr_applies });
    if (server()) say(4, "Beldenix: started, ads from %s%s", server(), force_sandbox ? " (sandbox)" : "");
    else say(1, "Beldenix: no ad server: the game id '%s' is not an https address", game_id ? game_id : "");
}

void CS_GarveBex_Update(double delta)
{
    char url[1200];
    int n = 0, count;
    event_t *ready;
    if (!initialized) return;
    clock_now += delta > 0 ? delta : 0;
    for (int i = 0; i < 256 && bound && loading_enabled; i++)
    {
        placement_t *p = &placements[i];
        if (p->used && !p->content && format_at(p->format) >= 0 && !formats[format_at(p->format)].audio) fill(p);
    }
    if (bound && audio.active && !audio.resource)
    {
        if (!server()) end_audio(A_NO_AD);
        else
        {
            audio.resource = ++resource_ids;
            snprintf(url, sizeof url, "%s/audio.wav", server());
            if (audio_bridge[0])
                ((fn_audio)audio_bridge[0])(audio.resource, url, 0, handle(audio.resource, ROLE_STATE),
                                            handle(audio.resource, ROLE_MESSAGE), handle(audio.resource, ROLE_ERROR));
            if (audio.autoplay && audio_bridge[1]) ((fn_i)audio_bridge[1])(audio.resource);
        }
    }
    for (int i = 0; i < 256; i++)
    {
        placement_t *p = &placements[i];
        double distance = p->used ? distance_to(p) : -1, volume;
        if (p->used && p->loaded > 0 && !p->visible && shown(p, distance))
        {
            p->visible = 1;
            counters[C_VISIBLE]++;
            content_event(p, VISIBLE);
            say(4, "Beldenix: ad content %d visible on placement %d (area %.3f)", p->content, p->index, p->area);
        }
        if (!p->used || p->kind != KIND_VIDEO || !video_bridge[3]) continue;
        volume = p->muted ? 0 : master_volume * p->volume;
        if (p->volume_control == 1 && distance > loud_distance && mute_distance > loud_distance)
            volume *= distance >= mute_distance ? 0 : (mute_distance - distance) / (mute_distance - loud_distance);
        if (volume != p->sent_volume) ((fn_vol)video_bridge[3])(p->resource, p->sent_volume = volume, 0);
    }
    if (!queued) return;
    ready = malloc(queued * sizeof *ready);
    count = queued;
    queued = 0;
    for (int i = 0; i < count; i++)
    {
        if (queue[i].due <= clock_now) ready[n++] = queue[i];
        else queue[queued++] = queue[i];
    }
    for (int i = 0; i < n; i++) deliver(&ready[i]);
    free(ready);
}

void CS_GarveBex_Dispose(void)
{
    for (int i = 0; i < 256; i++)
    {
        if (!placements[i].used) continue;
        drop_content(&placements[i]);
        free(placements[i].remote_id);
        placements[i].used = 0;
    }
    end_audio(0);
    queued = 0;
    initialized = 0;
    say(4, "Beldenix: disposed");
}

void CS_GarveBex_DisposeIfNeeded(void) { if (initialized) CS_GarveBex_Dispose(); }

/* ---- audits: what happened between StartAudit and StopAudit, and the settings in force ---- */

static int audit_slot(int id) { return id > 0 && id <= audit_ids && id > audit_ids - 64 ? (id - 1) % 64 : -1; }

int CS_GarveBex_StartAudit(void)
{
    int slot = audit_ids % 64;
    audits[slot].active = 1;
    memcpy(audits[slot].start, counters, sizeof counters);
    return ++audit_ids;
}

void CS_GarveBex_StopAudit(int id)
{
    int slot = audit_slot(id);
    if (slot < 0 || !audits[slot].active) return;
    audits[slot].active = 0;
    memcpy(audits[slot].stop, counters, sizeof counters);
}

static void json_text(FILE *f, const char *key, const char *value)
{
    fprintf(f, ",\"%s\":", key);
    if (!value) { fputs("null", f); return; }
    fputc('"', f);
    for (; *value; value++)
    {
        if (*value == '"' || *value == '\\') fprintf(f, "\\%c", *value);
        else if ((unsigned char)*value < 0x20) fprintf(f, "\\u%04x", *value);
        else fputc(*value, f);
    }
    fputc('"', f);
}

char *CS_GarveBex_GetAuditJson(int id)
{
    int slot = audit_slot(id);
    char *text = NULL;
    size_t size = 0;
    FILE *f;
    if (slot < 0) return NULL;
    f = open_memstream(&text, &size);
    fprintf(f, "{\"session\":%d,\"active\":%s", id, audits[slot].active ? "true" : "false");
    for (int c = 0; c < C_N; c++)
        fprintf(f, ",\"%s\":%d", counter_names[c],
                (audits[slot].active ? counters[c] : audits[slot].stop[c]) - audits[slot].start[c]);
    json_text(f, "gameId", game_id);
    json_text(f, "userId", user_id);
    json_text(f, "bundleId", bundle_id);
    json_text(f, "adTagFilter", tag_filter);
    json_text(f, "adTagValue", tag_value);
    json_text(f, "gdprConsentString", consent_string);
    fprintf(f, ",\"forceSandbox\":%d,\"userAge\":%d,\"userGender\":%d,\"gdprApplies\":%d,\"gdprConsent\":%d,"
               "\"coppa\":%d,\"allowConsentDialog\":%d,\"maxConcurrentAdRequests\":%d,\"maxActiveAdContents\":%d,"
               "\"placementDebugOverlay\":%d}",
            force_sandbox, user_age, user_gender, gdpr_applies, gdpr_consent, coppa, consent_dialog, max_requests,
            max_contents, overlay);
    fclose(f);
    return text;
}

void CS_GarveBex_PrintAuditReport(int id)
{
    char *json = CS_GarveBex_GetAuditJson(id);
    if (logger && json)
    {
        size_t size = strlen(json) + 32;
        char *line = malloc(size);
        snprintf(line, size, "Beldenix audit: %s", json);
        logger(4, line, NULL, -1);
        free(line);
    }
    else say(2, "Beldenix: no audit session %d", id);
    free(json);
}

/* ---- settings (the entry points are the DllImports' EntryPoint names; the C# names in comments) ---- */

void CS_GarveBex_57fdf9f_n_9e7b21db(int v) { force_sandbox = v; }                  /* SetForceSandbox */
void CS_GarveBex_57fdf9f_n_c745627c(int v) { max_requests = v; }                   /* SetMaxConcurrentAdRequests */
void CS_GarveBex_57fdf9f_n_eb71584a(int v) { max_contents = v; }                   /* SetMaxActiveAdContents */
void CS_GarveBex_57fdf9f_n_585e4cd7(double s) { event_delay = s > 0 ? s : 0; }     /* SetEventsSimulatedDelay */
void CS_GarveBex_57fdf9f_n_b29f5528(double v) { master_volume = v; }               /* SetVideoMasterVolume */
void CS_GarveBex_57fdf9f_n_a56c7fe5(int v) { texture_format = v; }                 /* SetTextureFormat */
void CS_GarveBex_57fdf9f_n_bbf7ec0c(const char *s) { keep(&tag_filter, s); }       /* SetAdTagFilter */
void CS_GarveBex_57fdf9f_n_90c80695(const char *s) { keep(&tag_value, s); }        /* SetAdTagValue */
void CS_GarveBex_57fdf9f_n_0250e962(const char *s) { keep(&game_id, s); }          /* SetGameId */
void CS_GarveBex_57fdf9f_n_b9d931d6(const char *s) { keep(&user_id, s); }          /* SetUserId */
void CS_GarveBex_57fdf9f_n_e606ed2e(const char *s) { keep(&bundle_id, s); }        /* SetBundleId */
void CS_GarveBex_57fdf9f_n_c7cff5bc(int v) { user_age = v; }                       /* SetUserAge */
void CS_GarveBex_57fdf9f_n_8a3f2e9b(int v) { user_gender = v; }                    /* SetUserGender */
void CS_GarveBex_57fdf9f_n_39c98708(int v) { gdpr_applies = v; }                   /* SetGdprApplies */
void CS_GarveBex_57fdf9f_n_6ec63994(const char *s) { keep(&consent_string, s); }   /* SetGdprConsentString */
void CS_GarveBex_57fdf9f_n_676e1644(int v) { gdpr_consent = v; }                   /* SetGdprConsent */
void CS_GarveBex_57fdf9f_n_e6c73364(int v) { coppa = v; }                          /* SetCoppa */
void CS_GarveBex_57fdf9f_n_627a498e(int v) { consent_dialog = v; }                 /* SetAllowConsentDialog */
void CS_GarveBex_57fdf9f_n_3370b6de(int v) { log_level = v; }                      /* SetLogLevel */
void CS_GarveBex_57fdf9f_n_62102bfc(int v) { loading_enabled = v; }                /* SetAdsLoadingEnabled */
void CS_GarveBex_57fdf9f_n_d9a1f369(int v) { overlay = v; }                        /* SetPlacementDebugOverlayEnabled */
void CS_GarveBex_57fdf9f_n_aee141c3(double loud, double mute)                      /* SetPositionDependantAudioVolumeDistance */
{
    loud_distance = loud;
    mute_distance = mute;
}

void CS_GarveBex_57fdf9f_n_0f3e4db1(int colors, int timestamp, const char *prefix) /* SetLogFormat */
{
    (void)colors; /* the game's logger colours the lines by level */
    log_clock = timestamp;
    keep(&log_prefix, prefix);
}

void CS_GarveBex_57fdf9f_n_b3857b48(int type, int supported)                       /* SetSupportedMediaType */
{
    if (type >= 0 && type < 8) unsupported[type] = !supported;
}

void CS_GarveBex_57fdf9f_n_0d8cc08c(int x, int y, int z, int on_x, int on_y, int on_z) /* SetRayAxisOrder */
{
    axis[0] = x, axis[1] = y, axis[2] = z;
    axis_on[0] = on_x, axis_on[1] = on_y, axis_on[2] = on_z;
}

void CS_GarveBex_57fdf9f_n_209753f1(double x, double y, double z, double dx, double dy, double dz) /* SetVisibilityRay */
{
    ray[0] = x, ray[1] = y, ray[2] = z, ray[3] = dx, ray[4] = dy, ray[5] = dz;
    ray_set = 1;
}

/* SetPlacement */
void CS_GarveBex_57fdf9f_n_c7cb427e(int index, int format, int channel, int clickable, int mode, const char *remote_id,
                                    int fallback)
{
    placement_t *p = placement(index, 1);
    if (!p) { say(1, "Beldenix: too many placements, %d left out", index); return; }
    if (p->content && p->format != format) drop_content(p);
    if (!p->format) counters[C_PLACEMENTS]++;
    p->format = format, p->channel = channel, p->clickable = clickable, p->loading_mode = mode, p->fallback = fallback;
    keep(&p->remote_id, remote_id);
    if (format_at(format) < 0) say(2, "Beldenix: placement %d has no ad format %d", index, format);
    else say(5, "Beldenix: placement %d set, format %d, channel %d", index, format, channel);
}

void CS_GarveBex_57fdf9f_n_14231e54(int index)                                     /* RemovePlacement */
{
    placement_t *p = placement(index, 0);
    if (!p) return;
    drop_content(p);
    free(p->remote_id);
    p->used = 0;
}

void CS_GarveBex_57fdf9f_n_2d5e4d4b(int index, double x, double y, double z)       /* SetPlacementPosition */
{
    placement_t *p = placement(index, 1);
    if (!p) return;
    p->position[0] = x, p->position[1] = y, p->position[2] = z;
    p->has_position = 1;
}

void CS_GarveBex_57fdf9f_n_d2e552df(int index, double size, double width, double height) /* SetPlacementSize */
{
    placement_t *p = placement(index, 1);
    if (p) p->size = size, p->width = width, p->height = height;
}

void CS_GarveBex_57fdf9f_n_90e33760(int index, double near_distance, double far_distance) /* SetPlacementDistances */
{
    placement_t *p = placement(index, 1);
    if (p) p->near_distance = near_distance, p->far_distance = far_distance;
}

void CS_GarveBex_57fdf9f_n_c69385ca(int index, int control)                        /* SetPlacementAudioVolumeControl */
{
    placement_t *p = placement(index, 1);
    if (p) p->volume_control = control;
}

void CS_GarveBex_57fdf9f_n_b5b6d3c2(int resource, double volume)                   /* SetVideoVolume */
{
    placement_t *p = by_resource(resource);
    if (p) p->volume = volume;
}

void CS_GarveBex_57fdf9f_n_37a3b204(int resource, int mute)                        /* SetAudioMute */
{
    placement_t *p = by_resource(resource);
    if (p) p->muted = mute;
    if (audio.active && audio.resource == resource && audio_bridge[3])
        ((fn_vol)audio_bridge[3])(resource, mute ? 0 : 1, 0);
}

void CS_GarveBex_57fdf9f_n_27323e24(void)                                          /* RefreshStaticAds */
{
    for (int i = 0; i < 256; i++)
        if (placements[i].used && placements[i].kind != KIND_VIDEO) drop_content(&placements[i]);
}

void CS_GarveBex_57fdf9f_n_a18effa6(int request, int autoplay, int rewarded, int skippable) /* RequestAudioAd */
{
    int status = 0, audio_placement = 0;
    if (audio.active && audio.request == request && audio.status == A_READY && autoplay && audio_bridge[1])
    {
        ((fn_i)audio_bridge[1])(audio.resource);
        return;
    }
    for (int i = 0; i < 256; i++)
        if (placements[i].used && CS_GarveBex_AdFormatIsAudio(placements[i].format)) audio_placement = 1;
    counters[C_AUDIO]++;
    status = audio.active ? A_ANOTHER : !audio_placement ? A_MISSING : master_volume <= 0 ? A_VOLUME
           : !server() || unsupported[5] ? A_NO_AD : 0;
    say(4, "Beldenix: audio ad %d requested (%s%s%s): %d", request, autoplay ? "autoplay" : "on request",
        rewarded ? ", rewarded" : "", skippable ? ", skippable" : "", status ? status : A_LOADING);
    if (status)
    {
        push((event_t){ .type = EV_AUDIO_STATUS, .a = request, .b = status });
        return;
    }
    memset(&audio, 0, sizeof audio);
    audio.active = 1, audio.request = request, audio.autoplay = autoplay, audio.skippable = skippable;
    audio_status(A_LOADING);
}

void CS_GarveBex_57fdf9f_n_e2d8b71d(void) { end_audio(A_STOPPED); }              /* StopAudioAd */

void CS_GarveBex_57fdf9f_n_a5646e6b(void)                                          /* LogCurrentVisibility */
{
    for (int i = 0; i < 256; i++)
    {
        placement_t *p = &placements[i];
        if (!p->used) continue;
        say(4, "Beldenix: placement %d: ad content %d %s, area %.3f, facing %.2f, occlusion %.2f, distance %.1f%s",
            p->index, p->content, p->loaded > 0 ? "loaded" : p->loaded ? "failed" : "not loaded", p->area, p->facing, p->occlusion,
            distance_to(p), shown(p, distance_to(p)) ? ": visible" : "");
    }
}

/* the managed placement's own imports (BeldenixPlacement.cs) */

void CS_GarveBex_SetPlacementVisibility(int index, double area, double facing, double occlusion)
{
    placement_t *p = placement(index, 1);
    if (p) p->area = area, p->facing = facing, p->occlusion = occlusion, p->has_scores = 1;
}

void CS_GarveBex_PlacementInteract(int index, double u, double v)
{
    placement_t *p = placement(index, 0);
    if (!p || !p->clickable || p->loaded <= 0 || u < 0 || u > 1 || v < 0 || v > 1)
    {
        say(5, "Beldenix: tap on placement %d at (%.2f, %.2f) not taken", index, u, v);
        return;
    }
    counters[C_CLICKED]++;
    push((event_t){ .type = EV_INTERACTION, .a = p->index, .b = 1, .c = p->resource });
    content_event(p, CLICKED);
    push((event_t){ .type = EV_URL, .a = p->content });
    say(4, "Beldenix: ad content %d clicked on placement %d", p->content, p->index);
}
