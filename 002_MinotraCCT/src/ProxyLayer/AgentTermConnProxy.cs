/*
 * Client-side proxies for a terminal connection, an agent terminal connection, and the capability
 * sets of terminals. A TermConnProxy links itself to its terminal and connection when constructed
 * and unlinks from them during cleanup. Its state and property caches are refreshed by server
 * state and property events, which it turns into event arguments. When the state cache is empty,
 * state is fetched from the session instead. Operations check their arguments locally and then
 * forward by name through CallRemoteVoidMethod or CallRemoteMethod. The capability proxies answer
 * each query by testing one named flag with _caps.IsSet.
 */
using System;
using Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer
{
    /// <summary>
    /// Stands for one terminal's participation in one connection, implementing ITerminalConnection
    /// over the remote resource described by resDesc.
    /// </summary>
    internal class TermConnProxy : ResourceProxy, ITerminalConnection
    {
        private TerminalProxy _terminal;
        private ConnectionProxy _connection;
        /// <summary>
        /// Filled lazily by ContactType on first read and not cleared by ClearPropertyCache.
        /// </summary>
        private string _contactType;
        private IContact _contact;
        private string _contactID;

        /// <summary>
        /// Written by HandleStateEvent and by FullStateSnapshot when it finds the cache empty;
        /// ClearPropertyCache does not touch it.
        /// </summary>
        private PropertyCache<FullState<TerminalConnectionState>> _cachedState = new PropertyCache<FullState<TerminalConnectionState>>();
        /// <summary>
        /// These three consult caches are fed by CacheConsultPropertyValue, which sets the other
        /// two to null whenever one receives a non-null event value.
        /// </summary>
        private PropertyCache<IContact> _cachedConsultContact = new PropertyCache<IContact>();
        private PropertyCache<IContact> _cachedConferenceConsultContact = new PropertyCache<IContact>();
        private PropertyCache<IContact> _cachedTransferConsultContact = new PropertyCache<IContact>();
        private PropertyCache<bool> _cachedMuted = new PropertyCache<bool>();
        private PropertyCache<string> _cachedParticipationReason = new PropertyCache<string>();

        /// <summary>
        /// The fields are assigned before registering, so the terminal and connection receive a
        /// proxy whose links are already set.
        /// </summary>
        internal TermConnProxy(SessionProxy session, CCTResourceDescription resDesc,
            TerminalProxy terminal, ConnectionProxy connection)
            : base(session, resDesc)
        {

            _terminal = terminal;
            _connection = connection;

            // The contact and its ID are copied once from the connection; later reads of Contact
            // and ContactID use these copies.
            _contact = connection.Contact;
            _contactID = connection.ContactID;

            _terminal.AddTerminalConnection(this);
            _connection.AddTerminalConnection(this);
        }

        /// <summary>
        /// Unlinks from the terminal and the connection in separate try blocks, so a failure on one
        /// side does not skip the other; any exception is swallowed. Only the consult caches are
        /// emptied here; the state, muted and participation-reason caches keep their values.
        /// </summary>
        protected override void PerformInitialCleanup()
        {
            base.PerformInitialCleanup();

            try
            {
                if (_terminal != null)
                {
                    _terminal.RemoveTerminalConnection(this);
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (_connection != null)
                {
                    _connection.RemoveTerminalConnection(this);
                }
            }
            catch (Exception)
            {
            }

            _cachedConsultContact.Clear();
            _cachedConferenceConsultContact.Clear();
            _cachedTransferConsultContact.Clear();

        }

        /// <summary>
        /// Drops the references to the terminal, connection, contact and consult caches. After
        /// this, GetEventHandlerCount returns 0 and Permissions falls back to the base value.
        /// </summary>
        protected override void PerformFinalCleanup()
        {
            _terminal = null;
            _connection = null;
            _contact = null;
            _cachedConsultContact = null;
            _cachedConferenceConsultContact = null;
            _cachedTransferConsultContact = null;
            base.PerformFinalCleanup();
        }

        /// <summary>
        /// Callers cast the result to ITerminalConnectionCapabilities with "as", so an override
        /// that returns another type gives them null.
        /// </summary>
        protected virtual ICapabilities ConvertCapabilities(CCTResourceCapabilities caps)
        {
            return new TermConnCapabilitiesProxy(caps);
        }

        /// <summary>
        /// A null newValue empties the cache and returns at once, leaving the other caches as they
        /// are. A resource description becomes a contact through Session.CreateResource. Any other
        /// value is stored as a known null.
        /// </summary>
        private void CacheConsultPropertyValue(string propertyName, PropertyCache<IContact> cache,
            object newValue)
        {
            if (newValue == null)
            {
                cache.Clear();
                return;
            }

            CCTResourceDescription consultDesc = newValue as CCTResourceDescription;
            if (consultDesc != null)
            {
                cache.Value = (IContact) Session.CreateResource(consultDesc);
            }
            else
            {
                cache.Value = null;
            }

            // Example: a ConsultContact event carrying a description stores the new contact and
            // sets the conference and transfer consult caches to null, so at most one of the three
            // holds a contact. An unknown name changes only its own cache.
            switch (propertyName)
            {
                case "ConsultContact":
                    _cachedConferenceConsultContact.Value = null;
                    _cachedTransferConsultContact.Value = null;
                    break;

                case "ConferenceConsultContact":
                    _cachedConsultContact.Value = null;
                    _cachedTransferConsultContact.Value = null;
                    break;

                case "TransferConsultContact":
                    _cachedConsultContact.Value = null;
                    _cachedConferenceConsultContact.Value = null;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Maps a property event to its Property descriptor and updates the matching cache as a
        /// side effect. An unrecognised property name yields null, which HandlePropertyEvent turns
        /// into a null result.
        /// </summary>
        protected virtual Property ConvertProperty(CCTEvent propEvent)
        {
            Property retProperty = null;

            switch (propEvent.PropertyName)
            {
                case "Capabilities":
                    retProperty = TermConnProperty.Capabilities;
                    break;

                case "ConsultContact":
                    CacheConsultPropertyValue(propEvent.PropertyName, _cachedConsultContact,
                        propEvent.NewValue);
                    retProperty = TermConnProperty.ConsultContact;
                    break;

                case "ConferenceConsultContact":
                    CacheConsultPropertyValue(propEvent.PropertyName, _cachedConferenceConsultContact,
                        propEvent.NewValue);
                    retProperty = TermConnProperty.ConferenceConsultContact;
                    break;

                case "TransferConsultContact":
                    CacheConsultPropertyValue(propEvent.PropertyName, _cachedTransferConsultContact,
                        propEvent.NewValue);
                    retProperty = TermConnProperty.TransferConsultContact;
                    break;

                // When CacheBooleanPropertyValue returns true, the descriptor carries the new
                // value read from the event; otherwise the generic Muted descriptor is used.
                case "Muted":
                    if (CacheBooleanPropertyValue(propEvent.PropertyName, _cachedMuted, propEvent.NewValue))
                    {
                        retProperty = new MutedTermConnProperty((bool) propEvent.NewValue);
                    }
                    else
                    {
                        retProperty = TermConnProperty.Muted;
                    }

                    break;

                // Follows the same pattern as Muted. When caching succeeds, the raw string is
                // converted to a Reason through Converter.ToReason for the value-bearing
                // descriptor.
                case "ParticipationReason":
                    if (CacheStringPropertyValue(propEvent.PropertyName, _cachedParticipationReason, propEvent.NewValue))
                    {
                        retProperty = new ParticipationReasonTermConnProperty(Converter.ToReason((string) propEvent.NewValue));
                    }
                    else
                    {
                        retProperty = TermConnProperty.ParticipationReason;
                    }

                    break;

                default:
                    break;
            }

            return retProperty;
        }

        /// <summary>
        /// Stores the converted full state first and builds the event from that stored value. The
        /// arguments carry the current, previous and reason parts together with the terminal,
        /// connection, contact and converted capabilities.
        /// </summary>
        internal override CCTEventArgs HandleStateEvent(ProxyObject sender, CCTResourceState newState,
            CCTResourceCapabilities newCaps, CCTResourcePermissions newPerms)
        {
            _cachedState.Value = Converter.ToFullTermConnState(newState);

            return new TermConnStateEventArgs(_terminal, this, _cachedState.Value.CurrState,
                _cachedState.Value.PrevState, _cachedState.Value.StateReason, _connection, _contact,
                this.ConvertCapabilities(newCaps) as ITerminalConnectionCapabilities);
        }

        /// <summary>
        /// The capabilities in the event arguments stay null when the event carries no new
        /// capabilities.
        /// </summary>
        internal override CCTEventArgs HandlePropertyEvent(ProxyObject sender, CCTEvent propEvent)
        {
            TermConnProperty property = ConvertProperty(propEvent) as TermConnProperty;
            if (property != null)
            {
                ITerminalConnectionCapabilities newCaps = null;
                if (propEvent.NewCapabilities != null)
                {
                    newCaps = this.ConvertCapabilities(propEvent.NewCapabilities)
                        as ITerminalConnectionCapabilities;
                }

                return new TermConnPropertyEventArgs(_terminal, this, property, newCaps);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The lock covers only the emptiness check and the read. The remote GetState call runs
        /// outside it, so concurrent readers that find the cache empty can each fetch, and the
        /// later write replaces the earlier one.
        /// </summary>
        private FullState<TerminalConnectionState> FullStateSnapshot
        {
            get
            {
                bool retrieveState = false;
                FullState<TerminalConnectionState> fullState = null;

                lock (_cachedState)
                {
                    retrieveState = _cachedState.IsEmpty;
                    if (!retrieveState)
                    {
                        fullState = _cachedState.Value;
                    }
                }

                if (retrieveState)
                {
                    CCTResourceState retrievedState = Session.GetState(this);
                    fullState = Converter.ToFullTermConnState(retrievedState);
                    _cachedState.Value = fullState;
                }

                return fullState;
            }
        }

        /// <summary>
        /// Handler counts are taken from the terminal. After final cleanup nulls _terminal, the
        /// resulting NullReferenceException is caught and 0 is returned.
        /// </summary>
        internal override int GetEventHandlerCount(string eventType)
        {
            try
            {
                return _terminal.GetEventHandlerCount(eventType);
            }
            catch (NullReferenceException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Empties the consult, muted and participation-reason caches before the base caches. The
        /// state cache and _contactType are left as they are.
        /// </summary>
        protected override void ClearPropertyCache()
        {
            _cachedConsultContact.Clear();
            _cachedConferenceConsultContact.Clear();
            _cachedTransferConsultContact.Clear();
            _cachedMuted.Clear();
            _cachedParticipationReason.Clear();
            base.ClearPropertyCache();
        }

        // Properties
        public override AccessPermissions Permissions
        {
            // While linked, permissions come from the terminal; once _terminal is null, the base
            // value is returned.
            get
            {
                if (_terminal != null)
                {
                    return _terminal.Permissions;
                }
                else
                {
                    return base.Permissions;
                }
            }
        }

        /// <summary>
        /// Returns the same value as GetCapabilities and fetches fresh resource capabilities on
        /// each read.
        /// </summary>
        public ITerminalConnectionCapabilities Capabilities
        {
            get
            {
                return GetCapabilities();
            }
        }

        public ITerminalConnectionCapabilities GetCapabilities()
        {
            return ConvertCapabilities(GetResourceCapabilities()) as ITerminalConnectionCapabilities;
        }

        /// <summary>
        /// Runs only the basic check and returns the stored link without a remote call.
        /// </summary>
        public IConnection Connection
        {
            get
            {
                BasicPropertyGetCheck("Connection");
                return _connection;
            }
        }

        public IContact Contact
        {
            get
            {
                BasicPropertyGetCheck("Contact");
                return _contact;
            }
        }

        /// <summary>
        /// Unlike the other getters, this one performs no property check and still answers from the
        /// copy taken in the constructor.
        /// </summary>
        public override string ContactID
        {
            get
            {
                return _contactID;
            }
        }

        /// <summary>
        /// The first read with an empty state cache triggers a remote GetState through
        /// FullStateSnapshot; later reads use the cache.
        /// </summary>
        public TerminalConnectionState CurrentState
        {
            get
            {
                BasicPropertyGetCheck("CurrentState");
                return FullStateSnapshot.CurrState;
            }
        }

        public TerminalConnectionState PreviousState
        {
            get
            {
                BasicPropertyGetCheck("PreviousState");
                return FullStateSnapshot.PrevState;
            }
        }

        public Reason StateReason
        {
            get
            {
                BasicPropertyGetCheck("StateReason");
                return FullStateSnapshot.StateReason;
            }
        }

        /// <summary>
        /// While the session reports support, the value is read as a cached string and converted to
        /// a Reason. If the server answers MethodDoesNotExist, support is switched off and
        /// StateReason is returned instead. Any other operation failure is rethrown.
        /// </summary>
        public Reason ParticipationReason
        {
            get
            {
                if (_session.TermConnParticipationReasonSupported)
                {
                    try
                    {
                        return Converter.ToReason(GetCachedStringProperty("ParticipationReason",
                            _cachedParticipationReason));
                    }
                    catch (OperationFailureException e)
                    {
                        if (e.Error == Error.MethodDoesNotExist)
                        {
                            // The flag is stored on the shared session, so every terminal
                            // connection of that session skips the remote attempt from then on.
                            _session.TermConnParticipationReasonSupported = false;
                            return FullStateSnapshot.StateReason;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                // This is the path once support is off: a full property check, then the state
                // reason stands in for the participation reason.
                PropertyGetCheck("ParticipationReason");
                return FullStateSnapshot.StateReason;
            }
        }

        public ITerminal Terminal
        {
            get
            {
                BasicPropertyGetCheck("Terminal");
                return _terminal;
            }
        }

        public IContact ConsultContact
        {
            get
            {
                return GetCachedResourceProperty<IContact>("ConsultContact", _cachedConsultContact);
            }
        }

        public IContact TransferConsultContact
        {
            get
            {
                return GetCachedResourceProperty<IContact>("TransferConsultContact", _cachedTransferConsultContact);
            }
        }

        public IContact ConferenceConsultContact
        {
            get
            {
                return GetCachedResourceProperty<IContact>("ConferenceConsultContact", _cachedConferenceConsultContact);
            }
        }

        /// <summary>
        /// Fetched at most once while the result is non-null; a null answer is fetched again on the
        /// next read.
        /// </summary>
        public string ContactType
        {
            get
            {
                if (_contactType == null)
                {
                    _contactType = GetRemoteStringProperty("ContactType");
                }

                return _contactType;
            }
        }

        public bool IsMuted
        {
            get
            {
                return GetCachedBooleanProperty("IsMuted", _cachedMuted);
            }
        }

        // Methods
        public void Answer()
        {
            CallRemoteVoidMethod("Answer");
        }

        /// <summary>
        /// A null argument throws ArgumentNullException and an empty string throws
        /// ArgumentException; the characters of tones are not checked before the remote call.
        /// </summary>
        public void GenerateDTMF(String tones)
        {
            if (tones == null)
            {
                throw new ArgumentNullException("tones");
            }
            else if (tones.Length == 0)
            {
                throw new ArgumentException("At least one digit must be supplied.", "tones");
            }

            CallRemoteVoidMethod("GenerateDTMF", tones);
        }

        public void Hold()
        {
            CallRemoteVoidMethod("Hold");
        }

        public void Unhold()
        {
            CallRemoteVoidMethod("Unhold");
        }

        /// <summary>
        /// The destination is checked locally by CheckAddressStringArgument before the remote call
        /// is made.
        /// </summary>
        public void BlindTransfer(string destAddress)
        {
            CheckAddressStringArgument("BlindTransfer", destAddress, "destAddress", "Destination");

            CallRemoteVoidMethod("BlindTransfer", destAddress);
        }

        /// <summary>
        /// The remote result is cast with "as", so a result that is not an IContact comes back as
        /// null.
        /// </summary>
        public IContact InitiateSupervisedTransfer(string destAddress)
        {
            CheckAddressStringArgument("InitiateSupervisedTransfer", destAddress, "destAddress", "Destination");

            return CallRemoteMethod("InitiateSupervisedTransfer", destAddress) as IContact;
        }

        /// <summary>
        /// Session.CheckContactArgument turns the public contact into its proxy form before it is
        /// sent.
        /// </summary>
        public void CompleteSupervisedTransfer(IContact consultContact)
        {
            ContactProxy consultAsProxy = Session.CheckContactArgument(consultContact, "consultContact");

            CallRemoteVoidMethod("CompleteSupervisedTransfer", consultAsProxy);
        }

        /// <summary>
        /// This overload sends no consult contact at all.
        /// </summary>
        public void CompleteSupervisedTransfer()
        {
            CallRemoteVoidMethod("CompleteSupervisedTransfer");
        }

        /// <summary>
        /// Checks the destination the same way as InitiateSupervisedTransfer and returns the remote
        /// result as an IContact, or null.
        /// </summary>
        public IContact InitiateConference(string destAddress)
        {
            CheckAddressStringArgument("InitiateConference", destAddress, "destAddress", "Destination");

            return CallRemoteMethod("InitiateConference", destAddress) as IContact;
        }

        /// <summary>
        /// Validates and converts the consult contact through the session in the same way as
        /// CompleteSupervisedTransfer.
        /// </summary>
        public void CompleteConference(IContact consultContact)
        {
            ContactProxy consultAsProxy = Session.CheckContactArgument(consultContact, "consultContact");

            CallRemoteVoidMethod("CompleteConference", consultAsProxy);
        }

        public void CompleteConference()
        {
            CallRemoteVoidMethod("CompleteConference");
        }

        /// <summary>
        /// Like the other address-based operations, this checks destAddress locally first and casts
        /// the remote result to IContact.
        /// </summary>
        public IContact Consult(string destAddress)
        {
            CheckAddressStringArgument("Consult", destAddress, "destAddress", "Destination");

            return CallRemoteMethod("Consult", destAddress) as IContact;
        }

        public void Mute()
        {
            CallRemoteVoidMethod("Mute");
        }

        public void Unmute()
        {
            CallRemoteVoidMethod("Unmute");
        }

        /// <summary>
        /// Example: passing this same proxy throws the first InvalidPartyException. Passing a proxy
        /// whose Terminal is a different object throws the second. Only after both checks does the
        /// remote call run. The Terminal reads run BasicPropertyGetCheck on both proxies.
        /// </summary>
        public IContact JoinConference(ITerminalConnection otherTermConn)
        {
            TermConnProxy otherTermConnAsProxy = Session.CheckTermConnArgument(otherTermConn, "otherTermConn");

            if (otherTermConnAsProxy == this)
            {
                throw new InvalidPartyException(otherTermConnAsProxy, "JoinConference", "The \"otherTermConn\""
                    + " argument cannot be the same as the terminal connection on which"
                    + " \"Join\" was invoked.");
            }

            if (otherTermConnAsProxy.Terminal != this.Terminal)
            {
                throw new InvalidPartyException(otherTermConnAsProxy, "JoinConference", "The \"otherTermConn\""
                    + " argument does not share a common terminal with the terminal connection"
                    + " on which \"Join\" was invoked.");
            }

            return CallRemoteMethod("JoinConference", otherTermConnAsProxy) as IContact;
        }


    }

    /// <summary>
    /// Adds an activity code, an emergency request and the ForcedAnswer signal to the terminal
    /// connection, and supplies agent-specific capabilities.
    /// </summary>
    internal class AgentTermConnProxy : TermConnProxy, IAgentTerminalConnection
    {
        /// <summary>
        /// Holds the activity code, filled from ActivityCode events and by the property getter and
        /// setter, and emptied by ClearPropertyCache.
        /// </summary>
        PropertyCache<string> _cachedActivityCode = new PropertyCache<string>();

        internal AgentTermConnProxy(SessionProxy session, CCTResourceDescription resDesc,
            AgentTerminalProxy terminal, ConnectionProxy connection)
            : base(session, resDesc, terminal, connection)
        {
        }

        /// <summary>
        /// Returns the agent capability proxy, which the base class then casts to
        /// ITerminalConnectionCapabilities.
        /// </summary>
        protected override ICapabilities ConvertCapabilities(CCTResourceCapabilities caps)
        {
            return new AgentTermConnCapabilitiesProxy(caps);
        }

        /// <summary>
        /// ActivityCode is handled here, and every other name goes to the base mapping. A NewValue
        /// that is not a string is cached and reported as null.
        /// </summary>
        protected override Property ConvertProperty(CCTEvent propEvent)
        {
            Property retProperty = null;

            switch (propEvent.PropertyName)
            {
                case "ActivityCode":
                    String actCode = propEvent.NewValue as String;
                    _cachedActivityCode.Value = actCode;
                    retProperty = new ActivityCodeAgentTermConnProperty(actCode);
                    break;

                default:
                    retProperty = base.ConvertProperty(propEvent);
                    break;
            }

            return retProperty;

        }

        /// <summary>
        /// Terminal can be cast to IAgentTerminal because the constructor only accepts an
        /// AgentTerminalProxy. Signals other than ForcedAnswer are passed to the base handler.
        /// </summary>
        internal override CCTEventArgs HandleSignalEvent(ProxyObject sender, string signalEvent)
        {
            if (signalEvent == "ForcedAnswer")
            {
                return new ForcedAnswerEventArgs((IAgentTerminal) Terminal, this, Connection, Contact);
            }
            else
            {
                return base.HandleSignalEvent(sender, signalEvent);
            }

        }

        /// <summary>
        /// Empties the activity-code cache before the base class empties its own caches.
        /// </summary>
        protected override void ClearPropertyCache()
        {
            _cachedActivityCode.Clear();
            base.ClearPropertyCache();
        }

        public void Emergency()
        {
            CallRemoteVoidMethod("Emergency");
        }

        /// <summary>
        /// Both the getter and the setter go through the cached-string helpers under the property
        /// name ActivityCode, the same name that ConvertProperty caches on.
        /// </summary>
        public String ActivityCode
        {
            get
            {
                return GetCachedStringProperty("ActivityCode", _cachedActivityCode);
            }

            set
            {
                SetCachedStringProperty("ActivityCode", _cachedActivityCode, value);
            }
        }

    }

    /// <summary>
    /// Wraps terminal capabilities; each property is true only when the flag with the given name is
    /// set in _caps.
    /// </summary>
    internal class TerminalCapabilitiesProxy : CapabilitiesProxy, ITerminalCapabilities
    {
        public TerminalCapabilitiesProxy(CCTResourceCapabilities caps)
            : base(caps)
        {
        }

        public bool CanOriginate
        {
            get
            {
                return _caps.IsSet("Originate");
            }
        }

        public bool CanTransfer
        {
            get
            {
                return _caps.IsSet("Transfer");
            }
        }

        public bool CanConference
        {
            get
            {
                return _caps.IsSet("Conference");
            }
        }

        public bool CanConsult
        {
            get
            {
                return _caps.IsSet("Consult");
            }
        }

        public bool CanDoNotDisturb
        {
            get
            {
                return _caps.IsSet("DoNotDisturb");
            }
        }

        public bool CanForward
        {
            get
            {
                return _caps.IsSet("Forward");
            }
        }

        public bool CanPickup
        {
            get
            {
                return _caps.IsSet("Pickup");
            }
        }

        public bool CanPickupFromGroup
        {
            get
            {
                return _caps.IsSet("PickupFromGroup");
            }
        }

        public bool CanBargeIn
        {
            get
            {
                return _caps.IsSet("BargeIn");
            }
        }

        public bool CanObserve
        {
            get
            {
                return _caps.IsSet("Observe");
            }
        }

        public bool CanWhisper
        {
            get
            {
                return _caps.IsSet("Whisper");
            }
        }

        /// <summary>
        /// The flag name puts NonSkillset first, the reverse of the property name's word order.
        /// </summary>
        public bool CanBargeInNonSkillset
        {
            get
            {
                return _caps.IsSet("NonSkillsetBargeIn");
            }
        }

        /// <summary>
        /// Like CanBargeInNonSkillset, this tests a NonSkillset-prefixed flag, here named
        /// NonSkillsetObserve.
        /// </summary>
        public bool CanObserveNonSkillset
        {
            get
            {
                return _caps.IsSet("NonSkillsetObserve");
            }
        }
    }

    /// <summary>
    /// Adds agent-session flags to the terminal capabilities, answering each one from a named flag
    /// in the same _caps.
    /// </summary>
    internal class AgentTerminalCapabilitiesProxy : TerminalCapabilitiesProxy, IAgentTerminalCapabilities
    {
        public AgentTerminalCapabilitiesProxy(CCTResourceCapabilities caps)
            : base(caps)
        {
        }

        public bool CanLogin
        {
            get
            {
                return _caps.IsSet("Login");
            }
        }

        public bool CanLogout
        {
            get
            {
                return _caps.IsSet("Logout");
            }
        }

        public bool CanSetReadyStatus
        {
            get
            {
                return _caps.IsSet("SetReadyStatus");
            }
        }

        public bool CanGetReadyStatus
        {
            get
            {
                return _caps.IsSet("GetReadyStatus");
            }
        }

        public bool CanSetNotReadyReason
        {
            get
            {
                return _caps.IsSet("SetNotReadyReason");
            }
        }

        public bool CanGetNotReadyReason
        {
            get
            {
                return _caps.IsSet("GetNotReadyReason");
            }
        }

        public bool CanCallSupervisor
        {
            get
            {
                return _caps.IsSet("CallSupervisor");
            }
        }

        /// <summary>
        /// Tests the ForcedAnswer flag, which shares its name with the signal handled by
        /// AgentTermConnProxy.HandleSignalEvent.
        /// </summary>
        public bool CanForcedAnswer
        {
            get
            {
                return _caps.IsSet("ForcedAnswer");
            }
        }


    }

}
