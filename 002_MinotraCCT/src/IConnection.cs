using System;

namespace Minotra.CCT
{
    /// <summary>
    /// Represents the relationship between a contact and an address.
    /// </summary>
    public interface IConnection
    {
        /// <summary>
        /// A client-side identity, separate from the contact ID string.
        /// </summary>
        Guid InternalID { get; }

        AccessPermissions Permissions { get; }

        [Obsolete("The Capabilities property will be removed in future versions.  Use the GetCapabilities method instead.", false)]
        IConnectionCapabilities Capabilities { get; }

        IConnectionCapabilities GetCapabilities();

        IAddress Address { get; }

        IContact Contact { get; }

        string ContactID { get; }

        ConnectionState CurrentState { get; }

        /// <summary>
        /// Together with CurrentState, this lets a handler see the transition without keeping its
        /// own history.
        /// </summary>
        ConnectionState PreviousState { get; }

        Reason StateReason { get; }

        ITerminalConnection[] TerminalConnections { get; }

        void Accept();

        void Disconnect();

        /// <summary>
        /// Returns the new connection created at the park destination.
        /// </summary>
        IConnection Park(string destAddress);

        /// <summary>
        /// Returns the new connection at the redirect destination.
        /// </summary>
        IConnection Redirect(string destAddress);

        void Reject();

        void Alert();
    }

    /// <summary>
    /// The operations currently available on an <see cref="IConnection"/>.
    /// </summary>
    public interface IConnectionCapabilities : ICapabilities
    {
        bool CanAccept { get; }
        bool CanDisconnect { get; }
        bool CanPark { get; }
        bool CanRedirect { get; }
        bool CanReject { get; }
        bool CanAlert { get; }
    }

    /// <summary>
    /// A connection on an agent's address.
    /// </summary>
    public interface IAgentConnection : IConnection
    {
    }

    /// <summary>
    /// The operations currently available on an <see cref="IAgentConnection"/>.
    /// </summary>
    public interface IAgentConnectionCapabilities : IConnectionCapabilities
    {
    }
}
