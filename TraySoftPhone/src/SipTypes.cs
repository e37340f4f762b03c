using System;

namespace TraySoftPhone
{
    /// <summary>
    /// Kinds of callbacks that the native SIP library raises through SipClientEventHandler.
    /// </summary>
    public enum SIP_CALLBACK
    {
        CALL_CONNECTED = 0,
        CALL_INCOMINGCALL = 1,
        CALL_FINISHED = 2,
        ERROR = 3,
        CALL_REJECTED = 4,
        CALL_DTMF = 5,
        STATE_CHANGED = 6,
        VIDEO_FRAME_READY = 7,
        REG_REGISTERED = 8,
        REG_UNREGISTERED = 9
    }

    /// <summary>
    /// Call and registration states that the native library reports through STATE_CHANGED.
    /// </summary>
    public enum SIP_STATE
    {
        IDLE = 0,
        CALLING = 1,
        RINGING = 2,
        CONNECTED = 3,
        HOLD = 4,
        REGISTERING = 5,
        REGISTERED = 6,
        UNREGISTERED = 7
    }

    public enum SIP_DTMF
    {
        RFC2833 = 0
    }

    /// <summary>
    /// Codecs valued by their RTP payload types, since the numbers cross to the native library.
    /// </summary>
    public enum SIP_CODEC
    {
        G711U = 0,
        GSM = 3,
        G711A = 8,
        G729 = 18
    }

    public delegate void SipClientEventHandler(SIP_CALLBACK sipevent, uint dwParam, IntPtr wzParam);
    public delegate void OnCallConnectedEventHandler(string remoteURI);
    public delegate void OnCallIncomingEventHandler(string callerURI, string callerName);
    public delegate void OnErrorEventHandler(int code, string reason);
    public delegate void OnCallFinishedEventHandler(bool byRemote, string reason);
    public delegate void OnNextFrameReadyEventHandler(IntPtr frame);
    public delegate void OnStateChangedHandler(SIP_STATE state);
    public delegate void OnRegisteredEventHandler();
    public delegate void OnUnregisteredEventHandler();
}
