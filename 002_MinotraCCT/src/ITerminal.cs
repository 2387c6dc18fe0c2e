/*
 * Declares a terminal: its name, permissions, state, related addresses, forwarding and
 * do-not-disturb settings, terminal connections and change events. It also declares operations to
 * originate contacts and to pick up connections, with a capability interface of Can flags.
 */
using System;

namespace Minotra.CCT
{
    /// <summary>
    /// Represents a terminal (phone or multimedia endpoint).
    /// </summary>
    public interface ITerminal
    {
        string Name { get; }

        AccessPermissions Permissions { get; }

        ResourceState State { get; }

        Reason StateReason { get; }

        string StateReasonMessage { get; }

        [Obsolete("The Capabilities property will be removed in future versions.  Use the GetCapabilities method instead.", false)]
        ITerminalCapabilities Capabilities { get; }

        ITerminalCapabilities GetCapabilities();

        IAddress[] RelatedAddresses { get; }

        bool DoNotDisturb { get; set; }

        Forwarding[] ForwardingInstructions { get; set; }

        bool IsForwarded { get; }

        ITerminalConnection[] TerminalConnections { get; }

        event TermConnStateEventHandler TermConnStateChanged;

        event TerminalPropertyEventHandler PropertyChanged;

        event TermConnPropertyEventHandler TermConnPropertyChanged;

        /// <summary>
        /// The second overload adds a contactType string, which can be compared with ContactTypes
        /// and DefaultContactType on this interface and with the constants in the ContactTypes
        /// class.
        /// </summary>
        IContact Originate(IAddress origAddress, string destAddress);

        IContact Originate(IAddress origAddress, string destAddress, string contactType);

        /// <summary>
        /// Pickup takes either an existing terminal connection or an originating address.
        /// PickupFromGroup takes a group name, or nothing besides the destination address. All four
        /// overloads return an ITerminalConnection.
        /// </summary>
        ITerminalConnection Pickup(ITerminalConnection origTermConn, IAddress destAddress);

        ITerminalConnection Pickup(IAddress origAddress, IAddress destAddress);

        ITerminalConnection PickupFromGroup(string pickupGroup, IAddress destAddress);

        ITerminalConnection PickupFromGroup(IAddress destAddress);

        string[] ContactTypes { get; }

        string DefaultContactType { get; }
    }

    /// <summary>
    /// The operations currently available on an <see cref="ITerminal"/>.
    /// </summary>
    public interface ITerminalCapabilities : ICapabilities
    {
        bool CanOriginate { get; }
        bool CanTransfer { get; }
        bool CanConference { get; }
        bool CanConsult { get; }
        bool CanDoNotDisturb { get; }
        bool CanForward { get; }
        bool CanPickup { get; }
        bool CanPickupFromGroup { get; }
        bool CanBargeIn { get; }
        bool CanObserve { get; }
        bool CanWhisper { get; }
        /// <summary>
        /// The NonSkillset flags are separate from CanBargeIn and CanObserve, and there is no
        /// NonSkillset whisper flag.
        /// </summary>
        bool CanBargeInNonSkillset { get; }
        bool CanObserveNonSkillset { get; }
    }
}
