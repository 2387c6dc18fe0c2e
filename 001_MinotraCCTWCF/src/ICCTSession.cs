#pragma warning disable 1591
using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceModel;
using System.Collections.ObjectModel;


namespace Minotra.CCT.WCF
{
    /// <summary>
    /// Defines an interface for performing basic session operations on a CCT server over WCF.
    /// This is the core of CCT and WCF integration.
    /// </summary>
    [ServiceContract(Namespace = "Minotra.CCT.WCF", SessionMode = SessionMode.Required, CallbackContract = typeof(ICCTSessionCallback))]
    public interface ICCTSession
    {
        /// <summary>
        /// Requests a login to CCT
        /// </summary>
        /// <param name="clientVersion">Version of client API that the caller is using.</param>
        /// <param name="options">
        /// Additional login options
        /// <para>
        /// Login options must pass all parameters where "Workstation", "ManualAcquisition", "ApplicationName" and "ContactControlService" are optional following the behaviors outlined below. Any other options are treated as identification intrinsic to be applied if not already set on the identified application resource.
        /// </para>
        /// <para>
        /// Workstation (optional) - The ID of the VOIP DN (terminal) for a App that will use MediaTransport or the external workstation ID used to uniquely identify outgoing calls made by an Agent. This ID is reported in the outgoing call event data. Defaults to empty string.
        /// </para>
        /// <para>
        /// ManualAcquisition (optional) - Controls the behavior of resource acquistion for the current session. "0" (zero) informs that the CCT user session will continue to acquire any previously acquisition user resources when the current user session (i.e. a new login call) is active, and "1" (one) informs that the previously acquired user resources shall be released before acquiring any new user resources. This is a CCT 8 specific feature is only valid for MediaControl applications. Default is "0".
        /// </para>
        /// <para>
        /// ApplicationName (optional) - The name of the application to let the server manager know which application of the logged in user is. This name shall be the exact name of an enabled Application entry in the server manager. This information is currently used to limit the number of times an agent can log into a contact center. Defaults to name of login identity.
        /// </para>
        /// <para>
        /// ContactControlService (optional) - Instructs the legacy server to forward contact control commands from the licensed contact center client library over its internal communication to any other connected client library. Used to assist in synchronization of a web based application superceding an existing client-server application. "0" (zero) disables forwarding, any other value enables forwarding. Defaults to "0" (disabled).
        /// </para>
        /// </param>
        /// <returns>The version of the server API it is talking to</returns>
        [OperationContract(IsInitiating = true)]
        [FaultContract(typeof(OperationFailureFault))]
        [FaultContract(typeof(UnauthorizedAccessFault))]
        [FaultContract(typeof(LicenseFault))]
        CCTVersion LoginWithOptions(CCTVersion clientVersion, Dictionary<String, String> options);


        /// <summary>
        /// Requests a login to CCT
        /// </summary>
        /// <param name="clientVersion">Version of client API that the caller is using.</param>
        /// <param name="workstation">The ID of the VOIP DN (terminal) for a App and the ID of the Phone for a PSC through which the Agent is logging in. This ID is reported in outgoing call event data.</param>
        /// <returns>The version of the server API it is talking to</returns>
        [OperationContract(IsInitiating = true)]
        [FaultContract(typeof(UnauthorizedAccessFault))]
        [FaultContract(typeof(OperationFailureFault))]
        [FaultContract(typeof(LicenseFault))]
        CCTVersion Login(CCTVersion clientVersion, String workstation);


        /// <summary>
        /// Requests a logout from CCT
        /// </summary>
        [OperationContract(IsInitiating = false, IsTerminating = true)]
        void Logout();


        /// <summary>
        /// Gets the unique ID of this session
        /// </summary>
        Guid ID { [OperationContract(IsInitiating = false)] get; }


        /// <summary>
        /// Gets the unique number of this session
        /// </summary>
        long Number { [OperationContract(IsInitiating = false)] get; }


        /// <summary>
        /// Gets or sets the name of this application
        /// </summary>
        String ApplicationName
        {
            // ApplicationName is write-only, and the set is a one-way operation. The call returns
            // without waiting for the server, and no fault comes back, so a rejected or unknown
            // name is not reported to the caller. Because IsInitiating is false, it must follow a
            // successful Login or LoginWithOptions on the same session. The contract requires a
            // session-capable, duplex channel, since it declares SessionMode.Required and a
            // callback contract. The same value can instead be passed at login with the
            // ApplicationName option key. A later Logout terminates the session, and further calls
            // such as this one then fail at the channel.
            [OperationContract(IsInitiating = false, IsOneWay = true)]
            set;
        }


        /// <summary>
        /// Gets the current time on the server in the DateTime format and timezone
        /// </summary>
        DateTime ServerTime { [ServiceKnownType(typeof(DateTime))] [OperationContract(IsInitiating = false)] get; }


        /// <summary>
        /// Gets the last login time for the account this session is using, in the DateTime format and timezone
        /// </summary>
        DateTime LastLoginTime { [ServiceKnownType(typeof(DateTime))] [OperationContract(IsInitiating = false)] get; }


        /// <summary>
        /// Gets the global cached version of the resource and tags it for caching when AcquireResources is called.
        /// NOTE: Only User resources can be acquired and tagged for caching.
        /// </summary>
        /// <param name="id">The ID of the user</param>
        [OperationContract(IsInitiating = false)]
        [FaultContract(typeof(OperationFailureFault))]
        void MarkResourceForAcquisition(System.Guid id);


        /// <summary>
        /// Caches the user resources. Call this after Login if ManualAcquisition is set to 1 and whenever new users are to be cached after calling MarkResourceForAcquisition.
        /// NOTE: If ManualAcquisition is set to 1 and this method is not called, only the user owner of this session will be cached.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        [FaultContract(typeof(OperationFailureFault))]
        void AcquireResources();


        /// <summary>
        /// Creates a snapshot of the sessions currently active on the server, including who created them, from which machines and the application names.
        /// NOTE: Call it only after a successful login, otherwise an exception will be thrown.
        /// </summary>
        /// <param name="appName">The name of the application to check the number of sessions on</param>
        /// <returns>A ReadOnly collection of user information for all sessions being read</returns>
        [FaultContract(typeof(OperationFailureFault))]
        [OperationContract(IsInitiating = false)]
        [ServiceKnownType(typeof(List<CCTSessionInfo>))]
        ReadOnlyCollection<CCTSessionInfo> GetConcurrentUserSessions(string appName);


        /// <summary>
        /// Forces a user disconnect from server if the user session is in sessionDatabase (cctuserinfotable) for the ID.  If it already has disconnected or does not exist will cause an error.
        /// Generates SessionForceDisconnectEvent for the disconnected user session.
        /// </summary>
        /// <param name="id">The ID of the user to remove</param>
        /// <returns>Status of the call, success if call completed</returns>
        [FaultContract(typeof(OperationFailureFault))]
        [OperationContract(IsInitiating = false)]
        bool ForceDisconnectSession(System.Guid id);


        /// <summary>
        /// Gets the (possibly remote) resource description for the specified ID. For example, the description of an address resource with directory number "5603".
        /// </summary>
        /// <param name="id">The ID of the resource to retrieve</param>
        /// <returns>The resource description for the specified resource ID</returns>
        [OperationContract(IsInitiating = false)]
        CCTResourceDescription GetResource(System.Guid id);


        /// <summary>
        /// Gets the (possibly remote) resource state for the specified ID. For example, "standby-n" (idle) for an address resource.
        /// </summary>
        /// <param name="id">The ID of the resource to retrieve the state of</param>
        /// <returns>The state of the specified resource ID</returns>
        [OperationContract(IsInitiating = false)]
        [FaultContract(typeof(ResourceNotFoundFault))]
        CCTResourceState GetResourceState(System.Guid id);


        /// <summary>
        /// Gets the (possibly remote) resource capabilities for the specified ID. For example, if a terminal is a speakerphone or not.
        /// </summary>
        /// <param name="id">The ID of the resource to retrieve the capabilities of</param>
        /// <returns>The capabilities of the specified resource ID</returns>
        [OperationContract(IsInitiating = false)]
        [FaultContract(typeof(ResourceNotFoundFault))]
        CCTResourceCapabilities GetResourceCapabilities(System.Guid id);


        /// <summary>
        /// Gets the resources related to the specified one and of the requested type. For example, find the terminal a user is logged into.
        /// </summary>
        /// <param name="id">The ID of the resource relevant for the search</param>
        /// <param name="resourceType">The type of related resource to be retreived</param>
        /// <returns>A list of all resources of type 'resourceType' which are related to the specified resource ID</returns>
        [OperationContract(IsInitiating = false)]
        [FaultContract(typeof(OperationFailureFault))]
        [FaultContract(typeof(ResourceNotFoundFault))]
        List<CCTResourceDescription> GetRelatedResources(System.Guid id, String resourceType);


        /// <summary>
        /// Gets the value of the specified property for the specified resource. For example, the maximum number of calls allowed at once on an address which might be 2 in some cases.
        /// </summary>
        /// <param name="id">The ID of the resource to get the property value of.</param>
        /// <param name="propertyName">The name of the property to retrieve</param>
        /// <returns>The value of the specified property of the specified resource</returns>
        [OperationContract(IsInitiating = false)]
        [ServiceKnownType(typeof(ArrayList))]
        [ServiceKnownType(typeof(List<string>))]
        [ServiceKnownType(typeof(List<CCTResourceDescription>))]
        [ServiceKnownType(typeof(CCTResourceDescription))]
        [ServiceKnownType(typeof(CCTReadyStatus))]
        [ServiceKnownType(typeof(CCTMessageWaiting))]
        [ServiceKnownType(typeof(CCTUserNotification))]
        [ServiceKnownType(typeof(CCTForwardingInstruction))]
        [ServiceKnownType(typeof(CCTIntrinsic))]
        [FaultContract(typeof(ResourceNotFoundFault))]
        [FaultContract(typeof(MethodNotFoundFault))]
        [FaultContract(typeof(OperationFailureFault))]
        [FaultContract(typeof(InvalidStateFault))]
        [FaultContract(typeof(PermissionFault))]
        [ServiceKnownType(typeof(List<CCTCode>))]
        [ServiceKnownType(typeof(CCTServerEndpoint))]
        object GetPropertyValue(System.Guid id, String propertyName);


        /// <summary>
        /// Sets the value of the specified property for the specified resource. For example, set the value of the "EATMAX" property on the address 5601 for EAT calls to a new value.
        /// </summary>
        /// <param name="id">The ID of the resource to set the property value of</param>
        /// <param name="propertyName">The name of the property to set the value of</param>
        /// <param name="value">Value that the specified property of the specified resource is to be set to</param>
        [OperationContract(IsInitiating = false)]
        [ServiceKnownType(typeof(List<string>))]
        [ServiceKnownType(typeof(CCTForwardingInstruction))]
        [ServiceKnownType(typeof(ArrayList))]
        [ServiceKnownType(typeof(CCTReadyStatus))]
        [ServiceKnownType(typeof(CCTMessageWaiting))]
        [ServiceKnownType(typeof(CCTUserNotification))]
        [ServiceKnownType(typeof(CCTResourceDescription))]
        [ServiceKnownType(typeof(CCTIntrinsic))]
        [ServiceKnownType(typeof(CCTServerEndpoint))]
        [FaultContract(typeof(ResourceNotFoundFault))]
        [FaultContract(typeof(MethodNotFoundFault))]
        [FaultContract(typeof(OperationFailureFault))]
        [FaultContract(typeof(InvalidStateFault))]
        [FaultContract(typeof(PermissionFault))]
        void SetPropertyValue(System.Guid id, String propertyName, Object value);


        /// <summary>
        /// Calls the specified method for the specified resource with the specified arguments. For example, call the 'AnswerCall' method on address 5600 with the agent as the target user of the answered call.
        /// </summary>
        /// <param name="id">The ID of the resource to call the method on</param>
        /// <param name="methodName">The name of the method</param>
        /// <param name="args">The arguments of the method, if any</param>
        /// <returns>The resultant CCTEvent, which when passed to OnEvent on a remote proxy, sets the value of the property that the method call changed.</returns>
        [OperationContract(IsInitiating = false)]
        [ServiceKnownType(typeof(ArrayList))]
        [ServiceKnownType(typeof(List<string>))]
        [ServiceKnownType(typeof(List<CCTResourceDescription>))]
        [ServiceKnownType(typeof(CCTResourceDescription))]
        [ServiceKnownType(typeof(CCTUserNotification))]
        [FaultContract(typeof(ResourceNotFoundFault))]
        [FaultContract(typeof(MethodNotFoundFault))]
        [FaultContract(typeof(OperationFailureFault))]
        [FaultContract(typeof(InvalidStateFault))]
        [FaultContract(typeof(PermissionFault))]
        object CallMethod(System.Guid id, String methodName, params object[] args);

        /// <summary>
        /// Enables or disables event notifications to session of any specified resources
        /// </summary>
        /// <param name="id">The ID of the resource to enable event notifications for</param>
        /// <param name="eventType">The type of the event is data on, send an asterisk (*) for all events.</param>
        /// <param name="enable">Enable or disable events.</param>
        [OperationContract(IsInitiating = false)]
        [FaultContract(typeof(ResourceNotFoundFault))]
        [FaultContract(typeof(MethodNotFoundFault))]
        [FaultContract(typeof(OperationFailureFault))]
        [FaultContract(typeof(PermissionFault))]
        void ControlEvents(System.Guid id, String eventType, bool enable);


        /// <summary>
        /// Gets or sets if contact center codes are enabled. Disabled by default.
        /// </summary>
        Int32 ContactCenterCodesEnabled
        {
            // The getter and setter are separate request-reply operations. Both are
            // non-initiating, so they are only valid after a successful login on this session. No
            // fault contracts are declared here, so a server failure reaches the client as a
            // general fault rather than a typed one. The property is an Int32 rather than a bool,
            // and its documented default is disabled. Code lookups through GetCodesByType and
            // GetCodesByNumber are declared alongside it.
            [OperationContract(IsInitiating = false)]
            get;
            // Setting this is a round trip, not one-way, so the call blocks until the server
            // replies, and an error is returned to the caller. Keep the OperationContract
            // attribute on both accessors: an accessor without it is not part of the service
            // contract and cannot be called remotely.
            [OperationContract(IsInitiating = false)]
            set;
        }


        /// <summary>
        /// Gets contact center codes by requesting which type of codes should be returned.
        /// </summary>
        /// <param name="whichTypes">Type of codes requested to be returned.</param>
        /// <returns>A collection of readonly objects with the requested codes.</returns>
        [OperationContract(IsInitiating = false)]
        List<CCTCode> GetCodesByType(List<int> whichTypes);


        /// <summary>
        ///  Gets a contact center codes by providing a list of codes to filter from.
        /// </summary>
        /// <param name="whichCodes">Codes used as filter to retrieve code objects.</param>
        /// <returns>A collection of readonly objects with the requested codes.</returns>
        [OperationContract(IsInitiating = false)]
        List<CCTCode> GetCodesByNumber(List<string> whichCodes);

    }
}
#pragma warning restore 1591
