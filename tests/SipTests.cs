/*
 * Runs the static SIP class against a sipp process on its own local UDP port for each test, and
 * turns SIP's call, registration, error and state events into text lines in one shared queue.
 * Start clears the queue, launches the peer and initialises SIP. Expect waits for a line by its
 * prefix. PeerSucceeds checks how sipp exited. Dispose destroys SIP and kills the peer if it is
 * still running.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using TraySoftPhone;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The static SIP class over the native stub, against sipp peers on local ports.
    /// </summary>
    public class SipTests : IDisposable
    {
        private static readonly BlockingCollection<string> events = new BlockingCollection<string>();

        /// <summary>
        /// xUnit makes a new instance for each test, so attaching the handlers here, once per
        /// process, keeps each event from being queued twice.
        /// </summary>
        static SipTests()
        {
            SIP.OnRegistered += () => events.Add("registered");
            SIP.OnUnregistered += () => events.Add("unregistered");
            SIP.OnCallIncoming += (uri, name) => events.Add("incoming " + uri + " " + name);
            SIP.OnCallConnected += uri => events.Add("connected " + uri);
            SIP.OnCallFinished += (byRemote, reason) => events.Add("finished " + byRemote);
            SIP.OnCallRejected += (code, reason) => events.Add("rejected " + code);
            SIP.OnError += (code, reason) => events.Add("error " + code);
            SIP.OnStateChanged += state => events.Add("state " + state);
        }

        private Process peer;

        private void Start(int port, string scenario, string remote = "")
        {
            string item;
            // Drops lines left by an earlier test, so that Expect sees only this peer's events.
            while (events.TryTake(out item)) { }
            peer = Process.Start(new ProcessStartInfo("sipp", scenario + " " + remote + " -i 127.0.0.1 -p " + port + " -m 1 -timeout 20s -nostdin")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Drains sipp's redirected output so that a full pipe cannot block the peer.
            peer.StandardOutput.BaseStream.CopyToAsync(System.IO.Stream.Null);
            // Polls up to 50 times at 100 ms, five seconds in all, for the peer's UDP port to open
            // before SIP starts.
            for (int i = 0; i < 50 && !IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == port); i++)
                Thread.Sleep(100);
            SIP.SetupSIPAccount("127.0.0.1", "127.0.0.1:" + port, "911", "0001", "Tester", "");
            SIP.Password = "secret";
            SIP.Init();
        }

        private static string Expect(string prefix)
        {
            string item;
            // Each take waits up to ten seconds. Lines with other prefixes are discarded, so an
            // event skipped while waiting for another prefix cannot be expected later.
            while (events.TryTake(out item, 10000))
                if (item.StartsWith(prefix))
                    return item;
            throw new TimeoutException("no event " + prefix);
        }

        private void PeerSucceeds()
        {
            Assert.True(peer.WaitForExit(20000));
            // sipp exits with code 0 only when its scenario's call succeeded.
            Assert.Equal(0, peer.ExitCode);
        }

        public void Dispose()
        {
            SIP.Destroy();
            // A peer that is still running is killed so that it does not outlive the test.
            if (!peer.HasExited)
                peer.Kill();
        }

        [Fact]
        public void RegistersAfterAChallengeAndUnregisters()
        {
            Start(5091, "-sf sipp/registrar.xml");
            // The registered event is awaited separately, because it arrives through the library's
            // callback.
            Assert.True(SIP.Register());
            Expect("registered");
            Assert.True(SIP.Unregister());
            Expect("unregistered");
            PeerSucceeds();
        }

        [Fact]
        public void CallConnectsAndHangsUp()
        {
            Start(5092, "-sn uas");
            Assert.True(SIP.MakeCall("sip:service@127.0.0.1:5092", "Tester"));
            Assert.Equal("connected sip:service@127.0.0.1:5092", Expect("connected"));
            SIP.Disconnect();
            // A hang-up from this side reports byRemote as false.
            Assert.Equal("finished False", Expect("finished"));
            PeerSucceeds();
        }

        [Fact]
        public void IncomingCallIsAnswered()
        {
            Start(5093, "-sn uac -d 500", "127.0.0.1:5070");
            Assert.StartsWith("incoming sip:sipp@127.0.0.1", Expect("incoming"));
            Assert.True(SIP.AnswerCall());
            Expect("connected");
            // The peer's hang-up reports byRemote as true.
            Assert.Equal("finished True", Expect("finished"));
            PeerSucceeds();
        }

        [Fact]
        public void BusyCalleeRejectsTheCall()
        {
            Start(5094, "-sf sipp/busy.xml");
            Assert.True(SIP.MakeCall("sip:busy@127.0.0.1:5094", "Tester"));
            // The busy peer's 486 status reaches OnCallRejected as the code.
            Assert.Equal("rejected 486", Expect("rejected"));
            PeerSucceeds();
        }

        [Fact]
        public void HoldDtmfAndMessageWorkInACallOnly()
        {
            Start(5095, "-sf sipp/callee.xml");
            // Outside a call, both DTMF and messages are refused.
            Assert.False(SIP.SentDtmf('1'));
            Assert.False(SIP.SendUserMessage("hello"));
            Assert.True(SIP.MakeCall("sip:callee@127.0.0.1:5095", "Tester"));
            Expect("connected");
            // Hold toggles: IsHolded changes at once, and a STATE_CHANGED event follows each
            // press, first HOLD and then CONNECTED.
            SIP.Hold();
            Assert.True(SIP.IsHolded);
            Expect("state HOLD");
            SIP.Hold();
            Assert.False(SIP.IsHolded);
            Expect("state CONNECTED");
            Assert.True(SIP.SentDtmf('5'));
            // 'x' is not a DTMF tone, so it is refused.
            Assert.False(SIP.SentDtmf('x'));
            Assert.True(SIP.SendUserMessage("hello"));
            Thread.Sleep(500);
            SIP.Disconnect();
            PeerSucceeds();
        }

        [Fact]
        public void PublicChannelCallsTheRemoteId()
        {
            Start(5096, "-sn uas");
            SIP.PublicChannel = true;
            try
            {
                // With the public channel on, MakeCall refuses, and Call connects to the
                // configured id 911 at the domain rather than to the text it is given.
                Assert.False(SIP.MakeCall("sip:service@127.0.0.1:5096", "Tester"));
                Assert.True(SIP.Call("hello"));
                Assert.Equal("connected sip:911@127.0.0.1", Expect("connected"));
                SIP.Disconnect();
                PeerSucceeds();
            }
            finally
            {
                // SIP is static, so the flag is reset for later tests even when an assertion
                // fails.
                SIP.PublicChannel = false;
            }
        }
    }
}
