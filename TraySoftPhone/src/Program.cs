using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Licensing;

namespace TraySoftPhone
{
    /// <summary>
    /// The program's start: the licence gate, then the tray icon whose menu offers the phone's calls, messages and settings.
    /// </summary>
    public static class Program
    {
        private const string AppName = "TraySoftPhone";
        private const string RegistryPassword = "TraySoftPhone.Licence";
        private const int TrialDays = 30;

        private static NotifyIcon _icon;
        private static SynchronizationContext _ui;

        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            LicenseValidator validator = new LicenseValidator(AppName, RegistryPassword);
            if (!LicenceGate(validator, () => Interaction.InputBox("The trial period is over. Product key:", AppName, "", -1, -1)))
            {
                MessageBox.Show("The product key was refused.", AppName);
                return;
            }

            // The context is made before the native library starts, so its callbacks can be posted here.
            _ui = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(_ui);
            _icon = new NotifyIcon();
            _icon.Icon = SystemIcons.Application;
            _icon.Text = validator.ProductRegistered() ? AppName : AppName + " - trial, days left: " + validator.DaysToTrialEnd();
            _icon.ContextMenu = BuildMenu();
            _icon.Visible = true;

            SIP.OnCallIncoming += (uri, name) => Show("Incoming call", name + " " + uri);
            SIP.OnCallConnected += uri => Show("Connected", uri);
            SIP.OnCallFinished += (byRemote, reason) => Show("Call finished", byRemote ? "by the peer" : "by you");
            SIP.OnCallRejected += (code, reason) => Show("Call rejected", code + " " + reason);
            SIP.OnError += (code, reason) => Show("Error", code + " " + reason);
            SIP.OnRegistered += () => Show("Registered", SIP.UserId + "@" + SIP.Domain);
            SIP.OnUnregistered += () => Show("Unregistered", SIP.UserId + "@" + SIP.Domain);

            SIP.Init();
            SIP.Register();
            Application.Run();
        }

        /// <summary>
        /// Starts the trial on the first start. Lets the start go on while the product is registered
        /// or the trial runs; else asks once for a product key and goes on only when it is accepted.
        /// </summary>
        internal static bool LicenceGate(LicenseValidator validator, Func<string> askKey)
        {
            if (validator.FirstStart())
                validator.InitTrialPeriod(TrialDays);
            return validator.ProductRegistered() || validator.WithinTrialPeriod() || validator.RegisterProduct(askKey());
        }

        private static ContextMenu BuildMenu()
        {
            ContextMenu menu = new ContextMenu();
            menu.MenuItems.Add("Call...", (s, e) => Ask("Target or message:", target =>
            {
                if (SIP.PublicChannel)
                    SIP.Call(target);
                else
                    SIP.MakeCall(target, SIP.DisplayName);
            }));
            menu.MenuItems.Add("Answer", (s, e) => SIP.AnswerCall());
            menu.MenuItems.Add("Hang up", (s, e) => SIP.Disconnect());
            MenuItem hold = menu.MenuItems.Add("Hold", (s, e) => SIP.Hold());
            menu.MenuItems.Add("Send DTMF...", (s, e) => Ask("Digits:", digits =>
            {
                foreach (char tone in digits)
                    SIP.SentDtmf(tone);
            }));
            menu.MenuItems.Add("Send message...", (s, e) => Ask("Message:", text => SIP.SendUserMessage(text)));
            MenuItem channel = menu.MenuItems.Add("Public channel", (s, e) => SIP.PublicChannel = !SIP.PublicChannel);
            menu.MenuItems.Add("-");
            menu.MenuItems.Add("Exit", (s, e) => Exit());
            menu.Popup += (s, e) =>
            {
                hold.Checked = SIP.IsHolded;
                channel.Checked = SIP.PublicChannel;
            };
            return menu;
        }

        private static void Ask(string prompt, Action<string> action)
        {
            string text = Interaction.InputBox(prompt, AppName, "", -1, -1);
            if (!String.IsNullOrEmpty(text))
                action(text);
        }

        /// <summary>
        /// Shows a balloon tip on the UI thread, since the native library calls back from its own.
        /// </summary>
        private static void Show(string title, string text)
        {
            _ui.Post(state => _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info), null);
        }

        /// <summary>
        /// Ends the process rather than the message loop, which an open prompt's own loop would keep.
        /// </summary>
        private static void Exit()
        {
            SIP.Unregister();
            SIP.Destroy();
            _icon.Visible = false;
            Environment.Exit(0);
        }
    }
}
