/*
 * Checks both outcomes of LicenceGate, using fresh validators and a key prompt that records its
 * calls.
 */
using Licensing;
using TraySoftPhone;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        [Fact]
        public void RunningTrialLetsTheStartGoOn()
        {
            bool asked = false;
            // A first start opens a trial, so the || short-circuits before the prompt.
            Assert.True(Program.LicenceGate(new LicenseValidator("GateTrialApp", "gate"), () => { asked = true; return ""; }));
            Assert.False(asked);
        }

        [Fact]
        public void TrialOverAndKeyRefusedStopsTheStart()
        {
            var validator = new LicenseValidator("GateOverApp", "gate");
            validator.InitTrialPeriod(-1);
            int asked = 0;
            // An expired trial prompts exactly once, and the refused key stops the start.
            Assert.False(Program.LicenceGate(validator, () => { asked++; return "00ff"; }));
            Assert.Equal(1, asked);
        }
    }
}
