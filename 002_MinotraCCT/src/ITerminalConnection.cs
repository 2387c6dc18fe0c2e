/*
 * Declares a terminal connection and the call-handling operations on it: answer, DTMF, hold, mute,
 * blind and supervised transfer, conference and consult. Supervised transfer and conference take
 * two steps: Initiate returns a consult IContact, and Complete takes that contact or, in its
 * overload without arguments, nothing. TransferConsultContact and ConferenceConsultContact expose
 * the consult contacts on the connection.
 */
using System;

namespace Minotra.CCT
{
    /// <summary>
    /// Represents the relationship between a connection and a terminal.
    /// </summary>
    public interface ITerminalConnection
    {
        Guid InternalID { get; }

        AccessPermissions Permissions { get; }

        [Obsolete("The Capabilities property will be removed in future versions.  Use the GetCapabilities method instead.", false)]
        ITerminalConnectionCapabilities Capabilities { get; }

        ITerminalConnectionCapabilities GetCapabilities();

        IConnection Connection { get; }

        IContact Contact { get; }

        string ContactID { get; }

        TerminalConnectionState CurrentState { get; }

        TerminalConnectionState PreviousState { get; }

        Reason StateReason { get; }

        Reason ParticipationReason { get; }

        ITerminal Terminal { get; }

        IContact ConsultContact { get; }

        IContact TransferConsultContact { get; }

        IContact ConferenceConsultContact { get; }

        void Answer();

        void GenerateDTMF(string tones);

        void Hold();

        void Unhold();

        void BlindTransfer(string destAddress);

        IContact InitiateSupervisedTransfer(string destAddress);

        void CompleteSupervisedTransfer(IContact consultContact);

        void CompleteSupervisedTransfer();

        IContact InitiateConference(string destAddress);

        void CompleteConference(IContact consultContact);

        void CompleteConference();

        IContact Consult(string destAddress);

        string ContactType { get; }

        /// <summary>
        /// IsMuted is read-only; changes go through Mute and Unmute.
        /// </summary>
        bool IsMuted { get; }

        void Mute();

        void Unmute();

        /// <summary>
        /// Takes another terminal connection and returns an IContact.
        /// </summary>
        IContact JoinConference(ITerminalConnection otherTermConn);
    }
}
