namespace Minotra.CCT
{
    /// <summary>
    /// Base of every capability set: the operations currently available on one resource.
    /// </summary>
    public interface ICapabilities
    {
    }

    /// <summary>
    /// The operations currently available on an <see cref="IUser"/>.
    /// </summary>
    public interface IUserCapabilities : ICapabilities
    {
    }

    /// <summary>
    /// Capability flags for one terminal connection, read before issuing a call-control request.
    /// Each flag reports whether that single operation may be attempted now, so the set can change
    /// as the connection moves between states. A caller should read the flag immediately before
    /// acting rather than caching it, because a value read earlier may be stale once a hold,
    /// transfer or conference has changed the connection. The paired flags for initiate and
    /// complete transfer or conference describe the two halves of one two-step operation, and the
    /// complete flag is meaningful only after the matching initiate has succeeded.
    /// </summary>
    public interface ITerminalConnectionCapabilities : ICapabilities
    {
        /// <summary>
        /// Returns true if this terminal connection can be answered.
        /// </summary>
        bool CanAnswer { get; }

        /// <summary>
        /// Returns true if this terminal connection can be placed on hold.
        /// </summary>
        bool CanHold { get; }
        
        /// <summary>
        /// Returns true if this terminal connection can be taken off hold.
        /// </summary>
        bool CanUnhold { get; }
        
        /// <summary>
        /// Returns true if this terminal connection can be sent digits.
        /// </summary>
        bool CanGenerateDTMF { get; }

        /// <summary>
        /// Returns true if this terminal connection can be blind transfered.
        /// </summary>
        bool CanBlindTransfer { get; }

        /// <summary>
        /// Returns true if this terminal connection can start transfer.
        /// </summary>
        bool CanInitiateTransfer { get; }
        
        /// <summary>
        /// Returns true if this terminal connection can complete transfer.
        /// </summary>
        bool CanCompleteTransfer { get; }
        
        /// <summary>
        /// Returns true if this terminal connection can start conference.
        /// </summary>
        bool CanInitiateConference { get; }

        /// <summary>
        /// Returns true if this terminal connection can complete conference.
        /// </summary>
        bool CanCompleteConference { get; }

        /// <summary>
        /// Returns true if this terminal connection can consult.
        /// </summary>
        bool CanConsult { get; }

        /// <summary>
        /// Returns true if this terminal connection can mute.
        /// </summary>
        bool CanMute { get; }

        /// <summary>
        /// Returns true if this terminal connection can join a conference.
        /// </summary>
        bool CanJoinConference { get; }
    }

    /// <summary>
    /// Public interface for a treatment connection.
    /// </summary>
    public interface ITreatmentConnection : IConnection
    {
        /// <summary>
        /// Returns a value indicating the type of treatment connection associated with this connection.
        /// </summary>
        Treatment TreatmentType { get; }

        /// <summary>
        /// Returns a value that provides information about how the caller interacted with the treatment.
        /// </summary>
        string TreatmentParameter { get; }

        /// <summary>
        /// Returns the collected digits from a treatment connection that can collect digits.
        /// </summary>
        string ReturnValue { get; }

        /// <summary>
        /// Returns a value indicating whether this connection can be interrupted by the toolkit.
        /// </summary>
        bool IsInterruptible { get; }
    }

    /// <summary>
    /// Public interface for a user.
    /// </summary>
    public interface IUser
    {
        /// <summary>Returns a value indicating access permissions associated with the user.</summary>
        AccessPermissions Permissions { get; }

        /// <summary>Returns the state of the user.</summary>
        ResourceState State { get; }

        /// <summary>Returns the user identifier of the user.</summary>
        string UserID { get; }

        /// <summary>Returns a value indicating the user type of the user.</summary>
        UserType UserType { get; }

        /// <summary>Returns the first name of the user.</summary>
        string FirstName { get; }

        /// <summary>Returns the last name of the user.</summary>
        string LastName { get; }        
        
        /// <summary>Returns the full name which is derived from first and last names (typically Lastname, Firstname).</summary>
        string FullName { get; }
        
        /// <summary>Returns the cached user notification.</summary>
        UserNotification Notification { get; }
        
        /// <summary>Clears the cached user notification, regardless of when it was requested.</summary>
        void ClearNotification();

        /// <summary>
        /// Event which notifies the application of property changes for the user.
        /// </summary>
        event UserPropertyEventHandler UserPropertyChanged;
    }

    /// <summary>
    /// Identifies a link CCT should use for communication with the Unified Communication Services.
    /// </summary>
    public enum LinkDesignator
    {
        /// <summary>The primary link defined for the toolkit.</summary>
        Primary,
        
        /// <summary>The campus alternate link defined for the toolkit.</summary>
        CampusAlternate,
        
        /// <summary>The geographic alternate link defined for the toolkit.</summary>
        GeographicAlternate
    }

    /// <summary>
    /// Identifies the state of the communication channel CCT uses with the Unified Communication Services
    /// for both established and attempted connections.
    /// </summary>
    public enum LinkStateCode
    {
        /// <summary>
        /// No information is available regarding the state of the link.
        /// </summary>
        Unknown,

        /// <summary>
        /// The state of the link is undergoing a transition to active or standby by
        /// attempting to create the communications channel to the Unified Communication Services.
        /// This goal is associated with the reason Session.LinkState.Connecting.
        /// </summary>
        Connecting,

        /// <summary>
        /// The previous attempt to create the communication channel with the Unified Communication Services
        /// failed.
        /// This goal is associated with multiple reasons related to the cause of failure.
        /// </summary>
        ConnectionFailed,

        /// <summary>
        /// The link state is undergoing a transition to active or standby by activating or deactivating
        /// the communications channel to the Unified Communication Services.  This goal
        /// is associated with the reasons Session.LinkState.TransitionToStandby and 
        /// Session.LinkState.TransitionToActive.
        /// </summary>
        ConnectedStandby,
        
        /// <summary>
        /// The link state is active.  If a communication channel binding is also active, this indicates that 
        /// the toolkit is initialized and operational.  This goal is associated with the reasons Session.LinkState.Default and
        /// Session.LinkState.TransitionToActive.
        /// </summary>
        ConnectedActive,
        
        /// <summary>
        /// The communications channel of the link was explicitly disconnected from the Unified
        /// Communication Services, which resulted in link termination.  This goal is associated
        /// with reasons Session.LinkState.ChannelClosed and Session.LinkState.ChannelFaulted.
        /// </summary>
        Disconnected,
        
        /// <summary>
        /// The link designator is not associated with an Unified Communication Services endpoint.
        /// It is a valid state but not connectable.
        /// </summary>
        Unconfigured,
    }

    /// <summary>
    /// Contains information associated with the Session.LinkStateEvent.
    /// </summary>
    /// <param name="sender">Sender.</param>
    /// <param name="args">Event arguments.</param>
    public delegate void LinkStateEventHandler(object sender, LinkStateEventArgs args);

    /// <summary>
    /// Identifies the reason the link state associated with a communication channel
    /// has changed.
    /// </summary>
    public enum LinkStateReason
    {
        /// <summary>
        /// The communication channel state was not explicitly requested by method and
        /// CCT has determined that a channel state should transition based on application
        /// and system context.
        /// </summary>
        Default,
        
        /// <summary>The state of the communication channel could not be transitioned because the
        /// property defining the Unified Communication Services endpoint did not contain a valid address.</summary>
        Unreachable,

        /// <summary>The state of the communication channel could not be transitioned because the
        /// Unified Communication Services failed to authenticate the credentials provided for this application.</summary>
        AuthenticationFailure,

        /// <summary>The state of the communication channel could not be transitioned because the
        /// user association with the session does not provide adequate privileges.</summary>
        InvalidCredentials,

        /// <summary>The state of the communication channel could not be transitioned because the
        /// user association with the session does not provide adequate privileges.</summary>
        UnauthorizedUser,

        /// <summary>The state of the communication channel could not be transitioned because the
        /// Unified Communication Services could not provide a license to the application.</summary>
        NoLicense,

        /// <summary>The state of the communication channel could not be transitioned because the
        /// UCS Proxy encountered an unexpected exception.</summary>
        LoginOperationFailure,

        /// <summary>The state of the communication channel could not be transitioned because the
        /// UCS Proxy encountered a failure while attempting to configure the communcation channel.</summary>
        SessionSetupFailure,

        /// <summary>The communication channel has been canceled by the application.</summary>
        ChannelClosed,
        
        /// <summary>A fatal communication channel error was encountered.</summary>
        ChannelFaulted,

        /// <summary>The state of the communication channel is standby.</summary>
        TransitionToStandby,

        /// <summary>The state of the communcation channel is active</summary>
        TransitionToActive,

        /// <summary>The client proxy and UCS Proxy are not compatible.</summary>
        ClientServerIncompatibility,

        /// <summary>The amount of time waiting for a response from a request has expired.</summary>
        RequestTimeout,

        /// <summary>The CCT application is not authorized to login.</summary>
        UnauthorizedApplication,
    }

    /// <summary>
    /// The Mode associated with an offsite agent.
    /// </summary>
    public enum OffsiteAgentMode
    {
        /// <summary>The agent is in an unknown state.</summary>
        Unknown,
        /// <summary>The agent is in the disabled (ACD) state.</summary>
        Disabled,
        /// <summary>The agent is in the permanent state.  The agent will always
        /// be alerted when a call is presented to the skillset for which the agent is logged in.</summary>
        Permanent,
        /// <summary>The agent is in the onDemand state.  The agent will be alerted
        /// when a call is presented only if alerting was requested when the agent logged in.</summary>
        OnDemand,
    }

    /// <summary>
    /// Identifies the state of a call placed to a number to provide alerting
    /// for an offsite agent.
    /// </summary>
    public enum OffsiteCallState
    {
        /// <summary>The call is in an unknown state.</summary>
        Unknown,
        /// <summary>The call is suspended.</summary>
        Inactive,
        /// <summary>The call is idle.</summary>
        Idle,
        /// <summary>The call is ringing at the remote endpoint.</summary>
        Ringing,
        /// <summary>The call has been answered at the remote endpoint.</summary>
        Connected,
        /// <summary>The call has failed.</summary>
        Failed,
    }

    /// <summary>
    /// Identifies parties that comprise a call.  The values are lexigraphically
    /// compared with the party string attribute for a call.
    /// </summary>
    public static class Party
    {
        /// <summary>May represent any party in a call.</summary>
        public const string Unknown = "Unknown";
        
        /// <summary>Represents the party that originated the call.</summary>
        public const string Originating = "Originating";

        /// <summary>Represents the party that did not originate the call.</summary>
        public const string Destination = "Destination";
    }

    /// <summary>
    /// Identifies the reason that a control operation could not be performed.
    /// </summary>
    public enum Reason
    {
        /// <summary>No information is available explaining why the connection entered into the port.</summary>
        Default,
        /// <summary>The operation was the result of barge in.</summary>
        BargeIn,
        /// <summary>The operation was the result of a supervisor assist request.</summary>
        CallSupervisor,
        /// <summary>The operation was the result of conference complete.</summary>
        ConferenceComplete,
        /// <summary>The operation was the result of conference initiate.</summary>
        ConferenceInitiated,
        /// <summary>The operation was the result of consult complete.</summary>
        ConsultComplete,
        /// <summary>The operation was the result of consult initiate.</summary>
        ConsultInitiated,
        /// <summary>The operation was the result of emergency.</summary>
        Emergency,
        /// <summary>The operation was the result of observe.</summary>
        Observe,
        /// <summary>The operation was the result of park.</summary>
        Park,
        /// <summary>The operation was the result of redirect.</summary>
        Redirect,
        /// <summary>The operation was the result of reject.</summary>
        Reject,
        /// <summary>The operation was the result of route.</summary>
        Route,
        /// <summary>The operation was the result of shutdown.</summary>
        Shutdown,
        /// <summary>The operation was the result of transfer complete.</summary>
        TransferComplete,
        /// <summary>The operation was the result of transfer initiate.</summary>
        TransferInitiated,
        /// <summary>The operation was the result of whisper.</summary>
        Whisper,
        /// <summary>The operation was the result of default treatment.</summary>
        DefaultTreatment,
        /// <summary>The operation was the result of forced disconnect.</summary>
        ForceDisconnect,
        /// <summary>The operation was the result of removing an address.</summary>
        AddressRemoved,
        /// <summary>The operation failed because the case is not in ready state.</summary>
        NotReady,
        /// <summary>The operation was the result of pulling a call from a queue.</summary>
        Pull,
        /// <summary>The operation was denied.</summary>
        Denied,
        /// <summary>The operation was canceled by the application.</summary>
        Cancelled,
        /// <summary>The operation did not complete within an allowed time.</summary>
        Timeout,
        /// <summary>The operation did not have the resources to complete successfully.</summary>
        InsufficientResources,
        /// <summary>The operation was the result of bulk recording.</summary>
        BulkRecord,
        /// <summary>The operation was the result of demand recording.</summary>
        DemandRecord,
        /// <summary>The operation did not complete because the resource was not in service.</summary>
        ProviderOutOfService,
        /// <summary>The operation did not complete because the target of the operation could not be located.</summary>
        ResourceNotFound,
        /// <summary>The operation did not complete because the target of the operation is not enabled.</summary>
        ResourceDisabled,
        /// <summary>The operation did not complete because the target of the operation could not be acquired.</summary>
        AcquisitionFailure,
        /// <summary>The operation could not complete because a feature is not licensed.</summary>
        LicenseNotGranted,
        /// <summary>The operation could not complete because a related resource is not licensed.</summary>
        RelatedResourceNotLicensed,
        /// <summary>The operation was initiated by the local agent.</summary>
        InitiatedByAgent,
        /// <summary>The operation was initiated by the system.</summary>
        InitiatedBySystem,
        /// <summary>The operation is the result of the CTI link going down.</summary>
        CTILinkDown,
        /// <summary>The operation is the result of the CTI link restored.</summary>
        CTILinkUp,
        /// <summary>The operation is the result of PIN validation.</summary>
        PINValidation,
        /// <summary>The operation is the result of digit collection.</summary>
        DigitCollection,
        /// <summary>The operation is the result of context creation.</summary>
        ContextCreation,
        /// <summary>The operation completed because the destination of the operation was busy.</summary>
        DestinationBusy,
        /// <summary>The operation was the result of a catastrophic failure in the UCS Proxy.</summary>
        ServerError,
        /// <summary>The operation failed because the UCS resource is not available.</summary>
        ServiceUnavailable,
        /// <summary>The operation was the result of call forward immediate.</summary>
        CallForwardImmediate,
        /// <summary>The operation was the result of call forward no answer.</summary>
        CallForwardNoAnswer,
        /// <summary>The operation could not complete because the request is not valid.</summary>
        InvalidRequest,
        /// <summary>The operation was the result of an assignment to a user.</summary>
        AssignedToUser,
        /// <summary>The operation was the result of an unassignment from a user.</summary>
        UnassignedFromUser,
        /// <summary>The operation was the result of supervisor association.</summary>
        SupervisorAssociation,
        /// <summary>The operation was the result of join.</summary>
        Join,
        /// <summary>The operation could not complete because a device is not registered.</summary>
        DeviceNotRegistered,
        /// <summary>The operation could not complete because a device is not configured.</summary>
        DeviceNotConfigured,
        /// <summary>The device type is not supported by CCT.</summary>
        DeviceNotSupported,
    }

    /// <summary>
    /// Identifies the state of the causeless recording for a terminal connection
    /// if the UCS is configured to save causeless recordings.
    /// </summary>
    public enum RecordingState
    {
        /// <summary>
        /// The recording state could not be determined.
        /// </summary>
        Unknown,

        /// <summary>
        /// Causeless recording is not required for the connection.
        /// </summary>
        NotRecording,
        
        /// <summary>Causeless recording has been requested.</summary>
        RecordingRequested,
        
        /// <summary>Causeless recording is in progress.</summary>
        Recording,
        
        /// <summary>Cancellation of causeless recording has been requested.</summary>
        CancelRequested,
    }

    /// <summary>
    /// Identifies the state of a resource registered with UCS.
    /// </summary>
    public enum ResourceState
    {                    
        /// <summary>No information is available regarding the state of the resource.</summary>
        Invalid,
        
        /// <summary>The state of the resource is out of service.</summary>
        OutOfService,
        
        /// <summary>The state of the resource is in service.</summary>
        InService,
        
        /// <summary>No information is available regarding the state of the resource.</summary>
        Unknown
    }

    /// <summary>
    /// Identifies the state of a recording of a terminal connection if the toolkit is instructed
    /// that a recording can be saved.
    /// </summary>
    public enum SaveRecordingState
    {
        /// <summary>No action was taken concerning the save recording request.</summary>
        SaveInactive,
        
        /// <summary>A request was issued to notify UCS to save the recording.</summary>
        SaveRequested,
        
        /// <summary>The save recording request has been sent to causeless recording manager.</summary>
        SaveActive,
        
        /// <summary>A request was issued to notify UCS to cancel the save request.</summary>
        SaveCancelRequested,
    }

    /// <summary>
    /// Contains information associated with the Session.Connected event.
    /// </summary>
    /// <param name="args"></param>
    public delegate void SessionConnectedEventHandler(SessionConnectedEventArgs args);
    
    /// <summary>
    /// Contains information associated with the Session.Disconnected event.
    /// </summary>
    /// <param name="args"></param>
    public delegate void SessionDisconnectedEventHandler(SessionDisconnectedEventArgs args);
    
    /// <summary>
    /// Contains information associated with the ConnectionPropertyEvent.
    /// </summary>
    /// <param name="e"></param>
    public delegate void TermConnPropertyEventHandler(TermConnPropertyEventArgs e);
    
    /// <summary>
    /// Contains information associated with a ConnectionStateEvent.
    /// </summary>
    /// <param name="e"></param>
    public delegate void TermConnStateEventHandler(TermConnStateEventArgs e);
    
    /// <summary>
    /// Identifies the state of a terminal connection.
    /// </summary>
    public enum TerminalConnectionState
    {
        /// <summary>The connection is active.</summary>
        Active = 0,
        
        /// <summary>The remote party of the call is being bridged.</summary>
        Bridged = 1,
        
        /// <summary>The connection has been removed from the call.</summary>
        Dropped = 2,
        
        /// <summary>The connection is held.</summary>
        Held = 3,
        
        /// <summary>The connection does not have a state assigned.</summary>
        Idle = 4,
        
        /// <summary>The connection is in use.</summary>
        InUse = 5,
        
        /// <summary>The connection is ringing to alert the application that the user should answer the call.</summary>
        Ringing = 6,
        
        /// <summary>The state of the connection is unknown.</summary>
        Unknown = 7
    }

    /// <summary>
    /// Contains information associated with the TerminalPropertyEvent.
    /// </summary>
    /// <param name="e"></param>
    public delegate void TerminalPropertyEventHandler(TerminalPropertyEventArgs e);
    
    /// <summary>
    /// Contains information associated with a TerminalStateEvent.
    /// </summary>
    /// <param name="e"></param>
    public delegate void TerminalStateEventHandler(TerminalStateEventArgs e);

    /// <summary>
    /// Identifies the state of the communications channel of a link.  This information is embedded
    /// in the Connection.LinkStateEvent.
    /// </summary>
    public enum ToolkitState
    {
        /// <summary>The communications channel associated with the link is not active.</summary>
        Disconnected,
        
        /// <summary>The communications channel associated with this link is in the process of being established.</summary>
        Connecting,
        
        /// <summary>The primary communications channel is connected and active and the alternate communications channel is connected in standby.</summary>
        Connected,
        
        /// <summary>The primary communications channel for the link is unavailable.</summary>
        ConnectedNoActive,
        
        /// <summary>The alternate communications channel for the link is unavailable.</summary>
        ConnectedNoStandby,
        
        /// <summary>The geographic communications channel for the link is connected and active.</summary>
        ConnectedGeographic,
        
        /// <summary>The primary communications channel for the link is reconnecting after a disruption.</summary>
        Reconnecting
    }

    /// <summary>
    /// Identifies the type of transport encapsulating the data stream passed on
    /// a communication channel.
    /// </summary>
    public enum TransportType
    {
        /// <summary>The transport used for the communications channel is unknown.</summary>
        Unknown,
        
        /// <summary>The transport used for the communications channel is UDP.</summary>
        UDP,
        
        /// <summary>The transport used for the communications channel is TCP.</summary>
        TCP,
        
        /// <summary>The transport used for the communications channel is TLS (encryption wrapped TCP).</summary>
        TLS,
    }

    /// <summary>
    /// Identifies the type of treatment connection made to a user.
    /// </summary>
    public enum Treatment
    {
        /// <summary>Treatment was not explicitly requested.  It may be caused by a coverage option of the dialing feature.</summary>
        None,
        
        /// <summary>Songs were played to the caller during the hold treatment.  The songs come from the audio source specified in the SOLID data entry for the call route.</summary>
        Music,
        
        /// <summary>Tones defining an alerting pattern of a normal call were presented during converse.  A ringback was also presented during setup prior to cut-through to the ringback audio source associated the call route
        /// SOLID data entry.</summary>
        Ringback,
        
        /// <summary>Silence was played to the caller during the hold treatment.</summary>
        Silence,
        
        /// <summary>Tones defining the presence of a busy condition for the call were presented during converse.</summary>
        Busy,
        
        /// <summary>A recorded announcement was played to the caller during the hold treatment.  The announcement came from the audio source specified in the SOLID data entry for the call route.</summary>
        RAN,
        
        /// <summary>The call was presented to an IVR port during converse.  The script activated for the session will be presented
        /// the call using CCT's Interactive voice response strategy.</summary>
        IVR,
        
        /// <summary>The call was presented to an Overflow port during converse.  The script activated for the session will be presented
        /// call using CCT's Overflow voice response strategy.</summary>
        Overflow
    }
    
    /// <summary>
    /// Contains information associated with the UserPropertyEvent.
    /// </summary>
    /// <param name="e"></param>
    public delegate void UserPropertyEventHandler(UserPropertyEventArgs e);
    
    /// <summary>
    /// Contains information associated with a ConnectionStateEvent.
    /// </summary>
    /// <param name="e"></param>
    public delegate void UserStateEventHandler(UserStateEventArgs e);
    
    /// <summary>
    /// Identifies the types of users supported by this toolkit.
    /// </summary>
    [System.Flags]
    public enum UserType
    {
        /// <summary>No information is available regarding the user type of the user.</summary>
        Unknown = 0x0,
        
        /// <summary>The user type of the user is agent.</summary>
        Agent = 0x1,
        
        /// <summary>The user type of the user is supervisor.</summary>
        Supervisor = 0x2,
        
        /// <summary>The user type of the user is a combination of agent and supervisor.</summary>
        AgentSupervisor = 0x1| 0x2
    }
}

namespace Minotra.CCT.ProxyLayer
{
    /// <summary>
    /// Internal handler for events raised from the WCF proxy layer. The sender is passed as a Guid
    /// rather than an object, so subscribers identify the source by that identifier and not by
    /// reference, and they never receive the proxy instance itself. Any code that raises this event
    /// must supply the Guid that subscribers use to tell one source from another.
    /// </summary>
    internal delegate void CCTEventHandler(System.Guid sender, Minotra.CCT.WCF.CCTEvent args);
    
    /// <summary>
    /// Identifies the state of the communications channel of a link.
    /// </summary>
    internal enum ChannelState
    {
        /// <summary>The communications channel associated with the link is not active.</summary>
        Closed,

        /// <summary>The communications channel associated with this link is not active.</summary>
        Disconnected,

        /// <summary>The communications channel associated with this link is attempting connection to the CCT server.</summary>
        InitiateConnection,

        /// <summary>The communications channel associated with this link is in the process of being established.</summary>
        Connecting,

        /// <summary>The communications channel associated with this link failed to contact the CCT server.</summary>
        ConnectFailed,

        /// <summary>The communications channel associated with this link is gathering required resources for channel use.</summary>
        ReceivingResources,

        /// <summary>The communications channel associated with this link is gathering required resources for channel use.</summary>
        CompletingSetup,

        /// <summary>The communications channel associated with this link failed to gather required resources for channel use.</summary>
        InitFailed,

        /// <summary>The communications channel associated with this link is connected and in standby mode.</summary>
        Standby,

        /// <summary>The communications channel associated with this link is connected and active.</summary>
        Active,

        /// <summary>The communications channel associated with this link is initiating disconnection from the CCT server.</summary>
        InitiateDisconnection,

        /// <summary>The communications channel associated with this link is attempting to be disconnected from the CCT server.</summary>
        Disconnecting,
    }
    
    /// <summary>
    /// Internal untyped entry point for session methods. Arguments travel as a params object array
    /// and the result comes back as an object, so the compiler checks neither the count, the order
    /// nor the types of the arguments. Every caller and every target bound to this delegate must
    /// agree on the argument order and on the type of the result, and the caller must cast that
    /// result back to the expected type. A mismatch shows up only at run time, as an invalid cast
    /// or a wrong value, never at build time. Passing no arguments yields an empty array rather
    /// than null, so a target that reads a fixed position must check the length first.
    /// </summary>
    internal delegate object SessionMethodDelegate(params object[] parms);
}
