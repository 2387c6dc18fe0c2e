using System;

namespace Minotra.CCT
{
    /// <summary>
    /// Permissions that the session holds on a resource.
    /// </summary>
    [Serializable]
    [Flags]
    public enum AccessPermissions
    {
        /// <summary>
        /// Flags enum: values combine bitwise.
        /// </summary>
        None = 0,
        Identify = 1,
        Examine = 2,
        Listen = 4,
        Control = 8,
        /// <summary>
        /// Monitor is Identify|Examine|Listen (1+2+4); it lacks Control.
        /// </summary>
        Monitor = 7,
        /// <summary>
        /// All is every single permission (1+2+4+8).
        /// </summary>
        All = 15,
    }

    /// <summary>
    /// The ready state of an agent.
    /// </summary>
    public enum AgentReadyState
    {
        Unknown = 0,
        Ready = 1,
        ReadyAfterCall = 2,
        ACWPending = 3,
        ACW = 4,
        NotReadyPending = 5,
        NotReady = 6,
    }

    /// <summary>
    /// The state an agent enters when logging in.
    /// </summary>
    public enum AgentState
    {
        NotReady = 0,
        Ready = 1,
    }

    /// <summary>
    /// The format of attached data.
    /// </summary>
    public enum AttachedDataFormat
    {
        Str = 0,
        Bin = 1,
        KVP = 2,
    }

    /// <summary>
    /// Trace categories.
    /// </summary>
    public enum CCTTraceCategory
    {
        Except = 0,
        Fault = 1,
        Error = 2,
        Warn = 3,
        Info = 4,
        Trace = 5,
        EvntIn = 6,
        EvntOut = 7,
        CallIn = 8,
        CallOut = 9,
        Object = 10,
    }

    /// <summary>
    /// The profile under which a client connects.
    /// </summary>
    public enum ClientProfile
    {
        FullControl = 0,
        MonitorOnly = 1,
        CallRecorder = 2,
    }

    /// <summary>
    /// The state of a connection.
    /// </summary>
    public enum ConnectionState
    {
        Alerting = 0,
        Dialing = 1,
        Disconnected = 2,
        Established = 3,
        Failed = 4,
        Idle = 5,
        Initiated = 6,
        NetworkAlerting = 7,
        NetworkReached = 8,
        Offered = 9,
        Queued = 10,
        Unknown = 11,
        Routing = 12,
        Active = 13,
        Anchored = 14,
        Controlled = 15,
        Retrieving = 16,
        Parked = 17,
    }

    /// <summary>
    /// The level at which contact center codes are enabled.
    /// </summary>
    public enum ContactCenterCodesEnabledLevel
    {
        Disabled = 0,
        CustomerDefined = 1,
        All = 2,
    }

    /// <summary>
    /// The cause of a session disconnection.
    /// </summary>
    public enum DisconnectCause
    {
        ConnectionDropped = 0,
        ApplicationInitiated = 1,
        ForceDisconnect = 2,
    }

    /// <summary>
    /// Error codes reported by the server.
    /// </summary>
    public enum Error
    {
        Success = 0,
        CommServerConfigError = 1,
        CommServerCongestion = 2,
        CommServerError = 3,
        CommServerInvalidState = 4,
        CommServerOutOfResources = 5,
        ConferenceFeatureError = 6,
        DestinationAddressChanged = 7,
        DestinationBusy = 8,
        DestinationInvalid = 9,
        DestinationOutOfService = 10,
        DestinationUnreachable = 11,
        DeviceStateError = 12,
        FeatureError = 13,
        InvalidParameter = 14,
        InvalidRequest = 15,
        NetworkError = 16,
        OriginatorBusy = 17,
        OriginatorInvalid = 18,
        ParameterOutOfRange = 19,
        TransferFeatureError = 20,
        InternalServerError = 21,
        ServerCommunicationFailure = 22,
        DestinationStateInvalid = 23,
        MethodDoesNotExist = 24,
        OperationTimeout = 25,
        AgentLoginFailed = 26,
        AgentAlreadyLoggedIn = 27,
        NoAgentPresent = 28,
        OutOfService = 29,
        InvalidParty = 30,
        ReadonlyIntrinsic = 31,
        MissingContactType = 32,
        InvalidContactType = 33,
        DeviceNotFound = 34,
        OperationNotSupported = 35,
        NullParameter = 36,
        ProtocolError = 37,
        ContactStateError = 38,
        LimitExceeded = 39,
        ContactNotPresenting = 40,
        ContactNotActive = 41,
        VoiceTerminalAcquisitionFailed = 42,
        ConsultInHeldState = 43,
        ApplicationNotEnabled = 44,
        LicenseLimitExceeded = 45,
        ActiveAgentLimitExceeded = 46,
        MultimediaAgentLimitExceeded = 47,
        AgentConfigurationIncomplete = 48,
        NoVoiceTerminalAssociated = 49,
        MultimediaOperationDisabled = 50,
        OffsiteCallSetupFailed = 51,
        AgentLicenseRequestDenied = 52,
        TerminalHasActiveCall = 53,
        /// <summary>
        /// Outside the contiguous range; casting an unmapped server code may still produce an
        /// undefined value.
        /// </summary>
        Unknown = 9999,
    }

    /// <summary>
    /// The condition under which forwarding applies.
    /// </summary>
    public enum ForwardCondition
    {
        OnBusy = 0,
        OnNoAnswer = 1,
        Always = 2,
    }

    /// <summary>
    /// The calls to which forwarding applies.
    /// </summary>
    public enum ForwardFilter
    {
        All = 0,
        External = 1,
        Internal = 2,
        SpecificAddress = 3,
    }
}
