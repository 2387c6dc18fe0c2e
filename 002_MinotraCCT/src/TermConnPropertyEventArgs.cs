using System;

namespace Minotra.CCT
{
    /// <summary>
    /// The class that contains the arguments for a termconn-related property change
    ///  event.
    /// </summary>
    [Serializable]
    public class TermConnPropertyEventArgs : CCTEventArgs
    {
        private readonly ITerminal _terminal;
        private readonly ITerminalConnection _termconn;
        private readonly TermConnProperty _property;
        /// <summary>
        /// Null unless ChangedProperty is CapabilitiesChanged; ToString relies on the null check to
        /// omit the Caps section.
        /// </summary>
        private readonly ITerminalConnectionCapabilities _capabilities;  // Only valid for CapabilitiesChanged

        /// <summary>
        /// Constructor
        /// </summary>
        public TermConnPropertyEventArgs(ITerminal terminal, ITerminalConnection termconn, TermConnProperty changedProperty,
                                         ITerminalConnectionCapabilities capabilities)
            : base("TermConnPropertyChanged")
        {
            _terminal = terminal;
            _termconn = termconn;
            _property = changedProperty;
            _capabilities = capabilities;
        }

        /// <summary>
        /// Returns the terminal connection instance that initiated the event.
        /// </summary>
        public ITerminalConnection Sender
        {
            get { return _termconn; }
        }

        /// <summary>
        /// Returns the terminal that the event is being generated for.
        /// </summary>
        public ITerminal Terminal
        {
            get { return _terminal; }
        }

        /// <summary>
        /// Returns an enumeration value representing the property type that this event
        /// represents.
        /// </summary>
        public TermConnProperty ChangedProperty
        {
            get { return _property; }
        }

        /// <summary>
        /// Returns the capabilities of the specified termconn.  Only valid when
        ///  the capabilities were changed.
        /// </summary>
        public ITerminalConnectionCapabilities CurrentCapabilities
        {
          get { return _capabilities; }
        }

        /// <summary>
        /// Returns event information as a string.
        /// </summary>
        public override string ToString()
        {
            // Capabilities are only supplied for capability changes, so the shorter format is used
            // for every other property.
            if (_capabilities == null) {
                return string.Format("TermConn {0}: Property Changed: {1}", _termconn, _property);
            }
            return string.Format("TermConn {0}: Property Changed: {1} Caps=[{2}]", _termconn, _property, _capabilities);
        }

    } // end class TermConnPropertyEventArgs
}
