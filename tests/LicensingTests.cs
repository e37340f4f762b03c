/*
 * Drives LicenseValidator through its trial and key checks, each test under its own application
 * name so that the registry values of different tests stay apart, and reads or writes the stored
 * values directly where a check needs them.
 */
using System;
using Licensing;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class LicensingTests
    {
        private const string Password = "tests-password";

        private static string RawValue(string appName, string key)
        {
            // Reads a value directly under HKEY_CURRENT_USER whose name joins the prefix, the
            // application name and the key with no separator. For example, FirstStartApp and
            // ProxySettings give Software/lanvaria/FirstStartAppProxySettings.
            return (string)Registry.CurrentUser.GetValue("Software/lanvaria/" + appName + key);
        }

        [Fact]
        public void FirstStartUntilTheTrialBegins()
        {
            var validator = new LicenseValidator("FirstStartApp", Password);
            Assert.True(validator.FirstStart());
            // Before InitTrialPeriod there is no end date, so DaysToTrialEnd gives -1 and no trial
            // is running.
            Assert.Equal(-1, validator.DaysToTrialEnd());
            Assert.False(validator.WithinTrialPeriod());
            validator.InitTrialPeriod(30);
            Assert.False(validator.FirstStart());
            // The stored end date must not match the plain text of that date.
            Assert.NotEqual(DateTime.Now.AddDays(30).Date.ToString(), RawValue("FirstStartApp", "ProxySettings"));
        }

        [Fact]
        public void TrialRunsInsideItsPeriod()
        {
            var validator = new LicenseValidator("TrialApp", Password);
            validator.InitTrialPeriod(10);
            Assert.True(validator.WithinTrialPeriod());
            Assert.Equal(10, validator.DaysToTrialEnd());
        }

        [Fact]
        public void TrialEndsOnceTheEndDateHasPassed()
        {
            var validator = new LicenseValidator("ExpiredApp", Password);
            // An end date one day back gives 0 days left, not -1, and the trial is over.
            validator.InitTrialPeriod(-1);
            Assert.False(validator.WithinTrialPeriod());
            Assert.Equal(0, validator.DaysToTrialEnd());
        }

        [Fact]
        public void TrialEndsWhenTheClockIsSetBack()
        {
            // A last start in the future: the end date of another application, encrypted with the
            // same password, stands in this application's last start value.
            new LicenseValidator("FutureApp", Password).InitTrialPeriod(5);
            var validator = new LicenseValidator("ClockApp", Password);
            validator.InitTrialPeriod(30);
            // This works only because both validators share a password. The copied value decrypts
            // to a date five days ahead, so the last start lies in the future and the trial ends
            // even though thirty days remain.
            Registry.CurrentUser.SetValue("Software/lanvaria/ClockAppSoundSettings", RawValue("FutureApp", "ProxySettings"));
            Assert.False(validator.WithinTrialPeriod());
        }

        [Fact]
        public void EveryProductKeyIsRefused()
        {
            var validator = new LicenseValidator("KeyApp", Password);
            foreach (string key in new[] { "", "not hex", "0123456789abcdef0123456789abcdef" })
                Assert.False(validator.RegisterProduct(key));
            Assert.False(validator.ProductRegistered());
        }

        [Fact]
        public void SelfTestRunsThrough()
        {
            LicenseValidator.Test();
        }
    }
}
