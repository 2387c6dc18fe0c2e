using System;

namespace Minotra.CCT
{
	/// <summary>
	/// TerminalStateEventArgs contains event parameters for a terminal notification that the terminal instance has
	/// changed state.
	/// </summary>
	[Serializable]
	public class TerminalStateEventArgs : CCTEventArgs
	{

		private readonly ITerminal _terminal;
		private readonly string _name;
		private readonly ResourceState _newState;
		private readonly ResourceState _prevState;
		private readonly Reason _reason;
		private readonly ITerminalCapabilities _capabilities;
		private readonly AccessPermissions _newPerms;

		/// <summary>
		/// INTERNAL. Construct a TerminalStateEventArgs.
		/// </summary>
		/// <param name="terminal"></param>
		/// <param name="newState"></param>
		/// <param name="prevState"></param>
		/// <param name="reason"></param>
		/// <param name="capabilities"></param>
		/// <param name="newPerms"></param>
		public TerminalStateEventArgs (ITerminal terminal, ResourceState newState, ResourceState prevState, Reason reason, ITerminalCapabilities capabilities, AccessPermissions newPerms)
			: base("TerminalStateChanged")
		{
			_terminal = terminal;
			// The name is copied at construction, so it stays in the event even if the terminal
			// changes later. A null terminal throws here.
			_name = terminal.Name;
			_newState = newState;
			_prevState = prevState;
			_reason = reason;
			_capabilities = capabilities;
			_newPerms = newPerms;
		}

		/// <summary>
		/// Gets the terminal object updated by the TerminalStateEvent.
		/// </summary>
		public ITerminal Terminal
		{
			get { return _terminal; }
		}


		/// <summary>
		/// Gets the name of the terminal from which this event originated.
		/// </summary>
		public string TerminalName
		{
			get { return _name; }
		}


		/// <summary>
		/// New terminal state received.
		/// </summary>
		public ResourceState NewState
		{
			get { return _newState; }
		}


		/// <summary>
		/// Former terminal state before being superseded.
		/// </summary>
		public ResourceState PreviousState
		{
			get { return _prevState; }
		}


		/// <summary>
		/// Reason code explaining the state transition.
		/// </summary>
		public Reason Reason
		{
			get { return _reason; }
		}

		/// <summary>
		/// Updated terminal capabilities.
		/// </summary>
		public ITerminalCapabilities CurrentCapabilities
		{
			get { return _capabilities; }
		}


		/// <summary>
		/// The new permissions for the terminal.
		/// </summary>
		public AccessPermissions NewPermissions
		{
			get { return _newPerms; }
		}

		/// <summary>
		/// Presents fields which comprise this TerminalStateEvent.
		/// </summary>
		/// <returns>String representation of the TerminalStateEvent.</returns>
		public override string ToString()
		{
			// The cached name is used rather than the terminal object. Perms are always printed,
			// while the reason and caps are optional.
			string s = string.Format("Terminal {0}: {1}-->{2}", _name, _prevState, _newState);
			if (_reason != Reason.Default)
				s = s + " (" + _reason.ToString() + ")";
			s = s + ", Perms=" + _newPerms.ToString();
			if (_capabilities != null)
				s = s + ", Caps=[" + _capabilities.ToString() + "]";
			return s;
		}
	}
}
