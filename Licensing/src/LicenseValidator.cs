/*
 * Tracks a trial period and a product key for one application through encrypted registry values.
 * Trial state is two dates, the trial end and the last start. WithinTrialPeriod rejects an expired
 * trial or a last start later than now; otherwise it moves the last start forward. A product key
 * is accepted when its hex text, decrypted with ElGamal under a built-in private key, yields an
 * integer, and only accepted keys are stored.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.X509;
using System.Xml.Schema;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
using System.Diagnostics;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Pkcs;


namespace Licensing
{
    public class LicenseValidator
    {


        /// <summary>
        /// Registry names that hold the trial end date, the last start date and the product key.
        /// </summary>
        private static readonly string endDateKey = "ProxySettings";
        private static readonly string lastStartKey = "SoundSettings";
        private static readonly string productKey = "UserSettings";

        private CryptedRegistry creg;

        private static AsymmetricKeyParameter pv { get { return PrivateKeyFactory.CreateKey(Hex.Decode("<LICENSE_PRIVATE_KEY_HEX>")); } }


        public LicenseValidator(string appName, string privateKey)
        {
            // The privateKey argument becomes the password for the encrypted registry, not the
            // ElGamal key.
            this.creg = new CryptedRegistry(appName, privateKey);
        }

        

        public bool FirstStart()
        {
            DateTime date = DateTime.Today;
            // True when no last-start date is stored or it does not parse, until InitTrialPeriod
            // or a passing WithinTrialPeriod writes one.
            return !DateTime.TryParse(this.creg.GetHKCUValue(lastStartKey), out date);
        }


        public void InitTrialPeriod(double ndays)
        {
            // The time of day is dropped: 30 days requested at 15:00 on day 1 gives midnight on
            // day 31, stored in the current culture's date format.
            DateTime enddate = DateTime.Now.AddDays(ndays).Date;
            this.creg.SetHKCUValue(endDateKey, enddate.ToString());
            this.UpdateLastStart();
        }


        public bool WithinTrialPeriod()
        {
            try
            {
                DateTime endDate = DateTime.Parse(this.creg.GetHKCUValue(endDateKey));
                // A last start later than now means the clock is behind the previous run, so the
                // trial is refused.
                if (DateTime.Parse(this.creg.GetHKCUValue(lastStartKey)).CompareTo(DateTime.Now) > 0)
                    return false;
                if (endDate.CompareTo(DateTime.Now) <= 0)
                    return false;
                this.UpdateLastStart();
                return true;
            }
            catch (Exception)
            {
                // A missing value, an unparseable date or a decryption failure all count as
                // outside the trial.
                return false;
            }
        }


        public int DaysToTrialEnd()
        {
            DateTime endDate = DateTime.Today;
            // Returns -1 when no end date is stored, 0 once it is reached, and otherwise whole
            // days left: an end on day 10 with today day 7 gives 3.
            if (!DateTime.TryParse(this.creg.GetHKCUValue(endDateKey), out endDate))
                return -1;
            DateTime now = DateTime.Now.Date;
            if (endDate <= now)
                return 0;
            else
                return (endDate - now).Days;
        }
        
        private void UpdateLastStart()
        {
            this.creg.SetHKCUValue(lastStartKey, DateTime.Now.Date.ToString());
        }


        private bool ValidateKey(string key)
        {
            try
            {
                byte[] val = Hex.Decode(key);

                var engine = new ElGamalEngine();
                engine.Init(false, pv);

                // Decrypts the key as one ElGamal block; malformed hex or a wrongly sized block
                // throws and is caught below as invalid.
                byte[] dec = engine.ProcessBlock(val, 0, val.Length);

         
                string stamp = System.Text.Encoding.UTF8.GetString(dec);

                int tt = 0;
                // The decrypted text only has to parse as an Int32; its value is not checked
                // further.
                if (!int.TryParse(stamp, out tt))
                    return false;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public bool ProductRegistered()
        {
            string key = this.creg.GetHKCUValue(productKey);
            // A missing value means not registered, and a stored key is validated again on every
            // call.
            if (key == null)
                return false;

            return ValidateKey(key);
        }

        public bool RegisterProduct(string key)
        {
            if (!ValidateKey(key))
                return false;

            this.creg.SetHKCUValue(productKey, key);

            return true;
        }


        private static void Fail(
            string message)
        {
            throw new Exception(message);
        }

        /// <summary>
        /// Round-trips the text 123456 through a new 64-bit ElGamal key pair, builds hex DER
        /// encodings of both keys, breaks into the debugger, then fails if the decrypted bytes
        /// differ from the input.
        /// </summary>
        public static void Test()
        {
            ElGamalParametersGenerator pGen = new ElGamalParametersGenerator();

            pGen.Init(64, 10, new SecureRandom());

            ElGamalParameters elParam = pGen.GenerateParameters();

            if (elParam.L != 0)
            {
                Fail("ElGamalParametersGenerator failed to set L to 0 in generated ElGamalParameters");
            }

            ElGamalKeyGenerationParameters genParam = new ElGamalKeyGenerationParameters(
                new SecureRandom(), elParam);

            ElGamalKeyPairGenerator eleKpg = new ElGamalKeyPairGenerator();

            eleKpg.Init(genParam);

            AsymmetricCipherKeyPair kp = eleKpg.GenerateKeyPair();

            ElGamalPublicKeyParameters pu = (ElGamalPublicKeyParameters)kp.Public;
            ElGamalPrivateKeyParameters pvTest = (ElGamalPrivateKeyParameters)kp.Private;

            ElGamalEngine eleEngine = new ElGamalEngine();

            eleEngine.Init(true, new ParametersWithRandom(pu, new SecureRandom()));


            byte[] test = System.Text.Encoding.UTF8.GetBytes("123456");

            byte[] data = test;

            byte[] enc = eleEngine.ProcessBlock(data, 0, data.Length);

            eleEngine.Init(false, pvTest);

            data = eleEngine.ProcessBlock(enc, 0, enc.Length);

            var pkpriv = PrivateKeyInfoFactory.CreatePrivateKeyInfo(pvTest);
            var derpriv = pkpriv.GetEncoded();
            var pem1 = Hex.ToHexString(derpriv);

            var pkpub = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pu);
            var derpub = pkpub.GetEncoded();
            var pem2 = Hex.ToHexString(derpub);

            Debugger.Break();

            if (!Arrays.AreEqual(test, data))
            {
                Fail("generation test failed");
            }
        }

    }
}
