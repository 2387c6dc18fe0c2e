using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Minotra.CCT
{
	/// <summary>
	/// This exception is raised by methods that create new sessions.
	/// </summary>
    [Serializable]
	public class CCTException : System.Exception
	{
        /// <summary>
        /// This is an overload of the System.Exception.Exception constructor.
        /// </summary>
		public CCTException()
		{
		}

        /// <summary>
        /// This is an overload of the System.Exception.Exception constructor.
        /// </summary>
        public CCTException(string message)
            : base(message)
		{
		}

        /// <summary>
        /// This is an overload of the System.Exception.Exception constructor.
        /// </summary>
        public CCTException(string message, Exception innerException)
            : base(message, innerException)
		{
		}

        /// <summary>
        /// This is an overload of the System.Exception.Exception constructor.
        /// </summary>
        protected CCTException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }
    }

    /// <summary>
    /// This exception is raised when the client and the server do not support the same protocol to connect with.
    /// </summary>
    [Serializable]
    [Obsolete("The IncompatibleVersionException is no longer used by the Communication Control Toolkit.")]
    public class IncompatibleVersionException : CCTException
    {
        /// <summary>
        /// This is an overload of the System.Exception.Exception constructor.
        /// </summary>
        public IncompatibleVersionException(string message)
            : base(message)
		{
		}

        /// <summary>
        /// This is an overload of the System.Exception.Exception constructor.
        /// </summary>
        protected IncompatibleVersionException(SerializationInfo info, StreamingContext context) : base(info, context) {
            
        }
    }
    
    /// <summary>
    /// Base constructors only; carries nothing beyond the message and inner exception.
    /// </summary>
    [Serializable]
    public class LicenseException : CCTException
    {
        public LicenseException()
        {
        }

        public LicenseException(string message)
            : base(message)
        {
        }

        public LicenseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected LicenseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
    
    /// <summary>
    /// This exception is raised when the user has attempted to perform an operation on a CCT object and does not have the required permission to do so.
    /// </summary>
    [Serializable]
    public class PermissionException : CCTException
    {
        /// <summary>
        /// Stays at the enum's default value when a message-only constructor is used.
        /// </summary>
        private AccessPermissions _missingPerm;

        public PermissionException()
        {
        }

        public PermissionException(string message)
            : base(message)
        {
        }

        public PermissionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Message example: "The Answer permission is required to perform this operation on
        /// Terminal T1." for permission Answer, type Terminal and name T1.
        /// </summary>
        public PermissionException(AccessPermissions missingPermission, string objType, string objName)
            : base(string.Format("The {0} permission is required to perform this operation on {1} {2}.",
                missingPermission.ToString(), objType, objName))
        {
            _missingPerm = missingPermission;
        }

        public PermissionException(AccessPermissions missingPermission, string objType, string objName, string method)
            : base(string.Format("The {0} permission is required to call the {3} method on {1} {2}.",
                missingPermission.ToString(), objType, objName, method))
        {
            _missingPerm = missingPermission;
        }

        /// <summary>
        /// optype fills the verb slot, such as "set" or "get", before the property name.
        /// </summary>
        public PermissionException(AccessPermissions missingPermission, string objType, string objName, string optype, string property)
            : base(string.Format("The {0} permission is required to {3} the {4} property on {1} {2}.",
                missingPermission.ToString(), objType, objName, optype, property))
        {
            _missingPerm = missingPermission;
        }

        public AccessPermissions MissingPermission
        {
            get { return _missingPerm; }
        }

        protected PermissionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Read as an int, matching the enum boxed by GetObjectData; both sides must use the
            // same key name.
            _missingPerm = (AccessPermissions)info.GetInt32("MissingPermission");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Without this override the missing permission would be lost when the exception
            // crosses a serialization boundary.
            info.AddValue("MissingPermission", _missingPerm);
            base.GetObjectData(info, context);
        }
    }
    
    /// <summary>
    /// This exception is raised when the object is not in an appropriate state for the requested operation.
    /// </summary>
    [Serializable]
    public class InvalidStateException : CCTException
    {
        public InvalidStateException()
        {
        }

        public InvalidStateException(string message)
            : base(message)
        {
        }

        public InvalidStateException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected InvalidStateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
    
    /// <summary>
    /// This exception is raised when the connection is not in an appropriate state for the requested operation.
    /// </summary>
    [Serializable]
    public class InvalidConnectionStateException : InvalidStateException
    {
        /// <summary>
        /// Unknown unless the state constructor is used.
        /// </summary>
        private ConnectionState _state = ConnectionState.Unknown;

        public InvalidConnectionStateException()
        {
        }

        public InvalidConnectionStateException(string message)
            : base(message)
        {
        }

        public InvalidConnectionStateException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public InvalidConnectionStateException(string message, ConnectionState state)
            : base(message)
        {
            _state = state;
        }

        public ConnectionState State
        {
            get { return _state; }
        }

        protected InvalidConnectionStateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Key and type must match GetObjectData below.
            _state = (ConnectionState)info.GetInt32("State");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("State", _state);
            base.GetObjectData(info, context);
        }
    }
    
    /// <summary>
    /// This exception is raised when the terminal connection is not in an appropriate state for the requested operation.
    /// </summary>
    [Serializable]
    public class InvalidTerminalConnectionStateException : InvalidStateException
    {
        /// <summary>
        /// Unknown unless the state constructor is used.
        /// </summary>
        private TerminalConnectionState _state = TerminalConnectionState.Unknown;

        public InvalidTerminalConnectionStateException()
        {
        }

        public InvalidTerminalConnectionStateException(string message)
            : base(message)
        {
        }

        public InvalidTerminalConnectionStateException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public InvalidTerminalConnectionStateException(string message, TerminalConnectionState state)
            : base(message)
        {
            _state = state;
        }

        public TerminalConnectionState State
        {
            get { return _state; }
        }

        protected InvalidTerminalConnectionStateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Key and type must match GetObjectData below.
            _state = (TerminalConnectionState)info.GetInt32("State");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("State", _state);
            base.GetObjectData(info, context);
        }
    }
    
    /// <summary>
    /// This exception is raised when the agent is not in an appropriate state for the requested operation.
    /// </summary>
    [Serializable]
    public class InvalidAgentStateException : InvalidStateException
    {
        public InvalidAgentStateException()
        {
        }

        public InvalidAgentStateException(string message) 
            : base(message)
        {
        }

        public InvalidAgentStateException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected InvalidAgentStateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
    
    /// <summary>
    /// This exception is raised when the contact is not in an appropriate state for the requested operation.
    /// </summary>
    [Serializable]
    public class InvalidContactStateException : InvalidStateException
    {
        public InvalidContactStateException()
        {
        }

        public InvalidContactStateException(string message)
            : base(message)
        {
        }

        public InvalidContactStateException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected InvalidContactStateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// This exception is raised when the session is not in an appropriate state for the specified operation.
    /// </summary>
    [Serializable]
    public class InvalidSessionStateException : InvalidStateException
    {
        public InvalidSessionStateException()
        {
        }

        public InvalidSessionStateException(string message)
            : base(message)
        {
        }

        public InvalidSessionStateException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected InvalidSessionStateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
    
    /// <summary>
    /// This exception is raised when an action has failed.
    /// </summary>
    [Serializable]
    public class OperationFailureException : CCTException
    {
        private object _cctObject;
        private string _cctOperation;
        private Error _cctError;
        private long _cctProviderSpecificError;
        private string _cctErrorInfo;

        public OperationFailureException()
        {
        }

        public OperationFailureException(string message)
            : base(message)
        {
        }

        public OperationFailureException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// errorDescription becomes the exception Message; errorInfo carries the detail exposed by
        /// subclasses, such as the party or contact type.
        /// </summary>
        public OperationFailureException(object cctObject, string cctOperation, Error error, long providerSpecificError, string errorDescription, string errorInfo)
            : base(errorDescription)
        {
            _cctObject = cctObject;
            _cctOperation = cctOperation;
            _cctError = error;
            _cctProviderSpecificError = providerSpecificError;
            _cctErrorInfo = errorInfo;
        }

        public OperationFailureException(object cctObject, string cctOperation, Error error, long providerSpecificError, string errorDescription)
            : this(cctObject, cctOperation, error, providerSpecificError, errorDescription, null)
        {
        }

        /// <summary>
        /// Overloads without a provider code pass 0 for ProviderSpecificError.
        /// </summary>
        public OperationFailureException(object cctObject, string cctOperation, Error error, string errorDescription)
            : this(cctObject, cctOperation, error, 0, errorDescription, null)
        {
        }

        public OperationFailureException(object cctObject, string cctOperation, Error error, string errorDescription, string errorInfo)
            : this(cctObject, cctOperation, error, 0, errorDescription, errorInfo)
        {
        }

        public object CCTObject
        {
            get { return _cctObject; }
        }

        public string Operation
        {
            get { return _cctOperation; }
        }

        public Error Error
        {
            get { return _cctError; }
        }

        public string ErrorInfo
        {
            get { return _cctErrorInfo; }
        }

        public long ProviderSpecificError
        {
            get { return _cctProviderSpecificError; }
        }

        /// <summary>
        /// Only Error and ErrorInfo round-trip through serialization; CCTObject, Operation and
        /// ProviderSpecificError come back as defaults.
        /// </summary>
        protected OperationFailureException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _cctError = (Error)info.GetInt32("Error");
            _cctErrorInfo = info.GetString("ErrorInfo");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Error", _cctError);
            info.AddValue("ErrorInfo", _cctErrorInfo);
            base.GetObjectData(info, context);
        }
    }
    
    /// <summary>
    /// This exception is raised when the user attempts to enter a party that is not valid for the specified action.
    /// </summary>
    [Serializable]
    public class InvalidPartyException : OperationFailureException
    {
        public InvalidPartyException()
        {
        }

        public InvalidPartyException(string message)
            : base(message)
        {
        }

        public InvalidPartyException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Without a party, InvalidParty reads "Unknown".
        /// </summary>
        public InvalidPartyException(object cctObject, string cctOperation, string message)
            : base(cctObject, cctOperation, Error.InvalidParty, message, "Unknown")
        {
        }

        public InvalidPartyException(object cctObject, string cctOperation, string message, string party)
            : base(cctObject, cctOperation, Error.InvalidParty, message, party)
        {
        }

        protected InvalidPartyException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Same storage as ErrorInfo, filled from the party argument.
        /// </summary>
        public string InvalidParty
        {
            get { return ErrorInfo; }
        }
    }
    
    /// <summary>
    /// This exception is raised when the user has attempted to perform an action that requires o be on behalf of an agent, but no agent was associated with this session.
    /// </summary>
    [Serializable]
    public class NoAgentPresentException : OperationFailureException
    {
        public NoAgentPresentException()
        {
        }

        public NoAgentPresentException(string message)
            : base(message)
        {
        }

        public NoAgentPresentException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected NoAgentPresentException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// ErrorInfo is left null by this overload.
        /// </summary>
        public NoAgentPresentException(object cctObject, string cctOperation, string message)
            : base(cctObject, cctOperation, Error.NoAgentPresent, message)
        {
        }
    }

    /// <summary>
    /// This exception is raised when the server could not find the device or resource an operation named.
    /// </summary>
    [Serializable]
    public class ResourceNotFoundException : OperationFailureException
    {
        public ResourceNotFoundException()
        {
        }

        public ResourceNotFoundException(string message)
            : base(message)
        {
        }

        public ResourceNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ResourceNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// ErrorInfo is left null by this overload.
        /// </summary>
        public ResourceNotFoundException(object cctObject, string cctOperation, string message)
            : base(cctObject, cctOperation, Error.DeviceNotFound, message)
        {
        }
    }
    
    /// <summary>
    /// This exception is raised when the agent session could not login to the server with the supplied agent-id and password.
    /// </summary>
    [Serializable]
    public class AgentLoginException : OperationFailureException
    {
        public AgentLoginException()
        {
        }

        public AgentLoginException(string message)
            : base(message)
        {
        }

        public AgentLoginException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected AgentLoginException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// ErrorInfo is null; Error is AgentLoginFailed.
        /// </summary>
        public AgentLoginException(object cctObject, string cctOperation, string message)
            : this(cctObject, cctOperation, Error.AgentLoginFailed, message, null)
        {
        }

        /// <summary>
        /// Lets subclasses supply a more specific Error code such as AgentAlreadyLoggedIn.
        /// </summary>
        public AgentLoginException(object cctObject, string cctOperation, Error error, string message, string errorInfo)
            : base(cctObject, cctOperation, error, message, errorInfo)
        {
        }
    }
    
    /// <summary>
    /// This exception is raised when the agent has attempted to login to the server but is already logged in.
    /// </summary>
    [Serializable]
    public class AgentAlreadyLoggedInException : AgentLoginException
    {
        public AgentAlreadyLoggedInException()
        {
        }

        public AgentAlreadyLoggedInException(string message)
            : base(message)
        {
        }

        public AgentAlreadyLoggedInException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected AgentAlreadyLoggedInException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public AgentAlreadyLoggedInException(object cctObject, string cctOperation, string message)
            : base(cctObject, cctOperation, Error.AgentAlreadyLoggedIn, message, null)
        {
        }
    }
    
    /// <summary>
    /// This exception is raised when a stale event handler proxy is subscribed on a CCT object.  A new proxy must be created for each new session.
    /// </summary>
    [Serializable]
    [Obsolete("The StaleEventHandlerException is no longer used by the Communication Control Toolkit.")]
    public class StaleEventHandlerException : CCTException
    {
        public StaleEventHandlerException() 
            : base("The supplied event handler proxy is stale.  A new proxy must be created each time a new session is created.")
		{
        }

        protected StaleEventHandlerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
    
    /// <summary>
    /// This exception is raised when the CCT object is not available to service requests.
    /// </summary>
    [Serializable]
    public class OutOfServiceException : CCTException
    {
        public OutOfServiceException()
        {
        }

        public OutOfServiceException(string message)
            : base(message)
        {
        }

        public OutOfServiceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected OutOfServiceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
    
    /// <summary>
    /// This exception is raised when the requested operation has timed out.
    /// </summary>
    [Serializable]
    [Obsolete("The OperationTimeoutException has been replaced by OperationFailureException with an error code of OperationTimeout.")]
    public class OperationTimeoutException : OperationFailureException
    {
        /// <summary>
        /// The operation name appears quoted in the message; ErrorInfo stays null.
        /// </summary>
        public OperationTimeoutException(object cctObject, string cctOperation) 
            : base(cctObject, cctOperation, Error.OperationTimeout, string.Format("The \"{0}\" operation failed to complete within the allotted timeout period.", cctOperation))
		{
        }
    }
    
    /// <summary>
    /// This exception is raised when there is no voice terminal association for the agent.
    /// </summary>
    [Serializable]
    [Obsolete("The VoiceTerminalAssociationException is no longer in use by CCT.", true)]
    public class VoiceTerminalAssociationException : CCTException
    {
        public VoiceTerminalAssociationException() 
            : base("No static voice terminal association exists for this agent.")
        {
        }

        protected VoiceTerminalAssociationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
    
    /// <summary>
    /// This exception is raised when the user tries to perform an illegal operation on a readonly intrinsic.
    /// </summary>
    [Serializable]
    public class ReadonlyIntrinsicException : OperationFailureException
    {
        public ReadonlyIntrinsicException()
        {
        }

        public ReadonlyIntrinsicException(string message)
            : base(message)
        {
        }

        public ReadonlyIntrinsicException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ReadonlyIntrinsicException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        
        /// <summary>
        /// The key goes into the message and into ErrorInfo, which Intrinsic returns.
        /// </summary>
        public ReadonlyIntrinsicException(object cctObject, string cctOperation, string key)
            : base(cctObject, cctOperation, Error.ReadonlyIntrinsic, 
                string.Format("Cannot delete or change the value of the readonly intrinsic \"{0}\".", key), key)
        {
        }

        /// <summary>
        /// Backed by ErrorInfo, which the constructor taking the key sets.
        /// </summary>
        public string Intrinsic
        {
            get { return ErrorInfo; }
        }
    }

    /// <summary>
    /// This exception is raised when an operation is attempted on a contact, but the contact has no ContactObject column assigned in the Contact Table.
    /// </summary>
    [Serializable]
    public class MissingContactTypeException : OperationFailureException
    {
        public MissingContactTypeException()
        {
        }

        public MissingContactTypeException(string message)
            : base(message)
        {
        }

        public MissingContactTypeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected MissingContactTypeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public MissingContactTypeException(object cctObject, string cctOperation, string message, string contactType)
            : base(cctObject, cctOperation, Error.MissingContactType, message, contactType)
        {
        }

        /// <summary>
        /// Backed by ErrorInfo, filled from the contactType argument.
        /// </summary>
        public string ContactType
        {
            get { return ErrorInfo; }
        }
    }

    /// <summary>
    /// This exception is raised when the server does not have a value key that matches the ContactObject value.
    /// </summary>
    [Serializable]
    public class InvalidContactTypeException : OperationFailureException
    {
        public InvalidContactTypeException()
        {
        }

        public InvalidContactTypeException(string message)
            : base(message)
        {
        }

        public InvalidContactTypeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected InvalidContactTypeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public InvalidContactTypeException(object cctObject, string cctOperation, string message, string contactType)
            : base(cctObject, cctOperation, Error.InvalidContactType, message, contactType)
        {
        }

        /// <summary>
        /// Backed by ErrorInfo, filled from the contactType argument.
        /// </summary>
        public string ContactType
        {
            get { return ErrorInfo; }
        }
    }
}
