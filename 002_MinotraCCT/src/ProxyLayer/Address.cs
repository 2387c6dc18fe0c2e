using System;
using System.Collections.Generic;
using System.Resources;
using System.Timers;

using Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer
{
	internal class AddressProxy : ResourceProxy, IAddress
	{
		/// <summary>
		/// Read and written under the lock on _relatedTerminals; set once RelatedTerminals has
		/// fetched from the server, reset by ClearRelatedTerminals.
		/// </summary>
		bool _terminalsQueried;
		List<ITerminal> _relatedTerminals = new List<ITerminal>();
		/// <summary>
		/// Set by the Connections getter and reset on every state event; while true and the address
		/// is controllable, Connections skips the server query.
		/// </summary>
		bool _connectionsQueried;
		List<IConnection> _connections = new List<IConnection>();

		/// <summary>
		/// Filled lazily by StateReasonMessage and dropped on every state event.
		/// </summary>
		string _cachedReasonMessage;

		PropertyCache<FullState<ResourceState>> _cachedState = new PropertyCache<FullState<ResourceState>>();
		PropertyCache<MessageWaiting> _cachedMessageWaiting = new PropertyCache<MessageWaiting>();
		PropertyCache<bool> _cachedDoNotDisturb = new PropertyCache<bool>();
		PropertyCache<bool> _cachedIsForwarded = new PropertyCache<bool>();
		PropertyCache<CCTResourceCapabilities> _cachedCapabilities = new PropertyCache<CCTResourceCapabilities>();
		/// <summary>
		/// Built with AccessPermissions.None, unlike the other caches here.
		/// </summary>
		PropertyCache<string> _cachedURI = new PropertyCache<string>(AccessPermissions.None);

		public AddressProxy(SessionProxy session, CCTResourceDescription resDesc) : base(session, resDesc)
		{
		}

		#region Internal methods

		virtual protected ICapabilities ConvertCapabilities(CCTResourceCapabilities caps)
		{
			return new AddressCapabilitiesProxy(caps);
		}

		/// <summary>
		/// Non-Unknown states that differ from their previous state are cached; a same-state event
		/// with different permissions only raises permissionsChanged. Connection and terminal
		/// knowledge is then reset, and null is returned while the session has not acquired
		/// resources.
		/// </summary>
		internal override CCTEventArgs HandleStateEvent(ProxyObject sender, CCTResourceState newState, CCTResourceCapabilities newCaps, CCTResourcePermissions newPerms)
		{
			bool permissionsChanged = false;
			// Read before the base handler runs so the later comparison uses the value held before
			// this event.
			CCTResourcePermissions oldPerms = Description.Permissions;
			base.HandleStateEvent(sender, newState, newCaps, newPerms);

			_cachedReasonMessage = null;

			FullState<ResourceState> newFullState = Converter.ToFullResourceState(newState);
			if (newFullState.CurrState == ResourceState.Unknown)
				LogWarning("Unrecognized address state received in state change message: {0}", newState.CurrentState);
			else if (newFullState.CurrState != newFullState.PrevState)
			{
				_cachedState.Value = newFullState; // overwrites any existing state
			}
			else if (newPerms != oldPerms)
			{
				// we got a permission change, so we need to show that change even though we don't know the previous state
				permissionsChanged = true;
			}
			// Forces the next Connections read to query the server again.
			_connectionsQueried = false;

			ClearPropertyCache();
			ClearRelatedTerminals();

			IAddressCapabilities caps = null;

			// Capabilities are converted only for an in-service state whose event carries them;
			// otherwise caps stays null in the returned args.
			if (newFullState.CurrState == ResourceState.InService)
			{
				if (newCaps != null)
				{
					if (DoPropertyCaching)
						_cachedCapabilities.Value = newCaps;
					caps = ConvertCapabilities(newCaps) as IAddressCapabilities;
				}
				
			}
			else
			{
				// The list is copied under the lock and disposal runs on that copy, so no lock is
				// held while connections are disposed.
				List<ConnectionProxy> tConns = new List<ConnectionProxy>();
				lock(_connections)
				{
					foreach(ConnectionProxy conn in _connections)
						tConns.Add(conn);
				}
				foreach (ConnectionProxy tConn in tConns)
				{
					tConn.DisposeTermConns();
					tConn.Dispose();
				}
			}

			if (Session.ResourcesAcquired)
			{
				// Going up to Monitor from a lower permission with no state change is reported as a
				// capabilities change rather than a state change.
				if (permissionsChanged && (newPerms == CCTResourcePermissions.Monitor) && (oldPerms < CCTResourcePermissions.Monitor))
					return new AddressPropertyEventArgs(this, AddressProperty.Capabilities, caps);

				// Every other state event, including an Unknown state, is reported as a state
				// change carrying the new permissions.
				return new AddressStateEventArgs(this, newFullState.CurrState, newFullState.PrevState, newFullState.StateReason, caps, (AccessPermissions)newPerms);
			}
			else
				return null;
		}

		/// <summary>
		/// A cache hit is read under the lock. On a miss, the session call runs outside the lock
		/// and its result is stored for later reads.
		/// </summary>
		FullState<ResourceState> FullStateSnapshot
		{
			get
			{
				bool notCached;
				FullState<ResourceState> cachedValue = null;
				CCTResourceState state;

				lock (_cachedState)
				{
					notCached = _cachedState.IsEmpty;

					if (!notCached)
						cachedValue = _cachedState.Value;
				}

				if (notCached)
				{
					state = Session.GetState(this);
					cachedValue = Converter.ToFullResourceState(state);

					_cachedState.Value = cachedValue;
				}

				return cachedValue;
			}
		}

		/// <summary>
		/// Clears only these four caches; the state, URI and reason-message caches are not touched
		/// here.
		/// </summary>
		protected override void ClearPropertyCache()
		{
			_cachedMessageWaiting.Clear();
			_cachedDoNotDisturb.Clear();
			_cachedIsForwarded.Clear();
			_cachedCapabilities.Clear();

			base.ClearPropertyCache();
		}

		/// <summary>
		/// Each terminal drops its own links first, then the list empties and the flag resets so
		/// RelatedTerminals fetches again.
		/// </summary>
		void ClearRelatedTerminals()
		{
			lock(_relatedTerminals)
			{
				foreach (ITerminal terminal in _relatedTerminals)
					((TerminalProxy)terminal).ClearRelatedAddresses();
				_relatedTerminals.Clear();
				_terminalsQueried = false;
			}
		}

		/// <summary>
		/// Maps a server property name to an AddressProperty; any other name yields null, which
		/// makes HandlePropertyEvent raise nothing. For example, DoNotDisturb with NewValue true
		/// that CacheBooleanPropertyValue accepts becomes DoNotDisturbAddressProperty(true).
		/// </summary>
		virtual protected Property ConvertProperty(CCTEvent propEvent)
		{
			Property property = null;
			switch (propEvent.PropertyName)
			{
				case "AddressTerminalAssociation":
					ClearRelatedTerminals();
					property = AddressProperty.AddressTerminalAssociation;
					break;

				case "DoNotDisturb":
					if (CacheBooleanPropertyValue(propEvent.PropertyName, _cachedDoNotDisturb, propEvent.NewValue))
						property = new DoNotDisturbAddressProperty((bool)propEvent.NewValue);
					else
						property = AddressProperty.DoNotDisturb;
					break;

				case "Forwarding":
					// The caching result is ignored, so Forwarding is always reported without a
					// value.
					CacheBooleanPropertyValue(propEvent.PropertyName, _cachedIsForwarded, propEvent.NewValue);
					property = AddressProperty.Forwarding;
					break;

				case "MessageWaiting":
					// A NewValue that is not a CCTMessageWaiting, or a null conversion, clears the
					// cache instead.
					MessageWaiting mw = Converter.ToMessageWaiting(propEvent.NewValue as CCTMessageWaiting);
					if (mw != null)
					{
						_cachedMessageWaiting.Value = mw;
						property = new MessageWaitingAddressProperty(mw);
					}
					else
					{
						_cachedMessageWaiting.Clear();
						property = AddressProperty.MessageWaiting;
					}
					break;

				case "Name":
					property = AddressProperty.Name;
					if (propEvent.NewValue is string)
						Description.Name = propEvent.NewValue as string;
					break;

				case "URI":
					// The event carries no URI value, so the next URI read goes back to the
					// server.
					_cachedURI.Clear();
					property = AddressProperty.URI;
					break;

				case "Capabilities":
					property = AddressProperty.Capabilities;
					break;
			}
			return property;
		}

		/// <summary>
		/// Returns null when the conversion yields nothing usable; capabilities carried by the
		/// event are cached and attached.
		/// </summary>
		internal override CCTEventArgs HandlePropertyEvent(ProxyObject sender, CCTEvent propEvent)
		{
			AddressProperty property = ConvertProperty(propEvent) as AddressProperty;
			if (property != null)
			{
				IAddressCapabilities caps = null;
				if (propEvent.NewCapabilities != null)
				{
					_cachedCapabilities.Value = propEvent.NewCapabilities;
					caps = ConvertCapabilities(propEvent.NewCapabilities) as IAddressCapabilities;
				}
				return new AddressPropertyEventArgs(this, property, caps);
			}
			return null;
		}

		/// <summary>
		/// The lock is reentrant, so RelatedTerminals can call this while already holding it;
		/// duplicates are ignored.
		/// </summary>
		internal void AddRelatedTerminal(TerminalProxy terminal)
		{
			lock (_relatedTerminals)
			{
				if (!_relatedTerminals.Contains(terminal))
				{
					_relatedTerminals.Add(terminal);
				}
			}
		}

		/// <summary>
		/// Also drops cached capabilities so the next read refetches them.
		/// </summary>
		internal void RemoveRelatedTerminal(TerminalProxy terminal)
		{
			lock (_relatedTerminals)
			{
				if (_relatedTerminals.Contains(terminal))
				{
					_relatedTerminals.Remove(terminal);
				}
			}
			_cachedCapabilities.Clear();
		}

		/// <summary>
		/// Ignored after disposal; every added connection makes its own AddNailedUpEvent call.
		/// </summary>
		internal void AddConnection(ConnectionProxy conn)
		{
			if (IsDisposed) return;
			lock (_connections)
			{
				AddNailedUpEvent("ConnectionStateChanged");
				_connections.Add(conn);
			}
		}

		/// <summary>
		/// Example: an out-of-service address with one connection removes it, so count is 0. The
		/// nailed-up event is removed and Dispose runs after the lock is released.
		/// </summary>
		internal void RemoveConnection(ConnectionProxy conn)
		{
			if (IsDisposed) return;
			bool disposing = false;
			int count = 0;
			lock (_connections)
			{
				_connections.Remove(conn);
				count = _connections.Count;
				if (IsOOS && (_connections.Count <= 0))
				{
					disposing = true;
				}
			}
			if (count == 0)
			{
				RemoveNailedUpEvent("ConnectionStateChanged");
			}
			if (disposing)
				Dispose();
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Out of service means the Listen bit is absent; permissions None gives true.
		/// </summary>
		public bool IsOOS
		{
			get { return ((Permissions & AccessPermissions.Listen) == AccessPermissions.None); }
		}

		/// <summary>
		/// Always true when controllable; otherwise true only while ConnectionStateChanged handlers
		/// are registered.
		/// </summary>
		public bool ConnectionStateChangedEventsEnabled
		{
			get
			{
				if (IsControllable)
					return true;
                return GetEventHandlerCount("ConnectionStateChanged") > 0;
            }
		}

		internal bool RemoteConnectionStateChangedEventsEnabled
		{
			get
			{
                return GetEventHandlerCount("RemoteConnectionStateChanged") > 0;
            }
		}

		/// <summary>
		/// Same cache-or-query path as FullStateSnapshot, but without the BasicPropertyGetCheck
		/// that StateReason makes.
		/// </summary>
		public ResourceState State
		{
			get
			{
				bool notCached;
				FullState<ResourceState> cachedValue = null;
				CCTResourceState state;

				lock (_cachedState)
				{
					notCached = _cachedState.IsEmpty;

					if (!notCached)
						cachedValue = _cachedState.Value;
				}

				if (notCached)
				{
					state = Session.GetState(this);
					cachedValue = Converter.ToFullResourceState(state);

					_cachedState.Value = cachedValue;
				}

				return cachedValue.CurrState;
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
				// MethodDoesNotExist is mapped to an empty string; every other failure is
				// rethrown.
				try
				{
					return GetCachedStringProperty("StateReasonMessage", ref _cachedReasonMessage);
				}
				catch (OperationFailureException ofEx)
				{
					if (ofEx.Error == Minotra.CCT.Error.MethodDoesNotExist)
						return string.Empty;
					else
						throw;
				}
			}
		}

		public IAddressCapabilities Capabilities
		{
			get
			{
				return GetCapabilities();
			}
		}

		public IAddressCapabilities GetCapabilities()
		{
			if (IsDisposed || (IsOOS == true))
				return new AddressCapabilitiesProxy(null);// we cache the caps separately, so it really doesn't cost us anything to create an empty caps object

			return ConvertCapabilities(GetCachedCapabilities(_cachedCapabilities)) as IAddressCapabilities;
		}

		/// <summary>
		/// Reads the flag under the same lock that writes it.
		/// </summary>
		bool TerminalsQueried
		{
			get
			{
				bool _wasQueried;

				lock (_relatedTerminals)
				{
					_wasQueried = _terminalsQueried;
				}

				return _wasQueried;
			}
		}

		/// <summary>
		/// Queries the server outside the lock on the first read, then merges the results under the
		/// lock and returns a copy. A ServerCommunicationFailure leaves terminals null, so the
		/// previously held list is returned unchanged.
		/// </summary>
		public ITerminal[] RelatedTerminals
		{
			get
			{
				BasicPropertyGetCheck("RelatedTerminals");

				if (IsOOS)
				{
					// GetTerminals when OOS returns empty arrays
					return new ITerminal[0];

				}

				List<TerminalProxy> terminals = null;

				if (!TerminalsQueried && !IsDisposed)
				{
					try
					{
					List<CCTResourceDescription> terminalLinks = GetRelatedResources("Terminal");

					terminals = new List<TerminalProxy>();

					foreach (CCTResourceDescription terminalLink in terminalLinks)
						terminals.Add(Session.CreateResource(terminalLink) as TerminalProxy);
					}
					catch (OperationFailureException ofEx)
					{
						if (ofEx.Error != Error.ServerCommunicationFailure)
							throw;
					}
				}


				List<TerminalProxy> toRemove = null;
				ITerminal[] terminalSnapshot = null;

				lock (_relatedTerminals)
				{
					if (terminals != null)
					{
						foreach (TerminalProxy terminal in terminals)
						{
							AddRelatedTerminal(terminal);
							terminal.AddRelatedAddress(this);
						}

						_terminalsQueried = true;


						// Terminals held locally but absent from the server answer are dropped.
						// For example, held {A,B} and server {B,C} adds C, drops A and returns
						// {B,C}.
						toRemove = new List<TerminalProxy>();

						foreach (TerminalProxy terminal in _relatedTerminals)
						{
							if (!terminals.Contains(terminal))
								toRemove.Add(terminal);
						}

						foreach (TerminalProxy terminal in toRemove)
						{
							RemoveRelatedTerminal(terminal);
						}
					}

					terminalSnapshot = _relatedTerminals.ToArray();
				}

				if (terminals != null)
				{
					foreach (TerminalProxy terminal in terminals)
						terminal.AddRelatedAddress(this);
				}

				// Dropped terminals are told to forget this address only after the lock is
				// released.
				if (toRemove != null)
				{
					foreach (TerminalProxy terminal in toRemove)
						terminal.RemoveRelatedAddress(this);
				}

				if (terminalSnapshot == null)
					terminalSnapshot = new ITerminal[0];

				ClientCallTrace("RelatedTerminals.get - Result: {0} terminals", terminalSnapshot.Length);
				return terminalSnapshot;
			}
		}

		public bool DoNotDisturb
		{
			get { return GetCachedBooleanProperty("DoNotDisturb", _cachedDoNotDisturb); }
			set { SetCachedBooleanProperty("DoNotDisturb", _cachedDoNotDisturb, value); }
		}

		public Forwarding[] ForwardingInstructions
		{
			get { return Converter.ToForwardingArray(GetRemoteArrayProperty("ForwardingInstructions")); }
			set
			{
				PropertySetCheck("ForwardingInstructions", value);

				// Cleared before the set, so the next IsForwarded read asks the server.
				_cachedIsForwarded.Clear();
				Session.SetPropertyValue(this, "ForwardingInstructions", Converter.ToCCTForwardingInstructionArray(value));
			}
		}

		public bool IsForwarded
		{
			get { return GetCachedBooleanProperty("IsForwarded", _cachedIsForwarded); }
		}

		/// <summary>
		/// With caching on, a hit is read under the lock and followed by a PropertyGetCheck, while
		/// a miss queries the session and stores the result. With caching off, the session is
		/// queried on every call.
		/// </summary>
		MessageWaiting GetMessageWaiting()
		{
			MessageWaiting mw = null;

			if (DoPropertyCaching)
			{
				bool notCached;
				lock (_cachedMessageWaiting)
				{
					notCached = _cachedMessageWaiting.IsEmpty;
					mw = _cachedMessageWaiting.Value;
				}

				if (notCached)
				{
					mw = Converter.ToMessageWaiting((CCTMessageWaiting)Session.GetPropertyValue(this, "MessageWaiting"));
					_cachedMessageWaiting.Value = mw;
				}
				else
				{
					PropertyGetCheck("MessageWaiting");
				}
			}
			else
			{
					mw = Converter.ToMessageWaiting((CCTMessageWaiting)Session.GetPropertyValue(this, "MessageWaiting"));
			}

            return mw;
		}

		public bool IsMessageWaiting
		{
			get
			{
				PropertyGetCheck("IsMessageWaiting");

				MessageWaiting mw = GetMessageWaiting();
				// A null result counts as no message waiting.
				return (mw != null && mw.IsMessageWaiting);
			}
		}

		public MessageWaiting MessageWaitingDetails
		{
			get
			{
				PropertyGetCheck("MessageWaitingDetails");

				return GetMessageWaiting();
			}

			set
			{
				PropertySetCheck("MessageWaitingDetails", value);

				_cachedMessageWaiting.Clear();
				Session.SetPropertyValue(this, "MessageWaiting", Converter.ToCCTMessageWaiting(value));
			}
		}

		/// <summary>
		/// Refetches when not yet queried or not controllable. The list is cleared, refilled with
		/// duplicates skipped, and returned as an array copy.
		/// </summary>
		public IConnection[] Connections
		{
			get
			{
				PropertyGetCheck("Connections");

				if (!_connectionsQueried || !IsControllable)
				{
					List<CCTResourceDescription> connLinks = GetRelatedResources("Connection");

					lock (_connections)
					{
						_connections.Clear();
					}

					foreach (CCTResourceDescription connLink in connLinks)
					{
						IConnection conn = Session.CreateResource(connLink) as IConnection;

						lock (_connections)
						{
							if (!_connections.Contains(conn))
							{
								_connections.Add(conn);
							}
						}
					}
					_connectionsQueried = true;
				}

				lock(_connections)
				{
					ClientCallTrace("Connections.get - {0} connections", _connections.Count);
					return _connections.ToArray();
				}
			}
		}

		public string URI
		{
			get { return GetCachedStringProperty("URI", _cachedURI); }
		}

		#endregion

		#region Public Events

		/// <summary>
		/// Handlers are registered through AddEventHandler by the delegate's Target object, not by
		/// the delegate itself.
		/// </summary>
		public event ConnectionStateEventHandler ConnectionStateChanged
		{
			add { AddEventHandler("ConnectionStateChanged", value.Target); }
			remove { RemoveEventHandler("ConnectionStateChanged", value.Target); }
		}

		public event ConnectionStateEventHandler RemoteConnectionStateChanged
		{
			add { AddEventHandler("RemoteConnectionStateChanged", value.Target); }
			remove { RemoveEventHandler("RemoteConnectionStateChanged", value.Target); }
		}

		public event AddressPropertyEventHandler AddressPropertyChanged
		{
			add { AddEventHandler(_propertyChangedEventName, value.Target); }
			remove { RemoveEventHandler(_propertyChangedEventName, value.Target); }
		}

		public event ContactPropertyEventHandler ContactPropertyChanged
		{
			add { AddEventHandler("ContactPropertyChanged", value.Target); }
			remove { RemoveEventHandler("ContactPropertyChanged", value.Target); }
		}

		public event ConnectionPropertyEventHandler ConnectionPropertyChanged
		{
			add { AddEventHandler("ConnectionPropertyChanged", value.Target); }
			remove { RemoveEventHandler("ConnectionPropertyChanged", value.Target); }
		}

        #endregion

        #region Public Methods

        /// <summary>
        /// Both arguments are checked before the remote call; a result that is not an IContact
        /// comes back as null.
        /// </summary>
        public IContact Originate(ITerminal origTerminal, string destAddress)
		{
			CheckAddressStringArgument("Originate", destAddress, "destAddress", "Destination");
			TerminalProxy otProxy = Session.CheckTerminalArgument(origTerminal, "origTerminal");
			return CallRemoteMethod("Originate", otProxy, destAddress) as IContact;
		}

		/// <summary>
		/// Locally held connections are searched first by exact ContactID match; only a miss makes
		/// the remote call.
		/// </summary>
		public IConnection GetConnection(string ContactID)
		{
			CheckStringArgument(ContactID, "ContactID");
			lock(_connections)
			{
				foreach (ConnectionProxy conn in _connections)
				{
					if (conn.ContactID.Equals(ContactID))
						return conn;
				}
			}
			return CallRemoteMethod("GetConnection", ContactID) as IConnection;
		}

		#endregion
	}

    #region AgentAddressProxy

    internal class AgentAddressProxy : AddressProxy, IAgentAddress
	{
		public AgentAddressProxy(SessionProxy session, CCTResourceDescription resDesc)
			: base(session, resDesc)
		{
		}
	}

    #endregion
}
