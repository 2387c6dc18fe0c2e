/*
 * Carries a session's identity as a data contract: its GUID, a numeric session number, and the
 * user, application and address strings given at construction. ToString prints only the session
 * number, so trace output stays short.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Minotra.CCT.WCF
{
    [DataContract( Namespace = "Minotra.CCT.WCF" )]
    public class CCTSessionInfo
    {
        private Guid _id;
        /// <summary>
        /// This number, not the GUID, is what ToString prints.
        /// </summary>
        private long _number;
        private string _user;
        private string _application;
        private string _address;

        public CCTSessionInfo()
        {
        }

        public CCTSessionInfo(
            Guid id,
            long number,
            string user,
            string application,
            string address
            )
        {
            _id = id;
            _number = number;
            _user = user;
            _application = application;
            _address = address;
        }

        [DataMember]
        public Guid ID
        {
            get { return _id; }
            set { _id = value; }
        }

        [DataMember]
        public long Number
        {
            get { return _number; }
            set { _number = value; }
        }

        [DataMember]
        public string User
        {
            get { return _user; }
            set { _user = value; }
        }

        [DataMember]
        public string Application
        {
            get { return _application; }
            set { _application = value; }
        }

        [DataMember]
        public string Address
        {
            get { return _address; }
            set { _address = value; }
        }

        // for trace points
        public override string ToString()
        {
            // Formats in the invariant culture, so 12345 prints as "12345" on every system, with
            // no group separators.
            return _number.ToString( System.Globalization.CultureInfo.InvariantCulture );
        }
    }
}
