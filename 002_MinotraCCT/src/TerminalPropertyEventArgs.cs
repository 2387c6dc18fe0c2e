using System;

namespace Minotra.CCT
{
	/// <summary>
	/// TerminalPropertyEventArgs contains event parameters for a terminal notification that a property of the terminal
	/// has changed.
	/// </summary>
	[Serializable]
	public class TerminalPropertyEventArgs : CCTEventArgs
	{
		/// <summary>
		/// Only the changed property's identifier is carried; readers fetch its new value from the
		/// terminal.
		/// </summary>
		private readonly ITerminal _terminal;
		private readonly TerminalProperty _property;
		private readonly ITerminalCapabilities _capabilities;

		/// <summary>
		/// INTERNAL. Constructs a TerminalPropertyEventArgs object.
		/// </summary>
		/// <param name="terminal"></param>
		/// <param name="changedProperty"></param>
		/// <param name="capabilities"></param>
		public TerminalPropertyEventArgs (ITerminal terminal, TerminalProperty changedProperty, ITerminalCapabilities capabilities)
			: base("TerminalPropertyChanged")
		{
			_terminal = terminal;
			_property = changedProperty;
			_capabilities = capabilities;
		}

		/// <summary>
		/// Gets the originating terminal object from the event.
		/// </summary>
		public ITerminal Sender
		{
			get { return _terminal; }
		}


		/// <summary>
		/// Identifier of the changed terminal property.
		/// </summary>
		public TerminalProperty ChangedProperty
		{
			get { return _property; }
		}


		/// <summary>
		/// Updated terminal capabilities.
		/// </summary>
		public ITerminalCapabilities CurrentCapabilities
		{
			get { return _capabilities; }
		}


		/// <summary>
		/// Returns a descriptive string about the event (which is not meant to be parsed).
		/// </summary>
		/// <returns>A descriptive string containing contents of the terminal properties.</returns>
		public override string ToString()
		{
			// Null capabilities are omitted from the text rather than printed as an empty
			// "Caps=[]".
			if (_capabilities == null)
				return string.Format("Terminal {0}: Property Changed: {1}", _terminal, _property);
			else
				return string.Format("Terminal {0}: Property Changed: {1} Caps=[{2}]", _terminal, _property, _capabilities);
		}
	}
}
