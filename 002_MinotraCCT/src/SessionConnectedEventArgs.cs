using System;
using System.Linq;

namespace Minotra.CCT
{
    /// <summary>
    /// The SessionConnectedEventArgs event is generated when the session has connected to the server.
    /// </summary>
    public class SessionConnectedEventArgs : EventArgs
    {
    	/// <summary>
    	/// Unlike the CCT event args, these classes are not marked Serializable and their fields
    	/// are not readonly, though no setters exist.
    	/// </summary>
    	private Toolkit _toolkit;
        private ISession _session;
        private ToolkitState _toolkitState;
        internal SessionConnectedEventArgs(Toolkit toolkit, ISession session, ToolkitState state)
        {
            _toolkit = toolkit;
            _session = session;
            _toolkitState = state;
        }

        /// <summary>
        /// The <see cref="Toolkit"/>.
        /// </summary>
    	public Toolkit SessionToolkit
    	{
			get { return _toolkit; }
    	}


        /// <summary>
        /// Gets the session object that represents the connection to the server.
        /// </summary>
        public ISession Session
        {
            get { return _session; }
        }

        /// <summary>
        /// Gets the Toolkit state at the time of the event.
        /// </summary>
        public ToolkitState ToolkitState
        {
			get { return _toolkitState; }
        }

		/// <summary>
		/// A descriptive string reflecting event contents.
		/// </summary>
		/// <returns>String representing the event.</returns>
		public override string ToString()
		{
			// The toolkit is not included in the text.
			return String.Format("SessionConnected event: Session={0}, ToolkitState={1}", Session, ToolkitState);
		}
	}

    /// <summary>
    /// The SessionDisconnectedEventArgs event is generated when the session has disconnected from the server.
    /// </summary>
    public class SessionDisconnectedEventArgs : EventArgs
    {
    	private Toolkit _toolkit;
        private ISession _session;
        private DisconnectCause _cause;
		private ToolkitState _toolkitState;
        internal SessionDisconnectedEventArgs(Toolkit toolkit, ISession session, DisconnectCause cause, ToolkitState state)
        {
            _toolkit = toolkit;
            _session = session;
            _cause = cause;
			_toolkitState = state;
        }

        /// <summary>
        /// The <see cref="Toolkit"/> that disconnected.
        /// </summary>
        public Toolkit SessionToolkit
        {
            get { return _toolkit; }
        }

        /// <summary>
        /// Gets the session object that represents the connection to the server.
        /// </summary>
        public ISession Session
        {
            get { return _session; }
        }


        /// <summary>
        /// Gets the <see cref="DisconnectCause"/> for the disconnection.
        /// </summary>
        public DisconnectCause Cause
        {
            get { return _cause; }
        }


        /// <summary>
        /// Gets a value indicating whether the disconnection is locally initiated.
        /// </summary>
        public bool IsLocalDisconnection
        {
            // Only ApplicationInitiated counts as local; every other cause, including unknown
            // ones, reports false.
            get { return _cause == DisconnectCause.ApplicationInitiated; }
        }
		

        /// <summary>
        /// Gets the Toolkit state at the time of the event.
        /// </summary>
        public ToolkitState ToolkitState
        {
			get { return _toolkitState; }
        }

		/// <summary>
		/// A descriptive string reflecting event contents.
		/// </summary>
		/// <returns>String representing the event.</returns>
		public override string ToString()
		{
			// Session is left out of the text, unlike in SessionConnectedEventArgs.
			return String.Format("SessionDisconnected event: Cause={0}, ToolkitState={1}", Cause, ToolkitState);
		}
	}
}
