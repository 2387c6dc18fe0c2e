using System;

namespace Minotra.CCT
{
	/// <summary>
	/// Event arguments specific to server link state changes.
	/// </summary>
	public class LinkStateEventArgs : EventArgs
	{
		private LinkDesignator _linkID;
		private String _serverAddress;
		private LinkState _state;
		private ConnectionFailureInfo _failureInfo;

		/// <summary>
		/// Populate local attributes.
		/// </summary>
		internal LinkStateEventArgs(LinkDesignator id, string address, LinkState state, ConnectionFailureInfo failinfo)
		{
			_linkID = id;
			_serverAddress = address;
			_state = state;
			// May be null for state changes that were not caused by a failure, such as a normal
			// connect.
			_failureInfo = failinfo;
		}

		/// <summary>
		/// Link identifier
		/// </summary>
		public LinkDesignator LinkID
		{
			get { return _linkID; }
		}

		/// <summary>
		/// Address for server side of connection.
		/// </summary>
		public String ServerAddress
		{
			get { return _serverAddress; }
		}

		/// <summary>
		/// Current state of the connection.
		/// </summary>
		public LinkState State
		{
			get { return _state; }
		}

		/// <summary>
		/// Information about the last failure that triggered this state change.
		/// Null when no failure.
		/// </summary>
		public ConnectionFailureInfo FailureInfo
		{
			get { return _failureInfo; }
		}

		public override string ToString()
		{
			// The failure section is appended only when failure info exists, so successful
			// transitions log without an empty bracket pair.
			if (FailureInfo != null)
			{
				return (String.Format("LinkStateChange - {0} Server {1}: State={2}, MostRecentFailure=[{3}]", 
					LinkID, ServerAddress, State, FailureInfo));
			}

			return (String.Format("LinkStateChange - {0} Server {1}: State={2}", LinkID, ServerAddress, State));
		}
	}
}
