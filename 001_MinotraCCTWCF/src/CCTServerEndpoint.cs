/*
 * Carries a CCT server WCF endpoint as a transport, an address and a port in a data contract, so
 * it can travel as a property value or event payload. ICCTSession and its callback list it as a
 * known type.
 */
#pragma warning disable 1591
using System;
using System.Runtime.Serialization;


namespace Minotra.CCT.WCF
{
    /// <summary>
    /// Object that contains information about a CCT server WCF endpoint.
    /// </summary>
    [DataContract(Namespace = "Minotra.CCT.WCF")]
    public class CCTServerEndpoint
    {
        private string _transport;
        private string _address;
        private int _port;


        /// <summary>
        /// Leaves transport and address null and port 0 until the setters assign them.
        /// </summary>
        public CCTServerEndpoint()
        {
        }


        public CCTServerEndpoint(string transport, string address, int port)
        {
            _transport = transport;
            _address = address;
            _port = port;
        }


        /// <summary>
        /// The DataMember properties, not the private fields, define what is serialized.
        /// </summary>
        [DataMember]
        public string Transport
        {
            get
            {
                return _transport;
            }
            set
            {
                _transport = value;
            }
        }


        [DataMember]
        public string Address
        {
            get
            {
                return _address;
            }
            set
            {
                _address = value;
            }
        }


        [DataMember]
        public int Port
        {
            get
            {
                return _port;
            }
            set
            {
                _port = value;
            }
        }


        public override string ToString()
        {
            // Joins with colons and no null checks, so ("t", "a", 5) gives "t:a:5" and a fresh
            // instance gives "::0".
            return _transport + ":" + _address + ":" + _port;
        }


    }
}
#pragma warning restore 1591
