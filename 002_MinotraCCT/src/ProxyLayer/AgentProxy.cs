using Minotra.CCT.WCF;
using System;
using System.Collections.Generic;

namespace Minotra.CCT.ProxyLayer
{
    /// <summary>
    /// Agent proxy that keeps ready status, login state, contact types, voice terminal and offsite
    /// status in per-property caches. Server property events refresh or empty these caches, and
    /// ClearPropertyCache empties all of them.
    /// </summary>
    internal class AgentProxy : UserProxy, IAgent
    {
        /// <summary>
        /// Cached reference to the ready status object.
        /// </summary>
        private PropertyCache<CCTReadyStatus> _cachedReadyStatus = new PropertyCache<CCTReadyStatus>();

        /// <summary>
        /// Cached logged-in status.
        /// </summary>
        private PropertyCache<bool> _cachedIsLoggedIn = new PropertyCache<bool>();

        /// <summary>
        /// Create the AgentProxy object.
        /// </summary>
        /// <param name="session">Local session object.</param>
        /// <param name="resDesc">Server resource description.</param>
        internal AgentProxy(SessionProxy session, CCTResourceDescription resDesc)
            : base(session, resDesc)
        {
        }

        /// <summary>
        /// Cached reference to the contact types list.
        /// </summary>
        private PropertyCache<List<string>> _cachedContactTypes = new PropertyCache<List<string>>();

        /// <summary>
        /// Cached reference to the voice terminal object.
        /// </summary>
        private PropertyCache<IAgentTerminal> _cachedVoiceTerminal = new PropertyCache<IAgentTerminal>();

        /// <summary>
        /// Cached reference to the offsite status object.
        /// </summary>
        private PropertyCache<OffsiteAgentStatus> _cachedOffsiteStatus = new PropertyCache<OffsiteAgentStatus>();

        /// <summary>
        /// Convert the capabilities received from server into the application-layer object.
        /// </summary>
        /// <param name="caps"><see cref="CCTResourceCapabilities"/>Object returned from server to the client.</param>
        /// <returns>The Capabilities object that can be returned to the application layer.</returns>
        protected override ICapabilities ConvertCapabilities(CCTResourceCapabilities caps)
        {
            // Emulate the presence of the SetOffsiteServer capability.
            if (!this.Session.OffsiteLoginFeatureSupported && !this.IsLoggedIn)
            {
                // The capability is added only while the session lacks the offsite login feature
                // and the agent is logged out. Reading IsLoggedIn here may go to the server when
                // its cache is empty.
                caps.Add("SetOffsiteServer");
            }

            // The wrapper reads the flags from caps, including the one that may have just been
            // added.
            return new AgentCapabilitiesProxy(caps);
        }

        /// <summary>
        /// Convert the property event received from server into Property object.
        /// </summary>
        /// <param name="propEvent"><see cref="CCTEvent"/>Object containing value of an event
        /// changed property received from server.</param>
        /// <returns><see cref="Property"/>Property object returned containing the
        /// value of the property that changed.</returns>
        protected override Property ConvertProperty(CCTEvent propEvent)
        {
            Property newProp;

            // Each case either updates or empties its cache, or reports a bare property so the
            // value is re-read on next access. Unlisted names fall through to the base user
            // conversion.
            switch (propEvent.PropertyName)
            {
                case "ContactTypes":
                    newProp = AgentProperty.ContactTypes;
                    // The event carries no usable list, so the cache is emptied and the next
                    // ContactTypes read goes back to the server.
                    this._cachedContactTypes.Clear();
                    break;

                case "LoggedIn":
                    // The value-carrying property is reported only when the helper accepts the new
                    // value. Otherwise the bare LoggedIn property tells listeners to re-read it.
                    if (this.CacheBooleanPropertyValue(propEvent.PropertyName, this._cachedIsLoggedIn, propEvent.NewValue))
                    {
                        newProp = new LoginStatusAgentProperty((bool)propEvent.NewValue);
                    }
                    else
                    {
                        newProp = AgentProperty.LoggedIn;
                    }
                    break;

                case "ReadyStatus":
                    // A NewValue of any other type, or null, leaves the cache untouched and
                    // reports the bare ReadyStatus property.
                    CCTReadyStatus wcfStatus = propEvent.NewValue as CCTReadyStatus;
                    if (wcfStatus != null)
                    {
                        // The event value is still reported when caching is off; it just isn't
                        // stored.
                        if (this.DoPropertyCaching)
                        {
                            this._cachedReadyStatus.Value = wcfStatus;
                        }
                        // The server's DetailedState string is converted to the enum here.
                        // Downlevel servers yield Unknown, which ReadyState later maps from Ready.
                        newProp = new ReadyStatusAgentProperty(wcfStatus.Ready,
                            Converter.ToAgentReadyState(wcfStatus.DetailedState),
                            wcfStatus.ReasonCode);
                    }
                    else
                    {
                        newProp = AgentProperty.ReadyStatus;
                    }
                    break;

                case "VoiceTerminal":
                    newProp = AgentProperty.VoiceTerminal;
                    // Emptied rather than updated, so the terminal proxy is resolved again by the
                    // cached resource getter.
                    this._cachedVoiceTerminal.Clear();
                    break;

                case "Capabilities":
                    // Even though the Capabilities property is not cached as such,
                    // we should report the 'new' (ie. recalculated) Capabilities
                    // object because server may have changed the caps.
                    newProp = AgentProperty.Capabilities;
                    break;

                case "OffsiteStatus":
                    // A null status is still reported to listeners when the event has no string
                    // list.
                    OffsiteAgentStatus status = null;

                    List<string> statusStrings = propEvent.NewValue as List<string>;
                    if (statusStrings != null)
                    {
                        status = new OffsiteAgentStatus(statusStrings);
                        if (this.DoPropertyCaching)
                        {
                            this._cachedOffsiteStatus.Value = status;
                        }
                    }
                    else
                    {
                        // A missing list empties the cache, so the next OffsiteStatus read fetches
                        // from the server.
                        this._cachedOffsiteStatus.Clear();
                    }
                    newProp = new OffsiteStatusAgentProperty(status);
                    break;

                default:
                    newProp = base.ConvertProperty(propEvent);
                    break;
            }

            return newProp;
        }

        /// <summary>
        /// Clear cached properties.
        /// </summary>
        protected override void ClearPropertyCache()
        {
            // Every agent-level cache is emptied before the base class clears the inherited ones.
            this._cachedReadyStatus.Clear();
            this._cachedIsLoggedIn.Clear();
            this._cachedContactTypes.Clear();
            this._cachedVoiceTerminal.Clear();
            this._cachedOffsiteStatus.Clear();

            base.ClearPropertyCache();
        }

        #region IAgent - Implementation

        /// <summary>
        /// Returns the enumerated value of the user type.
        /// </summary>
        /// <value>A value of <see cref="UserType.Agent"/>
        /// identifies this user as a CCT Agent.
        /// </value>
        public override UserType UserType
        {
            get { return UserType.Agent; }
        }

        /// <summary>
        /// Returns a read-only <see cref="IAgentCapabilities"/> object
        /// that specifies the restrictions allowed for this Agent.
        /// </summary>
        public virtual IAgentCapabilities Capabilities
        {
            get
            {
                // The cast gives null if ConvertCapabilities returns something that is not
                // IAgentCapabilities. AgentProxy always returns an AgentCapabilitiesProxy.
                return this.ConvertCapabilities(this.GetResourceCapabilities()) as IAgentCapabilities;
            }
        }

        /// <summary>
        /// Returns a read-only <see cref="IAgentCapabilities"/> object
        /// that specifies the restrictions allowed for this Agent.
        /// </summary>
        public IAgentCapabilities GetCapabilities()
        {
            return this.ConvertCapabilities(this.GetResourceCapabilities()) as IAgentCapabilities;
        }

        /// <summary>
        /// Returns a Boolean value indicating whether or not the agent
        /// is logged in to CCT.
        /// </summary>
        public bool IsLoggedIn
        {
            get
            {
                // The key "IsLoggedIn" differs from the event name "LoggedIn" used in
                // ConvertProperty.
                return this.GetCachedBooleanProperty("IsLoggedIn", this._cachedIsLoggedIn);
            }
        }

        /// <summary>
        /// Reads the combined ready status from the server, falling back to separate IsReady and
        /// NotReadyReasonCode reads. The fallback leaves DetailedState unset.
        /// </summary>
        private CCTReadyStatus ReadyStatus
        {
            get
            {
                CCTReadyStatus status = null;

                // The flag lives on the session, so one MethodDoesNotExist failure switches every
                // agent in the session to the fallback reads.
                if (this._session.UserReadyStatusSupported)
                {
                    try
                    {
                        status = (CCTReadyStatus)this.GetRemoteProperty("ReadyStatus");
                    }
                    catch (OperationFailureException ofe)
                    {
                        // Sigh. Server 7.5 didn't have a ReadyStatus property, so
                        // revert back to manual reading of IsReady and ReasonCode.
                        if (ofe.Error == Error.MethodDoesNotExist)
                        {
                            this._session.UserReadyStatusSupported = false;
                        }
                        else
                        {
                            // Only a missing method triggers the fallback. Any other server
                            // failure propagates to the caller.
                            throw;
                        }
                    }
                }

                // Also reached when the remote read itself returned null.
                if (status == null)
                {
                    status = new CCTReadyStatus();
                    status.Ready = this.GetRemoteBooleanProperty("IsReady");
                    status.ReasonCode = this.GetRemoteStringProperty("NotReadyReasonCode");
                }

                return status;
            }
        }

        /// <summary>
        /// Determines whether or not this Agent is ready to accept
        /// inbound contacts.
        /// </summary>
        public bool IsReady
        {
            get
            {
                if (this.DoPropertyCaching)
                {
                    bool isSet;
                    bool val = false;

                    lock (this._cachedReadyStatus)
                    {
                        // isSet is true when the cache is empty, which is the case that needs a
                        // server read.
                        isSet = this._cachedReadyStatus.IsEmpty;
                        if (!isSet)
                        {
                            val = this._cachedReadyStatus.Value.Ready;
                        }
                    }

                    // The check runs outside the lock, so a slow or throwing check never holds the
                    // cache lock.
                    this.PropertyGetCheck("IsReady");

                    if (isSet)
                    {
                        CCTReadyStatus status = this.ReadyStatus;
                        // The fetched status is stored without taking the lock.
                        this._cachedReadyStatus.Value = status;
                        val = status.Ready;
                    }

                    return val;
                }

                // With caching off, only IsReady is read, not the combined status.
                return this.GetRemoteBooleanProperty("IsReady");
            }
            set
            {
                // Get the current readystate to use in determining the new state.
                CCTReadyStatus oldStatus = null;
                // The old status is captured and the cache emptied before the remote call. An
                // event arriving during the call then refills the cache, and that event value wins
                // over the prediction below.
                lock (this._cachedReadyStatus)
                {
                    if (!this._cachedReadyStatus.IsEmpty)
                    {
                        oldStatus = this._cachedReadyStatus.Value;
                    }
                    this._cachedReadyStatus.Clear();
                }

                // If this throws, the cache stays empty and the next read goes to the server.
                this.SetRemoteProperty("IsReady", value);

                if (this.DoPropertyCaching)
                {
                    lock (this._cachedReadyStatus)
                    {
                        // A prediction is written only if no server event filled the cache while
                        // SetRemoteProperty ran.
                        if (this._cachedReadyStatus.IsEmpty)
                        {
                            // Setting IsReady carries no reason code, so the prediction gets a
                            // null code.
                            AgentReadyState newState = this.PredictNewState(value, null, oldStatus);
                            this._cachedReadyStatus.Value =
                                new CCTReadyStatus(value, null, newState.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a String object representing a "Not Ready" reason code
        /// assigned to this Agent object.
        /// </summary>
        public string NotReadyReasonCode
        {
            get
            {
                if (this.DoPropertyCaching)
                {
                    bool isSet;
                    string val = null;

                    lock (this._cachedReadyStatus)
                    {
                        isSet = this._cachedReadyStatus.IsEmpty;
                        if (!isSet)
                        {
                            val = this._cachedReadyStatus.Value.ReasonCode;
                        }
                    }

                    this.PropertyGetCheck("NotReadyReasonCode");

                    // Same empty-cache refresh as IsReady. One server read fills Ready and
                    // ReasonCode together.
                    if (isSet)
                    {
                        CCTReadyStatus status = this.ReadyStatus;
                        this._cachedReadyStatus.Value = status;
                        val = status.ReasonCode;
                    }

                    return val;
                }

                return this.GetRemoteStringProperty("NotReadyReasonCode");
            }
            set
            {
                // Get the current readystate to use in determining the new state.
                CCTReadyStatus oldStatus = null;
                lock (this._cachedReadyStatus)
                {
                    if (!this._cachedReadyStatus.IsEmpty)
                    {
                        oldStatus = this._cachedReadyStatus.Value;
                    }
                    this._cachedReadyStatus.Clear();
                }

                this.SetRemoteProperty("NotReadyReasonCode", value);

                if (this.DoPropertyCaching)
                {
                    lock (this._cachedReadyStatus)
                    {
                        if (this._cachedReadyStatus.IsEmpty)
                        {
                            // A null code is taken to mean ready, and any non-null code, even an
                            // empty string, means not ready. For example, value "12" gives ready
                            // false.
                            bool ready = (value == null);
                            // The prediction may look up the code in the session CodeManager to
                            // tell after-call work from not-ready.
                            AgentReadyState newState = this.PredictNewState(ready, value, oldStatus);
                            this._cachedReadyStatus.Value =
                                new CCTReadyStatus(ready, value, newState.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Attempt to predict the new readystate based on the current state.
        /// This method may need to go away in the future if server begins to exhibit
        /// complex transition patterns.
        /// </summary>
        private AgentReadyState PredictNewState(bool newReady, string newCode, CCTReadyStatus prevStatus)
        {
            AgentReadyState newState = AgentReadyState.Unknown;

            AgentReadyState oldState = AgentReadyState.Unknown;
            if (prevStatus != null)
            {
                oldState = Converter.ToAgentReadyState(prevStatus.DetailedState);
            }

            CodeManager cm = this.Session.CodeManager;
            // There is no prediction for becoming ready, so that path yields Unknown and
            // ReadyState reports Ready.
            if (!newReady && (oldState != AgentReadyState.Unknown) && (cm != null))
            {
                // A pending previous state stays pending in the predicted state. For example,
                // NotReadyPending plus an ACW code gives ACWPending, not ACW.
                bool pendingState = (oldState == AgentReadyState.ACWPending) ||
                    (oldState == AgentReadyState.NotReadyPending);

                // The false argument is passed through to FindCode. A null result leaves the state
                // Unknown.
                ContactCenterCode code = cm.FindCode(this.Session, newCode, false);
                if (code != null)
                {
                    if (code.IsAfterCallWorkCode)
                    {
                        newState = pendingState ? AgentReadyState.ACWPending :
                            AgentReadyState.ACW;
                    }
                    else
                    {
                        newState = pendingState ? AgentReadyState.NotReadyPending :
                            AgentReadyState.NotReady;
                    }
                }
            }

            return newState;
        }

        /// <summary>
        /// Returns am <see cref="AgentReadyState"/> enumeration defining the current
        /// readystate of this Agent object.
        /// </summary>
        public AgentReadyState ReadyState
        {
            get
            {
                CCTReadyStatus status = null;
                if (this.DoPropertyCaching)
                {
                    bool isSet;
                    lock (this._cachedReadyStatus)
                    {
                        isSet = this._cachedReadyStatus.IsEmpty;
                        if (!isSet)
                        {
                            status = this._cachedReadyStatus.Value;
                        }
                    }

                    // The check runs whether or not the value comes from the cache.
                    this.PropertyGetCheck("ReadyState");

                    if (isSet)
                    {
                        status = this.ReadyStatus;
                        this._cachedReadyStatus.Value = status;
                    }
                }
                else
                {
                    this.PropertyGetCheck("ReadyState");

                    status = this.ReadyStatus;
                }

                // status is non-null here, because the ReadyStatus getter always returns an
                // object.
                AgentReadyState readyState = Converter.ToAgentReadyState(status.DetailedState);

                // Emulate downlevel changes. The detailed states will be Unknown.
                if (readyState == AgentReadyState.Unknown)
                {
                    // For example, Ready false with an unparsable DetailedState gives NotReady,
                    // whatever the reason code.
                    readyState = status.Ready ? AgentReadyState.Ready : AgentReadyState.NotReady;
                }

                return readyState;
            }
        }

        /// <summary>
        /// Returns an list of <see cref="IAgentTerminal"/> objects
        /// associated with this Agent object.
        /// </summary>
        public IAgentTerminal[] Terminals
        {
            get
            {
                this.PropertyGetCheck("Terminals");

                List<IAgentTerminal> termList = new List<IAgentTerminal>();

                List<CCTResourceDescription> termDescs = this.GetRelatedResources("Terminal");
                foreach (CCTResourceDescription termDesc in termDescs)
                {
                    // A proxy is created for every terminal description, even one that is not an
                    // IAgentTerminal. Only IAgentTerminal instances are returned.
                    ResourceProxy termProxy = this.Session.CreateResource(termDesc);
                    IAgentTerminal term = termProxy as IAgentTerminal;
                    if (term != null)
                    {
                        termList.Add(term);
                    }

                    // Need to create the Address objects residing on the Terminal.
                    List<CCTResourceDescription> addrDescs =
                        this._session.GetRelatedResources(termProxy, "Address");
                    // Creating the Address proxies here makes them exist in the session for the
                    // terminals being returned. The created objects are not kept in this method.
                    foreach (CCTResourceDescription addrDesc in addrDescs)
                    {
                        this.Session.CreateResource(addrDesc);
                    }
                }

                return termList.ToArray();
            }
        }

        /// <summary>
        /// Returns an array of contact types that are assigned to the Agent.
        /// </summary>
        public string[] ContactTypes
        {
            get
            {
                List<string> types = null;

                if (this.DoPropertyCaching)
                {
                    bool isSet;
                    // The contact-types cache is read under the lock object of the ready-status
                    // cache.
                    lock (this._cachedReadyStatus)
                    {
                        isSet = this._cachedContactTypes.IsEmpty;
                        if (!isSet)
                        {
                            types = this._cachedContactTypes.Value;
                        }
                    }

                    // Here isSet means the cache was empty. PropertyGetCheck then runs only on a
                    // cache hit; on a miss the remote read happens without it.
                    if (isSet)
                    {
                        types = (List<string>)this.GetRemoteProperty("ContactTypes");
                        this._cachedContactTypes.Value = types;
                    }
                    else
                    {
                        this.PropertyGetCheck("ContactTypes");
                    }
                }
                else
                {
                    types = (List<string>)this.GetRemoteProperty("ContactTypes");
                }

                // Throws if the server returns null for ContactTypes.
                return types.ToArray();
            }
        }

        /// <summary>
        /// Obtains or sets the terminal in which the 'voice' contact type is
        /// statically assigned for this Agent.
        /// </summary>
        public IAgentTerminal StaticVoiceTerminal
        {
            get
            {
                return this.GetCachedResourceProperty<IAgentTerminal>("StaticVoiceTerminal",
                    this._cachedVoiceTerminal);
            }
            set
            {
                TerminalProxy termProxy;
                // A null value skips argument and voice checks and sends null to the server.
                if (value == null)
                {
                    termProxy = null;
                }
                else
                {
                    termProxy = this.Session.CheckTerminalArgument(value, "value");
                }

                if (termProxy != null)
                {
                    // Only a terminal carrying the voice contact type is accepted; otherwise the
                    // exception is thrown before any cache change or server call.
                    if (!ResourceProxy.ContainsVoice(termProxy.ContactTypes))
                    {
                        this.ClientCallTrace("StaticVoiceTerminal.set: Throwing MissingContactTypeException({0})", "Voice");
                        throw new MissingContactTypeException(termProxy, "StaticVoiceTerminal.set",
                            "The StaticVoiceTerminal must have the voice contact type assigned",
                            "Voice");
                    }
                }

                // Empty the cache so that the value is immediately re-read from the server.
                this._cachedVoiceTerminal.Clear();

                // If this throws, the cache is already empty and the next read goes to the server.
                this.SetRemoteProperty("StaticVoiceTerminal", termProxy);
            }
        }

        /// <summary>
        /// Returns an ISupervisor object containing the Supervisor object
        /// to which this Agent object reports.
        /// </summary>
        /// <remarks>Setting this property is illegal.</remarks>
        public ISupervisor Supervisor
        {
            get
            {
                // The result is null when the server returns no supervisor or something that is
                // not a UserProxy.
                UserProxy proxy = this.GetRemoteProperty("Supervisor") as UserProxy;

                // If we have created it, set permissions.
                //
                if (proxy != null)
                {
                    // Examine and Identify are granted on the returned proxy before it is handed out,
                    // and only when it is non-null.
                    proxy.AddPermissions(CCTResourcePermissions.Examine | CCTResourcePermissions.Identify);
                }

                // A UserProxy that is not an ISupervisor yields null.
                return proxy as ISupervisor;
            }
        }

        /// <summary>
        /// Logs this Agent into the CCT system.
        /// </summary>
        public void Login()
        {
            // Every login overload empties the ready-status cache first, because logging in
            // changes the ready state on the server.
            this._cachedReadyStatus.Clear();
            this.CallRemoteVoidMethod("Login");
        }

        /// <summary>
        /// Logs this Agent into the CCT system.
        /// </summary>
        /// <param name="password">The Agent password.</param>
        public void Login(string password)
        {
            this._cachedReadyStatus.Clear();
            this.CallRemoteVoidMethod("Login", password);
        }

        /// <summary>
        /// Logs this Agent into the CCT system and sets an initial state.
        /// </summary>
        /// <param name="initialState"><see cref="AgentState"/> enum representing the state to
        /// to which the Agent will be set during the login process.</param>
        /// <remarks>NB: The 'initialState' parameter is ignored for downlevel servers
        /// that do not specifically request a readystate value.</remarks>
        public void Login(AgentState initialState)
        {
            this._cachedReadyStatus.Clear();
            // The enum is sent as its integer value.
            this.CallRemoteVoidMethod("Login", (int)initialState);
        }

        /// <summary>
        /// Logs this Agent into the CCT system and sets an initial state.
        /// </summary>
        /// <param name="password">The Agent password.</param>
        /// <param name="initialState"><see cref="AgentState"/> enum representing the state to
        /// to which the Agent will be set during the login process.</param>
        /// <remarks>NB: The 'initialState' parameter is ignored for downlevel servers
        /// that do not specifically request a readystate value.</remarks>
        public void Login(string password, AgentState initialState)
        {
            this._cachedReadyStatus.Clear();
            this.CallRemoteVoidMethod("Login", password, (int)initialState);
        }

        /// <summary>
        /// Changes the login state of the Agent to 'logged out'.
        /// </summary>
        public void Logout()
        {
            // The ready-status cache is not emptied here, unlike the login methods.
            this.CallRemoteVoidMethod("Logout");
        }

        /// <summary>
        /// Retrieves (drags) a call into this terminal.
        /// </summary>
        /// <param name="contactID">Call identifier of the call to be retrieved.</param>
        public void Retrieve(string contactID)
        {
            // The argument is checked before any server call.
            ResourceProxy.CheckStringArgument(contactID, "contactID");
            this.CallRemoteVoidMethod("Retrieve", contactID);
        }

        /// <summary>
        /// Gets the offsite login settings for this agent.
        /// </summary>
        public OffsiteAgentSettings OffsiteSettings
        {
            get
            {
                List<string> settingStrings = this.GetRemoteStringListProperty("OffsiteSettings");
                // A null list is logged and replaced by an empty list, so the settings object is
                // still built from zero strings.
                if (settingStrings == null)
                {
                    this.LogError("Unexpected server return value from OffsiteSettings: <null>");
                    settingStrings = new List<string>();
                }

                try
                {
                    return new OffsiteAgentSettings(settingStrings);
                }
                catch (Exception ex)
                {
                    this.LogException("An exception occurred creating the OffsiteAgentSettings object from the server-supplied values.", ex);
                    // The failure is logged and then rethrown with its stack intact.
                    throw;
                }
            }
        }

        /// <summary>
        /// Get/set the IM server to be used for the offsite login.
        /// </summary>
        public ServerEndpoint OffsiteServer
        {
            get
            {
                this.PropertyGetCheck("OffsiteServer");

                return Converter.ToServerEndpoint(this.Session.GetPropertyValue(this, "OffsiteServer") as CCTServerEndpoint);
            }
            set
            {
                // The permission check runs before the endpoint is converted and sent.
                this.PropertySetCheck("OffsiteServer", AccessPermissions.None, value);
                this.Session.SetPropertyValue(this, "OffsiteServer", Converter.ToCCTServerEndpoint(value));
            }
        }

        /// <summary>
        /// Fetches and parses offsite status from the server. It fails up front when the session
        /// lacks the offsite feature.
        /// </summary>
        private OffsiteAgentStatus GetOffsiteStatus()
        {
            // Provide informative exception instead of introducing a new exception type.
            if (!this.Session.OffsiteLoginFeatureSupported)
            {
                // The standard NotSupportedException is used here rather than a toolkit exception
                // type.
                throw new NotSupportedException("The OffsiteStatus property is not supported by the CCT Server.");
            }

            List<string> statusStrings = this.GetRemoteStringListProperty("OffsiteStatus");
            if (statusStrings == null)
            {
                this.LogError("Unexpected server return value from OffsiteStatus: <null>");
                statusStrings = new List<string>();
            }

            try
            {
                return new OffsiteAgentStatus(statusStrings);
            }
            catch (Exception ex)
            {
                this.LogException("An exception occurred creating the OffsiteAgentStatus object from the server-supplied values.", ex);
                throw;
            }
        }

        /// <summary>
        /// Get the current offsite status of the agent.
        /// </summary>
        public OffsiteAgentStatus OffsiteStatus
        {
            get
            {
                OffsiteAgentStatus status = null;

                if (this.DoPropertyCaching)
                {
                    bool isSet;
                    lock (this._cachedOffsiteStatus)
                    {
                        isSet = this._cachedOffsiteStatus.IsEmpty;
                        if (!isSet)
                        {
                            status = this._cachedOffsiteStatus.Value;
                        }
                    }

                    // If the cached value is empty, read it (triggering the cache update).
                    // Otherwise just use the cached value.
                    //
                    this.PropertyGetCheck("OffsiteStatus");

                    if (isSet)
                    {
                        // The cache is written without the lock, and only when it was empty.
                        status = this.GetOffsiteStatus();
                        this._cachedOffsiteStatus.Value = status;
                    }
                }
                else
                {
                    // We're not caching property values, so we must read
                    // the property value from the server every time the property is accessed.
                    //
                    status = this.GetOffsiteStatus();
                }

                return status;
            }
        }

        /// <summary>
        /// Login agent to an offsite server with the specified offsite phone number and Agent password.
        /// <param name="offsitePhone">The offsite phone number.</param>
        /// <param name="password">The Agent password.</param>
        /// </summary>
        public void LoginOffsite(string offsitePhone, string password)
        {
            // Both null and empty numbers are rejected with ArgumentNullException. This check
            // comes before the feature check.
            if (string.IsNullOrEmpty(offsitePhone))
            {
                throw new ArgumentNullException("offsitePhone", "An offsite phone number must be specified.");
            }

            // Provide informative exception instead of introducing a new exception type.
            if (!this.Session.OffsiteLoginFeatureSupported)
            {
                throw new NotSupportedException("The LoginOffsite method is not supported by the CCT Server.");
            }

            // The cache is emptied only after both checks pass, so a rejected call keeps the
            // cached status.
            this._cachedReadyStatus.Clear();
            this.CallRemoteVoidMethod("LoginOffsite", offsitePhone, password);
        }

        /// <summary>
        /// Instruct a drop client to recover its offsite call and logout offsite.
        /// </summary>
        public void RecoverOffsite()
        {
            // Provide informative exception instead of introducing a new exception type.
            if (!this.Session.OffsiteLoginFeatureSupported)
            {
                throw new NotSupportedException("The RecoverOffsite method is not supported by the CCT Server.");
            }

            this.CallRemoteVoidMethod("RecoverOffsite");
        }

        #endregion
    }
}
