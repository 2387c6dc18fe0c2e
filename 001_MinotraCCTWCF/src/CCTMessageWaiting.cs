#pragma warning disable 1591
using System;
using System.Runtime.Serialization;
using System.Globalization;


namespace Minotra.CCT.WCF
{
    /// <summary>
    /// Object that contains information about a CCT message waiting state.
    /// </summary>
    [DataContract(Namespace = "Minotra.CCT.WCF")]
    public class CCTMessageWaiting
    {
        private bool _waiting;
        private int _count;


        public CCTMessageWaiting()
        {
        }


        public CCTMessageWaiting(bool waiting)
        {
            _waiting = waiting;
        }


        /// <summary>
        /// The flag is derived from the count, so a count of zero or less turns the indicator off.
        /// For example, 3 gives true, while 0 and -1 give false.
        /// </summary>
        public CCTMessageWaiting(int count)
        {
            _count = count;
            _waiting = count > 0;
        }


        /// <summary>
        /// Both values are stored as given, so a caller can set the flag on with a zero count, or
        /// off with a positive count.
        /// </summary>
        public CCTMessageWaiting(bool waiting, int count)
        {
            _waiting = waiting;
            _count = count;
        }


        /// <summary>
        /// Gets or sets a value which indicates whether the message waiting indicator is on (true) or off (false).
        /// </summary>
        [DataMember]
        public bool IsMessageWaiting
        {
            get
            {
                return _waiting;
            }
            set
            {
                _waiting = value;
            }
        }


        /// <summary>
        /// Gets or sets a message count.
        /// </summary>
        [DataMember]
        public Int32 NumberOfMessages
        {
            get
            {
                return _count;
            }
            set
            {
                _count = value;
            }
        }


        /// <summary>
        /// Uses the invariant culture, so the output reads the same on every machine, for example
        /// "True (2 Messages)".
        /// </summary>
        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "{0} ({1} Messages)", _waiting, _count);
        }


    }
}
#pragma warning restore 1591
