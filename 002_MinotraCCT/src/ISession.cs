/*
 * Declares a client session with the server. It covers session-wide change events, the terminals,
 * addresses, users, agents, supervisors and contacts the session exposes, and lookup by name. It
 * also covers resource acquisition, server time, listing and force-disconnecting concurrent
 * sessions, and contact center codes. Several events share names and handler types with events on
 * IAddress and ITerminal, and the capability interface holds Can flags for the optional
 * operations.
 */
using System;
using System.Collections.ObjectModel;

namespace Minotra.CCT
{
    /// <summary>
    /// Represents a client session with the server.
    /// </summary>
    public interface ISession
    {
        event ContactScopeEventHandler ContactEnteringScope;
        event ContactScopeEventHandler ContactLeavingScope;
        event TerminalStateEventHandler TerminalStateChanged;
        event AddressStateEventHandler AddressStateChanged;
        event UserStateEventHandler UserStateChanged;
        event ConnectionStateEventHandler ConnectionStateChanged;
        event ConnectionStateEventHandler RemoteConnectionStateChanged;
        event AddressPropertyEventHandler AddressPropertyChanged;
        event ContactPropertyEventHandler ContactPropertyChanged;
        event ConnectionPropertyEventHandler ConnectionPropertyChanged;
        event TermConnPropertyEventHandler TermConnPropertyChanged;
        event TermConnStateEventHandler TermConnStateChanged;
        event TerminalPropertyEventHandler TerminalPropertyChanged;
        event UserPropertyEventHandler UserPropertyChanged;
        event ForcedAnswerEventHandler ForcedAnswer;

        Guid ID { get; }

        Version ServerAPIVersion { get; }

        Version ClientAPIVersion { get; }

        ITerminal[] Terminals { get; }

        IAddress[] Addresses { get; }

        IContact[] CurrentContacts { get; }

        IAddress GetAddress(string addressName);

        ITerminal GetTerminal(string terminalName);

        IAgent[] Agents { get; }

        ISupervisor[] Supervisors { get; }

        ISessionCapabilities GetCapabilities();

        IUser[] Users { get; }

        /// <summary>
        /// The three MarkForAcquisition overloads take a user, a terminal or an address;
        /// AcquireResources takes no arguments, so the resources it acts on are not passed to it
        /// directly.
        /// </summary>
        void MarkForAcquisition(IUser user);

        void MarkForAcquisition(ITerminal terminal);

        void MarkForAcquisition(IAddress address);

        void AcquireResources();

        DateTime ServerTime { get; }

        /// <summary>
        /// Returns SessionInfo values of the kind ForceDisconnectSession accepts;
        /// CanForceDisconnect in the capability interface covers that call.
        /// </summary>
        SessionInfo[] GetConcurrentUserSessions(bool bSameApplication);

        bool ForceDisconnectSession(SessionInfo session);

        ContactCenterCodesEnabledLevel ContactCenterCodesEnabled { get; set; }

        /// <summary>
        /// Both code lists are read-only collections. GetContactCenterCodeName takes a code number
        /// as a string and returns a name string, and ContactCenterCodesEnabled can be set.
        /// </summary>
        ReadOnlyCollection<ContactCenterCode> NotReadyReasonCodes { get; }

        ReadOnlyCollection<ContactCenterCode> AfterCallWorkCodes { get; }

        string GetContactCenterCodeName(string number);

        DateTime LastLoginTime { get; }
    }

    /// <summary>
    /// The operations currently available on an <see cref="ISession"/>.
    /// </summary>
    public interface ISessionCapabilities : ICapabilities
    {
        bool CanAcquireResources { get; }
        bool CanGetServerTime { get; }
        bool CanForceDisconnect { get; }
        bool CanGetContactCenterCodes { get; }
        bool CanGetLastLoginTime { get; }
    }
}
