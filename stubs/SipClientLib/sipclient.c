/*
 * stubs/SipClientLib: a small working replacement of the native SipClientLib.dll that
 * TraySoftPhone/src/SIP.cs calls. It does the SIP work over UDP through Sofia-SIP's
 * nua user agent, which runs in its own thread; every call from the program is executed
 * in that thread. Sound devices, video and SOCKS are plain stand-ins (standins.c).
 */
#define NUA_HMAGIC_T int
#include <ctype.h>
#include <netdb.h>
#include <pthread.h>
#include <semaphore.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <sys/mman.h>
#include <sys/socket.h>
#include <sofia-sip/su_wait.h>
#include <sofia-sip/nua.h>
#include <sofia-sip/nua_tag.h>
#include <sofia-sip/sip_header.h>
#include <sofia-sip/sip_status.h>
#include <sofia-sip/msg_header.h>
#include "sipclient.h"

/* The values of SIP_CALLBACK and SIP_STATE in SipTypes.cs. */
enum { CALL_CONNECTED, CALL_INCOMINGCALL, CALL_FINISHED, ERROR, CALL_REJECTED, CALL_DTMF,
       STATE_CHANGED, VIDEO_FRAME_READY, REG_REGISTERED, REG_UNREGISTERED };
enum { IDLE, CALLING, RINGING, CONNECTED, HOLD, REGISTERING, REGISTERED, UNREGISTERED };

typedef void (*sip_callback)(int kind, uint32_t dwParam, const wchar16 *wzParam);

static sip_callback callback;
static int private_channel;
static FILE *log_file;
static pthread_t worker;
static sem_t ready;
static char *interface_url;
static su_root_t *root;
static nua_t *nua;
static su_timer_t *keep_alive_timer;
static nua_handle_t *reg, *call, *keep_alive_handle;
static int reg_tries, call_tries, keep_alive_tries;
static int incoming, connected, held, current_state = -1;
static char peer_uri[256], peer_address[64];
static int peer_port, peer_dtmf_type = 101;
static int rtp_socket = -1, rtp_port;
static uint16_t rtp_sequence;
static uint32_t rtp_timestamp;
static wchar16 *low_buffer; /* caller URI of CALL_INCOMINGCALL; its address fits in 32 bits */

/* Account and call settings, kept as UTF-8. */
static char *domain, *proxy, *remote_id, *user_id, *user_name, *password, *user_info;
static int expires = 3600, keep_alive, keep_alive_interval = 30, dtmf_type;
static int preferred_codec, codec_set[8] = { 0, 8, 18, 3 }, codec_count = 4;

char *u8dup(const wchar16 *w)
{
    size_t n = 0, i, o = 0;
    while (w && w[n])
        n++;
    char *s = malloc(n * 3 + 1);
    for (i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80)
            s[o++] = c;
        else if (c < 0x800)
            s[o++] = 0xC0 | c >> 6, s[o++] = 0x80 | (c & 0x3F);
        else if (c < 0x10000)
            s[o++] = 0xE0 | c >> 12, s[o++] = 0x80 | (c >> 6 & 0x3F), s[o++] = 0x80 | (c & 0x3F);
        else
            s[o++] = 0xF0 | c >> 18, s[o++] = 0x80 | (c >> 12 & 0x3F), s[o++] = 0x80 | (c >> 6 & 0x3F), s[o++] = 0x80 | (c & 0x3F);
    }
    s[o] = 0;
    return s;
}

void u16copy(const char *s, wchar16 *out, int size)
{
    const unsigned char *p = (const unsigned char *)s;
    int o = 0;
    while (*p && o < size - 2) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000)
            out[o++] = 0xD800 + ((c - 0x10000) >> 10), c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        out[o++] = c;
    }
    if (size > 0)
        out[o] = 0;
}

static void log_line(const char *format, ...)
{
    va_list args;
    time_t now = time(NULL);
    char stamp[32];
    if (!log_file)
        return;
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
    fprintf(log_file, "%s ", stamp);
    va_start(args, format);
    vfprintf(log_file, format, args);
    va_end(args);
    fputc('\n', log_file);
    fflush(log_file);
}

static void emit(int kind, uint32_t param, const char *text)
{
    wchar16 buffer[512];
    u16copy(text ? text : "", buffer, 512);
    log_line("event %d %u %s", kind, param, text ? text : "");
    if (callback)
        callback(kind, param, buffer);
}

static void set_state(int state)
{
    if (state != current_state)
        emit(STATE_CHANGED, current_state = state, "");
}

/* Runs function in the user agent's thread and returns its result; 0 when not started. */
static int execute(int (*function)(void *), void *arg)
{
    int result = 0;
    if (!nua)
        return 0;
    if (pthread_equal(pthread_self(), worker))
        return function(arg);
    su_task_execute(su_root_task(root), function, arg, &result);
    return result;
}

/* A SIP URI as it stands, a user or number at the domain, or a host. */
static const char *sip_url(char *buffer, size_t size, const char *target, const char *at_domain)
{
    if (strncmp(target, "sip:", 4) == 0 || strncmp(target, "sips:", 5) == 0)
        snprintf(buffer, size, "%s", target);
    else if (at_domain && !strchr(target, '@'))
        snprintf(buffer, size, "sip:%s@%s", target, at_domain);
    else
        snprintf(buffer, size, "sip:%s", target);
    return buffer;
}

static const char *from_header(char *buffer, size_t size, const char *display)
{
    snprintf(buffer, size, "\"%s\" <sip:%s@%s>", display, user_id, domain);
    return buffer;
}

/* Sends the following requests through the proxy, when one is set. */
static void apply_proxy(void)
{
    char url[256];
    nua_set_params(nua, NUTAG_PROXY(URL_STRING_MAKE(proxy[0] ? sip_url(url, sizeof url, proxy, NULL) : NULL)), TAG_END());
}

/* The address that packets to the proxy leave from, for the SDP. */
static void local_address(char *buffer, size_t size)
{
    char host[128];
    struct addrinfo hints = { .ai_family = AF_INET, .ai_socktype = SOCK_DGRAM }, *info = NULL;
    struct sockaddr_in self;
    socklen_t length = sizeof self;
    int s = socket(AF_INET, SOCK_DGRAM, 0);
    snprintf(buffer, size, "127.0.0.1");
    sscanf(strncmp(proxy, "sip:", 4) == 0 ? proxy + 4 : proxy, "%127[^:;]", host);
    if (getaddrinfo(host, "5060", &hints, &info) == 0 && connect(s, info->ai_addr, info->ai_addrlen) == 0
        && getsockname(s, (struct sockaddr *)&self, &length) == 0)
        inet_ntop(AF_INET, &self.sin_addr, buffer, size);
    if (info)
        freeaddrinfo(info);
    close(s);
}

static const char *codec_name(int type)
{
    switch (type) {
    case 0: return "PCMU";
    case 3: return "GSM";
    case 8: return "PCMA";
    case 18: return "G729";
    }
    return NULL;
}

/* An audio offer or answer: the preferred codec first, then the codec set, then telephone-event. */
static const char *sdp(void)
{
    static char text[1024];
    char address[64], formats[64], maps[512];
    int i, o = 0, m = 0, types[9];
    types[0] = preferred_codec;
    for (i = 0; i < codec_count; i++)
        if (codec_set[i] != preferred_codec)
            types[++o] = codec_set[i];
    for (i = 0, formats[0] = maps[0] = 0; i <= o; i++) {
        if (!codec_name(types[i]))
            continue;
        sprintf(formats + strlen(formats), "%d ", types[i]);
        m += sprintf(maps + m, "a=rtpmap:%d %s/8000\r\n", types[i], codec_name(types[i]));
    }
    local_address(address, sizeof address);
    snprintf(text, sizeof text,
             "v=0\r\no=- 1 %ld IN IP4 %s\r\ns=-\r\nc=IN IP4 %s\r\nt=0 0\r\nm=audio %d RTP/AVP %s101\r\n"
             "%sa=rtpmap:101 telephone-event/8000\r\na=fmtp:101 0-15\r\na=%s\r\n",
             (long)time(NULL), address, address, rtp_port, formats, maps, held ? "sendonly" : "sendrecv");
    return text;
}

/* Where the peer's SDP wants audio, and telephone-event, sent. */
static void read_peer_sdp(sip_t const *sip)
{
    char text[2048], name[32], *p;
    int type;
    if (!sip || !sip->sip_payload)
        return;
    snprintf(text, sizeof text, "%.*s", (int)sip->sip_payload->pl_len, sip->sip_payload->pl_data);
    if ((p = strstr(text, "c=IN IP4 ")))
        sscanf(p + 9, "%63[^\r\n ]", peer_address);
    if ((p = strstr(text, "m=audio ")))
        peer_port = atoi(p + 8);
    for (p = text; (p = strstr(p, "a=rtpmap:")); p++)
        if (sscanf(p, "a=rtpmap:%d %31[^/]", &type, name) == 2 && strcmp(name, "telephone-event") == 0)
            peer_dtmf_type = type;
}

static void end_call(void)
{
    call = NULL;
    connected = held = incoming = peer_port = 0;
    set_state(IDLE);
}

static void finish(int byRemote, const char *reason)
{
    emit(CALL_FINISHED, byRemote, reason);
    end_call();
}

/* Answers a 401 or 407 once per request with the account's user id and password. */
static int authenticate(nua_handle_t *nh, int *tries, sip_t const *sip)
{
    msg_auth_t const *challenge = sip ? (sip->sip_www_authenticate ? sip->sip_www_authenticate : sip->sip_proxy_authenticate) : NULL;
    char credentials[512];
    if (!challenge || !tries || (*tries)++ > 0)
        return 0;
    snprintf(credentials, sizeof credentials, "%s:%s:%s:%s", challenge->au_scheme,
             msg_params_find(challenge->au_params, "realm="), user_id, password);
    nua_authenticate(nh, NUTAG_AUTH(credentials), TAG_END());
    return 1;
}

static void on_event(nua_event_t event, int status, char const *phrase, nua_t *ua, nua_magic_t *magic,
                     nua_handle_t *nh, int *tries, sip_t const *sip, tagi_t tags[])
{
    int state = 0;
    if (status >= 200)
        log_line("%s %d %s", nua_event_name(event), status, phrase);
    if ((status == 401 || status == 407) && authenticate(nh, tries, sip))
        return;
    switch (event) {
    case nua_r_register:
    case nua_r_unregister:
        if (status >= 200 && status < 300) {
            emit(event == nua_r_register ? REG_REGISTERED : REG_UNREGISTERED, 0, "");
            set_state(event == nua_r_register ? REGISTERED : UNREGISTERED);
        } else if (status >= 300)
            emit(ERROR, status, phrase);
        break;
    case nua_r_invite:
        if (nh != call)
            break;
        if (status >= 180 && status < 200)
            set_state(RINGING);
        else if (status >= 200 && status < 300 && connected)
            set_state(held ? HOLD : CONNECTED);
        else if (status >= 200 && status < 300) {
            connected = 1;
            read_peer_sdp(sip);
            emit(CALL_CONNECTED, 0, peer_uri);
            set_state(CONNECTED);
        } else if (status >= 300 && connected) {
            held = !held;
            emit(ERROR, status, phrase);
        } else if (status >= 300) {
            emit(CALL_REJECTED, status, phrase);
            end_call();
        }
        break;
    case nua_r_message:
    case nua_r_options:
        if (status >= 300)
            emit(ERROR, status, phrase);
        break;
    case nua_i_invite:
        if (call && nh != call) {
            nua_respond(nh, SIP_486_BUSY_HERE, TAG_END());
        } else if (nh == call) {
            read_peer_sdp(sip);
            nua_respond(nh, SIP_200_OK, SIPTAG_CONTENT_TYPE_STR("application/sdp"), SIPTAG_PAYLOAD_STR(sdp()), TAG_END());
        } else {
            call = nh;
            incoming = 1;
            call_tries = 0;
            nua_handle_bind(nh, &call_tries);
            read_peer_sdp(sip);
            url_e(peer_uri, sizeof peer_uri, sip->sip_from->a_url);
            nua_respond(nh, SIP_180_RINGING, TAG_END());
            set_state(RINGING);
            u16copy(peer_uri, low_buffer, 2048);
            emit(CALL_INCOMINGCALL, (uint32_t)(uintptr_t)low_buffer, sip->sip_from->a_display ? sip->sip_from->a_display : "");
        }
        break;
    case nua_i_ack:
        if (nh == call && !connected) {
            connected = 1;
            emit(CALL_CONNECTED, 0, peer_uri);
            set_state(CONNECTED);
        }
        break;
    case nua_i_bye:
    case nua_i_cancel:
        if (nh == call)
            finish(1, event == nua_i_bye ? "BYE" : "CANCEL");
        break;
    case nua_i_state:
        tl_gets(tags, NUTAG_CALLSTATE_REF(state), TAG_END());
        if (state == nua_callstate_terminated && nh != reg && nh != keep_alive_handle) {
            if (nh == call)
                finish(1, phrase);
            nua_handle_destroy(nh);
        }
        break;
    case nua_r_shutdown:
        if (status >= 200)
            su_root_break(root);
        break;
    default:
        break;
    }
}

static void *run_stack(void *arg)
{
    root = su_root_create(NULL);
    if (root)
        nua = nua_create(root, (nua_callback_f)on_event, NULL, NUTAG_URL(interface_url),
                         NUTAG_MEDIA_ENABLE(0), NUTAG_AUTOALERT(0), NUTAG_AUTOANSWER(0), TAG_END());
    sem_post(&ready);
    if (nua) {
        su_root_run(root);
        nua_destroy(nua);
    }
    if (root)
        su_root_destroy(root);
    return NULL;
}

int SIP_InitLib(sip_callback handler, int privateChannel, const wchar16 *logPath, const wchar16 *iface)
{
    struct sockaddr_in any = { .sin_family = AF_INET };
    socklen_t length = sizeof any;
    char *path = u8dup(logPath);
    if (nua) {
        free(path);
        return 0;
    }
    callback = handler;
    private_channel = privateChannel;
    log_file = path[0] ? fopen(path, "a") : stderr;
    free(path);
    if (!log_file)
        log_file = stderr;
    if (!low_buffer)
        low_buffer = mmap(NULL, 4096, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, -1, 0);
    if (!domain)
        domain = strdup(""), proxy = strdup(""), remote_id = strdup(""), user_id = strdup(""),
        user_name = strdup(""), password = strdup(""), user_info = strdup("");
    free(interface_url);
    interface_url = u8dup(iface);
    su_init();
    sem_init(&ready, 0, 0);
    pthread_create(&worker, NULL, run_stack, NULL);
    sem_wait(&ready);
    if (!nua) {
        pthread_join(worker, NULL);
        su_deinit();
        log_line("cannot listen on %s", interface_url);
        return 0;
    }
    rtp_socket = socket(AF_INET, SOCK_DGRAM, 0);
    bind(rtp_socket, (struct sockaddr *)&any, sizeof any);
    getsockname(rtp_socket, (struct sockaddr *)&any, &length);
    rtp_port = ntohs(any.sin_port);
    current_state = -1;
    log_line("listening on %s, %s channel", interface_url, private_channel ? "private" : "public");
    return 1;
}

static int shutdown_stack(void *arg)
{
    if (keep_alive_timer)
        su_timer_destroy(keep_alive_timer);
    keep_alive_timer = NULL;
    nua_shutdown(nua);
    return 1;
}

void SIP_FreeLib(void)
{
    if (!nua)
        return;
    execute(shutdown_stack, NULL);
    pthread_join(worker, NULL);
    nua = NULL;
    root = NULL;
    reg = call = keep_alive_handle = NULL;
    connected = held = incoming = 0;
    close(rtp_socket);
    su_deinit();
    log_line("stopped");
    if (log_file != stderr)
        fclose(log_file);
    log_file = NULL;
}

void SIP_LogWrite(const wchar16 *tag, const wchar16 *text)
{
    char *t = u8dup(tag), *s = u8dup(text);
    log_line("[%s] %s", t, s);
    free(t);
    free(s);
}

static int do_register(void *arg)
{
    char from[512], registrar[256], expiry[16];
    apply_proxy();
    if (!reg)
        reg = nua_handle(nua, &reg_tries, SIPTAG_TO_STR(from_header(from, sizeof from, user_name)),
                         SIPTAG_FROM_STR(from), TAG_END());
    reg_tries = 0;
    snprintf(expiry, sizeof expiry, "%d", expires);
    set_state(REGISTERING);
    nua_register(reg, NUTAG_REGISTRAR(URL_STRING_MAKE(sip_url(registrar, sizeof registrar, domain, NULL))),
                 NUTAG_M_USERNAME(user_id), SIPTAG_EXPIRES_STR(expiry), TAG_END());
    return 1;
}

static int do_unregister(void *arg)
{
    if (!reg)
        return 0;
    reg_tries = 0;
    nua_unregister(reg, TAG_END());
    return 1;
}

int SIP_Register(void) { return execute(do_register, NULL); }
int SIP_Unregister(void) { return execute(do_unregister, NULL); }

struct invite { const char *target, *display, *subject; };

static int do_invite(void *arg)
{
    struct invite *request = arg;
    char from[512];
    if (call)
        return 0;
    apply_proxy();
    sip_url(peer_uri, sizeof peer_uri, request->target, domain);
    call = nua_handle(nua, &call_tries, NUTAG_URL(peer_uri), SIPTAG_TO_STR(peer_uri),
                      SIPTAG_FROM_STR(from_header(from, sizeof from, request->display)), TAG_END());
    call_tries = incoming = connected = held = 0;
    set_state(CALLING);
    nua_invite(call, TAG_IF(request->subject, SIPTAG_SUBJECT_STR(request->subject)),
               SIPTAG_CONTENT_TYPE_STR("application/sdp"), SIPTAG_PAYLOAD_STR(sdp()), TAG_END());
    return 1;
}

int SIP_MakeCall(const wchar16 *target, const wchar16 *callerId)
{
    struct invite request = { u8dup(target), u8dup(callerId), NULL };
    int result = request.target[0] && execute(do_invite, &request);
    free((char *)request.target);
    free((char *)request.display);
    return result;
}

/* The public channel's call: to remoteId at the domain, the message as its subject. */
int SIP_Call(const wchar16 *message)
{
    struct invite request = { remote_id, user_name, u8dup(message) };
    int result = !private_channel && execute(do_invite, &request);
    free((char *)request.subject);
    return result;
}

static int do_answer(void *arg)
{
    if (!call || !incoming || connected)
        return 0;
    nua_respond(call, SIP_200_OK, SIPTAG_CONTENT_TYPE_STR("application/sdp"), SIPTAG_PAYLOAD_STR(sdp()), TAG_END());
    return 1;
}

int SIP_AnswerCall(void) { return execute(do_answer, NULL); }

static int do_disconnect(void *arg)
{
    if (!call)
        return 0;
    if (connected)
        nua_bye(call, TAG_END());
    else if (!incoming)
        nua_cancel(call, TAG_END());
    else
        nua_respond(call, SIP_603_DECLINE, TAG_END());
    finish(0, "Disconnected");
    return 1;
}

void SIP_Disconnect(void) { execute(do_disconnect, NULL); }

static int do_hold(void *arg)
{
    if (!call || !connected)
        return 0;
    held = !held;
    nua_invite(call, SIPTAG_CONTENT_TYPE_STR("application/sdp"), SIPTAG_PAYLOAD_STR(sdp()), TAG_END());
    return 1;
}

void SIP_Hold(void) { execute(do_hold, NULL); }
int SIP_GetHoldState(void) { return held; }

/* Sends one RFC 2833 telephone-event from the RTP socket to the peer's audio address. */
static int do_dtmf(void *arg)
{
    static const char tones[] = "0123456789*#ABCD";
    wchar16 tone = *(wchar16 *)arg;
    const char *found = tone && tone < 128 ? strchr(tones, toupper(tone)) : NULL;
    struct sockaddr_in to = { .sin_family = AF_INET, .sin_port = htons(peer_port) };
    unsigned char packet[16];
    int i, duration;
    if (!found || !call || !connected || !peer_port || inet_pton(AF_INET, peer_address, &to.sin_addr) != 1)
        return 0;
    rtp_timestamp += 800;
    for (i = 0; i < 5; i++) {
        duration = (i < 3 ? i + 1 : 3) * 160;
        packet[0] = 0x80;
        packet[1] = (i == 0 ? 0x80 : 0) | peer_dtmf_type;
        packet[2] = rtp_sequence >> 8, packet[3] = rtp_sequence++ & 0xFF;
        packet[4] = rtp_timestamp >> 24, packet[5] = rtp_timestamp >> 16, packet[6] = rtp_timestamp >> 8, packet[7] = rtp_timestamp;
        packet[8] = 0x51, packet[9] = 0x53, packet[10] = 0x49, packet[11] = 0x50;
        packet[12] = found - tones;
        packet[13] = (i >= 2 ? 0x80 : 0) | 10;
        packet[14] = duration >> 8, packet[15] = duration & 0xFF;
        if (sendto(rtp_socket, packet, sizeof packet, 0, (struct sockaddr *)&to, sizeof to) != sizeof packet)
            return 0;
    }
    return 1;
}

int SIP_SentDtmf(wchar16 tone) { return dtmf_type == 0 && execute(do_dtmf, &tone); }

static int do_message(void *arg)
{
    if (!call || !connected)
        return 0;
    nua_message(call, SIPTAG_CONTENT_TYPE_STR("text/plain"), SIPTAG_PAYLOAD_STR((const char *)arg), TAG_END());
    return 1;
}

int SIP_SendUserMessage(const wchar16 *message)
{
    char *text = u8dup(message);
    int result = execute(do_message, text);
    free(text);
    return result;
}

static void send_keep_alive(su_root_magic_t *magic, su_timer_t *timer, su_timer_arg_t *arg)
{
    char url[256], from[512];
    if (!proxy[0])
        return;
    apply_proxy();
    if (!keep_alive_handle)
        keep_alive_handle = nua_handle(nua, &keep_alive_tries, NUTAG_URL(sip_url(url, sizeof url, proxy, NULL)), SIPTAG_TO_STR(url),
                                       SIPTAG_FROM_STR(from_header(from, sizeof from, user_name)), TAG_END());
    keep_alive_tries = 0;
    nua_options(keep_alive_handle, TAG_END());
}

/* Sends OPTIONS to the proxy every interval while the keep-alive flag is set. */
static int apply_keep_alive(void *arg)
{
    if (keep_alive_timer)
        su_timer_destroy(keep_alive_timer);
    keep_alive_timer = NULL;
    if (keep_alive && keep_alive_interval > 0) {
        keep_alive_timer = su_timer_create(su_root_task(root), keep_alive_interval * 1000);
        su_timer_set_interval(keep_alive_timer, send_keep_alive, NULL, keep_alive_interval * 1000);
    }
    return 1;
}

struct setting { char **field; const wchar16 *value; };

static int do_store(void *arg)
{
    struct setting *setting = arg;
    free(*setting->field);
    *setting->field = u8dup(setting->value);
    return 1;
}

static int store(char **field, const wchar16 *value)
{
    struct setting setting = { field, value };
    return execute(do_store, &setting);
}

int SIP_SetupSIPAccount(const wchar16 *sipDomain, const wchar16 *sipProxy, const wchar16 *remoteId,
                        const wchar16 *userId, const wchar16 *userName, const wchar16 *userInfo)
{
    return store(&domain, sipDomain) & store(&proxy, sipProxy) & store(&remote_id, remoteId)
        & store(&user_id, userId) & store(&user_name, userName) & store(&user_info, userInfo);
}

int SIP_SetSIPDomain(const wchar16 *value) { return store(&domain, value); }
int SIP_SetSIPProxy(const wchar16 *value) { return store(&proxy, value); }
int SIP_SetRemoteId(const wchar16 *value) { return store(&remote_id, value); }
int SIP_SetUserId(const wchar16 *value) { return store(&user_id, value); }
int SIP_SetUserName(const wchar16 *value) { return store(&user_name, value); }
int SIP_SetPassword(const wchar16 *value) { return store(&password, value); }
int SIP_SetUserInfo(const wchar16 *value) { return store(&user_info, value); }
int SIP_SetExpires(int value) { expires = value; return 1; }
int SIP_SetKeepAliveFlag(int flag) { keep_alive = flag; return execute(apply_keep_alive, NULL); }
int SIP_SetKeepAliveInterval(int value) { keep_alive_interval = value; return execute(apply_keep_alive, NULL); }
int SIP_SetDtmfType(int type) { dtmf_type = type; return type == 0; }
int SIP_SetPreferredCodec(int codec) { preferred_codec = codec; return codec_name(codec) != NULL; }

int SIP_GetCodecSet(int *codecs, int count)
{
    int i;
    for (i = 0; i < count; i++)
        codecs[i] = i < codec_count ? codec_set[i] : -1;
    return 1;
}

int SIP_SetCodecSet(const int *codecs, int count)
{
    int i;
    for (i = codec_count = 0; i < count && codec_count < 8; i++)
        if (codec_name(codecs[i]))
            codec_set[codec_count++] = codecs[i];
    return codec_count == count;
}
