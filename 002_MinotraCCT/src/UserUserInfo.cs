using System;
using WCF = Minotra.CCT.WCF;

namespace Minotra.CCT
{
    /// <summary>
    /// Holds user-to-user call data as one string; binary data is kept in its base64 form.
    /// </summary>
    [Serializable]
    public class UserUserInfo
    {
        private string _data;

        #region UserUserInfo Constructors

        /// <summary>
        /// Initializes a new instance of the UserUserInfo class. 
        /// </summary>
        /// <remarks>
        /// The attached string is initialized to the empty string.
        /// </remarks>
        public UserUserInfo()
        {
            // The empty string also decodes as base64, so a default instance reports MayBeBinary
            // true and BinaryData returns an empty array.
            _data = string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the UserUserInfo class with the specified string.
        /// </summary>
        /// <param name="data">The string to attach.</param>
        /// <exception cref="ArgumentNullException">If the attached string is null.</exception>
        public UserUserInfo(string data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            _data = data;
        }

        /// <summary>
        /// Initializes a new instance of the UserUserInfo class with the specified bytes.
        /// </summary>
        /// <param name="data">The bytes to attach.</param>
        /// <exception cref="ArgumentNullException">If the attached array is null.</exception>
        public UserUserInfo(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            // Stored as base64 through the setter, so three bytes become four characters.
            BinaryData = data;
        }

        #endregion UserUserInfo Constructors

        /// <summary>
        /// Gets or sets the attached string.
        /// </summary>
        /// <remarks>
        /// The attached data may be provided as a byte array, but may be retrieved as a
        /// string.  A conversion from an attached byte array to a string is performed
        /// automatically by the server, so an attached byte array set by this client may
        /// be recieved as a string by another client.
        /// </remarks>
        /// <exception cref="System.ArgumentNullException">If the specified string to set is null.</exception>
        public string StringData
        {
            get
            {
                return _data;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                _data = value;
            }
        }

        /// <summary>
        /// Gets or sets the attached data as a binary byte array.
        /// </summary>
        /// <remarks>
        /// The attached data may be provided as a byte array, but is returned as a
        /// string to reduce network traffic.  A conversion from an attached binary
        /// string to a byte array is performed at the client, so this method can be
        /// used regardless of the Format value.  An attempt to read attached data as
        /// a byte array will fail, however, if the attached data is not binary.
        /// </remarks>
        /// <exception cref="System.ArgumentNullException">If set to a null value.</exception>
        /// <exception cref="System.FormatException">If read and the attached data is not binary.</exception>
        public byte[] BinaryData
        {
            get
            {
                try
                {
                    // Decoded on every read, so each call returns a fresh array; changing it does
                    // not alter the stored data.
                    return Convert.FromBase64String(_data);
                }
                catch (FormatException fe)
                {
                    // Rethrown with a clearer message, keeping the decoding failure as the inner
                    // exception.
                    throw new FormatException("The UserUserInfo is not in binary format.", fe);
                }
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                _data = Convert.ToBase64String(value);
            }
        }

        /// <summary>
        /// Indicates whether the attached string should be interpreted as binary data in base64 form.
        /// </summary>
        /// <remarks>
        /// The attached string can be base64 encoded binary string, an arbitraty string, or an empty string.
        /// </remarks>
        public bool MayBeBinary
        {
            get
            {
                try
                {
                    // Decoding is the only test available. Any text that happens to be valid
                    // base64, such as "abcd", also reports true, hence "may be".
                    Convert.FromBase64String(_data);
                    return true;
                }
                catch (FormatException)
                {
                    return false;
                }
            }
        }

        #region UserUserInfo Members

        /// <summary>
        /// Writes a string description of the UserUserInfo object,
        /// taking sensitive data rules into account.
        /// </summary>
        /// <returns>
        /// A string representation of the object.
        /// </returns>
        public override string ToString()
        {
            return FormatTraceString(_data);
        }

        /// <summary>
        /// Compares two UserUserInfo objects for equality.
        /// </summary>
        /// <param name="obj">The object to compare to.</param>
        /// <returns>True if the two objects are equal; otherwise returns false.</returns>
        public override bool Equals(object obj)
        {
            if (Object.ReferenceEquals(this, obj))
            {
                return true;
            }

            UserUserInfo tempUUI = obj as UserUserInfo;
            if (tempUUI == null)
            {
                return false;
            }

            // Equality is by ordinal string comparison of the stored text, so a byte array and its
            // base64 string compare equal.
            return tempUUI._data == _data;
        }

        /// <summary>
        /// Hashes the stored text, which Equals compares, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return _data.GetHashCode();
        }

        /// <summary>
        /// Compares two UserUserInfo objects for equality.
        /// </summary>
        /// <param name="uui1">First UserUserInfo object.</param>
        /// <param name="uui2">Second UserUserInfo object.</param>
        /// <returns>True if the two objects are equal; otherwise returns false.</returns>
        public static bool operator ==(UserUserInfo uui1, UserUserInfo uui2)
        {
            // The casts to object avoid calling this operator recursively.
            if (((object)uui1) == null && ((object)uui2) == null)
            {
                return true;
            }

            // A null left side with a non-null right side is unequal. A null right side is handled
            // by Equals returning false.
            if (((object)uui1) == null)
            {
                return false;
            }

            return uui1.Equals(uui2);
        }

        /// <summary>
        /// Compares two UserUserInfo objects for inequality.
        /// </summary>
        /// <param name="uui1">First UserUserInfo object.</param>
        /// <param name="uui2">Second UserUserInfo object.</param>
        /// <returns>True if the two objects are not equal; otherwise returns false.</returns>
        public static bool operator !=(UserUserInfo uui1, UserUserInfo uui2)
        {
            // Mirrors operator == with each result inverted.
            if (((object)uui1) == null && ((object)uui2) == null)
            {
                return false;
            }

            if (((object)uui1) == null)
            {
                return true;
            }

            return !uui1.Equals(uui2);
        }

        #endregion UserUserInfo Members

        #region UserUserInfo Internal

        /// <summary>
        /// Gets/Sets the trace switch value.
        /// </summary>
        /// <remarks>
        /// <para>
        ///     "0" = no hexadecimal, partial display of sensitive data.
        ///     "1" = hexadecimal, partial display of sensitive data.
        ///    "-1" = display the entire unmodified string.
        /// </para>
        /// </remarks>
        public static int TraceLevel
        {
            get { return UUITraceSwitch.Level; }
            set { UUITraceSwitch.Level = value; }
        }
        /// <summary>
        /// Shared by all instances; changing TraceLevel affects how every UserUserInfo is traced.
        /// </summary>
        private static WCF.SensitiveStringTraceSwitch UUITraceSwitch = new WCF.SensitiveStringTraceSwitch("UUITrace", "Controls how user-user-info values are displayed in trace logs.", "-100");

        /// <summary>
        /// Returns a display-ready version of the supplied UUI value.
        /// </summary>
        /// <param name="uui">The string to modify.</param>
        /// <returns>A string representation of the supplied UUI.</returns>
        public static string FormatTraceString(string uui)
        {
            // Only the display string is affected; the stored data is never altered.
            return WCF.SensitiveString.FormatSensitiveString(uui, TraceLevel);
        }
        #endregion UserUserInfo Internal
    }
}
