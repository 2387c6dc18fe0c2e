#pragma warning disable 1591
using System;
using System.Runtime.Serialization;
using System.Globalization;


namespace Minotra.CCT.WCF
{
    /// <summary>
    /// Object that contains information about a CCT forwarding instruction.
    /// </summary>
    [DataContract(Namespace = "Minotra.CCT.WCF")]
    public class CCTForwardingInstruction
    {
        private int _condition;
        private int _filter;
        private string _destination;
        private string _originator;


        public CCTForwardingInstruction()
        {
        }


        /// <summary>
        /// All four values are stored without checks. Either string may be null, and condition and
        /// filter accept any integer.
        /// </summary>
        public CCTForwardingInstruction(int condition, int filter, string destination, string originator)
        {
            _condition = condition;
            _filter = filter;
            _destination = destination;
            _originator = originator;
        }


        /// <summary>
        /// Gets or sets the forwarding condition.
        /// </summary>
        [DataMember]
        public Int32 Condition
        {
            get
            {
                return _condition;
            }
            set
            {
                _condition = value;
            }
        }


        /// <summary>
        /// Gets or sets the forwarding filter.
        /// </summary>
        [DataMember]
        public Int32 Filter
        {
            get
            {
                return _filter;
            }
            set
            {
                _filter = value;
            }
        }


        /// <summary>
        /// Gets or sets the destination to being forwarded to.
        /// </summary>
        [DataMember]
        public string Destination
        {
            get
            {
                return _destination;
            }
            set
            {
                _destination = value;
            }
        }


        /// <summary>
        /// Gets or sets the calling party number.
        /// </summary>
        [DataMember]
        public string Originator
        {
            get
            {
                return _originator;
            }
            set
            {
                _originator = value;
            }
        }


        /// <summary>
        /// A null originator prints as "&lt;null&gt;", but a null destination prints as empty text
        /// because String.Format writes null arguments as empty. For example: "Condition:1,
        /// Filter:0, Originator:&lt;null&gt;, FwdTo:5601".
        /// </summary>
        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "Condition:{0}, Filter:{1}, Originator:{2}, FwdTo:{3}",
                _condition,
                _filter,
                (_originator != null) ? _originator : "<null>",
                _destination);
        }


    }
}
#pragma warning restore 1591
