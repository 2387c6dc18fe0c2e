#pragma warning disable 1591
using System;
using System.Runtime.Serialization;
using System.Diagnostics;
using System.Globalization;


namespace Minotra.CCT.WCF
{
    /// <summary>
    /// Object that contains information about a CCT intrinsic property.
    /// </summary>
    [DataContract(Namespace = "Minotra.CCT.WCF")]
    public class CCTIntrinsic
    {
        // Import intrinsics sensitive string trace switch
        private static SensitiveStringTraceSwitch IntrinsicsTraceSwitch = new SensitiveStringTraceSwitch("IntrinsicsTrace", "Controls how sensitive intrinsic values are displayed in trace logs.", "-100");


        /// <summary>
        /// The level lives on a static switch, so changing it affects how every sensitive intrinsic
        /// in the process is formatted, not just this instance. Until configuration or this setter
        /// changes it, the switch default of -100 applies.
        /// </summary>
        public static int TraceLevel
        {
            get { return IntrinsicsTraceSwitch.Level; }
            set { IntrinsicsTraceSwitch.Level = value; }
        }


        private string _key;
        private string _value;
        private bool _immutable;
        private bool _sensitive;


        public CCTIntrinsic()
        {
        }


        public CCTIntrinsic(string key, string value, bool immutable, bool sensitive)
        {
            _key = key;
            _value = value;
            _immutable = immutable;
            _sensitive = sensitive;
        }


        /// <summary>
        /// Sensitivity is left false here, so an intrinsic built this way always prints its value
        /// in full.
        /// </summary>
        public CCTIntrinsic(string key, string value)
        {
            _key = key;
            _value = value;
            _immutable = false;
        }


        /// <summary>
        /// Gets or sets the intrinsic key or name.
        /// </summary>
        [DataMember]
        public string Key
        {
            get
            {
                return _key;
            }
            set
            {
                _key = value;
            }
        }


        /// <summary>
        /// Gets or sets the intrinsic value.
        /// </summary>
        [DataMember]
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }


        /// <summary>
        /// Gets or sets a value which indicates whether the intrinsic is read-only(true) or read-write(false).
        /// </summary>
        [DataMember]
        public bool IsImmutable
        {
            get
            {
                return _immutable;
            }
            set
            {
                _immutable = value;
            }
        }


        /// <summary>
        /// Read-write intrinsic which is to be treated as sensitive will be logged only if contains a value.
        /// Intrinsic with an empty string value will not be logged in order to reduce noise in trace log.
        /// </summary>
        [DataMember]
        public bool IsSensitive
        {
            get
            {
                return _sensitive;
            }
            set
            {
                _sensitive = value;
            }
        }


        /// <summary>
        /// Sensitive values always go through the masking formatter, including null and empty
        /// values. Other values print quoted, or as "&lt;null&gt;". For example, a read-write key
        /// "Name" with value abc gives &lt;Name="abc" rw&gt;.
        /// </summary>
        public override string ToString()
        {
            // Check sensitivity
            string valueText;
            if (IsSensitive)
            {
                valueText = SensitiveString.FormatSensitiveString(_value, TraceLevel);
            }
            else if (_value == null)
            {
                valueText = "<null>";
            }
            else
            {
                valueText = "\"" + _value + "\"";
            }


            return String.Format(CultureInfo.InvariantCulture, "<{0}={1} {2}>", _key, valueText, _immutable ? "ro" : "rw");
        }


    }
}
#pragma warning restore 1591
