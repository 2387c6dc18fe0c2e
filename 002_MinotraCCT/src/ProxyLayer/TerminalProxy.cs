using System;
using System.Collections.Generic;
using System.ServiceModel;

using Minotra.CCT;
using Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer
{
	#region TerminalProxy
	/// <summary>
	/// Client-side proxy for a terminal resource; it caches state and properties locally and
	/// refreshes those caches from server events.
	/// </summary>
	internal class TerminalProxy : ResourceProxy, ITerminal
	{
		private bool _addressesQueried = false;
		private bool _termconnsQueried = false;

		private List<IAddress> _relatedAddresses = new List<IAddress>();
		private List<ITerminalConnection> _terminalConnections = new List<ITerminalConnection>();

		private PropertyCache<FullState<ResourceState>> _cachedState = new PropertyCache<FullState<ResourceState>>();
		private PropertyCache<string> _cachedReasonMessage = new PropertyCache<string>();
		private PropertyCache<bool> _cachedDoNotDisturb = new PropertyCache<bool>();
		private PropertyCache<bool> _cachedIsForwarded = new PropertyCache<bool>();
		private PropertyCache<CCTResourceCapabilities> _cachedCapabilities = new PropertyCache<CCTResourceCapabilities>();
		private PropertyCache<string> _cachedDefaultContactType = new PropertyCache<string>();
		private PropertyCache<string[]> _cachedContactTypes = new PropertyCache<string[]>();


		/// <summary>
		/// Constructor
		/// </summary>
		internal TerminalProxy(SessionProxy session, CCTResourceDescription resDesc)
		 : base(session, resDesc)
		{
		}

		/// <summary>
		/// Converts the CCTResourceCapabilities value object into the appropriate external ICapabilities object.
		/// </summary>
		protected virtual ICapabilities ConvertCapabilities(CCTResourceCapabilities caps)
		{
			return new TerminalCapabilitiesProxy(caps);
		}

		internal override CCTEventArgs HandleStateEvent(ProxyObject sender, CCTResourceState newState, CCTResourceCapabilities newCaps, CCTResourcePermissions newPerms)
		{
			base.HandleStateEvent(sender, newState, newCaps, newPerms);

			_cachedReasonMessage.Clear();

			FullState<ResourceState> newFullState = Converter.ToFullResourceState(newState);

			// An Unknown state is logged but not cached, so the last good cached state stays in
			// place.
			if (newFullState.CurrState == ResourceState.Unknown)
			{
				LogWarning("Unrecognized terminal state received in state change message: {0}", newState.CurrentState);
			}
			else if (newFullState.CurrState != newFullState.PrevState)
			{
				_cachedState.Value = newFullState;
			}

			// Forces the next TerminalConnections get to query the server again after any state
			// change.
			_termconnsQueried = false;

			// This must run before the capabilities are stored below, because it also clears
			// _cachedCapabilities and would wipe the fresh value.
			ClearPropertyCache();

			ITerminalCapabilities newTermCaps = null;
			// Capabilities are cached and reported only while InService with a non-null set; in
			// any other state they stay cleared and the event carries null capabilities.
			if ((newFullState.CurrState == ResourceState.InService) && (newCaps != null))
			{
				_cachedCapabilities.Value = newCaps;

				newTermCaps = ConvertCapabilities(newCaps) as ITerminalCapabilities;
			}

			// No event object is built until the session has acquired its resources, so state
			// changes seen earlier are applied to the caches only.
			if (Session.ResourcesAcquired)
			{
				return new TerminalStateEventArgs(this, newFullState.CurrState, newFullState.PrevState, newFullState.StateReason, newTermCaps, (AccessPermissions)newPerms);
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// The cache is read under its lock but the server is queried outside it, so two callers
		/// that both see an empty cache may each query and store a value.
		/// </summary>
		private FullState<ResourceState> FullStateSnapshot
		{
			get
			{
				bool cacheEmpty;
				FullState<ResourceState> fullState = null;
				lock (_cachedState)
				{
					cacheEmpty = _cachedState.IsEmpty;
					if (!cacheEmpty)
					{
						fullState = _cachedState.Value;
					}
				}

				if (cacheEmpty)
				{
					CCTResourceState currState = Session.GetState(this);
					fullState = Converter.ToFullResourceState(currState);
					_cachedState.Value = fullState;
				}
				return fullState;
			}
		}

		/// <summary>
		/// Special processing needed when clearing the property cache (i.e. due to a state change)
		/// </summary>
		protected override void ClearPropertyCache()
		{
			_cachedDoNotDisturb.Clear();
			_cachedIsForwarded.Clear();
			_cachedCapabilities.Clear();
			base.ClearPropertyCache();
		}

		/// <summary>
		/// Converts the incoming DataObject to the appropriate generic Property instance.
		/// </summary>
		/// <param name="propEvent"></param>
		/// <returns></returns>
		protected virtual Property ConvertProperty(CCTEvent propEvent)
		{
			Property newProp = null;
			switch (propEvent.PropertyName)
			{
				case "TerminalAddressAssociation":
					ClearRelatedAddresses();	// we don't know which one is being disassociated, so we clear them all
					newProp = TerminalProperty.TerminalAddressAssociation;
					break;
				case "DoNotDisturb":
					// Only when the value was cached does the event carry the typed new value;
					// otherwise a plain DoNotDisturb property is raised and NewValue is never cast
					// to bool.
					if (CacheBooleanPropertyValue(propEvent.PropertyName, _cachedDoNotDisturb, propEvent.NewValue))
					{
						newProp = new DoNotDisturbTerminalProperty((bool)propEvent.NewValue);
					}
					else
					{
						newProp = TerminalProperty.DoNotDisturb;
					}
					break;
				case "Forwarding":
					CacheBooleanPropertyValue(propEvent.PropertyName, _cachedIsForwarded, propEvent.NewValue);

					newProp = TerminalProperty.Forwarding;
					break;
				case "ContactTypes":
					// The event's NewValue is cached as the default contact type, and the contact
					// type list is dropped so the next ContactTypes get fetches it from the
					// server.
					CacheStringPropertyValue(propEvent.PropertyName, _cachedDefaultContactType, propEvent.NewValue);

					_cachedContactTypes.Clear();
					newProp = TerminalProperty.ContactTypes;
					break;
				case "Name":
					newProp = TerminalProperty.Name;
					// Description.Name changes only when the new value is a string; the event is
					// raised either way.
					if (propEvent.NewValue is string)
					{
						Description.Name = propEvent.NewValue as string;
					}
					break;
				case "Capabilities":
					newProp = TerminalProperty.Capabilities;
					break;
			}
			return newProp;
		}

		internal override CCTEventArgs HandlePropertyEvent(ProxyObject sender, CCTEvent propEvent)
		{
			// Anything ConvertProperty returns that is not a TerminalProperty, including null for
			// an unrecognised name, results in no event.
			Property newProp = ConvertProperty(propEvent) as TerminalProperty;
			if (newProp != null)
			{
				ITerminalCapabilities newTermCaps = null;
				if (propEvent.NewCapabilities != null)
				{
					// Capabilities carried by a property event replace the cached set whatever the
					// property is.
					_cachedCapabilities.Value = propEvent.NewCapabilities;
					newTermCaps = ConvertCapabilities(propEvent.NewCapabilities) as ITerminalCapabilities;
				}
				return new TerminalPropertyEventArgs(this, (TerminalProperty)newProp, newTermCaps);

			}
			else
			{
				return null;
			}
		}

		internal void AddRelatedAddress(AddressProxy address)
		{
			lock (_relatedAddresses)
			{
				// Adding an address that is already present has no effect, as does removing one
				// that is absent.
				if (!_relatedAddresses.Contains(address))
				{
					_relatedAddresses.Add(address);
				}
			}

			// Any change to the related addresses drops cached capabilities so the next
			// GetCapabilities fetches them again.
			_cachedCapabilities.Clear();
		}

		internal void RemoveRelatedAddress(AddressProxy address)
		{
			lock (_relatedAddresses)
			{
				if (_relatedAddresses.Contains(address))
				{
					_relatedAddresses.Remove(address);
				}
			}

			_cachedCapabilities.Clear();
		}

		internal void ClearRelatedAddresses()
		{
			lock (_relatedAddresses)
			{
				_relatedAddresses.Clear();
				_addressesQueried = false;		// so next call to RelatedAddresses results in server query
				_termconnsQueried = false;		// so that the TCs are updated after the AddressTerminalAssociation removal
			}

			_cachedCapabilities.Clear();
		}

		internal void AddTerminalConnection(TermConnProxy termconn)
		{
			// After disposal, additions and removals are ignored.
			if (!IsDisposed)
			{
				lock (_terminalConnections)
				{
					// One nailed-up registration is made per added connection; the matching
					// removal happens only when the last connection goes.
					AddNailedUpEvent("TermConnStateChanged");
					_terminalConnections.Add(termconn);
				}
			}
		}

		internal void RemoveTerminalConnection(TermConnProxy termconn)
		{
			if (!IsDisposed)
			{
				// count the number of remaining TCs
				int count;
				lock (_terminalConnections)
				{
					_terminalConnections.Remove(termconn);
					count = _terminalConnections.Count;
				}

				// The count was taken inside the lock, and the event is released only when no
				// terminal connections remain.
				if (count == 0)
				{
					RemoveNailedUpEvent("TermConnStateChanged");
				}
			}
		}

		/// <summary>
		/// Same caching as FullStateSnapshot, but without the BasicPropertyGetCheck that
		/// StateReason performs.
		/// </summary>
		public ResourceState State
		{
			get
			{
				bool cacheEmpty;
				FullState<ResourceState> fullState = null;
				lock (_cachedState)
				{
					cacheEmpty = _cachedState.IsEmpty;
					if (!cacheEmpty)
					{
						fullState = _cachedState.Value;
					}
				}

				if (cacheEmpty)
				{
					CCTResourceState currState = Session.GetState(this);
					fullState = Converter.ToFullResourceState(currState);
					_cachedState.Value = fullState;
				}
				return fullState.CurrState;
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

		public string StateReasonMessage
		{
			get
			{
				try
				{
					return GetCachedStringProperty("StateReasonMessage", _cachedReasonMessage);
				}
				catch (OperationFailureException exc)
				{
					// If the server does not implement StateReasonMessage, an empty string is
					// returned; every other failure is rethrown.
					if (exc.Error == Error.MethodDoesNotExist)
					{
						return string.Empty;
					}
					else
					{
						throw;
					}
				}
			}
		}

		public ITerminalCapabilities Capabilities
		{
			get
			{
				return GetCapabilities();
			}
		}

		public ITerminalCapabilities GetCapabilities()
		{
			return ConvertCapabilities(GetCachedCapabilities(_cachedCapabilities)) as ITerminalCapabilities;
		}

		private bool AddressesQueried
		{
			get
			{
				lock (_relatedAddresses)
				{
					return _addressesQueried;
				}
			}
		}

		public IAddress[] RelatedAddresses
		{
			get
			{
				BasicPropertyGetCheck("RelatedAddresses");

				List<AddressProxy> queriedAddresses = null;
				List<AddressProxy> removedAddresses = null;
				if ((!AddressesQueried) && (!IsDisposed))
				{
					try
					{
						// send method call and perspective
						List<CCTResourceDescription> resDescs = GetRelatedResources("Address");

						// we've established our initial relationship, so just update it after this
						queriedAddresses = new List<AddressProxy>();
						foreach (CCTResourceDescription resDesc in resDescs)
						{
							// creates and caches the proxy, so does the actual resource association
							queriedAddresses.Add(Session.CreateResource(resDesc) as AddressProxy);
						}
					}
					catch (OperationFailureException exc)
					{
						// A lost server connection is swallowed so the getter still returns the
						// locally known addresses; queriedAddresses stays null and the cached list
						// is left untouched.
						if (exc.Error != Error.ServerCommunicationFailure)
						{
							throw;
						}
					}
				}

				// lock collection for reading
				IAddress[] termAddresses = null;
				lock (_relatedAddresses)
				{
					// only update cached object if communication with server succeeded
					// (otherwise the list is either empty or out of date)
					if (queriedAddresses != null)
					{
						// add any addresses we found (none will be added if they already exist)
						foreach (AddressProxy address in queriedAddresses)
						{
							// AddRelatedAddress takes the same lock again; this works because
							// Monitor locks are reentrant for the owning thread.
							AddRelatedAddress(address);
						}

						// assume RelatedAddresses has been queried
						if (_relatedAddresses.Count > 0)
						{
							_addressesQueried = true;
						}

						// any removed addresses will be for failover or resource reacquisition
						removedAddresses = new List<AddressProxy>();
						// Removal is collected first and applied afterwards because removing from
						// a List<T> inside its own foreach throws InvalidOperationException.
						foreach (AddressProxy address in _relatedAddresses)
						{
							if (!queriedAddresses.Contains(address))
							{
								removedAddresses.Add(address);
							}
						}

						// do removal after iteration is finished
						foreach (AddressProxy address in removedAddresses)
						{
							RemoveRelatedAddress(address);
						}
					}

					termAddresses = _relatedAddresses.ToArray();
				}

				// The reverse links on the address proxies are made outside the _relatedAddresses
				// lock, so no other proxy's lock is taken while this one is held.
				if (queriedAddresses != null)
				{
					foreach (AddressProxy address in queriedAddresses)
					{
						address.AddRelatedTerminal(this);
					}
				}

				if (removedAddresses != null)
				{
					foreach (AddressProxy address in removedAddresses)
					{
						address.RemoveRelatedTerminal(this);
					}
				}

				if (termAddresses == null)
				{
					termAddresses = new IAddress[0];
				}
				ClientCallTrace("RelatedAddresses.get - Result: {0} addresses", termAddresses.Length);

				return termAddresses;
			}
		}

		/// <summary>
		/// Gets and sets the terminal's DND state
		/// </summary>
		public bool DoNotDisturb
		{
			get
			{
				return GetCachedBooleanProperty("DoNotDisturb", _cachedDoNotDisturb);
			}
			set
			{
				SetCachedBooleanProperty("DoNotDisturb", _cachedDoNotDisturb, value);
			}
		}

		/// <summary>
		/// Gets and sets the terminal's forwarding instructions
		/// </summary>
		public Forwarding[] ForwardingInstructions
		{
			get
			{
				return Converter.ToForwardingArray(GetRemoteArrayProperty("ForwardingInstructions"));
			}
			set
			{
				PropertySetCheck("ForwardingInstructions", value);
				// so that the IsForwarded standard property will be up to date
				lock (_cachedIsForwarded)
				{
					// IsForwarded is cleared before the new instructions are sent so its next read
					// reflects the change.
					_cachedIsForwarded.Clear();
				}
				var cctFwdingInstr = Converter.ToCCTForwardingInstructionArray(value);
				Session.SetPropertyValue(this, "ForwardingInstructions", cctFwdingInstr);
			}
		}

		/// <summary>
		/// Gets whether the terminal is currently forwarded.
		/// </summary>
		public bool IsForwarded
		{
			get
			{
				return GetCachedBooleanProperty("IsForwarded", _cachedIsForwarded);
			}
		}

		public ITerminalConnection[] TerminalConnections
		{
			get
			{
				PropertyGetCheck("TerminalConnections");
				// The server is queried again when the event-driven list may be stale, or always
				// when this terminal is not controllable and so receives no updates.
				if ((!_termconnsQueried) || (!IsControllable))
				{
					// only requery the terminal connections if the event update was lost
					// or on demand if we aren't controlling
					List<CCTResourceDescription> resdescs = GetRelatedResources("TermConn");
					lock (_terminalConnections)
					{
						// The list is emptied before the query results arrive, so connections no
						// longer reported by the server drop out.
						_terminalConnections.Clear();
					}

					foreach (CCTResourceDescription resdesc in resdescs)
					{
						// will cause termconn proxies to be established in the terminal
						ITerminalConnection termconn = Session.CreateResource(resdesc) as ITerminalConnection;
						lock (_terminalConnections)
						{
							// Session.CreateResource may already have added this connection
							// through AddTerminalConnection, so the Contains check keeps the list
							// free of duplicates.
							if (!_terminalConnections.Contains(termconn))
							{
								_terminalConnections.Add(termconn);
							}
						}
					}
					_termconnsQueried = true;
				}

				lock (_terminalConnections)
				{
					ClientCallTrace("TerminalConnections.get - {0} terminal connections", _terminalConnections.Count);
			
					return _terminalConnections.ToArray();
				}
			}
		}

		/// <summary>
		/// Gets the contact types supported by this terminal.
		/// </summary>
		public string[] ContactTypes
		{
			get
			{
				bool cacheUpdateRequired;
				string[] ctypes;
				lock (_cachedContactTypes)
				{
					cacheUpdateRequired = _cachedContactTypes.IsEmpty;
					ctypes = _cachedContactTypes.Value;
				}

				// The cache is read under its lock and the remote fetch happens outside it; the
				// remote value must be a List<string> or the cast throws.
				if (cacheUpdateRequired)
				{
					// Update the global terminal representation to reflect the current terminal state
					List<string> ctypelist = (List<string>)GetRemoteProperty("ContactTypes");

					// Convert from List<string> to string[]
					ctypes = ctypelist.ToArray();

					// update cached value
					_cachedContactTypes.Value = ctypes;
				}

				return ctypes;
			}
		}

		/// <summary>
		/// Gets the default contact type for this terminal.
		/// </summary>
		public string DefaultContactType
		{
			get
			{
				return GetCachedStringProperty("DefaultContactType", _cachedDefaultContactType);
			}
		}

		/// <summary>
		/// Contains the contact associated with a terminal connection state change event on the terminal
		/// </summary>
		/// <remarks>
		/// Currently used for shared addresses on which a contact is ringing to pass the Contact
		/// with its state change event for the ringing connection. Also should be raised to
		/// keep the ringing connections (and their contacts) up to date.
		/// </remarks>
		public event TermConnStateEventHandler TermConnStateChanged
		{
			add
			{
				// Only the delegate's Target object is handed on; the method it points to is not.
				AddEventHandler("TermConnStateChanged", value.Target);
			}

			remove
			{
				RemoveEventHandler("TermConnStateChanged", value.Target);
			}
		}

		/// <summary>
		/// Contains a human-readable change reason for a terminal property change event
		/// </summary>
		public event TerminalPropertyEventHandler PropertyChanged
		{
			add
			{
				AddEventHandler(_propertyChangedEventName, value.Target);
			}

			remove
			{
				RemoveEventHandler(_propertyChangedEventName, value.Target);
			}
		}

		/// <summary>
		/// Contains the contact associated with a terminal connection property change event on the terminal
		/// </summary>
		public event TermConnPropertyEventHandler TermConnPropertyChanged
		{
			add
			{
				AddEventHandler("TermConnPropertyChanged", value.Target);
			}

			remove
			{
				RemoveEventHandler("TermConnPropertyChanged", value.Target);
			}
		}

		/// <summary>
		/// Originates a contact from this terminal.
		/// </summary>
		/// <param name="origAddress">The address used to originate the contact.</param>
		/// <param name="destAddress">The destination address for the contact.</param>
		/// <returns>An IContact instance for the originated contact.</returns>
		public IContact Originate(IAddress origAddress, string destAddress)
		{
			CheckAddressStringArgument("Originate", destAddress, "destAddress", "Destination");

			AddressProxy origAddrProxy = Session.CheckAddressArgument(origAddress, "origAddress");

			return CallRemoteMethod("Originate", new object[] { origAddrProxy, destAddress }) as IContact;
		}

		/// <summary>
		/// Originates a contact from a terminal.
		/// </summary>
		/// <param name="origAddress">The address used to originate the contact.</param>
		/// <param name="destAddress">The destination address for the contact.</param>
		/// <param name="contactType">The type of contact to originate (i.e., Minotra.CCT.Contact.ContactType.OutboundPreview).</param>
		/// <returns>The newly created and located contact.</returns>
		public IContact Originate(IAddress origAddress, string destAddress, string contactType)
		{
			CheckAddressStringArgument("Originate", destAddress, "destAddress", "Destination");

			AddressProxy origAddrProxy = Session.CheckAddressArgument(origAddress, "origAddress");

			// A null contactType sends the two-argument call, the same request as the other
			// Originate overload.
			if (contactType == null)
			{
				return CallRemoteMethod("Originate", new object[] { origAddrProxy, destAddress }) as IContact;
			}
			else
			{
				return CallRemoteMethod("Originate", new object[] { origAddrProxy, destAddress, contactType }) as IContact;
			}
		}

		/// <summary>
		/// Specify a particular terminal connection to pickup from
		/// </summary>
		public ITerminalConnection Pickup(ITerminalConnection origTermConn, IAddress destAddress)
		{
			TermConnProxy origTermConnProxy = Session.CheckTermConnArgument(origTermConn, "origTermConn");
			AddressProxy destAddrProxy = Session.CheckAddressArgument(destAddress, "destAddress");

			return CallRemoteMethod("Pickup", new object[] { origTermConnProxy, destAddrProxy }) as ITerminalConnection;
		}

		/// <summary>
		/// Pickup a remote ringing terminal connection for a specified line/dn
		/// </summary>
		public ITerminalConnection Pickup(IAddress origAddress, IAddress destAddress)
		{
			AddressProxy origAddrProxy = Session.CheckAddressArgument(origAddress, "origAddress");
			AddressProxy destAddrProxy = Session.CheckAddressArgument(destAddress, "destAddress");

			return CallRemoteMethod("Pickup", new object[] { origAddrProxy, destAddrProxy }) as ITerminalConnection;
		}

		/// <summary>
		/// Returns a terminal connection representing a ringing or notify
		/// state contact at the specfied pickup call group Directory Number.
		/// Use to specify both the group of calls and the number of calls
		/// to be picked up from the group
		/// </summary>
		public ITerminalConnection PickupFromGroup(string pickupGroup, IAddress destAddress)
		{
			// A null group is rejected here; PickupFromGroup(IAddress) is the overload that sends
			// no group.
			if (pickupGroup == null)
			{
				throw new ArgumentNullException("pickupGroup");
			}
			AddressProxy destAddrProxy = Session.CheckAddressArgument(destAddress, "destAddress");

			return CallRemoteMethod("PickupFromGroup", new object[] { pickupGroup, destAddrProxy }) as ITerminalConnection;
		}

		public ITerminalConnection PickupFromGroup(IAddress destAddress)
		{
			AddressProxy destAddrProxy = Session.CheckAddressArgument(destAddress, "destAddress");

			return CallRemoteMethod("PickupFromGroup", new object[] { destAddrProxy }) as ITerminalConnection;
		}

	}
	#endregion TerminalProxy


	#region AgentTerminalProxy
	/// <summary>
	/// Agent terminal proxy that adds a cached ready status on top of the terminal caches.
	/// </summary>
	internal class AgentTerminalProxy : TerminalProxy, IAgentTerminal, ITerminal
	{
		private PropertyCache<CCTReadyStatus> _cachedReadyStatus = new PropertyCache<CCTReadyStatus>();

		internal AgentTerminalProxy(SessionProxy session, CCTResourceDescription resDesc)
		 : base(session, resDesc)
		{
		}

		/// <summary>
		/// Converts the CCTResourceCapabilities value object into the appropriate external ICapabilities object.
		/// </summary>
		protected override ICapabilities ConvertCapabilities(CCTResourceCapabilities caps)
		{
			return new AgentTerminalCapabilitiesProxy(caps);
		}

		protected override Property ConvertProperty(CCTEvent propEvent)
		{
			Property newProp = null;
			switch (propEvent.PropertyName)
			{
				case "AgentLoggedIn":
					newProp = AgentTerminalProperty.AgentLoggedIn;
					break;
				case "AgentLoggedOut":
					newProp = AgentTerminalProperty.AgentLoggedOut;
					break;
				case "ReadyStatus":
					CCTReadyStatus readyStatus = propEvent.NewValue as CCTReadyStatus;
					if (readyStatus != null)
					{
						// The ready status is stored only when property caching is enabled; the
						// event carries the new values in either case.
						if (DoPropertyCaching)
						{
							_cachedReadyStatus.Value = readyStatus;
						}
						newProp = new ReadyStatusAgentTerminalProperty(readyStatus.Ready, readyStatus.ReasonCode);
					}
					else
					{
						newProp = AgentTerminalProperty.ReadyStatus;
					}
					break;
				// Names not specific to agent terminals fall through to the terminal conversion.
				default:
					newProp = base.ConvertProperty(propEvent);
					break;
			}
			return newProp;
		}

		protected override void ClearPropertyCache()
		{
			_cachedReadyStatus.Clear();
			base.ClearPropertyCache();
		}

		public bool IsReady
		{
			get
			{
				if (DoPropertyCaching)
				{
					bool readyStatusEmpty;
					bool isReady = false;
					lock (_cachedReadyStatus)
					{
						readyStatusEmpty = _cachedReadyStatus.IsEmpty;
						if (!readyStatusEmpty)
						{
							isReady = _cachedReadyStatus.Value.Ready;
						}
					}
					// On a cache miss the full ReadyStatus is fetched and cached, so both IsReady
					// and NotReadyReasonCode are served from it afterwards.
					if (readyStatusEmpty)
					{
						CCTReadyStatus rstatus = (CCTReadyStatus)GetRemoteProperty("ReadyStatus");
						_cachedReadyStatus.Value = rstatus;
						return rstatus.Ready;
					}
					else
					{
						// The permission check runs only on a cache hit, where no remote call
						// would perform it.
						PropertyGetCheck("IsReady");
						return isReady;
					}
				}
				else
				{
					return GetRemoteBooleanProperty("IsReady");
				}
			}
			set
			{
				// The cache is cleared before the remote set so a ReadyStatus event arriving
				// during the call is not overwritten below.
				_cachedReadyStatus.Clear();
				SetRemoteProperty("IsReady", value);
				// set it only if it isn't already in the cache
				if (DoPropertyCaching)
				{
					lock (_cachedReadyStatus)
					{
						// The locally built status is stored only if no event has filled the cache
						// in the meantime.
						if (_cachedReadyStatus.IsEmpty)
						{
							_cachedReadyStatus.Value = new CCTReadyStatus(value, null);
						}
					}
				}
			}
		}

		/// <summary>
		/// Gets and sets the agent's Not Ready reason code
		/// </summary>
		public string NotReadyReasonCode
		{
			get
			{
				if (DoPropertyCaching)
				{
					bool readyStatusEmpty;
					string ncode = null;
					lock (_cachedReadyStatus)
					{
						readyStatusEmpty = _cachedReadyStatus.IsEmpty;
						if (!readyStatusEmpty)
						{
							ncode = _cachedReadyStatus.Value.ReasonCode;
						}
					}
					if (readyStatusEmpty)
					{
						CCTReadyStatus rstatus = (CCTReadyStatus)GetRemoteProperty("ReadyStatus");
						_cachedReadyStatus.Value = rstatus;
						return rstatus.ReasonCode;
					}
					else
					{
						PropertyGetCheck("NotReadyReasonCode");
						return ncode;
					}
				}
				else
				{
					return GetRemoteStringProperty("NotReadyReasonCode");
				}
			}
			set
			{
				_cachedReadyStatus.Clear();
				SetRemoteProperty("NotReadyReasonCode", value);
				// set it only if it isn't already in the cache
				if (DoPropertyCaching)
				{
					lock (_cachedReadyStatus)
					{
						if (_cachedReadyStatus.IsEmpty)
						{
							// A null reason code is treated as ready; any non-null code is cached
							// as not ready with that code.
							bool ready = (value == null);
							_cachedReadyStatus.Value = new CCTReadyStatus(ready, value);
						}
					}
				}
			}
		}

		/// <summary>
		/// Gets the userid used by the agent to log in to the agent terminal.
		/// </summary>
		public string LoginID
		{
			get
			{
				return GetRemoteStringProperty("LoginID");
			}
		}

		public event ForcedAnswerEventHandler ForcedAnswer
		{
			add
			{
				AddEventHandler("ForcedAnswer", value.Target);
			}

			remove
			{
				RemoveEventHandler("ForcedAnswer", value.Target);
			}
		}

		/// <summary>
		/// Login with loginID but no password
		/// </summary>
		public void Login(string loginID)
		{
			CheckStringArgument(loginID, "loginID");
			CallRemoteMethod("Login", new object[] { loginID });
		}

		public void Login(string loginID, AgentState initialState)
		{
			CheckStringArgument(loginID, "loginID");
			// The initial agent state is sent as its integer value.
			CallRemoteMethod("Login", new object[] { loginID, (int)initialState });
		}

		/// <summary>
		/// Login with loginID and password
		/// </summary>
		public void Login(string loginID, string password)
		{
			CheckStringArgument(loginID, "loginID");
			CallRemoteMethod("Login", new object[] { loginID, password });
		}

		public void Login(string loginID, string password, AgentState initialState)
		{
			CheckStringArgument(loginID, "loginID");
			CallRemoteMethod("Login", new object[] { loginID, password, (int)initialState });
		}

		public void Logout()
		{
			// Send request to server
			CallRemoteMethod("Logout", new object[] { });
		}

		public void CallSupervisor(IAddress address)
		{
			AddressProxy addressProxy = Session.CheckAddressArgument(address, "address");
			CallRemoteMethod("CallSupervisor", new object[] { addressProxy });
		}
	}
	#endregion AgentTerminalProxy


	#region ContactCapabilitiesProxy
	/// <summary>
	/// Wraps a contact's capability set; each Can property tests the flag of the same name.
	/// </summary>
	internal class ContactCapabilitiesProxy : CapabilitiesProxy, IContactCapabilities, ICapabilities
	{
		private ContactProxy _contact;

		public ContactCapabilitiesProxy(ContactProxy contact, CCTResourceCapabilities caps)
		 : base(caps)
		{
			_contact = contact;
		}

		public bool CanDrop
		{
			get
			{
				return _caps.IsSet("Drop");
			}
		}

		public bool CanAddParty
		{
			get
			{
				return _caps.IsSet("AddParty");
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

		public bool CanGetAttachedData
		{
			get
			{
				return _caps.IsSet("GetAttachedData");
			}
		}

		public bool CanSetAttachedData
		{
			get
			{
				return _caps.IsSet("SetAttachedData");
			}
		}

		public bool CanGetUUI
		{
			get
			{
				return _caps.IsSet("GetUUI");
			}
		}

		public bool CanSetUUI
		{
			get
			{
				return _caps.IsSet("SetUUI");
			}
		}

		public bool CanGetIntrinsics
		{
			get
			{
				return _caps.IsSet("GetIntrinsics");
			}
		}

		public bool CanSetIntrinsics
		{
			get
			{
				return _caps.IsSet("SetIntrinsics");
			}
		}

		public bool CanGetCallingTerminal
		{
			get
			{
				return _caps.IsSet("GetCallingTerminal");
			}
		}

		public bool CanGetOriginalDestination
		{
			get
			{
				return _caps.IsSet("GetOriginalDestination");
			}
		}

		public bool CanGetLastRedirectedAddress
		{
			get
			{
				return _caps.IsSet("GetLastRedirectedAddress");
			}
		}

		/// <summary>
		/// Every check must pass in order: the contact's flag, the supervisor address, contact type
		/// support and then the supervisor terminal. Each step runs only if the previous one
		/// passed, so later calls are skipped once one fails.
		/// </summary>
		public bool CanObserveFrom(ITerminal spvTerminal, IAddress spvAddress)
		{
			bool canObserveFrom = false;
			try
			{
				// Ensure that the passed terminal and address are proxy servers of the appropriate type
				_contact.Session.CheckTerminalArgument(spvTerminal, "spvTerminal");
				_contact.Session.CheckAddressArgument(spvAddress, "spvAddress");

				canObserveFrom = CanObserve;

				if (canObserveFrom)
				{
					canObserveFrom = spvAddress.GetCapabilities().CanObserve;
				}

				if (canObserveFrom)
				{
					canObserveFrom = _contact.ContactTypesSupported(spvTerminal);
				}

				if (canObserveFrom)
				{
					ITerminalCapabilities termCaps = spvTerminal.GetCapabilities();
					// Check a terminal generic property to determine if the terminal supports observing
					canObserveFrom = _contact.HasRoutePointConnection ? termCaps.CanObserve : termCaps.CanObserveNonSkillset;
				}
			}
			catch (NullReferenceException)
			{
				canObserveFrom = false;
			}
			catch (ObjectDisposedException)
			{
				canObserveFrom = false;
			}

			return canObserveFrom;
		}

		public bool CanBargeInFrom(ITerminal spvTerminal, IAddress spvAddress)
		{
			bool canBargeInFrom = false;
			try
			{
				// Ensure that the passed terminal and address are proxy servers of the appropriate type
				_contact.Session.CheckTerminalArgument(spvTerminal, "spvTerminal");
				_contact.Session.CheckAddressArgument(spvAddress, "spvAddress");

				canBargeInFrom = CanBargeIn;

				if (canBargeInFrom)
				{
					canBargeInFrom = spvAddress.GetCapabilities().CanBargeIn;
				}

				if (canBargeInFrom)
				{
					canBargeInFrom = _contact.ContactTypesSupported(spvTerminal);
				}

				if (canBargeInFrom)
				{
					ITerminalCapabilities termCaps = spvTerminal.GetCapabilities();
					// Check a terminal generic property to determine if the terminal supports barging
					canBargeInFrom = _contact.HasRoutePointConnection ? termCaps.CanBargeIn : termCaps.CanBargeInNonSkillset;
				}
			}
			catch (NullReferenceException)
			{
				canBargeInFrom = false;
			}
			catch (ObjectDisposedException)
			{
				canBargeInFrom = false;
			}

			return canBargeInFrom;
		}

		public bool CanWhisperFrom(ITerminal spvTerminal, IAddress spvAddress)
		{
			bool canWhisperFrom = false;
			try
			{
				// Ensure that the passed terminal and address are proxy servers of the appropriate type
				_contact.Session.CheckTerminalArgument(spvTerminal, "spvTerminal");
				_contact.Session.CheckAddressArgument(spvAddress, "spvAddress");

				canWhisperFrom = CanWhisper;
				if (canWhisperFrom)
				{
					canWhisperFrom = spvAddress.GetCapabilities().CanWhisper;
				}

				if (canWhisperFrom)
				{
					canWhisperFrom = _contact.ContactTypesSupported(spvTerminal);
				}

				if (canWhisperFrom)
				{
					ITerminalCapabilities termCaps = spvTerminal.GetCapabilities();
					// Check a terminal generic property to determine if the terminal supports whispering
					// Note that whisper is only supported on Route Points.  Do NOT check the terminal
					// capabilities when unanswered
					canWhisperFrom = _contact.HasRoutePointConnection ? termCaps.CanWhisper : false;
				}
			}
			catch (NullReferenceException)
			{
				canWhisperFrom = false;
			}
			catch (ObjectDisposedException)
			{
				canWhisperFrom = false;
			}

			return canWhisperFrom;
		}
	}
	#endregion
}
