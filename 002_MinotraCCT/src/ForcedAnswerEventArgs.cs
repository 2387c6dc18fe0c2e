using System;

namespace Minotra.CCT
{
	/// <summary>
	/// Provides information about the CCT event that is raised
	/// when a CCT call control server forces a call to be
	/// answered at an agent terminal.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The CCT call control server determines that a forced
	/// answer should be applied when it has received a request
	/// from the CCT client application to place a call to a busy
	/// terminal, and the Force Answer parameter for the
	/// <see cref="ISession.PlaceCall(string,string,bool,bool)"/> method (or
	/// corresponding <see cref="ISession.BeginPlaceCall(string,string,bool,bool,string,string)"/> method)
	/// was set to <B>true</B>.
	/// </para>
	/// <para>
	/// If a terminal is currently engaged in state
	/// such that it cannot accept a call, then the CTI
	/// driver is able to use the "force answer" parameter
	/// (one of the CTI accept parameters) to instruct
	/// the terminal to lift its handset and accept the call.
	/// </para>
	/// <para>
	/// Typically the <see cref="ITerminal.ForwardingChanged"/> event is also
	/// raised when a forced answer takes place.  This is because the switch
	/// deactivates any forwarding active on the terminal when it
	/// forces an auto-answer.
	/// </para>
	/// </remarks>
	[Serializable]
	public class ForcedAnswerEventArgs : CCTEventArgs
	{
		/// <summary>
		/// The terminal is kept as its agent subtype here but exposed only as ITerminal through
		/// Sender.
		/// </summary>
		private readonly IAgentTerminal _terminal;
		private readonly IAgentTerminalConnection _termConn;
		private readonly IConnection _connection;
		private readonly IContact _contact;

		/// <summary>
		/// Initializes a new <see cref="ForcedAnswerEventArgs"/>
		/// instance.
		/// </summary>
		/// <param name="terminal"><see cref="ITerminal"/> reference for the
		/// terminal that has been involuntarily answered.</param>
		/// <param name="termconn"><see cref="ITerminalConnection"/> reference for the
		/// <see cref="Minotra.CCT.CallControl.ConnectionState.Connected"/> state of a
		/// <see cref="IConnection"/> on the terminal. </param>
		/// <param name="connection"><see cref="IConnection"/> reference object the
		/// <see cref="Minotra.CCT.CallControl.ConnectionState.Connected"/> state corresponds to.</param>
		/// <param name="contact"><see cref="IContact"/> reference object that
		/// the <see cref="IConnection"/> corresponds to.</param>
		public ForcedAnswerEventArgs(IAgentTerminal terminal, IAgentTerminalConnection termconn, IConnection connection, IContact contact)
			: base("ForcedAnswer")
		{
			// No argument is checked, so any of the four references may be null and the getters
			// then return null.
			_terminal = terminal;
			_termConn = termconn;
			_connection = connection;
			_contact = contact;
		}

		/// <summary>
		/// Returns a reference to the terminal that generated this event.
		/// </summary>
		public ITerminal Sender
		{
			get
			{
				// Returns the stored agent terminal widened to ITerminal; callers needing agent
				// members must cast.
				return _terminal;
			}
		}

		/// <summary>
		/// Returns a reference to the <see cref="Minotra.CCT.CallControl.ConnectionState.Connected"/>
		/// state of the connection on the terminal that corresponds to the forced answer
		/// event.
		/// </summary>
		public IAgentTerminalConnection TerminalConnection
		{
			get
			{
				return _termConn;
			}
		}

		/// <summary>
		/// Returns a reference to the connection that corresponds to the answered
		/// connection state on the terminal.
		/// </summary>
		public IConnection Connection
		{
			get
			{
				return _connection;
			}
		}

		/// <summary>
		/// Returns a reference to the contact associated with the
		/// answered connection.
		/// </summary>
		public IContact Contact
		{
			get
			{
				return _contact;
			}
		}

		/// <summary>
		/// Returns a string that represents this
		/// event and its properties.
		/// </summary>
		/// <returns>The returned string has the form
		/// <c>ForcedAnswer event: <i>TerminalConnection</i></c>, where the
		/// <i>TerminalConnection</i> is the value returned by the
		/// <see cref="System.Object.ToString()"/> method of
		/// the <see cref="Minotra.CCT.CallControl.ConnectionState.Connected"/> state of
		/// the terminal.
		/// </returns>
		public override string ToString()
		{
			// Only the terminal connection appears in the text; a null one formats as an empty
			// string, giving "ForcedAnswer event: ".
			return String.Format("ForcedAnswer event: {0}", _termConn);
		}
	}
}
