/*
 * Represents one contact on the client side of a session. It keeps the contact's connection
 * proxies, derives an effective permission level from them, and serves contact properties from
 * local caches. Those caches are filled by one bulk AllProperties query, by property events passed
 * into HandlePropertyEvent, or by single remote reads on a miss. Caching is active only while
 * DoPropertyCaching holds, and any read of that property that returns false empties every cache.
 * AddConnection and RemoveConnection keep the connection list and the derived permissions in step,
 * and control operations are checked locally before being forwarded as remote calls. The nested
 * IntrinsicsProxy caches the contact's intrinsic key/value entries and writes each change back by
 * sending the whole writable list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading;
using Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer
{
    /// <summary>
    /// Guards the connection list by locking _connections itself. Getters read a cache's emptiness
    /// and value together by locking that PropertyCache object, and mappedActivityCodes is guarded
    /// by a lock on the instance.
    /// </summary>
    internal class ContactProxy : ResourceProxy, IContact
    {
        #region Instance initializers

        /// <summary>
        /// All other state starts in the field initializers: empty caches, an empty connection
        /// list, and permissions of None.
        /// </summary>
        internal ContactProxy(SessionProxy session, CCTResourceDescription resDesc)
            : base(session, resDesc)
        {
        }

        #endregion

        #region Instance members
        #region ResourceProxy overrides

        /// <summary>
        /// Atomically adjusts the route-point connection count, which HasRoutePointConnection
        /// reports as true when above zero. Interlocked lets the count change without taking the
        /// _connections lock.
        /// </summary>
        internal void IncrementRPConnections()
        {
            Interlocked.Increment(ref _RPConns);
        }

        internal void DecrementRPConnections()
        {
            Interlocked.Decrement(ref _RPConns);
        }

        /// <summary>
        /// First cleanup stage: disposes every connection and empties the list, then clears the
        /// property caches while the cache objects still exist.
        /// </summary>
        protected override void PerformInitialCleanup()
        {
            base.PerformInitialCleanup();
            if (_connections != null)
            {
                ConnectionProxy[] conns;
                lock (_connections)
                {
                    // Disposes from a snapshot so the list is not enumerated while a Dispose call
                    // runs, which would throw if the list changed mid-loop, and so the lock is not
                    // held during those calls.
                    conns = _connections.ToArray();
                }
                foreach (ConnectionProxy conn in conns)
                {
                    conn.Dispose();
                }
                // Takes the lock again to empty the list, since it was released while the
                // connections were being disposed.
                lock (_connections)
                    _connections.Clear();
            }
            ClearPropertyCache();
        }

        /// <summary>
        /// Second cleanup stage: drops every cache reference. ClearPropertyCache returns early when
        /// IsFullyDisposed is true, so it never dereferences these nulled fields.
        /// </summary>
        protected override void PerformFinalCleanup()
        {
            _connections = null;
            _calledAddressCache = null;
            _callingAddressCache = null;
            _origDestCache = null;
            _contactTypesCache = null;
            _callingTerminalCache = null;
            _lastRedirectedAddrCache = null;
            _mainContactIDCache = null;
            _isMonitoredCache = null;
            _hasRPCCache = null;
            _attachedDataCache = null;
            _uuiCache = null;
            _cachedCapabilities = null;
            if (_intrinsics != null)
            {
                // Errors from disposing the intrinsics are swallowed so the reference is still
                // dropped and the base cleanup below still runs.
                try
                {
                    _intrinsics.Dispose();
                }
                catch
                {
                }
                _intrinsics = null;
            }
            base.PerformFinalCleanup();
        }

        /// <summary>
        /// Decides on each read whether the caches may be used. Any false result also empties them,
        /// so a contact that loses its listeners or permissions serves remote values afterward.
        /// </summary>
        protected override bool DoPropertyCaching
        {
            get
            {
                if (!IsDisposed && !Session.IsCachingDisabled)
                {
                    // To support cache invalidation for monitored contacts we need to cache
                    // both ContactByCall objects with control permission, and ContactMonitored
                    // objects with only monitor permission.  The assumptions are as follows.
                    //   A.  All Capabilities associated with a created contact will be cached.  Therefore
                    //       the only requirement is that a contact requires monitor permissions to
                    //       be cached.  Since every connection is owned by a contact, this
                    //       check need only be performed for monitor permission objects.
                    //   B.  Control contacts are handled with a simple check on the Permissions property.
                    if (Permissions == AccessPermissions.All)
                    {
                        // With All permissions, caching stays on only while the session has
                        // property-changed handlers registered. With none registered, this falls
                        // through to the clearing path below.
                        if (Session.GetEventHandlerCount(_propertyChangedEventName) > 0)
                        {
                            return true;
                        }
                    }
                    else if (Permissions == AccessPermissions.Monitor)
                    {
                        // Monitor-only contacts defer to the per-connection scan in
                        // ComputeMonitorOnlyCachingStatus.
                        if (ComputeMonitorOnlyCachingStatus())
                        {
                            return true;
                        }
                    }
                }
                // we didn't return early, clear cache and return false
                ClearPropertyCache();
                return false;
            }
        }

        /// <summary>
        /// Scans the connections under the list lock and stops at the first match. An empty list
        /// yields false.
        /// </summary>
        private bool ComputeMonitorOnlyCachingStatus()
        {
            lock (_connections)
            {
                // Monitor check.
                // The contact is caching for monitoring if any of the following conditions are met.
                //   A.  A connection is controllable.
                //   B.  Monitor permission object and handlers are present for
                //       a connection's address.
                foreach (ConnectionProxy conn in _connections)
                {
                    if (conn.IsControllable)
                        return true;

                    if (conn.Address.Permissions == AccessPermissions.Monitor)
                    {
                        // The cast requires every connection's Address to be an AddressProxy; any
                        // other IAddress implementation throws InvalidCastException here.
                        if (((AddressProxy)conn.Address).GetEventHandlerCount(_propertyChangedEventName) > 0)
                        {
                            return true;
                        }
                    }
                }
            }
            // no need to check connector terminals; once the connector is being monitored they are
            // downgraded to "Monitor" from "All" so they can't be controllable.
            return false;
        }

        /// <summary>
        /// Derives the contact's permission level from its connections. Both callers hold the
        /// _connections lock while this enumerates the list.
        /// </summary>
        private void ComputePermissions()
        {
            if (IsDisposed) return;
            // The result stays None when no connection is controllable and no address has Monitor
            // permission; Permissions then falls back to the base value.
            AccessPermissions computedPerms = AccessPermissions.None;
            foreach (ConnectionProxy conn in _connections)
            {
                if (conn.IsControllable)
                {
                    // One of the contact's connections is controllable.
                    // No need to check other connections, so our computation is complete.
                    computedPerms = AccessPermissions.All;
                    break;
                }
                else  // check for monitor permissions
                {
                    if (conn.Address.Permissions == AccessPermissions.Monitor)
                    {
                        computedPerms = AccessPermissions.Monitor;
                        // keep checking, we may discover that a connection is controllable
                    }
                }
            }
            // Caches are cleared only on a real change from an earlier non-None level, for example
            // Monitor to All when a controllable connection arrives. The first computation from
            // None keeps whatever is already cached.
            if (_computedPerms != AccessPermissions.None)
            {
                if (computedPerms != _computedPerms)
                {
                    ClearPropertyCache();
                }
            }
            _computedPerms = computedPerms;
        }

        /// <summary>
        /// Returns early once final cleanup has nulled the cache fields. Otherwise every cache here
        /// is emptied before the base clears its own.
        /// </summary>
        protected override void ClearPropertyCache()
        {
            if (IsFullyDisposed) return;
            _calledAddressCache.Clear();
            _callingAddressCache.Clear();
            _origDestCache.Clear();
            _contactTypesCache.Clear();
            _callingTerminalCache.Clear();
            _lastRedirectedAddrCache.Clear();
            _mainContactIDCache.Clear();
            _isMonitoredCache.Clear();
            _hasRPCCache.Clear();
            _attachedDataCache.Clear();
            _uuiCache.Clear();
            _cachedCapabilities.Clear();
            base.ClearPropertyCache();
        }

        #endregion ResourceProxy overrides

        #region IEquatable overrides

        /// <summary>
        /// Returns the resource description's name as the contact identifier.
        /// </summary>
        public override string ContactID
        {
            get
            {
                return this.Description.Name;
            }
        }

        #endregion

        #region IContact Members

        /// <summary>
        /// Prefers a cached value from AllProperties or from a HasRoutePointConnection event. On a
        /// miss, it makes sure the connection list is current and then answers from the route-point
        /// counter.
        /// </summary>
        public bool HasRoutePointConnection
        {
            get
            {
                LoadPropertyCache();
                DisposedCheck("HasRoutePointConnection: The contact object is disposed.");
                PropertyCache<bool> cache;
                try
                {
                    lock (cache = _hasRPCCache)
                    {
                        if (! _hasRPCCache.IsEmpty)
                            return _hasRPCCache.Value;
                    }
                }
                catch (NullReferenceException)
                {
                    // DisposedCheck raises its disposal error if the contact was disposed
                    // meanwhile; otherwise the original exception is rethrown.
                    DisposedCheck("HasRoutePointConnection: The contact object is disposed.");
                    throw;
                }
                // Refreshes the connection proxies only when the list may be stale. _RPConns
                // itself changes only through IncrementRPConnections and DecrementRPConnections.
                ValidateRPConnectionList();
                return _RPConns > 0;
            }
        }

        #endregion IContact Members

        #region ResourceProxy overrides

        /// <summary>
        /// Applies one property-change event: it updates the matching cache and builds the
        /// ContactProperty to report. Event args come back only when the sender is an address and
        /// the property name was recognised, yet the caches are updated even when null is returned.
        /// </summary>
        internal override CCTEventArgs HandlePropertyEvent(ProxyObject sender, CCTEvent propEvent)
        {
            IAddress originator = sender as IAddress;
            string stringValue;
            string uui, mainID;
            bool monitored;
            List<CCTIntrinsic> intrList;
            ContactProperty property = null;
            switch (propEvent.PropertyName)
            {
                case "AttachedData":
                    string dataStr = propEvent.NewValue as string;
                    // A null value empties the cache and reports the bare
                    // ContactProperty.AttachedData marker, which carries no value.
                    if (dataStr == null)
                    {
                        _attachedDataCache.Clear();
                        property = ContactProperty.AttachedData;

                    }
                    else if (dataStr.Equals("<NULL>"))
                    {
                        // This marker text means the server holds no data: the cache stores null
                        // as the value, and the event carries a null AttachedData.
                        _attachedDataCache.Value = null;
                        property = new AttachedDataContactProperty(null);
                    }
                    else
                    {
                        // Real data is cached as its raw string and parsed once here, for both the
                        // event and the trace text.
                        _attachedDataCache.Value = dataStr;
                        AttachedData data = new AttachedData(dataStr);
                        property = new AttachedDataContactProperty(data);
                        propEvent.NewValueTraceString = data.ToString();
                    }
                    break;

                case "CalledAddress":
                    stringValue = propEvent.NewValue as string;
                    _calledAddressCache.Value = stringValue;
                    property = new CalledAddressContactProperty(stringValue);
                    break;

                case "CallingAddress":
                    stringValue = propEvent.NewValue as string;
                    _callingAddressCache.Value = stringValue;
                    property = new CallingAddressContactProperty(stringValue);
                    break;

                case "CallingTerminal":
                    stringValue = propEvent.NewValue as string;
                    _callingTerminalCache.Value = stringValue;
                    property = new CallingTerminalContactProperty(stringValue);
                    break;

                case "OriginalDestination":
                    stringValue = propEvent.NewValue as string;
                    _origDestCache.Value = stringValue;
                    property = new OriginalDestinationContactProperty(stringValue);
                    break;

                case "ContactTypes":
                    _contactTypesCache.Clear();
                    property = ContactProperty.ContactTypes;  // this is forcing a re-query to get the values
                    break;

                case "Intrinsics":
                    // The shared IntrinsicsProxy is created on first use, so events and the
                    // Intrinsics getter see the same cache. Load replaces its whole dictionary.
                    if (_intrinsics == null)
                        _intrinsics = new IntrinsicsProxy(this);
                    intrList = propEvent.NewValue as List<CCTIntrinsic>;
                    _intrinsics.Load(intrList);
                    propEvent.NewValueTraceString = Tracer.PrintObject(intrList);
                    property = new IntrinsicsContactProperty(_intrinsics);
                    break;

                case "LastRedirectedAddress":
                    // The new value is not read from the event; the cache is emptied so the next
                    // read goes to the server.
                    _lastRedirectedAddrCache.Clear();
                    property = ContactProperty.LastRedirectedAddress;
                    break;

                case "UserUserInfo":
                    uui = propEvent.NewValue as string;
                    _uuiCache.Value = uui;
                    // A null UUI is still stored in the cache and reported without a value.
                    // Non-null text is parsed into a UserUserInfo for the event and the trace.
                    if (uui == null)
                    {
                        property = ContactProperty.UserUserInfo;
                    }
                    else
                    {
                        UserUserInfo uuiData = new UserUserInfo(uui);
                        property = new UserUserInfoContactProperty(uuiData);
                        propEvent.NewValueTraceString = uuiData.ToString();
                    }
                    break;

                case "MainContactID":
                    mainID = propEvent.NewValue as string;
                    _mainContactIDCache.Value = mainID; // can be null, cached value =null represents empty
                    property = new MainContactIDContactProperty(mainID);
                    break;

                case "IsMonitored":
                    // Unboxing requires the event to carry a bool: a null value throws
                    // NullReferenceException, and any other type throws InvalidCastException. The
                    // same holds for HasRoutePointConnection below.
                    monitored = (bool)propEvent.NewValue;
                    _isMonitoredCache.Value = monitored;
                    property = new IsMonitoredContactProperty(monitored);
                    break;

                case "HasRoutePointConnection":
                    // once sent this value will always be correct, either true or false
                    bool hasRPC = (bool)propEvent.NewValue;
                    _hasRPCCache.Value = hasRPC;
                    property = new HasRoutePointConnectionContactProperty(hasRPC);
                    break;
            }
            // the event originator may be null for certain kinds of events, but otherwise
            // non-null to distinguish the source of the event as an address of the contact
            if (originator != null && property != null)
            {
                IContactCapabilities caps = null;
                // Capabilities sent with the event replace the cached set, and a new capabilities
                // proxy wraps them for the event args.
                if (propEvent.NewCapabilities != null)
                {
                    _cachedCapabilities.Value = propEvent.NewCapabilities;
                    caps = ConvertCapabilities(propEvent.NewCapabilities) as IContactCapabilities;
                }
                return new ContactPropertyEventArgs(originator, this, property, caps);
            }
            else
                return null;
        }

        internal override CCTEventArgs HandleStateEvent(ProxyObject sender, CCTResourceState newState, CCTResourceCapabilities newCaps, CCTResourcePermissions newPerms)
        {
            // Contacts do not implement state
            return null;
        }

        /// <summary>
        /// Wraps raw capabilities in a new proxy bound to this contact on every call.
        /// </summary>
        private ICapabilities ConvertCapabilities(CCTResourceCapabilities caps)
        {
            return new ContactCapabilitiesProxy(this, caps);
        }

        /// <summary>
        /// Ignored once the contact is disposed. Adding and recomputing happen under one lock, so
        /// the derived permissions match the list.
        /// </summary>
        internal void AddConnection(ConnectionProxy conn)
        {
            if (IsDisposed) return;
            lock (_connections)
            {
                _connections.Add(conn);
                ComputePermissions();  // can increase only
            }
        }

        /// <summary>
        /// Removes one connection. If none of the remaining connections has state-change events
        /// enabled, it disposes those connections and then the contact itself.
        /// </summary>
        internal void RemoveConnection(ConnectionProxy conn)
        {
            if (IsDisposed) return;
            List<ConnectionProxy> toDispose = new List<ConnectionProxy>();
            bool dispose = false;
            lock (_connections)
            {
                // Remove does nothing when the connection is not listed, but the dispose check
                // below still runs.
                _connections.Remove(conn);

                // Gather the connections that don't have state changed events enabled.
                foreach (ConnectionProxy connection in _connections)
                {
                    if (!connection.ConnectionStateChangedEventsEnabled)
                        toDispose.Add(connection);
                }


                // True when every remaining connection lacks state-change events. With 3 left and
                // 3 gathered, 3 >= 3 disposes all of them; with 1 of 3 gathered, 1 >= 3 is false,
                // so the contact stays and permissions are recomputed. An empty list also
                // disposes, since 0 >= 0.
                dispose = toDispose.Count >= _connections.Count;

                // Don't bother computing permissions if we're going to dispose anyway.
                if (!dispose)
                    ComputePermissions();  // can decrease but never be none
            }
            // Disposal runs after the lock is released, so no Dispose call executes while
            // _connections is locked.
            if (dispose)
            {
                foreach (ConnectionProxy connection in toDispose)
                {
                    connection.Dispose();
                }
                this.Dispose();
            }
        }

        #endregion ResourceProxy overrides
        #endregion Instance members
        #region IContact Members

        /// <summary>
        /// Connection-derived permissions take precedence. None means none were derived, so the
        /// base value is used.
        /// </summary>
        public override AccessPermissions Permissions
        {
            get
            {
                if (_computedPerms != AccessPermissions.None)
                    return _computedPerms;
                else
                    return base.Permissions;
            }
        }

        public IContactCapabilities Capabilities
        {
            get
            {
                return GetCapabilities();
            }
        }

        /// <summary>
        /// Loads the bulk cache first so capabilities from AllProperties can be served. Each call
        /// returns a new capabilities proxy.
        /// </summary>
        public IContactCapabilities GetCapabilities()
        {
            LoadPropertyCache();
            // need this cast to force implicit caller interface conversion, VS refuses to allow inlined conversion
            return ConvertCapabilities(GetCachedCapabilities(_cachedCapabilities)) as IContactCapabilities;
        }

        #endregion IContact Members

        #region IContact Members

        /// <summary>
        /// Returns the base resource's Name.
        /// </summary>
        public string ID
        {
            get
            {
                return base.Name;
            }
        }

        public AttachedData Data
        {
            get
            {
                // Cached or fetched raw text is parsed into a new AttachedData on every read; null
                // text yields null rather than an empty object.
                LoadPropertyCache();
                string xmlData = GetCachedStringProperty("Data", _attachedDataCache);
                if (xmlData == null)
                    return null;
                else
                    return new AttachedData(xmlData);
            }
            set
            {
                // Null is allowed and is sent as is. Non-null data is checked against
                // AttachedData.MaximumSize using the length of its full XML text.
                if (value != null)
                {
                    string data = value.XMLData;
                    // Restrict the size to not interfere with the PDA display.
                    if (data.Length > AttachedData.MaximumSize)
                    {
                        string msg = string.Format("The size of the supplied AttachedData object, including XML formatting, exceeds the maximum allowable size of {0} characters.  The supplied AttachedData object is {1} characters long.", AttachedData.MaximumSize, data.Length);
                        throw new ArgumentOutOfRangeException("value", msg);
                    }
                }
                // The cache is emptied before the remote write so later reads cannot return the
                // old value. It is refilled by the next read or by an AttachedData event.
                _attachedDataCache.Clear();
                SetRemoteProperty("Data", value);
            }
        }

        public UserUserInfo UUI
        {
            get
            {
                // Unlike the helper-based getters, this one reads the cache and the server itself,
                // because the server returns the UUI wrapped as a SensitiveString.
                PropertyGetCheck("UUI");
                string str = null;
                bool cacheEmpty = true;
                // DoPropertyCaching is evaluated twice, once before reading and once before
                // storing. Each evaluation that returns false also empties every cache.
                if (DoPropertyCaching)
                {
                    LoadPropertyCache();
                    PropertyCache<string> cache;
                    lock (cache = _uuiCache)
                    {
                        cacheEmpty = _uuiCache.IsEmpty;
                        str = _uuiCache.Value;
                    }
                }
                if (cacheEmpty)
                {
                    // assignment of UUI is flagged as secure, so this will return
                    // a SensitiveString object from whence we can retrieve the cleartext string
                    Minotra.CCT.WCF.SensitiveString s = (Minotra.CCT.WCF.SensitiveString)Session.GetPropertyValue(this, "UUI", true, UserUserInfo.TraceLevel);
                    // A null result leaves str null, which becomes an empty UserUserInfo below
                    // rather than a null return.
                    if (s != null)
                        str = s.Data;
                    if (DoPropertyCaching)
                    {
                        _uuiCache.Value = str;
                    }
                }
                if (str == null)
                {
                    return new UserUserInfo();
                }
                else
                {
                    return new UserUserInfo(str);
                }
            }
            set
            {
                // Null is rejected here, unlike Data, whose setter accepts null.
                if (value == null) throw new ArgumentNullException("value", "The UUI property cannot be set to a null reference.");
                _uuiCache.Clear();
                // Send the UUI as an object, not a string.
                SetRemoteProperty("UUI", value);
            }
        }

        /// <summary>
        /// Returns the server's full key/value list, or an empty list when the server returns null,
        /// or null when the call throws. An OperationFailureException also turns off the bulk query
        /// for the whole session.
        /// </summary>
        public List<KeyValueListEntry> AllProperties
        {
            get
            {
                List<KeyValueListEntry> kvList = null;
                try
                {
                    kvList = GetRemoteKeyValueListProperty("AllProperties");
                    if (kvList == null)
                    {
                        LogError("Unexpected server return value from AllProperties: <null>");
                        kvList = new List<KeyValueListEntry>();
                    }
                }
                catch (OperationFailureException)
                {
                    // Server doesn't recognize contact "all properties", so don't check again for this contact.
                    _session.ContactAllPropertiesSupported = false;
                }
                catch
                {
                }
                // Null here tells LoadPropertyCache that no values arrived.
                return kvList;
            }
        }

        /// <summary>
        /// Fills every cache it knows from one AllProperties call.
        /// </summary>
        private void LoadPropertyCache()
        {
            // Guards run in this order, and DoPropertyCaching comes last; when it is false, that
            // read also empties the caches.
            if (IsDisposed) return;
            if (!_session.ContactAllPropertiesSupported) return;
            if (bCacheLoaded) return;
            if (!DoPropertyCaching) return;

            List<KeyValueListEntry> kvList = AllProperties;
            if (kvList != null)
            {
                CCTResourceCapabilities caps = null;
                List<string> types = null;
                // Unknown keys are ignored. For single-valued keys, a repeated key overwrites the
                // earlier value.
                foreach (KeyValueListEntry kv in kvList)
                {
                    switch (kv.Key)
                    {
                        case "Capabilities":
                            // Capabilities and ContactTypes may repeat, one value per entry, so
                            // they are collected here and stored once after the loop.
                            if (caps == null) caps = new CCTResourceCapabilities();
                            caps.Add(kv.Value);
                            break;

                        case "CalledAddress":
                            _calledAddressCache.Value = kv.Value;
                            break;

                        case "CallingAddress":
                            _callingAddressCache.Value = kv.Value;
                            break;

                        case "CallingTerminal":
                            _callingTerminalCache.Value = kv.Value;
                            break;

                        case "ContactTypes":
                            if (types == null) types = new List<string>();
                            types.Add(kv.Value);
                            break;

                        case "Data":
                            _attachedDataCache.Value = kv.Value;
                            break;

                        case "UUI":
                            _uuiCache.Value = kv.Value;
                            break;

                        case "OriginalDestination":
                            _origDestCache.Value = kv.Value;
                            break;

                        case "LastRedirectedAddress":
                            _lastRedirectedAddrCache.Value = kv.Value;
                            break;

                        case "MainContactID":
                            _mainContactIDCache.Value = kv.Value;
                            break;

                        case "IsMonitored":
                            // Boolean.Parse accepts only true or false text, ignoring case and
                            // surrounding white space. Other text throws FormatException, which
                            // leaves bCacheLoaded false so a later call tries again.
                            _isMonitoredCache.Value = Boolean.Parse(kv.Value);
                            break;

                        case "HasRoutePointConnection":
                            _hasRPCCache.Value = Boolean.Parse(kv.Value);
                            break;
                    }
                }
                if (caps != null) _cachedCapabilities.Value = caps;
                if (types != null) _contactTypesCache.Value = types.ToArray();
            }

            // Set even when AllProperties returned null, so a failed bulk query is not repeated
            // for this contact.
            bCacheLoaded = true;
        }

        /// <summary>
        /// Ensures the connection list is current before HasRoutePointConnection answers from the
        /// route-point counter.
        /// </summary>
        private void ValidateRPConnectionList()
        {
            // Before the first Connections read, the list is always refreshed.
            if (_connsQueried)
            {
                // Once the list has been queried, session-wide connection state events are relied
                // on to keep it current.
                if (Session.RemoteConnectionStateChangedEventsEnabled) return;
                lock (_connections)
                {
                    foreach (ConnectionProxy conn in _connections)
                    {
                        // Precedence groups this test as (address present and its events enabled)
                        // or (connection is a RoutePoint). One such connection is enough to skip
                        // the query.
                        if (conn.AddressProxy != null && conn.AddressProxy.RemoteConnectionStateChangedEventsEnabled || conn.Specialization.Equals("RoutePoint"))
                        {
                            return;  // If either address or connection are caching there's no need to make the call.
                        }
                    }
                }
            }

            // Only the side effects matter: _connsQueried is set, and proxies are created for
            // connections not yet known.
            IConnection[] dummy = Connections;  // Queries the server for the contact's connections.
        }

        /// <summary>
        /// The string getters below share one pattern: load the bulk cache if allowed, then call
        /// GetCachedStringProperty with the server property name and the matching cache.
        /// </summary>
        public string OriginalDestination
        {
            get
            {
                LoadPropertyCache();
                return GetCachedStringProperty("OriginalDestination", _origDestCache);
            }
        }

        public string CalledAddress
        {
            get
            {
                LoadPropertyCache();
                return GetCachedStringProperty("CalledAddress", _calledAddressCache);
            }
        }

        public string CallingAddress
        {
            get
            {
                LoadPropertyCache();
                return GetCachedStringProperty("CallingAddress", _callingAddressCache);
            }
        }

        public string CallingTerminal
        {
            get
            {
                LoadPropertyCache();
                return GetCachedStringProperty("CallingTerminal", _callingTerminalCache);
            }
        }

        public string LastRedirectedAddress
        {
            get
            {
                LoadPropertyCache();
                return GetCachedStringProperty("LastRedirectedAddress", _lastRedirectedAddrCache);
            }
        }

        public string MainContactID
        {
            get
            {
                LoadPropertyCache();
                return GetCachedStringProperty("MainContactID", _mainContactIDCache);
            }
        }

        /// <summary>
        /// Boolean counterpart of the string getters, served from _isMonitoredCache.
        /// </summary>
        public bool IsMonitored
        {
            get
            {
                LoadPropertyCache();
                return GetCachedBooleanProperty("IsMonitored", _isMonitoredCache);
            }
        }

        /// <summary>
        /// Unlike the helper-based getters, this one stores the remote result in the cache whether
        /// or not DoPropertyCaching holds.
        /// </summary>
        public string[] ContactTypes
        {
            get
            {
                LoadPropertyCache();
                DisposedCheck("ContactTypes: The contact object is disposed.");

                bool cacheEmpty;
                string[] cachedTypes;
                PropertyCache<string[]> cache;
                try
                {
                    lock (cache = _contactTypesCache)
                    {
                        cacheEmpty = _contactTypesCache.IsEmpty;
                        cachedTypes = _contactTypesCache.Value;
                    }
                    if (cacheEmpty)
                    {
                        // A null list from the server makes ToArray throw NullReferenceException,
                        // which the handler rethrows unless the contact was disposed.
                        List<string> list = (List<string>)GetRemoteProperty("ContactTypes");
                        cachedTypes = list.ToArray();
                        _contactTypesCache.Value = cachedTypes;
                    }
                }
                catch (NullReferenceException)
                {
                    DisposedCheck("ContactTypes: The contact object is disposed.");
                    throw;
                }
                return cachedTypes;
            }
        }

        /// <summary>
        /// While caching is allowed, the shared proxy is returned, and Intrinsics events keep it
        /// current. Otherwise a new proxy with an empty cache is made, so its first read fetches
        /// from the server.
        /// </summary>
        public IIntrinsics Intrinsics
        {
            get
            {
                DisposedCheck();
                IntrinsicsProxy caller = null;
                if (DoPropertyCaching)
                {
                    if (_intrinsics == null)
                        _intrinsics = new IntrinsicsProxy(this);
                    caller = _intrinsics;    // return intrinsics only when local caching is available
                }
                else
                {
                    caller = new IntrinsicsProxy(this);
                }
                return caller;
            }
        }

        /// <summary>
        /// Merges the known proxies with the server's current list. Every local proxy is returned,
        /// and a proxy is created only for a server connection whose ID is not already known.
        /// </summary>
        public IConnection[] Connections
        {
            get
            {
                List<IConnection> conns = new List<IConnection>();
                List<Guid> connIDs = new List<Guid>();
                // IDs and proxies are copied under the lock, and the remote call runs after the
                // lock is released.
                lock (_connections)
                {
                    foreach (ConnectionProxy conn in _connections)
                    {
                        connIDs.Add(conn.Description.ID);
                        conns.Add(conn);
                    }
                }
                {
                    // Get the updated versions.
                    List<CCTResourceDescription> connList = (List<CCTResourceDescription>)GetRemoteProperty("Connections");
                    foreach (CCTResourceDescription connDesc in connList)
                    {
                        // Example: local IDs {A, B} and server list {B, C} give A, B and a new
                        // proxy for C. A stays in the result even though the server no longer
                        // lists it.
                        if (!connIDs.Contains(connDesc.ID))
                        {
                            // Create a ConnectionProxy for new Connections only: we already have a ConnectionProxy for ones in the list created above.
                            // This will avoid creating a duplicate object and caching the same Connection twice.
                            conns.Add((IConnection)Session.CreateResource(connDesc));
                        }
                    }
                    // Marks the list as refreshed for ValidateRPConnectionList.
                    _connsQueried = true;
                    return conns.ToArray();
                }
            }
        }

        /// <summary>
        /// Performs no local checks; any permission or state error comes from the remote call.
        /// </summary>
        public void Drop()
        {
            CallRemoteVoidMethod("Drop");
        }

        public IConnection AddParty(string address)
        {
            // Validates the address string locally before the remote call. The result is cast with
            // as, so a result that is not a connection becomes null.
            CheckAddressStringArgument("AddParty", address, "address", "Destination");
            return CallRemoteMethod("AddParty", address) as IConnection;
        }

        public IConnection BargeIn(ITerminal terminal, IAddress address)
        {
            // The terminal and address are checked and converted to the session's proxy types
            // before being sent.
            TerminalProxy tp = Session.CheckTerminalArgument(terminal, "terminal");
            AddressProxy ap = Session.CheckAddressArgument(address, "address");
            // The Monitor permission level is passed with the remote call. The same holds for
            // Observe and Whisper.
            return CallRemoteMethod("BargeIn", AccessPermissions.Monitor, tp, ap) as IConnection;
        }

        public IConnection Observe(ITerminal terminal, IAddress address)
        {
            TerminalProxy tp = Session.CheckTerminalArgument(terminal, "terminal");
            AddressProxy ap = Session.CheckAddressArgument(address, "address");
            return CallRemoteMethod("Observe", AccessPermissions.Monitor, tp, ap) as IConnection;
        }

        /// <summary>
        /// This overload identifies the agent by an existing connection instead of a terminal and
        /// address pair.
        /// </summary>
        public IConnection Observe(ITerminal spvTerminal, IAddress spvAddress, IConnection agtConnection)
        {
            TerminalProxy tp = Session.CheckTerminalArgument(spvTerminal, "spvTerminal");
            AddressProxy ap = Session.CheckAddressArgument(spvAddress, "spvAddress");
            ConnectionProxy cp = Session.CheckConnectionArgument(agtConnection, "agtConnection");
            return CallRemoteMethod("Observe", AccessPermissions.Monitor, tp, ap, cp) as IConnection;
        }

        public IConnection Whisper(ITerminal spvTerminal, IAddress spvAddress, ITerminal agtTerminal, IAddress agtAddress)
        {
            TerminalProxy tp1 = Session.CheckTerminalArgument(spvTerminal, "spvTerminal");
            AddressProxy ap1 = Session.CheckAddressArgument(spvAddress, "spvAddress");
            TerminalProxy tp2 = Session.CheckTerminalArgument(agtTerminal, "agtTerminal");
            AddressProxy ap2 = Session.CheckAddressArgument(agtAddress, "agtAddress");

            // The supervisor pair comes first and the agent pair second in the remote argument
            // order.
            return CallRemoteMethod("Whisper", AccessPermissions.Monitor, tp1, ap1, tp2, ap2) as IConnection;
        }

        public IConnection Whisper(ITerminal spvTerminal, IAddress spvAddress, IConnection agtConnection)
        {
            TerminalProxy tp = Session.CheckTerminalArgument(spvTerminal, "spvTerminal");
            AddressProxy ap = Session.CheckAddressArgument(spvAddress, "spvAddress");
            ConnectionProxy cp = Session.CheckConnectionArgument(agtConnection, "agtConnection");
            return CallRemoteMethod("Whisper", AccessPermissions.Monitor, tp, ap, cp) as IConnection;
        }

        /// <summary>
        /// Checks that every contact type of this contact is also offered by the terminal. An empty
        /// contact-type list passes, and disposal of either object yields false.
        /// </summary>
        internal bool ContactTypesSupported(ITerminal terminal)
        {
            try
            {
                // Example: contact types [Voice] against terminal types [Voice, Email] return
                // true; contact types [Voice, Chat] return false once Chat is reached.
                List<string> cTypes = new List<string>(this.ContactTypes);
                List<string> tTypes = new List<string>(terminal.ContactTypes);
                foreach (string ct in cTypes)
                {
                    if (!tTypes.Contains(ct))
                        return false;
                }
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            return true;
        }

        public ReadOnlyCollection<ContactCenterCode> ActivityCodes
        {
            get {
                // Fetched once and mapped through the session's code manager. The lock on the
                // instance keeps concurrent first reads from fetching twice.
                Session.ContactCenterCodesCheck();
                lock (this) {
                    if (this.mappedActivityCodes == null) {
                        var codes = (List<string>)GetRemoteProperty("ActivityCodes");
                        // A null server list is returned as null and not cached, so the next read
                        // asks the server again.
                        if (codes == null) { return null; }
                        this.mappedActivityCodes = this.Session.CodeManager.GetActivityCodes(this.Session, codes);
                    }
                    // Each call wraps the cached list in a new read-only view.
                    return this.mappedActivityCodes.AsReadOnly();
                }
            }
        }

        #endregion IContact Members
        #region IntrinsicsProxy class

        /// <summary>
        /// Caches one contact's intrinsics as a dictionary keyed by intrinsic key. Changes are
        /// written back by sending the full list of mutable entries, so immutable entries are never
        /// sent.
        /// </summary>
        private class IntrinsicsProxy : IIntrinsics, IDisposable
        {
            #region Instance initializers

            public IntrinsicsProxy(ContactProxy contact)
            {
                _contact = contact;
            }

            #endregion

            #region Instance members

            /// <summary>
            /// Replaces the cache with a new dictionary built from the event's list; a null list
            /// leaves the cache empty.
            /// </summary>
            public void Load(List<CCTIntrinsic> newIntrinsics)
            {
                lock (_cachedIntrinsics)
                {
                    Clear();

                    if (newIntrinsics != null)
                    {
                        Dictionary<string, CCTIntrinsic> dict = new Dictionary<string, CCTIntrinsic>();
                        foreach (CCTIntrinsic intr in newIntrinsics)
                        {
                            // Dictionary.Add throws ArgumentException on a repeated key. The cache
                            // was already cleared, so it stays empty.
                            dict.Add(intr.Key, intr);
                        }
                        _cachedIntrinsics.Value = dict;
                    }
                }
            }

            /// <summary>
            /// The reason text is recorded only when something was actually cleared, so ToString
            /// can show why the cache is empty.
            /// </summary>
            public void Clear()
            {
                lock (_cachedIntrinsics)
                {
                    if (!_cachedIntrinsics.IsEmpty)
                    {
                        _cacheEmptyReason = "Cleared";
                        _cachedIntrinsics.Clear();
                    }
                }
            }

            /// <summary>
            /// Returns the cached dictionary, or fetches the entries remotely outside the lock and
            /// caches the result.
            /// </summary>
            private Dictionary<string, CCTIntrinsic> GetIntrinsics()
            {
                DisposedCheck();
                bool cacheEmpty;
                Dictionary<string, CCTIntrinsic> cachedIntrs = null;
                lock (_cachedIntrinsics)
                {
                    cacheEmpty = _cachedIntrinsics.IsEmpty;
                    if (!cacheEmpty) cachedIntrs = _cachedIntrinsics.Value;
                }
                if (cacheEmpty)
                {
                    ArrayList intrinsics;
                    try
                    {
                        intrinsics = _contact.GetRemoteArrayProperty("Intrinsics");
                    }
                    catch (NullReferenceException)
                    {
                        DisposedCheck();
                        throw;
                    }
                    catch(Exception ex)
                    {
                        // The exception's type name becomes the empty-cache reason that ToString
                        // shows.
                        _cacheEmptyReason = ex.GetType().Name;
                        throw;
                    }
                    cachedIntrs = new Dictionary<string, CCTIntrinsic>();
                    // A null server result is logged and cached as an empty dictionary, so it is
                    // not fetched again until the cache is cleared.
                    if (intrinsics != null)
                    {
                        foreach (CCTIntrinsic intr in intrinsics)
                        {
                            // Repeated keys from the server throw ArgumentException here, before
                            // anything is cached.
                            cachedIntrs.Add(intr.Key, intr);
                        }
                    }
                    else
                        _contact.LogError("Unexpected server return value from Intrinsics: <null>");
                    lock (_cachedIntrinsics)
                    {
                        // Values that a Load brought in during the fetch are newer: they are kept.
                        if (_cachedIntrinsics.IsEmpty)
                            _cachedIntrinsics.Value = cachedIntrs;
                        else
                            cachedIntrs = _cachedIntrinsics.Value;
                    }
                }
                return cachedIntrs;
            }

            /// <summary>
            /// Collects only the mutable entries; immutable ones are left out of every list sent to
            /// the server.
            /// </summary>
            private static ArrayList GetWritable(Dictionary<string,CCTIntrinsic> all)
            {
                ArrayList intrinsics = new ArrayList();
                foreach (CCTIntrinsic intr in all.Values)
                {
                    if( ! intr.IsImmutable )
                        intrinsics.Add(intr);
                }
                return intrinsics;
            }

            /// <summary>
            /// Updates an existing mutable entry or appends a new one. It then empties the cache
            /// and sends the complete writable list.
            /// </summary>
            public void Add(string key, string val, bool sensitive)
            {
                DisposedCheck();
                if (key == null) throw new ArgumentNullException("key");
                if (val == null) throw new ArgumentNullException("val");
                try
                {
                    Dictionary<string, CCTIntrinsic> intrinsics = GetIntrinsics();
                    CCTIntrinsic existing;
                    if (intrinsics.TryGetValue(key, out existing))
                    {
                        // An immutable entry blocks the change before anything is sent.
                        if (existing.IsImmutable)
                            throw new ReadonlyIntrinsicException(this, "Add", key);
                    }
                    ArrayList newIntrinsics = GetWritable(intrinsics);
                    if (existing != null)
                    {
                        // The existing entry is the same instance held in newIntrinsics, so
                        // changing it here sends the new value. The sensitive flag applies only to
                        // new entries.
                        existing.Value = val;
                    }
                    else
                    {
                        // New entries are always created mutable.
                        newIntrinsics.Add(new CCTIntrinsic(key, val, false, sensitive));
                    }
                    // Emptied before the write, so the next read fetches from the server or takes
                    // the list from the next Intrinsics event.
                    _cachedIntrinsics.Clear();
                    _contact.SetRemoteProperty("Intrinsics", newIntrinsics);
                }
                catch (NullReferenceException)
                {
                    DisposedCheck();
                    throw;
                }
            }

            /// <summary>
            /// Adds or updates a non-sensitive entry.
            /// </summary>
            public void Add(string key, string val)
            {
                Add(key, val, false);
            }

            /// <summary>
            /// A missing key is ignored, and an immutable key throws. Otherwise the writable list
            /// without that entry is sent.
            /// </summary>
            public void Remove(string key)
            {
                DisposedCheck();
                if (key == null) throw new ArgumentNullException("key");
                try
                {
                    Dictionary<string, CCTIntrinsic> intrinsics = GetIntrinsics();
                    CCTIntrinsic existing;
                    if (!intrinsics.TryGetValue(key, out existing))
                    {
                        return;
                    }
                    if (existing.IsImmutable)
                        throw new ReadonlyIntrinsicException(this, "Remove", key);
                    ArrayList newIntrinsics = GetWritable(intrinsics);
                    // ArrayList.Remove finds the same entry instance that was taken from the
                    // dictionary.
                    newIntrinsics.Remove(existing);
                    _cachedIntrinsics.Clear();
                    _contact.SetRemoteProperty("Intrinsics", newIntrinsics);
                }
                catch (NullReferenceException)
                {
                    DisposedCheck();
                    throw;
                }
            }

            /// <summary>
            /// Returns a new array of the keys, so later cache changes do not alter it.
            /// </summary>
            public string[] Keys
            {
                get
                {
                    DisposedCheck();
                    try
                    {
                        Dictionary<string, CCTIntrinsic> intrinsics = GetIntrinsics();
                        string[] keys = new string[intrinsics.Count];
                        intrinsics.Keys.CopyTo(keys, 0);
                        return keys;
                    }
                    catch (NullReferenceException)
                    {
                        DisposedCheck();
                        throw;
                    }
                }
            }

            /// <summary>
            /// An unknown key reports false.
            /// </summary>
            public bool IsReadonly(string key)
            {
                DisposedCheck();
                if (key == null) throw new ArgumentNullException("key");
                try
                {
                    CCTIntrinsic intrinsic;
                    if (GetIntrinsics().TryGetValue(key, out intrinsic))
                    {
                        return intrinsic.IsImmutable;
                    }
                    return false;
                }
                catch (NullReferenceException)
                {
                    DisposedCheck();
                    throw;
                }
            }

            /// <summary>
            /// Unlike IsReadonly, an unknown key throws KeyNotFoundException from the dictionary
            /// indexer.
            /// </summary>
            public bool IsSensitive(string key)
            {
                DisposedCheck();
                if (key == null) throw new ArgumentNullException("key");
                try
                {
                    CCTIntrinsic intrinsic = GetIntrinsics()[key];
                    return intrinsic.IsSensitive;
                }
                catch (NullReferenceException)
                {
                    DisposedCheck();
                    throw;
                }
            }

            /// <summary>
            /// Reading an unknown key returns null. Writing goes through Add as a non-sensitive
            /// entry, so a null key or value, or an immutable key, throws.
            /// </summary>
            public string this[string key]
            {
                get
                {
                    DisposedCheck();
                    if (key == null) throw new ArgumentNullException("key");
                    try
                    {
                        CCTIntrinsic intrinsic;
                        if (GetIntrinsics().TryGetValue(key, out intrinsic))
                        {
                            return intrinsic.Value;
                        }
                        else  // entry does not exist
                        {
                            return null;
                        }
                    }
                    catch (NullReferenceException)
                    {
                        DisposedCheck();
                        throw;
                    }
                }
                set
                {
                    DisposedCheck();
                    try
                    {
                        Add(key, value);
                    }
                    catch (NullReferenceException)
                    {
                        DisposedCheck();
                        throw;
                    }
                }
            }
            #endregion

            #region Object overrides

            public override string ToString()
            {
                // A null cache means the proxy was disposed. An empty cache shows its recorded
                // reason, such as Not Read, Cleared or an exception type name; otherwise the
                // entries are joined with commas.
                if (_cachedIntrinsics == null)
                    return "<Empty (null)>";
                else if (_cachedIntrinsics.IsEmpty)
                    return string.Format("<Empty ({0})>", _cacheEmptyReason);
                else
                {
                    StringBuilder fmt = new StringBuilder();
                    Dictionary<string, CCTIntrinsic> intrinsics = GetIntrinsics();
                    foreach (CCTIntrinsic intr in intrinsics.Values)
                    {
                        if (fmt.Length > 0) fmt.Append(", ");
                        fmt.Append(intr.ToString());
                    }
                    return fmt.ToString();
                }
            }

            #endregion

            #region IDisposable

            private bool IsDisposed
            {
                get
                {
                    // Disposal is marked only by the dropped contact reference.
                    return _contact == null;
                }
            }

            private void DisposedCheck()
            {
                if (IsDisposed) throw new ObjectDisposedException("Intrinsics");
            }
                
            /// <summary>
            /// A second call finds _contact null and does nothing.
            /// </summary>
            public void Dispose()
            {
                if (_contact != null)
                {
                    _contact = null;
                    _cachedIntrinsics.Clear();
                    _cachedIntrinsics = null;
                }
            }

            #endregion

            #region Instance fields

            /// <summary>
            /// Owning contact, used for remote reads, writes and logging; set to null by Dispose.
            /// </summary>
            private ContactProxy _contact;
            private PropertyCache<Dictionary<string, CCTIntrinsic>> _cachedIntrinsics = new PropertyCache<Dictionary<string, CCTIntrinsic>>();
            /// <summary>
            /// Starts as Not Read and is overwritten by Clear and by failed fetches; only ToString
            /// reads it.
            /// </summary>
            private string _cacheEmptyReason = "Not Read";

            #endregion
        }
        #endregion IntrinsicsProxy class

        #region Instance fields

        /// <summary>
        /// None means nothing has been derived from the connections yet, so Permissions uses the
        /// base value.
        /// </summary>
        private AccessPermissions _computedPerms = AccessPermissions.None;
        /// <summary>
        /// Route-point connection count, changed only through Interlocked.
        /// </summary>
        private int _RPConns = 0;
        /// <summary>
        /// Set by the first Connections read; until then, ValidateRPConnectionList always queries.
        /// </summary>
        private bool _connsQueried = false;
        /// <summary>
        /// Also serves as the lock object for itself; PerformFinalCleanup sets it to null.
        /// </summary>
        private List<ConnectionProxy> _connections = new List<ConnectionProxy>();

        // Mapped Activity Code Cache
        private List<ContactCenterCode> mappedActivityCodes;
        /// <summary>
        /// Created on first use by an Intrinsics event or by the Intrinsics getter while caching is
        /// allowed.
        /// </summary>
        private IntrinsicsProxy _intrinsics;
        private PropertyCache<string> _calledAddressCache = new PropertyCache<string>();
        private PropertyCache<string> _callingAddressCache = new PropertyCache<string>();
        private PropertyCache<string> _origDestCache = new PropertyCache<string>();
        private PropertyCache<string[]> _contactTypesCache = new PropertyCache<string[]>();
        private PropertyCache<string> _callingTerminalCache = new PropertyCache<string>();
        private PropertyCache<string> _lastRedirectedAddrCache = new PropertyCache<string>();
        private PropertyCache<string> _mainContactIDCache = new PropertyCache<string>();
        private PropertyCache<bool> _isMonitoredCache = new PropertyCache<bool>();
        private PropertyCache<bool> _hasRPCCache = new PropertyCache<bool>();
        /// <summary>
        /// Set by LoadPropertyCache so the bulk query runs at most once per contact.
        /// </summary>
        private bool bCacheLoaded = false;
        private PropertyCache<string> _attachedDataCache = new PropertyCache<string>();

        private PropertyCache<string> _uuiCache = new PropertyCache<string>();
        private PropertyCache<CCTResourceCapabilities> _cachedCapabilities = new PropertyCache<CCTResourceCapabilities>();

        #endregion Instance fields
    }
}
