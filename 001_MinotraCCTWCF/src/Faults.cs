/*
 * Defines the data contracts that carry details of failed service operations. Each has a message,
 * plus the extra data its case needs: a method name, an operation with error codes, a resource
 * type and state, a resource GUID, or a missing permission number. Every contract is a plain
 * holder set through its constructor or property setters, with no logic of its own.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Minotra.CCT.WCF
{
    /// <summary>
    /// Carries only the message text.
    /// </summary>
    [DataContract( Namespace = "Minotra.CCT.WCF" )]
    public class UnauthorizedAccessFault
    {
        string _message;

        public UnauthorizedAccessFault( string message )
        {
            _message = message;
        }

        [DataMember]
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }
    }

    /// <summary>
    /// Carries only the message text, in the same form as the access fault above.
    /// </summary>
    [DataContract( Namespace = "Minotra.CCT.WCF" )]
    public class LicenseFault
    {
        string _message;

        public LicenseFault( string message )
        {
            _message = message;
        }

        [DataMember]
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }
    }

    /// <summary>
    /// Pairs the message with the name of the method involved.
    /// </summary>
    [DataContract( Namespace = "Minotra.CCT.WCF" )]
    public class MethodNotFoundFault
    {
        string _message;
        string _method;

        public MethodNotFoundFault( string message, string method )
        {
            _message = message;
            _method = method;
        }

        [DataMember]
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        [DataMember]
        public string Method
        {
            get { return _method; }
            set { _method = value; }
        }
    }

    /// <summary>
    /// Carries an error number, optional error text and a provider-specific error code alongside
    /// the operation name.
    /// </summary>
    [DataContract( Namespace = "Minotra.CCT.WCF" )]
    public class OperationFailureFault
    {
        string _message;
        string _operation;
        int _error;
        string _errorInfo;
        /// <summary>
        /// A long, so it can hold codes wider than the int error above.
        /// </summary>
        long _spSpecificError;

        public OperationFailureFault( 
            string message, 
            string operation, 
            int error, 
            String errorInfo,
            long   spError )
        {
            _message = message;
            _operation = operation;
            _error = error;
            _errorInfo = errorInfo;
            _spSpecificError = spError;
        }

        /// <summary>
        /// Leaves the provider-specific error at 0.
        /// </summary>
        public OperationFailureFault(
            string message,
            string operation,
            int error,
            String errorInfo
            )
        {
            _message = message;
            _operation = operation;
            _error = error;
            _errorInfo = errorInfo;
        }

        /// <summary>
        /// Leaves the error text null and the provider-specific error at 0.
        /// </summary>
        public OperationFailureFault(
            string message,
            string operation,
            int error)
        {
            _message = message;
            _operation = operation;
            _error = error;
        }

        [DataMember]
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        [DataMember]
        public string Operation
        {
            get { return _operation; }
            set { _operation = value; }
        }

        [DataMember]
        public int Error
        {
            get { return _error; }
            set { _error = value; }
        }

        [DataMember]
        public long ProviderSpecificError
        {
            get { return _spSpecificError; }
            set { _spSpecificError = value; }
        }

        [DataMember]
        public String ErrorInfo
        {
            get { return _errorInfo; }
            set { _errorInfo = value; }
        }
    }

    /// <summary>
    /// Records the resource type and the state it was in when the operation was refused.
    /// </summary>
    [DataContract( Namespace = "Minotra.CCT.WCF" )]
    public class InvalidStateFault
    {
        string _message;
        string _resourceType;
        string _state;

        public InvalidStateFault( string message, string resourceType, string state )
        {
            _message = message;
            _resourceType = resourceType;
            _state = state;
        }

        [DataMember]
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        [DataMember]
        public String ResourceType
        {
            get { return _resourceType; }
            set { _resourceType = value; }
        }

        [DataMember]
        public string State
        {
            get { return _state; }
            set { _state = value; }
        }
    }

    /// <summary>
    /// Identifies the missing resource by its GUID rather than by name.
    /// </summary>
    [DataContract( Namespace = "Minotra.CCT.WCF" )]
    public class ResourceNotFoundFault
    {
        string _message;
        Guid _resource;

        public ResourceNotFoundFault( string message, Guid resource )
        {
            _message = message;
            _resource = resource;
        }

        [DataMember]
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        [DataMember]
        public Guid ResourceID
        {
            get { return _resource; }
            set { _resource = value; }
        }
    }

    /// <summary>
    /// Reports the missing permission as a plain int.
    /// </summary>
    [DataContract( Namespace = "Minotra.CCT.WCF" )]
    public class PermissionFault
    {
        string _message;
        int _missingPerm;

        public PermissionFault( string message, int missingPerm )
        {
            _message = message;
            _missingPerm = missingPerm;
        }

        [DataMember]
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        [DataMember]
        public int MissingPermission
        {
            get { return _missingPerm; }
            set { _missingPerm = value; }
        }
    }
}
