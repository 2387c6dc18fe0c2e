using System;

namespace Minotra.CCT {
    /// <summary>
    ///     <para>Encapsulates a contact center API endpoint.</para>
    /// </summary>
    public class ServerEndpoint {
        #region Private members

        private readonly TransportType _transport;
        private readonly string         _address;
        private readonly Int32           _port;

        #endregion

        /// <summary>
        ///     <para>Creates a new instance of the object.</para>
        /// </summary>
        /// <param name="transport">Transport to use to connect to the sever.</param>
        /// <param name="address">IP or host name address of the endpoint.</param>
        /// <param name="port">Port number to use.</param>
        public ServerEndpoint( TransportType transport, String address, Int32 port ) {
            if ( address == null ) {
                throw new ArgumentNullException( "address" );
            }

            // Rejects strings that are only whitespace; the address is stored trimmed.
            if ( address.Trim().Length == 0 ) {
                throw new ArgumentException( "A non-empty string must be supplied for the address value." );
            }

            // Port 0 is accepted; only values outside 0 to 65535 are rejected.
            if ( port < 0 ||
                 port > 65535 ) {
                String errorDescription =
                    String.Format(
                        "The specified port number is outside the legal range for TCP port numbers ({0}..{1}).",
                        0,
                        65535 );

                throw new ArgumentOutOfRangeException( "port", port, errorDescription );
            }

            _transport = transport;
            _address = address.Trim();
            _port = port;
        }

        /// <summary>
        ///     <para>Retrieves the Contact Center endpoint transport.</para>
        /// </summary>
        public TransportType Transport {
            get { return _transport; }
        }

        /// <summary>
        ///     <para>Retrieves the Contact Center endpoint address.</para>
        /// </summary>
        public String Address {
            get { return _address; }
        }

        /// <summary>
        ///     <para>Retrieves the Contact Center endpoint port.</para>
        /// </summary>
        public Int32 Port {
            get { return _port; }
        }
    }
}
