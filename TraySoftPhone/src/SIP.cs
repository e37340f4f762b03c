/*
 * Wraps a native SIP client library behind one static facade and keeps a managed copy of every
 * setting in private fields. The static constructor fills those fields with defaults and then
 * overrides them from the current user's registry key. Init loads the library with a managed
 * callback and pushes all cached settings into it; Destroy frees it and writes the settings back
 * to the registry. Property setters update the cache and forward the value to the library only
 * while it is initialized, so values set earlier take effect at the next Init. Library
 * notifications arrive through OnSipEvent, which converts the raw parameters and raises the
 * matching public event.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TraySoftPhone
{
    /// <summary>
    /// Every public member is gated on _initialized, except Hold and IsHolded, so callers may
    /// configure settings before Init and query them without loading the native library.
    /// </summary>
    public static class SIP
    {
        /// <summary>
        /// The delegate passed to SIP_InitLib is held in a static field so the garbage collector
        /// cannot reclaim it while native code still holds a pointer to it.
        /// </summary>
        private static SipClientEventHandler _sipHandler;

        /// <summary>
        /// When true, the library is loaded in public-channel mode, where Call works and MakeCall
        /// and AnswerCall return false; when false, the reverse holds.
        /// </summary>
        private static bool _public_channel;
        private static bool _direct_connection;
        /// <summary>
        /// Set from the return value of SIP_InitLib and cleared by Destroy; nearly every wrapper
        /// checks it before touching the native library.
        /// </summary>
        private static bool _initialized;

        // SIP account
        private static string _domain;
        private static string _proxy;
        private static string _remote_id;
        private static string _user_id;
        private static string _display_name;
        private static string _password;

        /// <summary>
        /// Stored under the registry value "info-xml" and passed to the library as the last
        /// argument of SIP_SetupSIPAccount.
        /// </summary>
        private static string _user_info;
        /// <summary>
        /// Registration expiry pushed to the library by UpdateProperties. LoadProperties uses the
        /// literal 3600 as its fallback, not the current field value.
        /// </summary>
        private static int _expires;
        private static bool _keep_alive;
        private static int _keep_alive_interval;

        // Voice device
        private static string _selected_out_device;
        private static string _selected_in_device;

        /// <summary>
        /// Not read from or written to the registry, so each process starts from the constructor
        /// default and pushes it at Init.
        /// </summary>
        private static SIP_DTMF _dtmf_type;
        private static SIP_CODEC _preffered_codec;

        /// <summary>
        /// Sent to the library as the third argument of SIP_SetupVoiceDevice rather than through
        /// SIP_SetDirectX during Init.
        /// </summary>
        private static bool _use_directX;

        // Events
        public static event OnCallConnectedEventHandler OnCallConnected;
        /// <summary>
        /// Raised with two strings: the one read through dwParam as a native string pointer, then
        /// the one from wzParam.
        /// </summary>
        public static event OnCallIncomingEventHandler OnCallIncoming;
        /// <summary>
        /// The error code comes from dwParam cast to int, and the text from wzParam.
        /// </summary>
        public static event OnErrorEventHandler OnError;
        /// <summary>
        /// Shares the error delegate type: rejection code from dwParam, text from wzParam.
        /// </summary>
        public static event OnErrorEventHandler OnCallRejected;
        /// <summary>
        /// The bool argument is true when dwParam is nonzero.
        /// </summary>
        public static event OnCallFinishedEventHandler OnCallFinished;
        /// <summary>
        /// Receives dwParam reinterpreted as a pointer; the handler should not keep the pointer
        /// beyond the call.
        /// </summary>
        public static event OnNextFrameReadyEventHandler OnNextFrameReady;
        /// <summary>
        /// The state value is dwParam cast directly to SIP_STATE.
        /// </summary>
        public static event OnStateChangedHandler OnStateChanged;
        public static event OnRegisteredEventHandler OnRegistered;
        public static event OnUnregisteredEventHandler OnUnregistered;

        /// <summary>
        /// Loads the library and registers the callback. Returns true on success, and that result
        /// becomes _initialized in Init.
        /// </summary>
        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_InitLib(SipClientEventHandler sipHandler, bool privateChannel, string logPath, string iface);

        [DllImport("SipClientLib.dll")]
        private static extern void SIP_FreeLib();

        /// <summary>
        /// Runs once, on the first access to any SIP member. It blocks for DNS lookups before
        /// reading the registry.
        /// </summary>
        static SIP()
        {
            _sipHandler = new SipClientEventHandler(OnSipEvent);

            _public_channel = false;
            _direct_connection = false;
            _initialized = false;

            // The local host name becomes the default domain, and the default proxy is the first
            // address that DNS resolves for that name; an empty address list would throw here.
            _domain = System.Net.Dns.GetHostName();
            System.Net.IPHostEntry addrInfo = System.Net.Dns.GetHostEntry(_domain);
            _proxy = addrInfo.AddressList[0].ToString();

            _remote_id = "911";
            _user_id = "0001";
            _display_name = "user";
            _password = String.Empty;

            _user_info = String.Empty;

            _expires = 3600;
            _keep_alive = false;
            _keep_alive_interval = 30;

            _selected_out_device = "default";
            _selected_in_device = "default";

            _dtmf_type = SIP_DTMF.RFC2833;
            _preffered_codec = SIP_CODEC.G711U;

            _use_directX = false;

            // Registry values override the defaults above. The registry is read last, so a stored
            // setting always wins over a built-in default.
            LoadProperties();
        }

        /// <summary>
        /// Called from the native library, possibly on a library thread, so event handlers must
        /// marshal to the UI thread themselves. wzParam is read as a null-terminated UTF-16 string
        /// for every event type, even those that ignore it.
        /// </summary>
        private static void OnSipEvent(SIP_CALLBACK sipevent, uint dwParam, IntPtr wzParam)
        {
            string wzString = Marshal.PtrToStringUni(wzParam);

            switch (sipevent)
            {
                case SIP_CALLBACK.CALL_CONNECTED:
                    if (OnCallConnected != null)
                        OnCallConnected(wzString);
                    break;
                // For an incoming call, dwParam also holds a pointer to a second UTF-16 string. It
                // is widened through new IntPtr(long), so a 32-bit pointer value is preserved.
                case SIP_CALLBACK.CALL_INCOMINGCALL:
                    if (OnCallIncoming != null)
                        OnCallIncoming(Marshal.PtrToStringUni(new IntPtr(dwParam)), wzString);
                    break;
                case SIP_CALLBACK.CALL_FINISHED:
                    if (OnCallFinished != null)
                        OnCallFinished(dwParam != 0, wzString);
                    break;
                case SIP_CALLBACK.ERROR:
                    if (OnError != null)
                        OnError((int)dwParam, wzString);
                    break;
                case SIP_CALLBACK.CALL_REJECTED:
                    if (OnCallRejected != null)
                        OnCallRejected((int)dwParam, wzString);
                    break;
                // DTMF notifications are received but not surfaced as a managed event.
                case SIP_CALLBACK.CALL_DTMF:
                    break;
                case SIP_CALLBACK.STATE_CHANGED:
                    if (OnStateChanged != null)
                        OnStateChanged((SIP_STATE)dwParam);
                    break;
                // dwParam is cast to int before becoming an IntPtr, so only 32 bits of the frame
                // pointer are carried.
                case SIP_CALLBACK.VIDEO_FRAME_READY:
                    if (OnNextFrameReady != null)
                        OnNextFrameReady(new IntPtr((int)dwParam));
                    break;
                case SIP_CALLBACK.REG_REGISTERED:
                    if (OnRegistered != null)
                        OnRegistered();
                    break;
                case SIP_CALLBACK.REG_UNREGISTERED:
                    if (OnUnregistered != null)
                        OnUnregistered();
                    break;
            }
        }

        /// <summary>
        /// CreateSubKey opens the key, or creates it if absent, so a first run gets an empty key.
        /// Each GetValue then falls back to the current field value.
        /// </summary>
        private static void LoadProperties()
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Lanvaria\SipClient");
            if (key != null)
            {
                _domain = (string)key.GetValue("domain", _domain);
                _proxy = (string)key.GetValue("proxy", _proxy);
                _remote_id = (string)key.GetValue("remote-id", _remote_id);
                _user_id = (string)key.GetValue("user-id", _user_id);
                _display_name = (string)key.GetValue("display-name", _display_name);
                _password = (string)key.GetValue("password", _password);
                _selected_out_device = (string)key.GetValue("device-out", _selected_out_device);
                _selected_in_device = (string)key.GetValue("device-in", _selected_in_device);
                // Codec values are saved as an int DWORD by SaveProperties, and unboxing that int
                // to the int-based enum succeeds; when the value is missing, the boxed enum
                // default is returned instead.
                _preffered_codec = (SIP_CODEC)key.GetValue("preferred-codec", _preffered_codec);
                _user_info = (string)key.GetValue("info-xml", _user_info);

                // RegistryKey.SetValue stores a bool as the REG_SZ text "True" or "False", so a
                // saved flag comes back as a string and is parsed. When the value is absent, the
                // default is a boxed bool, not a string, so the flag becomes false.
                Object o = key.GetValue("directX", _use_directX);
                if ((o != null) && (o is String))
                    _use_directX = Boolean.Parse(o.ToString());
                else
                    _use_directX = false;

                // Expires is written as an int, so it reads back as a DWORD and the cast succeeds;
                // 3600 is used when the value is absent.
                _expires = (int)key.GetValue("expires", 3600);

                // Follows the same string round-trip as directX: a missing value yields false
                // whatever the field held.
                o = key.GetValue("keep-alive", _keep_alive);
                if ((o != null) && (o is String))
                    _keep_alive = Boolean.Parse(o.ToString());
                else
                    _keep_alive = false;

                _keep_alive_interval = (int)key.GetValue("keep-alive-interval", _keep_alive_interval);

                // Here too, only a stored "True" or "False" string sets the flag; anything else
                // leaves it false.
                o = key.GetValue("direct-connection", _direct_connection);
                if ((o != null) && (o is String))
                    _direct_connection = Boolean.Parse(o.ToString());
                else
                    _direct_connection = false;

                o = key.GetValue("public-channel", _public_channel);
                if ((o != null) && (o is String))
                    _public_channel = Boolean.Parse(o.ToString());
                else
                    _public_channel = false;

                key.Close();
            }
        }

        /// <summary>
        /// Writes every cached setting back under the same key that LoadProperties reads, so the
        /// value names here must match those there. It is called only from Destroy.
        /// </summary>
        private static void SaveProperties()
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Lanvaria\SipClient");
            if (key != null)
            {
                key.SetValue("domain", _domain);
                key.SetValue("proxy", _proxy);
                key.SetValue("remote-id", _remote_id);
                key.SetValue("user-id", _user_id);
                key.SetValue("display-name", _display_name);
                key.SetValue("password", _password);
                key.SetValue("device-out", _selected_out_device);
                key.SetValue("device-in", _selected_in_device);
                // The enum is stored as an int so it is saved as a DWORD that LoadProperties can
                // unbox.
                key.SetValue("preferred-codec", (int)_preffered_codec);
                // SetValue rejects null, so a null user info is stored as an empty string.
                key.SetValue("info-xml", _user_info ?? "");
                // Booleans passed to SetValue are stored as strings, matching the parsing in
                // LoadProperties.
                key.SetValue("directX", _use_directX);
                key.SetValue("expires", _expires);
                key.SetValue("keep-alive", _keep_alive);
                key.SetValue("keep-alive-interval", _keep_alive_interval);
                key.SetValue("public-channel", _public_channel);
                key.SetValue("direct-connection", _direct_connection);
                key.Close();
            }
        }

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_Call(string message);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_MakeCall(string targetURI, string callerId);

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_AnswerCall();

        /// <summary>
        /// Pushes every cached setting into the freshly loaded library in one pass, then reads back
        /// the device names the library reports as selected. This replaces the cached names, so a
        /// device name the library did not accept does not persist.
        /// </summary>
        private static void UpdateProperties()
        {
            // Domain, proxy, ids, display name and user info go in one account call instead of
            // through the individual setters.
            SIP_SetupSIPAccount(_domain, _proxy, _remote_id, _user_id, _display_name, _user_info);
            SIP_SetPassword(_password);
            SIP_SetDtmfType(_dtmf_type);
            SIP_SetPreferredCodec(_preffered_codec);
            SIP_SetExpires(_expires);
            SIP_SetKeepAliveFlag(_keep_alive);
            SIP_SetKeepAliveInterval(_keep_alive_interval);
            SIP_SetupVoiceDevice(_selected_out_device, _selected_in_device, _use_directX);

            // One 128-character buffer is reused for both reads; each call writes a new
            // null-terminated string into it before ToString.
            StringBuilder value = new StringBuilder(128);

            SIP_GetSelectedDeviceOut(value, 128);
            _selected_out_device = value.ToString();

            SIP_GetSelectedDeviceIn(value, 128);
            _selected_in_device = value.ToString();
        }

        #region Service Methods

        #region SIP

        /// <summary>
        /// Always unloads any loaded instance first, so calling Init twice restarts the library and
        /// saves settings in between. The library receives privateChannel as the inverse of
        /// _public_channel, an empty log path and a fixed interface string.
        /// </summary>
        public static void Init()
        {
            Destroy();
            // The assignment inside the condition stores the init result, so a failed load leaves
            // _initialized false and skips UpdateProperties.
            if (_initialized = SIP_InitLib(_sipHandler, !_public_channel, String.Empty, "sip:*:5070"))
                UpdateProperties();
        }

        /// <summary>
        /// Does nothing unless the library is loaded. Settings are saved only on this path, so
        /// changes made while never initialized are not written to the registry here.
        /// </summary>
        public static void Destroy()
        {
            if (_initialized)
            {
                // The native library is released before _initialized is cleared; properties are
                // saved in between from the managed cache, not read back from the library.
                SIP_FreeLib();
                SaveProperties();
                _initialized = false;
            }
        }

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_Register();

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_Unregister();

        [DllImport("SipClientLib.dll")]
        private static extern void SIP_Disconnect();

        [DllImport("SipClientLib.dll")]
        private static extern void SIP_Hold();

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_GetHoldState();

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_SentDtmf(char tone);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_SendUserMessage(string message);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern void SIP_LogWrite(string tag, string text);

        /// <summary>
        /// Returns false without calling native code when the library is not loaded; otherwise it
        /// returns the library's result.
        /// </summary>
        public static bool Register()
        {
            return (_initialized && SIP_Register());
        }

        public static bool Unregister()
        {
            return (_initialized && SIP_Unregister());
        }

        /// <summary>
        /// Available only in public-channel mode. The mode is checked first, so a private-mode
        /// caller gets false even when initialized.
        /// </summary>
        public static bool Call(string message)
        {
            return (_public_channel && _initialized && SIP_Call(message));
        }

        /// <summary>
        /// Available only in private-channel mode, the counterpart of Call.
        /// </summary>
        public static bool MakeCall(string targetURI, string callerId)
        {
            return (!_public_channel && _initialized && SIP_MakeCall(targetURI, callerId));
        }

        /// <summary>
        /// Private mode only, the same as MakeCall; incoming calls are reported through
        /// OnCallIncoming.
        /// </summary>
        public static bool AnswerCall()
        {
            return (!_public_channel && _initialized && SIP_AnswerCall());
        }

        public static void Disconnect()
        {
            if (_initialized)
                SIP_Disconnect();
        }

        /// <summary>
        /// Calls into the library with no _initialized check.
        /// </summary>
        public static void Hold()
        {
            SIP_Hold();
        }

        /// <summary>
        /// Queries the library on every read; nothing is cached.
        /// </summary>
        public static bool IsHolded
        {
            get { return SIP_GetHoldState(); }
        }

        /// <summary>
        /// The tone is marshalled as a Unicode character because the import uses CharSet.Unicode.
        /// </summary>
        public static bool SentDtmf(char tone)
        {
            return (_initialized && SIP_SentDtmf(tone));
        }

        public static bool SendUserMessage(string message)
        {
            return (_initialized && SIP_SendUserMessage(message));
        }

        public static void LogWrite(string tag, string text)
        {
            if (_initialized)
                SIP_LogWrite(tag, text);
        }

        #endregion

        #region SIP account

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_SetupSIPAccount(string sipDomain, string sipProxy, string remoteId, string userId, string userName, string userInfo);

        /// <summary>
        /// Always updates the cache so the next Init uses these values. Returns true only when the
        /// library is loaded and accepts the account; false does not mean the cached values were
        /// discarded.
        /// </summary>
        public static bool SetupSIPAccount(string sipDomain, string sipProxy, string remoteId, string userId, string displayName, string userInfo)
        {
            bool result = false;

            _domain = sipDomain;
            _proxy = sipProxy;
            _remote_id = remoteId;
            _user_id = userId;
            _display_name = displayName;
            _user_info = userInfo;

            if (_initialized)
                result = SIP_SetupSIPAccount(sipDomain, sipProxy, remoteId, userId, displayName, userInfo);

            return result;
        }

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_GetSIPDomain(StringBuilder buffer, int size);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_SetSIPDomain(string sipDomain);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_GetSIPProxy(StringBuilder buffer, int size);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_SetSIPProxy(string sipProxy);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_GetRemoteId(StringBuilder buffer, int size);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_SetRemoteId(string remoteId);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_GetUserId(StringBuilder buffer, int size);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_SetUserId(string userId);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_GetUserName(StringBuilder buffer, int size);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_SetUserName(string userName);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_GetPassword(StringBuilder buffer, int size);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_SetPassword(string password);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_GetUserInfo(StringBuilder buffer, int size);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_SetUserInfo(string userInfo);

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_GetExpires(ref int expires);

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_SetExpires(int expires);

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_GetKeepAliveFlag(ref bool flag);

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_SetKeepAliveFlag(bool flag);

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_GetKeepAliveInterval(ref int interval);

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_SetKeepAliveInterval(int interval);

        /// <summary>
        /// This and the following account properties follow one pattern: the cache is always
        /// updated, and the single-field native setter runs only when loaded. Its bool result is
        /// discarded.
        /// </summary>
        public static string Domain
        {
            get { return _domain; }
            set
            {
                _domain = value;
                if (_initialized)
                    SIP_SetSIPDomain(value);
            }
        }

        public static string Proxy
        {
            get { return _proxy; }
            set
            {
                _proxy = value;
                if (_initialized)
                    SIP_SetSIPProxy(value);
            }
        }

        public static string RemoteId
        {
            get { return _remote_id; }
            set
            {
                _remote_id = value;
                if (_initialized)
                    SIP_SetRemoteId(value);
            }
        }

        public static string UserId
        {
            get { return _user_id; }
            set
            {
                _user_id = value;
                if (_initialized)
                    SIP_SetUserId(value);
            }
        }

        public static string DisplayName
        {
            get { return _display_name; }
            set
            {
                _display_name = value;
                if (_initialized)
                    SIP_SetUserName(value);
            }
        }

        /// <summary>
        /// The password is kept as plain text in the field and written by SaveProperties under
        /// "password".
        /// </summary>
        public static string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                if (_initialized)
                    SIP_SetPassword(value);
            }
        }

        public static string UserInfo
        {
            get { return _user_info; }
            set
            {
                _user_info = value;
                if (_initialized)
                    SIP_SetUserInfo(value);
            }
        }

        /// <summary>
        /// Unlike LoadProperties, this accepts any int; no range check is made before forwarding.
        /// </summary>
        public static int Expires
        {
            get { return _expires; }
            set
            {
                _expires = value;
                if (_initialized)
                    SIP_SetExpires(value);
            }
        }

        public static bool KeepAliveFlag
        {
            get { return _keep_alive; }
            set
            {
                _keep_alive = value;
                if (_initialized)
                    SIP_SetKeepAliveFlag(value);
            }
        }

        public static int KeepAliveInterval
        {
            get { return _keep_alive_interval; }
            set
            {
                _keep_alive_interval = value;
                if (_initialized)
                    SIP_SetKeepAliveInterval(value);
            }
        }

        #endregion

        #region Voice device

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_SetupVoiceDevice(string deviceOut, string deviceIn, bool directX);

        [DllImport("SipClientLib.dll")]
        private static extern int SIP_GetDeviceOutCount();

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_GetDeviceOutAt(int nIndex, StringBuilder buffer, int size);

        [DllImport("SipClientLib.dll")]
        private static extern int SIP_GetDeviceInCount();

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_GetDeviceInAt(int nIndex, StringBuilder buffer, int size);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_GetSelectedDeviceOut(StringBuilder buffer, int size);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_SetSelectedDeviceOut(string deviceOut);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_GetSelectedDeviceIn(StringBuilder buffer, int size);

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_SetSelectedDeviceIn(string deviceIn);

        /// <summary>
        /// Same pattern as SetupSIPAccount: the cache always changes, and the result is false when
        /// not initialized.
        /// </summary>
        public static bool SetupVoiceDevice(string deviceOut, string deviceIn, bool directX)
        {
            bool result = false;

            _selected_out_device = deviceOut;
            _selected_in_device = deviceIn;
            _use_directX = directX;

            if (_initialized)
                result = SIP_SetupVoiceDevice(deviceOut, deviceIn, directX);

            return result;
        }

        /// <summary>
        /// Asks the library for the device count, then each name by index, through a 128-character
        /// buffer. Returns an empty array when not initialized or when the count is zero or
        /// negative.
        /// </summary>
        public static string[] OutDevices
        {
            get
            {
                if (_initialized)
                {
                    StringBuilder buffer = new StringBuilder(128);

                    int count = SIP_GetDeviceOutCount();
                    if (count > 0)
                    {
                        var devices = new String[count];
                        for (int i = 0; i < count; i++)
                        {
                            // The bool result is ignored, so a failed lookup leaves the previous
                            // name in the buffer and that name is stored again.
                            SIP_GetDeviceOutAt(i, buffer, 128);
                            devices[i] = buffer.ToString();
                        }
                        return devices;
                    }
                }
                return new string[0];
            }
        }

        /// <summary>
        /// Mirrors OutDevices for capture devices.
        /// </summary>
        public static string[] InDevices
        {
            get
            {
                if (_initialized)
                {
                    StringBuilder buffer = new StringBuilder(128);

                    int count = SIP_GetDeviceInCount();
                    if (count > 0)
                    {
                        var devices = new String[count];
                        for (int i = 0; i < count; i++)
                        {
                            SIP_GetDeviceInAt(i, buffer, 128);
                            devices[i] = buffer.ToString();
                        }
                        return devices;
                    }
                }
                return new string[0];
            }
        }

        /// <summary>
        /// Cached and forwarded like the account properties. After Init, this holds the name the
        /// library reported back in UpdateProperties.
        /// </summary>
        public static string SelectedOutDevice
        {
            get { return _selected_out_device; }
            set
            {
                _selected_out_device = value;
                if (_initialized)
                    SIP_SetSelectedDeviceOut(value);
            }
        }

        public static string SelectedInDevice
        {
            get { return _selected_in_device; }
            set
            {
                _selected_in_device = value;
                if (_initialized)
                    SIP_SetSelectedDeviceIn(value);
            }
        }

        #endregion

        #region Codec

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_GetDtmfType(ref SIP_DTMF dtmf);

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_SetDtmfType(SIP_DTMF dtmf);

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_GetPreferredCodec(ref SIP_CODEC codec);

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_SetPreferredCodec(SIP_CODEC codec);

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_GetCodecSet([In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] SIP_CODEC[] codecArray, int count);

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_SetCodecSet([In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] SIP_CODEC[] codecArray, int count);

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_GetDirectX(ref bool directX);

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_SetDirectX(bool directX);

        /// <summary>
        /// Forwarded when set, and pushed again by UpdateProperties at every Init, so a value set
        /// before Init is not lost.
        /// </summary>
        public static SIP_DTMF DtmfType
        {
            get { return _dtmf_type; }
            set
            {
                _dtmf_type = value;
                if (_initialized)
                    SIP_SetDtmfType(value);
            }
        }

        public static SIP_CODEC PreferredCodec
        {
            get { return _preffered_codec; }
            set
            {
                _preffered_codec = value;
                if (_initialized)
                    SIP_SetPreferredCodec(value);
            }
        }

        /// <summary>
        /// Not cached. When not initialized, the getter returns a fixed four-codec default list and
        /// the setter does nothing. When initialized, the library fills the four-element array in
        /// place, for example overwriting the order of the defaults.
        /// </summary>
        public static SIP_CODEC[] CodecSet
        {
            get
            {
                // The array length here must stay 4 to match the count passed to SIP_GetCodecSet
                // below.
                SIP_CODEC[] codecSet = new SIP_CODEC[] { SIP_CODEC.G711U, SIP_CODEC.G711A, SIP_CODEC.G729, SIP_CODEC.GSM };
                if (_initialized)
                    SIP_GetCodecSet(codecSet, 4);

                return codecSet;
            }
            // value.Length is sent as the count, so a null value throws before reaching native
            // code when initialized.
            set
            {
                if (_initialized)
                    SIP_SetCodecSet(value, value.Length);
            }
        }

        /// <summary>
        /// Forwarded through SIP_SetDirectX, while Init applies the cached value through
        /// SIP_SetupVoiceDevice instead.
        /// </summary>
        public static bool DirectX
        {
            get { return _use_directX; }
            set
            {
                _use_directX = value;
                if (_initialized)
                    SIP_SetDirectX(value);
            }
        }

        #endregion

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_SetupSocksServer(string socksAddress, ushort port, string socksUser, string socksPassword);

        /// <summary>
        /// Not cached or persisted; it must be called again after each Init.
        /// </summary>
        public static bool SetupSocksServer(string socksAddress, ushort port, string socksUser, string socksPassword)
        {
            return (_initialized && SIP_SetupSocksServer(socksAddress, port, socksUser, socksPassword));
        }

        /// <summary>
        /// The channel mode is fixed when the library loads, so a change is written to the registry
        /// at once and, if loaded, the library is restarted. Setting the current value again does
        /// nothing.
        /// </summary>
        public static bool PublicChannel
        {
            get { return _public_channel; }
            set
            {
                if (_public_channel != value)
                {
                    _public_channel = value;

                    RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Lanvaria\SipClient");
                    if (key != null)
                    {
                        key.SetValue("public-channel", _public_channel);
                        key.Close();
                    }

                    // Destroy saves all settings and Init reloads with the new mode, then
                    // reapplies the cached settings.
                    if (_initialized)
                    {
                        Destroy();
                        Init();
                    }
                }
            }
        }

        /// <summary>
        /// Persisted to the registry immediately on change, without restarting the library.
        /// </summary>
        public static bool DirectConnection
        {
            get { return _direct_connection; }
            set
            {
                if (_direct_connection != value)
                {
                    _direct_connection = value;

                    RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Lanvaria\SipClient");
                    if (key != null)
                    {
                        key.SetValue("direct-connection", _direct_connection);
                        key.Close();
                    }
                }
            }
        }

        #region Video

        [DllImport("SipClientLib.dll", CharSet = CharSet.Unicode)]
        private static extern bool SIP_SetupVideoCodec(bool showDialog);

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_StartVideo(int width, int height);

        [DllImport("SipClientLib.dll")]
        private static extern void SIP_StopVideo();

        [DllImport("SipClientLib.dll")]
        private static extern bool SIP_SendNextFrame(IntPtr bitmap);

        /// <summary>
        /// Like the other video calls, this returns false or does nothing unless the library is
        /// loaded.
        /// </summary>
        public static bool SetupVideoCodec(bool showDialog)
        {
            return (_initialized && SIP_SetupVideoCodec(showDialog));
        }

        /// <summary>
        /// The width and height are passed to the library unchanged; no validation is done here.
        /// </summary>
        public static bool StartVideo(int width, int height)
        {
            return (_initialized && SIP_StartVideo(width, height));
        }

        public static void StopVideo()
        {
            if (_initialized)
                SIP_StopVideo();
        }

        /// <summary>
        /// The bitmap pointer is handed to native code as is, and the caller keeps ownership of the
        /// memory it points to.
        /// </summary>
        public static bool SendNextFrame(IntPtr bitmap)
        {
            return (_initialized && SIP_SendNextFrame(bitmap));
        }


        #endregion

        #endregion
    }
}
