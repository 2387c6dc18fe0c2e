/*
 * Declares a contact: its identifiers, attached data, user-user info, intrinsics, activity codes,
 * address details and connections. It also declares operations to drop the contact, add a party,
 * and let a supervisor barge in, observe or whisper. The capability interface pairs each feature
 * with Can flags. It adds CanBargeInFrom, CanObserveFrom and CanWhisperFrom, which take a
 * supervisor's terminal and address so that a caller can check a specific supervisor before making
 * the call.
 */
using System;
using System.Collections.ObjectModel;

namespace Minotra.CCT
{
    /// <summary>
    /// Represents a contact (call or multimedia session).
    /// </summary>
    public interface IContact
    {
        /// <summary>
        /// InternalID is a Guid, while ID below is a string; IAddress.GetConnection takes the
        /// string form.
        /// </summary>
        Guid InternalID { get; }

        AccessPermissions Permissions { get; }

        string ID { get; }

        string MainContactID { get; }

        bool IsMonitored { get; }

        [Obsolete("The Capabilities property will be removed in future versions.  Use the GetCapabilities method instead.", false)]
        IContactCapabilities Capabilities { get; }

        IContactCapabilities GetCapabilities();

        bool HasRoutePointConnection { get; }

        /// <summary>
        /// Data and UUI can be set; CanSetAttachedData and CanSetUUI in the capability interface
        /// report whether setting is currently available.
        /// </summary>
        AttachedData Data { get; set; }

        UserUserInfo UUI { get; set; }

        string OriginalDestination { get; }

        string CalledAddress { get; }

        string CallingAddress { get; }

        string CallingTerminal { get; }

        IConnection[] Connections { get; }

        string LastRedirectedAddress { get; }

        void Drop();

        IConnection AddParty(string address);

        IConnection BargeIn(ITerminal terminal, IAddress address);

        /// <summary>
        /// Both obsolete overloads still compile with a warning. The replacements name the agent's
        /// IConnection, in place of no agent argument for Observe and the agent's terminal and
        /// address for Whisper.
        /// </summary>
        [Obsolete("The Observe method will be removed in future versions.  Use the Observe method that takes an IConnection argument instead.", false)]
        IConnection Observe(ITerminal terminal, IAddress address);

        IConnection Observe(ITerminal spvTerminal, IAddress spvAddress, IConnection agtConnection);

        [Obsolete("The Whisper method will be removed in future versions.  Use the Whisper method that takes an IConnection argument instead.", false)]
        IConnection Whisper(ITerminal spvTerminal, IAddress spvAddress, ITerminal agtTerminal, IAddress agtAddress);

        IConnection Whisper(ITerminal spvTerminal, IAddress spvAddress, IConnection agtConnection);

        string[] ContactTypes { get; }

        IIntrinsics Intrinsics { get; }

        /// <summary>
        /// Returned as a ReadOnlyCollection, so callers cannot add or remove codes through this
        /// property.
        /// </summary>
        ReadOnlyCollection<ContactCenterCode> ActivityCodes { get; }
    }

    /// <summary>
    /// The operations currently available on an <see cref="IContact"/>.
    /// </summary>
    public interface IContactCapabilities : ICapabilities
    {
        bool CanDrop { get; }
        bool CanAddParty { get; }
        bool CanBargeIn { get; }
        bool CanObserve { get; }
        bool CanWhisper { get; }
        bool CanGetAttachedData { get; }
        bool CanSetAttachedData { get; }
        bool CanGetUUI { get; }
        bool CanSetUUI { get; }
        bool CanGetIntrinsics { get; }
        bool CanSetIntrinsics { get; }
        bool CanGetCallingTerminal { get; }
        bool CanGetOriginalDestination { get; }
        bool CanGetLastRedirectedAddress { get; }

        bool CanBargeInFrom(ITerminal spvTerminal, IAddress spvAddress);

        bool CanObserveFrom(ITerminal spvTerminal, IAddress spvAddress);

        bool CanWhisperFrom(ITerminal spvTerminal, IAddress spvAddress);
    }
}
