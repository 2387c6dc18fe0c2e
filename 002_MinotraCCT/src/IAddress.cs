/*
 * Declares the contract for a switch address: its name, permissions, state, forwarding,
 * do-not-disturb and message-waiting settings, its connections and its change events. It also
 * declares a capability interface of Can flags and two empty subinterfaces that type agent and
 * treatment addresses. Connections link an address to contacts, and GetConnection finds one by
 * contact ID.
 */
using System;

namespace Minotra.CCT
{
    /// <summary>
    /// Represents an address (directory number) on the switch.
    /// </summary>
    public interface IAddress
    {
        string Name { get; }

        AccessPermissions Permissions { get; }

        ResourceState State { get; }

        Reason StateReason { get; }

        string StateReasonMessage { get; }

        /// <summary>
        /// Marked obsolete with the error flag false, so callers still compile but get a warning;
        /// GetCapabilities below is the named replacement.
        /// </summary>
        [Obsolete("The Capabilities property will be removed in future versions.  Use the GetCapabilities method instead.", false)]
        IAddressCapabilities Capabilities { get; }

        IAddressCapabilities GetCapabilities();

        ITerminal[] RelatedTerminals { get; }

        bool DoNotDisturb { get; set; }

        Forwarding[] ForwardingInstructions { get; set; }

        bool IsForwarded { get; }

        bool IsMessageWaiting { get; }

        MessageWaiting MessageWaitingDetails { get; set; }

        IConnection[] Connections { get; }

        string URI { get; }

        /// <summary>
        /// ConnectionStateChanged and RemoteConnectionStateChanged share one handler type, so a
        /// subscriber tells them apart only by which event it joined.
        /// </summary>
        event ConnectionStateEventHandler ConnectionStateChanged;

        event ConnectionStateEventHandler RemoteConnectionStateChanged;

        event AddressPropertyEventHandler AddressPropertyChanged;

        event ContactPropertyEventHandler ContactPropertyChanged;

        event ConnectionPropertyEventHandler ConnectionPropertyChanged;

        IContact Originate(ITerminal origTerminal, string destAddress);

        /// <summary>
        /// Takes the contact's string ID, the same kind of value as IConnection.ContactID, not its
        /// Guid InternalID.
        /// </summary>
        IConnection GetConnection(string ContactID);
    }

    /// <summary>
    /// The operations currently available on an <see cref="IAddress"/>.
    /// </summary>
    public interface IAddressCapabilities : ICapabilities
    {
        bool CanOriginate { get; }
        bool CanTransfer { get; }
        bool CanConference { get; }
        bool CanConsult { get; }
        bool CanDoNotDisturb { get; }
        bool CanForward { get; }
        bool CanGetMessageWaiting { get; }
        bool CanSetMessageWaiting { get; }
        bool CanBargeIn { get; }
        bool CanObserve { get; }
        bool CanWhisper { get; }
    }

    /// <summary>
    /// An address that belongs to an agent.
    /// </summary>
    public interface IAgentAddress : IAddress
    {
    }

    /// <summary>
    /// An address that gives treatments (music, announcements, IVR) to contacts.
    /// </summary>
    public interface ITreatmentAddress : IAddress
    {
    }
}
