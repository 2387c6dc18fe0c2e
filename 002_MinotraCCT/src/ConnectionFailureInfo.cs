using System;

namespace Minotra.CCT
{
    /// <summary>
	/// A class to contain reason, message, and exception for the last server link failure.
	/// </summary>
	public class ConnectionFailureInfo
	{
		private LinkStateReason _reason;
		private String _message;
		private Exception _exception;

		/// <summary>
		/// Constructor used to populate the object using parameters from the CCTException thrown when
		/// a link fails.
		/// </summary>
		internal ConnectionFailureInfo(LinkStateReason reason, string message, Exception exception)
		{
			// Values are captured once; the object is read-only to callers after construction.
			_reason = reason;
			_message = message;
			_exception = exception;
		}

		/// <summary>
		/// The reason for the failure.  This is a value from the LinkStateReason enumeration.
		/// </summary>
		public LinkStateReason Reason
		{
			get { return _reason; }
		}

		/// <summary>
		/// A canned string that is associated with the reason value
		/// </summary>
		public String ReasonText
		{
			get
			{
				switch (Reason)
				{
					case LinkStateReason.AuthenticationFailure: 
						return ("User authentication failed.  There may be a problem with the domain controller.");

					case LinkStateReason.InvalidCredentials:
						return ("The supplied user credentials are invalid.");

					case LinkStateReason.UnauthorizedUser:
						return ("The user is not authorized.  Configure the user in the CCT database.");

					case LinkStateReason.UnauthorizedApplication:
						return ("The client application is not authorized to use the CCT service.");

					case LinkStateReason.Unreachable: 
						return ("The server is unreachable.  Verify server address and status.");

					case LinkStateReason.NoLicense: 
						return ("The server could not obtain a CCT license.");

					case LinkStateReason.ChannelClosed: 
						return ("The communication channel was closed by the client application.");

					case LinkStateReason.ChannelFaulted: 
						return ("An error occurred on the communication channel or the channel was closed by the server.");

					case LinkStateReason.LoginOperationFailure: 
						return ("An unexpected error occurred during session login.");

					case LinkStateReason.SessionSetupFailure: 
						return ("An error occurred while the server was preparing the session environment.");

					// Failover transitions are reported as link failures even though the server
					// itself is still running.
					case LinkStateReason.TransitionToStandby:
						return ("The CCT server transitioned from the Active to the Standby state.");

					case LinkStateReason.TransitionToActive:
						return ("The CCT server transitioned from the Standby to the Active state.");

					case LinkStateReason.ClientServerIncompatibility:
						return ("A connection with the CCT server cannot be established because of an incompatibility between the client and the server. An upgrade of the server is required.");
					
					case LinkStateReason.RequestTimeout:
						return ("A request to the server timed out.  The session is disconnected when this occurs.");
					
					// Default is the value used when no specific cause was recorded.
					case LinkStateReason.Default:
						return ("No specific reason given.");

					// Values without a canned text fall back to the enum member name, so new
					// reasons still produce readable text.
					default: 
						return (Reason.ToString());
				}
			}
		}

		/// <summary>
		/// The message that originated from a CCT exception.
		/// </summary>
		public String Message
		{
			get { return _message; }
		}

		/// <summary>
		/// The most recent exception caught.
		/// </summary>
		public Exception Exception
		{
			get { return _exception; }
		}

		/// <summary>
		/// True when the current connection failure may be recoverable such that retry is possible.  False if
		/// an operator action is needed to correct the problem.
		/// </summary>
		public Boolean IsRetryPossible
		{
			get
			{
				// Credential and authorization problems and a server that must be upgraded block
				// retry; they need an operator to change the account, configuration or server. Every
				// other reason, including unknown or newly added ones, reports retry as possible.
				switch (_reason)
				{
					case LinkStateReason.InvalidCredentials:
					case LinkStateReason.UnauthorizedUser:
					case LinkStateReason.UnauthorizedApplication:
					case LinkStateReason.ClientServerIncompatibility:
						return false;
				}

				// Timeouts, unreachable servers, faults and standby/active transitions all land
				// here as retryable.
				return true;
			}
		}

		public override string ToString()
		{
			// Omits ReasonText and the exception, so logs show only the enum name and the original
			// message.
			return (String.Format("Reason={0}, Message={1}", Reason, Message));
		}
	}
}
