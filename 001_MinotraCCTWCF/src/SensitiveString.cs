#pragma warning disable 1591
using System;
using System.Security.Cryptography;
using System.IO;


namespace Minotra.CCT.WCF
{
    /// <summary>
    /// Utility class to mark class objects as sensitive (for example passwords, tokens) and wrap so proper logging information can be placed into
    /// stack traces with regards to the length of the sensitive information being conveyed.
    /// 
    /// IMPORTANT!!!!: This class is NOT to be used to protect sensitive data! We memorialize the length, and the first XX characters of any string
    /// that we mark as being sensitive. This is done for debugging purposes.
    /// NEVER use this class, or anything you might find within it, to protect personally identifiable information or sensitive intrinsic data. It does not do this
    /// at all and will only make you feel very bad.
    /// </summary>
    public class SensitiveString
    {
        private string _data;
        private int _traceLevel;

        /// <summary>
        /// The constructor is private, so Create is the only way in and data is non-null at
        /// construction. The Data setter can still store null later, and ToString then prints
        /// "&lt;null&gt;".
        /// </summary>
        private SensitiveString(string data, int traceLevel)
        {
            _data = data;
            _traceLevel = traceLevel;
        }


        public string Data
        {
            get
            {
                return _data;
            }

            set
            {
                _data = value;
            }
        }

        public override string ToString()
        {
            return FormatSensitiveString(_data, _traceLevel);
        }


        /// <summary>
        /// Null input returns null rather than an instance, so callers must handle a null result.
        /// </summary>
        static public SensitiveString Create(string data, int traceLevel)
        {
            if (data == null)
            {
                return null;
            }
            else
            {
                return new SensitiveString(data, traceLevel);
            }
        }


        private static string PrintStringLength(string data)
        {
            // Unlike the other formatters in this library, this one uses the current culture
            // rather than the invariant one.
            return "<" + data.Length.ToString(System.Globalization.CultureInfo.CurrentCulture) + " chars>";
        }

        /// <summary>
        /// Substring requires maxLength to be zero or more; callers pass a positive level or the
        /// result of Math.Abs. For example, "abcdef" with a limit of 3 and the length flag set
        /// gives "abc"... &lt;6 chars&gt;.
        /// </summary>
        private static string PrepareString(string data, int maxLength, bool bIncludeLengthIfTruncated)
        {
            // See if we can print the whole string
            if (data.Length <= maxLength)
            {
                return "\"" + data + "\"";
            }
            // See if we are to add the length at the end if we chop off
            else if (bIncludeLengthIfTruncated)
            {
                return "\"" + data.Substring(0, maxLength) + "\"... " + PrintStringLength(data);
            }
            // Just tell user we chopped off some of the string
            else
            {
                return "\"" + data.Substring(0, maxLength) + "\"...";
            }
        }


        /// <summary>
        /// Level 0 prints only the length. A positive level prints up to that many leading
        /// characters plus the length if any are cut. A negative level encrypts up to Abs(level)
        /// quoted leading characters and then appends the plain length. With the default of -100,
        /// "secret" is encrypted whole, followed by &lt;6 chars&gt;. Math.Abs throws
        /// OverflowException for int.MinValue.
        /// </summary>
        public static string FormatSensitiveString(string data, int traceLevel)
        {
            if (data == null)
            {
                return "<null>";
            }
            else if (traceLevel == 0)
            {
                return PrintStringLength(data);
            }
            else if (traceLevel > 0)
            {
                return PrepareString(data, traceLevel, true);
            }
            else
            {
                return "###[" + EncrpytSensitiveString(PrepareString(data, Math.Abs(traceLevel), false)) + "]### " + PrintStringLength(data);
            }
        }


        /// <summary>
        /// The algorithm is built on first use and cached in a static field. There is no lock, so
        /// concurrent first calls may each build one and the last assignment wins. Both are derived
        /// from the same inputs, so they hold the same key and IV. Because the IV is fixed, equal
        /// input always produces equal output.
        /// </summary>
        private static SymmetricAlgorithm Algorithm
        {
            get
            {
                if (cryptoAlg == null)
                {
                    // Create password dependant salt key bytes
                    using (Rfc2898DeriveBytes ivKeyBytes = new Rfc2898DeriveBytes(new string(saltPassword), ivSalt))
                    {
                        using (Rfc2898DeriveBytes aesKeyBytes = new Rfc2898DeriveBytes(new string(saltPassword), keySalt))
                        {
                            // We use Rijndael because Aes is technically 128 bit only
                            Rijndael crypto = Rijndael.Create();
                            crypto.BlockSize = 256;
                            crypto.KeySize = 256;
                            crypto.Mode = System.Security.Cryptography.CipherMode.CBC;
                            crypto.Padding = PaddingMode.PKCS7;
                            // The IV and key come from separate derivations with different salts,
                            // so they differ. Each is 32 bytes to match the 256-bit block size and
                            // key size set above.
                            crypto.IV = ivKeyBytes.GetBytes(32);
                            crypto.Key = aesKeyBytes.GetBytes(32);
                            aesKeyBytes.Reset();
                            cryptoAlg = crypto;
                        }
                        ivKeyBytes.Reset();
                    }
                }
                return cryptoAlg;
            }
        }


        /// <summary>
        /// IMPORTANT!!!!: This function is NOT to be used to protect sensitive data!
        /// This function, and this class, just implements data masking. 
        /// We memorialize the length, and the first XX characters of any string
        /// that we mark as being sensitive. We do this for debugging purposes, and to be in line with security policies.
        /// It does NOT protect sensitive data. NEVER use this function, or anything you might find within this class,
        /// to protect personally identifiable information or sensitive intrinsic data. Doing so will only make you feel very bad,
        /// and your compliance auditors will minus a million points off your score.
        /// 
        /// </summary>
        /// 
        public static string EncrpytSensitiveString(string data)
        {
            // Get byte array without a utf8 encoding byte order mark (BOM)
            byte[] inputBytes = new System.Text.UTF8Encoding(false).GetBytes(data);
            byte[] outputBytes = null;
            // FlushFinalBlock writes the padded last block before the stream is read.
            // MemoryStream.ToArray still works after the CryptoStream closes it.
            using (MemoryStream memory = new MemoryStream())
            {
                using (CryptoStream crypto = new CryptoStream(memory, Algorithm.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    crypto.Write(inputBytes, 0, inputBytes.Length);
                    crypto.FlushFinalBlock();
                    crypto.Close();
                }
                outputBytes = memory.ToArray();
            }
            // With a 256-bit block and PKCS7 padding, the ciphertext is always a non-zero multiple
            // of 32 bytes, even for empty input, before Base64 encoding.
            return Convert.ToBase64String(outputBytes);
        }


        static byte[] ivSalt = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
        static byte[] keySalt = new byte[] { 0x08, 0x07, 0x06, 0x05, 0x04, 0x03, 0x02, 0x01 };
        static char[] saltPassword = new char[] { 'P', 'l', 'a', 'c', 'e', 'h', 'o', 'l', 'd', 'e', 'r' };

        // Only allocate algorithm if needed
        static SymmetricAlgorithm cryptoAlg = null;
    }
}
#pragma warning restore 1591
