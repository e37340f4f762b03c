/*
 * Plain stand-ins of the SipClientLib replacement for what needs hardware or a codec:
 * sound devices (one device named "default" each way; no audio is played or captured),
 * video (state only; no frames are coded or sent) and the SOCKS server (the values are kept).
 */
#include <stdlib.h>
#include <string.h>
#include "sipclient.h"

static int direct_x, video_codec, video_running;
static char *socks_address, *socks_user, *socks_password;
static int socks_port;

static int known_device(const wchar16 *name)
{
    char *s = u8dup(name);
    int known = strcmp(s, "default") == 0;
    free(s);
    return known;
}

int SIP_SetupVoiceDevice(const wchar16 *out, const wchar16 *in, int directX)
{
    direct_x = directX;
    return known_device(out) && known_device(in);
}

int SIP_GetDeviceOutCount(void) { return 1; }
int SIP_GetDeviceInCount(void) { return 1; }

int SIP_GetDeviceOutAt(int index, wchar16 *buffer, int size)
{
    if (index != 0)
        return 0;
    u16copy("default", buffer, size);
    return 1;
}

int SIP_GetDeviceInAt(int index, wchar16 *buffer, int size)
{
    return SIP_GetDeviceOutAt(index, buffer, size);
}

/* The only device is always the selected one. */
int SIP_GetSelectedDeviceOut(wchar16 *buffer, int size) { return SIP_GetDeviceOutAt(0, buffer, size); }
int SIP_GetSelectedDeviceIn(wchar16 *buffer, int size) { return SIP_GetDeviceOutAt(0, buffer, size); }
int SIP_SetSelectedDeviceOut(const wchar16 *name) { return known_device(name); }
int SIP_SetSelectedDeviceIn(const wchar16 *name) { return known_device(name); }
int SIP_SetDirectX(int flag) { direct_x = flag; return 1; }

int SIP_SetupVideoCodec(int showDialog) { video_codec = 1; return 1; }

int SIP_StartVideo(int width, int height)
{
    if (!video_codec || width <= 0 || height <= 0)
        return 0;
    video_running = 1;
    return 1;
}

void SIP_StopVideo(void) { video_running = 0; }
int SIP_SendNextFrame(void *bitmap) { return video_running && bitmap != NULL; }

int SIP_SetupSocksServer(const wchar16 *address, uint16_t port, const wchar16 *user, const wchar16 *password)
{
    free(socks_address); free(socks_user); free(socks_password);
    socks_address = u8dup(address);
    socks_user = u8dup(user);
    socks_password = u8dup(password);
    socks_port = port;
    return socks_address[0] != 0 && port != 0;
}
