using System;

namespace Minotra.CCT
{
	/// <summary>
	/// TermConnStateEventArgs contains the state change event parameters for a change in <see cref="ITerminalConnection.TerminalConnectionState"/>.
	/// </summary>
	[Serializable]
	public class TermConnStateEventArgs : CCTEventArgs
	{
		/// <summary>
		/// All fields are readonly and set once in the constructor, so the event contents are fixed
		/// after it is raised.
		/// </summary>
		private readonly ITerminal _terminal;
		private readonly ITerminalConnection _termConn;
		private readonly TerminalConnectionState _newState;
		private readonly TerminalConnectionState _prevState;
		private readonly Reason _reason;
		private readonly IConnection _connection;
		private readonly IContact _contact;
		private readonly ITerminalConnectionCapabilities _capabilities;

		/// <summary>
		/// INTERNAL. Constructs a TermConnStateEventArgs object.
		/// </summary>
		/// <param name="terminal"></param>
		/// <param name="termconn"></param>
		/// <param name="newState"></param>
		/// <param name="prevState"></param>
		/// <param name="reason"></param>
		/// <param name="connection"></param>
		/// <param name="contact"></param>
		/// <param name="capabilities"></param>
		public TermConnStateEventArgs (ITerminal terminal, ITerminalConnection termconn, TerminalConnectionState newState,
			TerminalConnectionState prevState, Reason reason, IConnection connection, IContact contact, ITerminalConnectionCapabilities capabilities)
			: base("TermConnStateChanged")
		{
			_terminal = terminal;
			_termConn = termconn;
			_newState = newState;
			_prevState = prevState;
			_reason = reason;
			// Connection and contact may be null when the change has none; nothing here checks
			// them.
			_connection = connection;
			_contact = contact;
			_capabilities = capabilities;
		}

		/// <summary>
		/// Gets the ITerminal updated from the TerminalConnectionStateEvent. 
		/// </summary>
		public ITerminal Sender
		{
			get { return _terminal; }
		}


		/// <summary>
		/// Gets the TerminalConnection associated with the terminal state change.
		/// </summary>
		public ITerminalConnection TerminalConnection
		{
			get { return _termConn; }
		}

		/// <summary>
		/// Gets the new TerminalConnection state.
		/// </summary>
		public TerminalConnectionState NewState
		{
			get { return _newState; }
		}

		/// <summary>
		/// Gets the original (prior) TerminalConnection state.
		/// </summary>
		public TerminalConnectionState PreviousState
		{
			get { return _prevState; }
		}

		/// <summary>
		/// Gets a reason code for the TerminalConnection state change.
		/// </summary>
		public Reason Reason
		{
			get { return _reason; }
		}

		/// <summary>
		/// Gets a reference to the Connection for this TerminalConnection state update (if any).
		/// </summary>
		public IConnection Connection
		{
			get { return _connection; }
		}

		/// <summary>
		/// Gets the attached contact state update (if applicable).
		/// </summary>
		public IContact Contact
		{
			get { return _contact; }
		}

		/// <summary>
		/// Updated terminal connection capabilities.
		/// </summary>
		public ITerminalConnectionCapabilities CurrentCapabilities
		{
			get { return _capabilities; }
		}

		/// <summary>
		/// Presents fields which comprise this TerminalConnectionStateEvent.
		/// </summary>
		/// <returns>String representation of the TerminalConnectionStateEvent.</returns>
		public override string ToString()
		{
			// Example output is "TermConn X: StateA-->StateB, Reason: R, Caps=[...]". The reason
			// is left out when it is Default, and the caps are left out when null.
			string s = string.Format("TermConn {0}: {1}-->{2}", _termConn, _prevState, _newState);
			if (_reason != Reason.Default)
				s = string.Format("{0}, Reason: {1}", s, _reason);
			if (_capabilities != null)
				s = string.Format("{0}, Caps=[{1}]", s, _capabilities);
			return s;
		}
	}
}
