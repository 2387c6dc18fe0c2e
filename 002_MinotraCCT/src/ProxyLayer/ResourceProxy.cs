/*
 * Implements the shared base for client-side proxies of server resources, which reach the server
 * through their owning session proxy. Property reads, property writes, remote calls and event
 * subscriptions all pass permission and disposal checks first, then go to the session. Some
 * property values can be cached locally, but only while a property-changed handler is installed
 * (or the session holds one and the resource has full permissions), so property-changed events can
 * keep the cache current. A per-resource list of "nailed up" event types keeps a server event
 * stream open after its last handler is removed. Disposal runs in two phases, Active to Disposing
 * to Disposed, and the session can finish the second phase later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer
{
    internal abstract class ResourceProxy : ProxyObject
    {
        /// <summary>
        /// Default permission that the read helpers require when a caller passes none.
        /// </summary>
        const AccessPermissions _defaultReadPermission = AccessPermissions.Examine;
        /// <summary>
        /// Default permission for property writes and remote calls when none is given;
        /// CallRemoteVoidMethod always requires it.
        /// </summary>
        const AccessPermissions _defaultSetPermission = AccessPermissions.Control;
        
        /// <summary>
        /// Name of this resource's property-changed event, built from the resource type;
        /// DoPropertyCaching counts handlers under this name.
        /// </summary>
        protected string                _propertyChangedEventName;
        /// <summary>
        /// Set only by FastDispose; it suppresses the disposal traces in both cleanup phases.
        /// </summary>
        bool                            _fastDisposal;
        /// <summary>
        /// Event types whose server notifications must stay enabled even with no handlers; created
        /// on first use and guarded by lock(this).
        /// </summary>
        List<string>                    _nailedUpEventTypes;

        /// <summary>
        /// Disposal only moves forward: Active, then Disposing after PerformInitialCleanup starts,
        /// then Disposed once PerformFinalCleanup runs.
        /// </summary>
        enum DisposalState { Active, Disposing, Disposed };
        /// <summary>
        /// DisposedCheck passes only in Active, while FullyDisposedCheck passes in Active and
        /// Disposing, so basic reads and Session still work during the gap between the phases.
        /// </summary>
        DisposalState       _disposalState = DisposalState.Active;

        internal ResourceProxy(SessionProxy session, CCTResourceDescription resDesc) :
            base(session, resDesc)
        {
            // The session is told about the proxy before the constructor finishes, so it can see a
            // proxy whose event name is not set yet.
            _session.ResourceProxyCreated(this);
            // For example, a description whose Type is "Device" gives the event name
            // "DevicePropertyChanged".
            _propertyChangedEventName = resDesc.Type + "PropertyChanged";
        }

        /// <summary>
        /// Each subclass turns a property event into the event arguments passed to the application,
        /// and can refresh its caches with the Cache*PropertyValue helpers.
        /// </summary>
        internal abstract CCTEventArgs HandlePropertyEvent(ProxyObject sender, CCTEvent propEvent);
        
        /// <summary>
        /// Stores the permissions the server sent, then links or unlinks this proxy as an owned
        /// resource of the session; returns null so no application event is raised.
        /// </summary>
        internal virtual CCTEventArgs HandleStateEvent(ProxyObject sender, CCTResourceState newState, CCTResourceCapabilities newCaps, CCTResourcePermissions newPerms)
        {
            // ONLY update our permissions from the server if this event is for ourselves.  State events
            //  aren't generated just for resource types, so no testing is required.
            Description.Permissions = newPerms;

            // Ownership needs the exact value All; a permission set with any flag missing unlinks
            // the resource.
            if (newPerms == CCTResourcePermissions.All)
            {
                Session.LinkOwnedResource(this);
            }
            else
            {
                Session.UnlinkOwnedResource(this);
            }

            // this base implementation doesn't pass anything onward to the application
            return null;
        }

        /// <summary>
        /// Default handling of signal events raises nothing; subclasses override it to produce
        /// event arguments.
        /// </summary>
        internal virtual CCTEventArgs HandleSignalEvent(ProxyObject sender, string signalEvent)
        {
            return null;
        }

        /// <summary>
        /// Throws only once disposal is complete, so Dispose(true) can still reach the session to
        /// queue this proxy while in the Disposing state.
        /// </summary>
        internal override SessionProxy Session
        {
            get
            {
                FullyDisposedCheck();
                return base.Session;
            }
        }

        /// <summary>
        /// Merges the handlers installed on this resource with those on the owning session when
        /// this resource is controllable; returns null when neither side has any.
        /// </summary>
        internal override List<EventHandlerProxy> GetInstalledEventHandlers(string eventType)
        {
            List<EventHandlerProxy> resourceHdlrs = base.GetInstalledEventHandlers(eventType);
            List<EventHandlerProxy> sessionHdlrs = null;

            // for resource-type events, we need to take into account handlers installed on the containing
            //  session, if we are controllable

            if (IsControllable)
            {
                // Session-level handlers count only when the Control permission bit is set, so a
                // resource that can only be examined ignores them.
                sessionHdlrs = Session.GetInstalledEventHandlers(eventType);
            }

            // if only one handler table has entries, return it directly
            if (resourceHdlrs != null && sessionHdlrs != null)
            {
                // Session handlers are appended to the list returned by the base class, so
                // resource handlers come first in the combined list.
                resourceHdlrs.AddRange(sessionHdlrs);
                return resourceHdlrs;
            }
            else if (resourceHdlrs != null)
            {
                return resourceHdlrs;
            }
            else if (sessionHdlrs != null)
            {
                return sessionHdlrs;
            }

            return null;
        }

        // interface code

        // derivative classes inherit this "Access.Permissions" property, which allows the querying of
        //  capabilities; this property is useful in applications to determine what functionality should 
        // be readily accessible

        public virtual AccessPermissions Permissions
        {
            // Converts the server's permission flags straight to the public enum, which relies on
            // both enums sharing the same bit values.
            get { return (AccessPermissions)Description.Permissions; }
        }

        internal bool IsControllable
        {
            // True only when the Control bit is set, whatever other flags are present.
            get { return ((Permissions & AccessPermissions.Control) == AccessPermissions.Control); }
        }

        internal void AddPermissions(CCTResourcePermissions permsToAdd)
        {
            // ORs flags into the description; flags already present stay set and nothing is
            // removed.
            Description.Permissions |= permsToAdd;
        }

        // ---

        protected void PropertyGetCheck(String propName, AccessPermissions permRequired)
        {
            // Reads that need no permission use the weaker FullyDisposedCheck, so they still
            // succeed while disposal is in progress; every other read fails once disposal has
            // begun.
            if (permRequired == AccessPermissions.None)
                FullyDisposedCheck();
            else
                DisposedCheck();
            
            // The trace is written before the permission test, so denied reads also show up in the
            // trace.
            ClientCallTrace(propName + ".get");
            
            // Every required bit must be present: with Examine|Control required and only Examine
            // held, the masked value is Examine, not equal, so this throws.
            if ((Permissions & permRequired) != permRequired)
            {
                ClientCallTrace(propName + ".get: Throwing PermissionException({0}); CurrentPerms={1}", permRequired, Permissions);
                throw new PermissionException(permRequired, CompleteType, Name, "get", propName);
            }
            // Any read that needs Control also waits until the session has finished acquiring
            // resources.
            if (((permRequired & AccessPermissions.Control) == AccessPermissions.Control) && !Session.ResourcesAcquired)
            {
                String eMessage = String.Format("The \"{0}\" property cannot be read until session resource acquisition has been completed.", propName);
                ClientCallTrace(propName + ".get: Throwing NotSupportedException({0})", eMessage);
                throw new System.NotSupportedException(eMessage);
            }
        }

        /// <summary>
        /// Shorthand for a read that needs Examine.
        /// </summary>
        protected void PropertyGetCheck(String propName)
        {
            PropertyGetCheck(propName, AccessPermissions.Examine);
        }
        
        /// <summary>
        /// Shorthand for a read that needs no permission but still fails on a fully disposed proxy.
        /// </summary>
        protected void BasicPropertyGetCheck(String propName)
        {
            PropertyGetCheck(propName, AccessPermissions.None);
        }
        
        /// <summary>
        /// Write-side counterpart of PropertyGetCheck: a write is never allowed once disposal has
        /// begun, needs every required bit, and for Control also needs completed acquisition and a
        /// controllable client profile.
        /// </summary>
        protected void PropertySetCheck(String propName, AccessPermissions permRequired, object newvalue)
        {
            DisposedCheck();
    
            // The new value is traced before any test, so rejected writes are still recorded along
            // with their value.
            ClientCallTrace(propName + ".set ({0})", Tracer.PrintObject(newvalue));
            
            if ((Permissions & permRequired) != permRequired)
            {
                ClientCallTrace(propName + ".set: Throwing PermissionException({0}); CurrentPerms={1}", permRequired, Permissions);
                throw new PermissionException(permRequired, CompleteType, Name, "set", propName);
            }
            if (((permRequired & AccessPermissions.Control) == AccessPermissions.Control) && !Session.ResourcesAcquired)
            {
                String eMessage = String.Format("The \"{0}\" property cannot be set until session resource acquisition has been completed.", propName);
                ClientCallTrace(propName + ".set: Throwing NotSupportedException({0})", eMessage);
                throw new System.NotSupportedException(eMessage);
            }
            
            // The profile test comes after the acquisition test, so an unacquired session reports
            // the acquisition message first.
            if (((permRequired & AccessPermissions.Control) == AccessPermissions.Control) && !Session.ControllableProfile)
            {
                String eMessage = String.Format("The \"{0}\" property cannot be set when using the {1} client profile.", propName, Session.Profile);
                ClientCallTrace(propName + ".set: Throwing NotSupportedException({0})", eMessage);
                throw new System.NotSupportedException(eMessage);
            }
        }
        
        /// <summary>
        /// Writes default to needing Control, so they also pass the acquisition and profile tests.
        /// </summary>
        protected void PropertySetCheck(String propName, object newvalue)
        {
            PropertySetCheck(propName, _defaultSetPermission, newvalue);
        }
        
        /// <summary>
        /// Same rule set as PropertySetCheck, applied to remote calls; the method name and
        /// arguments are traced before any test.
        /// </summary>
        private void RemoteMethodCheck(String methodName, AccessPermissions permRequired, params object[] parms)
        {
            DisposedCheck();
            
            ClientCallTrace(Tracer.PrintMethodCall(methodName, parms));
        
            if ((Permissions & permRequired) != permRequired)
            {
                ClientCallTrace(methodName + ": Throwing PermissionException({0}); CurrentPerms={1}", permRequired, Permissions);
                throw new PermissionException(permRequired, CompleteType, Name, methodName);
            }
            if (((permRequired & AccessPermissions.Control) == AccessPermissions.Control) && !Session.ResourcesAcquired)
            {
                String eMessage = String.Format("The \"{0}\" method cannot be called until session resource acquisition has been completed.", methodName);
                ClientCallTrace(methodName + ": Throwing NotSupportedException({0})", eMessage);
                throw new System.NotSupportedException(eMessage);
            }
            if (((permRequired & AccessPermissions.Control) == AccessPermissions.Control) && !Session.ControllableProfile)
            {
                String eMessage = String.Format("The \"{0}\" method cannot be called when using the {1} client profile.", methodName, Session.Profile);
                ClientCallTrace(methodName + ": Throwing NotSupportedException({0})", eMessage);
                throw new System.NotSupportedException(eMessage);
            }
        }

        /// <summary>
        /// Subscribing needs an Active proxy and any overlap with the Listen bit; unlike the other
        /// checks, the permission failure is not traced.
        /// </summary>
        protected void AddEventCheck(String evtName)
        {
            DisposedCheck("An event handler cannot be added to a disposed object.");

            ClientCallTrace(evtName + " +=");
            
            if ((Permissions & AccessPermissions.Listen) == 0)
            {
                throw new PermissionException(AccessPermissions.Listen, CompleteType, Name);
            }
        }
        
        // ---
        
        protected static void CheckStringArgument(String argValue, String argName)
        {
            // A null argument gives ArgumentNullException and an empty one gives
            // ArgumentException, both naming the argument.
            if (argValue == null)
            {
                throw new ArgumentNullException(argName);
            }
            else if (argValue.Length == 0)
            {
                String descr = String.Format("The supplied \"{0}\" argument is invalid (an empty string).", argName);
                throw new ArgumentException(descr, argName);
            }
        }
        
        /// <summary>
        /// Same rules as CheckStringArgument, except an empty address raises InvalidPartyException,
        /// which carries the method name and the party label.
        /// </summary>
        protected void CheckAddressStringArgument(String methodName, String address, String argName, String party)
        {
            if (address == null)
            {
                throw new ArgumentNullException(argName);
            }
            else if (address.Length == 0)
            {
                String descr = String.Format("The supplied \"{0}\" argument is invalid (an empty string).", argName);
                throw new InvalidPartyException(this, methodName, descr, party);
            }
        }

        /// <summary>
        /// Asks the session for the descriptions of resources of the given type related to this
        /// one.
        /// </summary>
        protected List<CCTResourceDescription> GetRelatedResources(String relatedType)
        {
            return _session.GetRelatedResources(this, relatedType);
        }

        /// <summary>
        /// Checks permission and state, then reads the value through the session; it can return
        /// null directly from the server.
        /// </summary>
        protected object GetRemoteProperty(String propertyName, AccessPermissions permRequired)
        {
            PropertyGetCheck(propertyName, permRequired);
            // Returns null when disposal finished after the check passed, without calling the
            // session.
            if (IsFullyDisposed)
                return null;
            
            return _session.GetPropertyValue(this, propertyName);
        }
        
        protected object GetRemoteProperty(String propertyName)
        {
            return GetRemoteProperty(propertyName, _defaultReadPermission);
        }

        /// <summary>
        /// A null value passes through as null; any other value that is not exactly String is
        /// logged and raised as a protocol error.
        /// </summary>
        protected String GetRemoteStringProperty(String propertyName, AccessPermissions permRequired)
        {
            Object probe = GetRemoteProperty(propertyName, permRequired);
            
            if (probe != null && probe.GetType() != typeof(String))
            {
                String msg = String.Format("Query of string property \"{0}\" returned a non-string value ({1}).", propertyName, probe.GetType());
                LogError(msg);
                throw new OperationFailureException(this, propertyName + ".get", Error.ProtocolError, msg);
            }
            return probe as String;
        }

        protected String GetRemoteStringProperty(String propertyName)
        {
            return GetRemoteStringProperty(propertyName, _defaultReadPermission);
        }

        /// <summary>
        /// Unlike the string reader, null is a protocol error here, since a bool cannot carry it;
        /// callers get a real bool or an exception.
        /// </summary>
        protected bool GetRemoteBooleanProperty(String propertyName, AccessPermissions permRequired)
        {
            Object probe = GetRemoteProperty(propertyName, permRequired);
            
            if (probe == null)
            {
                String msg = String.Format("Query of boolean property \"{0}\" returned a null value.", propertyName);
                LogError(msg);
                throw new OperationFailureException(this, propertyName + ".get", Error.ProtocolError, msg);
            }
            else if (probe.GetType() != typeof(bool))
            {
                String msg = String.Format("Query of boolean property \"{0}\" returned a non-boolean value ({1}).", propertyName, probe.GetType());
                LogError(msg);
                throw new OperationFailureException(this, propertyName + ".get", Error.ProtocolError, msg);
            }
            
            return (bool) probe;
        }

        protected bool GetRemoteBooleanProperty(String propertyName)
        {
            return GetRemoteBooleanProperty(propertyName, _defaultReadPermission);
        }

        /// <summary>
        /// Uses the default Examine permission; null passes through, and any type other than
        /// exactly ArrayList is a protocol error.
        /// </summary>
        protected ArrayList GetRemoteArrayProperty(String propertyName)
        {
            Object probe = GetRemoteProperty(propertyName);
            
            if (probe != null && probe.GetType() != typeof(ArrayList))
            {
                String msg = String.Format("Query of ArrayList property \"{0}\" returned a non-ArrayList value ({1}).", propertyName, probe.GetType());
                LogError(msg);
                throw new OperationFailureException(this, propertyName + ".get", Error.ProtocolError, msg);
            }
            
            return probe as ArrayList;
        }
        
        /// <summary>
        /// The cast with as accepts List&lt;String&gt; and its subclasses; null passes through as
        /// null.
        /// </summary>
        protected List<String> GetRemoteStringListProperty(String propertyName)
        {
            List<String> result = null;
            Object probe = GetRemoteProperty(propertyName);
            
            if (probe != null)
            {
                result = probe as List<String>;
                if (result == null)
                {
                    String msg = String.Format("Query of StringList property \"{0}\" returned a non-List value ({1}).", propertyName, probe.GetType());
                    LogError(msg);
                    throw new OperationFailureException(this, propertyName + ".get", Error.ProtocolError, msg);
                }
            }
            
            return result;
        }
        
        /// <summary>
        /// Reads a string list and converts it with Converter.ToKeyValueList; a null list gives a
        /// null result without conversion.
        /// </summary>
        protected List<KeyValueListEntry> GetRemoteKeyValueListProperty(String propertyName)
        {
            List<KeyValueListEntry> result = null;
            List<String> temp = GetRemoteStringListProperty(propertyName);
            
            if (temp != null)
            {
                result = Converter.ToKeyValueList(temp);
            }
            
            return result;
        }

        /// <summary>
        /// The server sends enums as a boxed int; null or a non-int is a protocol error, while an
        /// int outside T only logs a warning.
        /// </summary>
        protected T GetRemoteEnumProperty<T>(string propertyName, AccessPermissions permRequired)
        {
            T                           result = default(T);
            Object                      probe = GetRemoteProperty(propertyName, permRequired);

            if (probe == null)
            {
                String msg = $"Query of enumerated type property \"{propertyName}\" returned a null value.";
                LogError(msg);
                throw new OperationFailureException(this, $"{propertyName}.get", Error.ProtocolError, msg);
            }
            if (probe.GetType() != typeof(int))
            {
                String msg = $"Query of enumerated type property \"{propertyName}\" returned a non-integer value ({probe.GetType()}).";
                LogError(msg);
                throw new OperationFailureException(this, $"{propertyName}.get", Error.ProtocolError, msg);
            }

            // For example, a raw value of 7 that T does not define leaves the result at
            // default(T), the enum's zero value, instead of throwing.
            if (!Enum.IsDefined(typeof(T), (int)probe))
            {
                LogWarning("Enumeration property \"{0} {1}\" returned an unknown value of {2}.", typeof(T).Name, propertyName, probe);
            }
            else
            {
                // Unboxing the int to T only succeeds when T is an enum whose underlying type is
                // int; other types throw InvalidCastException here.
                result = (T)probe;
            }

            return result;
        }

        protected T GetRemoteEnumProperty<T>(string propertyName)
        {
            return GetRemoteEnumProperty<T>(propertyName, _defaultReadPermission);
        }
        
        // ---
        
        protected void SetRemoteProperty(String propertyName, object value)
        {
            // PropertySetCheck runs with the default Control permission, so every remote write
            // needs Control.
            PropertySetCheck(propertyName, value);
            _session.SetPropertyValue(this, propertyName, value);
        }
    
        /// <summary>
        /// Calls need Control by default; callers pass a weaker permission such as Examine for
        /// query-style methods.
        /// </summary>
        protected Object CallRemoteMethod(String methodName, AccessPermissions permRequired, params object[] parms)
        {
            RemoteMethodCheck(methodName, permRequired, parms);
            return _session.CallRemoteMethod(this, methodName, parms);
        }

        protected Object CallRemoteMethod(String methodName, params object[] parms)
        {
            return CallRemoteMethod(methodName, _defaultSetPermission, parms);
        }

        protected void CallRemoteVoidMethod(String methodName, params object[] parms)
        {
            RemoteMethodCheck(methodName, _defaultSetPermission, parms);
            // Void calls always require Control, since no overload takes a permission.
            _session .CallRemoteVoidMethod(this, methodName, parms);
        }

        // ---

        protected bool IsNailedUp(String eventType)
        {
            bool nailedUp = false;
            // The nailed-up list is guarded by lock(this), the same lock used by AddNailedUpEvent
            // and RemoveNailedUpEvent.
            lock (this)
            {
                if (_nailedUpEventTypes != null)
                {
                    nailedUp = _nailedUpEventTypes.Contains(eventType);
                }
            }
            return nailedUp;
        }

        /// <summary>
        /// Adding the same type twice has no effect; the list keeps one entry per event type.
        /// </summary>
        protected void AddNailedUpEvent(String eventType)
        {
            lock (this)
            {
                if (_nailedUpEventTypes == null)
                {
                    _nailedUpEventTypes = new List<String>();
                }
                if (!_nailedUpEventTypes.Contains(eventType))
                {
                    _nailedUpEventTypes.Add(eventType);
                }
            }
        }

        /// <summary>
        /// Un-nails an event type, and when no handlers remain for it, may later turn off its
        /// server notifications on a pool thread.
        /// </summary>
        protected void RemoveNailedUpEvent(String eventType)
        {
            bool doDisableCheck = false;
            lock (this)
            {
                if (_nailedUpEventTypes != null)
                {
                    // ---
                    // the idea here is to disable the event notifications from the server iff:
                    // 1.) All of the event handlers for this eventType have been removed, 
                    //          (We'll be not-nailed-up by this point, because we are inside a lock )
                    //              AND
                    // 2.) We do not have "View All" ACL on this resource, so we can be sure that no other 
                    //          application is listening too. (We have to hold off on disabling from the 
                    //          server iff we are a view all application). 
                    // 
                    // If we have view all, we disable later, via a background thread that can check if we
                    //  are completely not nailed up.
                    // ---
                    if (_nailedUpEventTypes.Contains(eventType))
                    {
                        _nailedUpEventTypes.Remove(eventType);
                        // The handler count is taken inside the lock, so it matches the moment the
                        // type was removed from the list.
                        doDisableCheck = (GetEventHandlerCount(eventType) == 0);
                    }
                }
            }

            // ---
            // Let's pick up the eventtype check later, in the background.
            // ---
            if (doDisableCheck && Permissions == AccessPermissions.Monitor)
            {
                // The disable runs on the thread pool, and only when the permission set is exactly
                // Monitor; other permission sets leave the stream on here.
                ThreadPool.QueueUserWorkItem(new WaitCallback(BackgroundEventDisabler), eventType);
            }
        }

        // check if we are not still listening, from a different thread
        private void BackgroundEventDisabler(Object state)
        {
            // Both conditions are checked again because a handler or a nail may have been added
            // after the work item was queued.
            String eventType = (String)state;
            if ((!IsNailedUp(eventType)) && (GetEventHandlerCount(eventType) == 0))
            {
                // Turns the server's event stream for this type off.
                _session.ControlEvents(this, eventType, false);
            }
        }

        protected void AddEventHandler(String eventType, Object proxyTarget)
        {
            // Subscribing fails with ObjectDisposedException or PermissionException before
            // anything is recorded.
            AddEventCheck(eventType);
            
            // The server stream is enabled only when InsertEventHandler returns true; other
            // handler additions only update local tables.
            if (InsertEventHandler(eventType, proxyTarget))
            {
                _session.ControlEvents(this, eventType, true);
            }
        }

        protected void RemoveEventHandler(String eventType, Object proxyTarget)
        {
            // Removing a handler after disposal has started is silently ignored instead of
            // throwing.
            if (IsDisposed) return;
            
            // The caching status is taken before removal; handlers for the property-changed event
            // are one of its inputs.
            bool doingPropertyCaching = DoPropertyCaching;

            if (DeleteEventHandler(eventType, proxyTarget))
            {
                // we've removed the last handler for this event type
                if (!IsNailedUp(eventType))
                {
                    ClientCallTrace(eventType + " -=");
                    // With no nail on the type, the stream is turned off as soon as its last
                    // handler goes.
                    _session.ControlEvents(this, eventType, false);
                }
                else
                {
                    // A nailed-up stream stays on; RemoveNailedUpEvent can turn it off later.
                    ClientCallTrace(eventType + " -=  [Postponed until event stream is no longer needed]");
                }
            }
            else
            {
                // other handlers exist for this event type
                ClientCallTrace(eventType + " -=  [Not the last event handler installed on this resource]");
            }
            
            bool stillDoingPropertyCaching = DoPropertyCaching;
            // Once no property-changed handler keeps cached values current, ClearPropertyCache
            // drops them so later reads go to the server.
            if (doingPropertyCaching && !stillDoingPropertyCaching)
            {
                ClearPropertyCache();
            }
        }
        
        /// <summary>
        /// Caching is on only while the proxy is Active, the session allows caching, and some
        /// property-changed handler exists, either on this resource or, when permissions equal All,
        /// on the session.
        /// </summary>
        protected virtual bool DoPropertyCaching
        {
            get
            {
                if (!IsDisposed && !Session.IsCachingDisabled)
                {
                    if (GetEventHandlerCount(_propertyChangedEventName) > 0)
                    {
                        return true;
                    }

                    // Session-level handlers count only when the permission value is exactly All;
                    // a subset such as Examine|Control does not qualify.
                    if (Permissions == AccessPermissions.All)
                    {
                        if (Session.GetEventHandlerCount(_propertyChangedEventName) > 0)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Hook that subclasses override to empty their property caches; the base holds no caches.
        /// </summary>
        protected virtual void ClearPropertyCache()
        {
        }
        
        /// <summary>
        /// Returns null when the proxy is disposed or has no session, and also when the session
        /// reference is cleared during the call.
        /// </summary>
        protected CCTResourceCapabilities GetResourceCapabilities()
        {
            if (!IsDisposed && Session != null)
            {
                try
                {
                    // DN137654:
                    // Note that if the Session has been concurrently Disposed since the previous line, then 
                    // the _session reference will have been zeroed. This is the reason for the try/catch...
                    return Session.GetCapabilities(this);
                }
                catch (System.NullReferenceException)
                {
                }
            }

            return null;
        }
        
        /// <summary>
        /// On a cache hit this returns the stored value with no permission check, unlike the other
        /// cached readers; when caching is off every call goes to the session.
        /// </summary>
        protected CCTResourceCapabilities GetCachedCapabilities(PropertyCache<CCTResourceCapabilities> cache)
        {
            if (IsDisposed)
            {
                return null;
            }

            if (DoPropertyCaching)
            {
                bool                        cacheIsEmpty;
                CCTResourceCapabilities     result;
                
                // Read the cache atomically
                lock (cache) 
                {
                    // Emptiness and value are read under one lock so they belong to the same cache
                    // state.
                    cacheIsEmpty = cache.IsEmpty;
                    result = cache.Value;
                }

                if (cacheIsEmpty)
                {
                    result = GetResourceCapabilities();
                    // The fetched value, null included, is stored in the cache.
                    cache.Value = result;
                }
                
                return result;
            }

            return GetResourceCapabilities();
        }
        
        /// <summary>
        /// Reads a boolean through the cache when caching is on; both cache hits and misses enforce
        /// cache.ReadPermission.
        /// </summary>
        protected bool GetCachedBooleanProperty(String propertyName, PropertyCache<bool> cache)
        {
            bool                        result;

            if (DoPropertyCaching)
            {
                bool                        cacheIsEmpty;

                // Read the cache atomically
                lock (cache) 
                {
                    cacheIsEmpty = cache.IsEmpty;
                    result = cache.Value;
                }
    
                if (cacheIsEmpty)
                {
                    // GetRemoteBooleanProperty throws on null or non-boolean values.
                    result = GetRemoteBooleanProperty(propertyName, cache.ReadPermission);
                    cache.Value = result;
                }
                else
                {
                    // A cache hit still runs the read check, so disposal and permission errors and
                    // the call trace match an uncached read.
                    PropertyGetCheck(propertyName, cache.ReadPermission);
                }
            }
            else
            {
                result = GetRemoteBooleanProperty(propertyName, cache.ReadPermission);
            }
            
            return result;
        }

        /// <summary>
        /// A null cache only logs a warning and writes nothing to the server.
        /// </summary>
        protected void SetCachedBooleanProperty(String propertyName, PropertyCache<bool> cache, bool newValue)
        {
            if (cache == null)
            {
                LogWarning("SetCachedBooleanProperty(Property={0}, Value={1}): Doing nothing; null cache argument", propertyName, newValue); 
                return;
            }
            // Clearing before the remote write makes readers during the write fetch fresh values
            // instead of the old cached one.
            cache.Clear();
            SetRemoteProperty(propertyName, newValue);

            //  If we have property caching on, then update the cache with this new value
            //   iff no other threads have updated the cache in the meantime
            if (DoPropertyCaching)
            {
                // Under the lock, the written value is stored only if nothing has filled the cache
                // since it was cleared, so a value from a property-changed event is kept.
                lock (cache)
                {
                    if (cache.IsEmpty)
                    {
                        cache.Value = newValue;
                    }
                }
            }
        }

        /// <summary>
        /// Validates a boolean from a property-changed event and returns whether it was usable;
        /// with caching on, a usable value is stored and an unusable one empties the cache so the
        /// next read goes to the server.
        /// </summary>
        protected bool CacheBooleanPropertyValue(String propertyName, PropertyCache<bool> cache, object newValue)
        {
            bool result = false;
            if (newValue == null)
            {
                LogWarning("Boolean value expected in \"{0}\" property changed event is null.", propertyName);
            }
            else if (newValue.GetType() != typeof(bool))
            {
                LogWarning("Boolean value expected in \"{0}\" property changed event is actually of type {1}.", propertyName, newValue.GetType());
            }
            else
            {
                result = true;
            }
            
            if (DoPropertyCaching)
            {
                if (result)
                    cache.Value = (bool)newValue;
                else
                    cache.Clear();
            }

            return result;
        }
        
        /// <summary>
        /// String version of GetCachedBooleanProperty; a cached null is a valid hit because
        /// emptiness is tracked apart from the value.
        /// </summary>
        protected String GetCachedStringProperty(String propertyName, PropertyCache<String> cache)
        {
            String                      result = null;

            if (DoPropertyCaching)
            {
                bool                        cacheIsEmpty;

                // Read the cache atomically
                lock (cache) 
                {
                    cacheIsEmpty = cache.IsEmpty;
                    result = cache.Value;
                }
    
                if (cacheIsEmpty)
                {
                    result = GetRemoteStringProperty(propertyName, cache.ReadPermission);
                    cache.Value = result;
                }
                else
                {
                    PropertyGetCheck(propertyName, cache.ReadPermission);
                }
            }
            else
            {
                result = GetRemoteStringProperty(propertyName, cache.ReadPermission);
            }
            
            return result;
        }

        /// <summary>
        /// String version of SetCachedBooleanProperty, with the same clear, write, then
        /// fill-if-empty order.
        /// </summary>
        protected void SetCachedStringProperty(String propertyName, PropertyCache<String> cache, String newValue)
        {
            if (cache == null)
            {
                LogWarning("SetCachedStringProperty(Property={0}, Value={1}): Doing nothing; null cache argument", propertyName, newValue); 
                return;
            }
            cache.Clear();
            SetRemoteProperty(propertyName, newValue);

            //  If we have property caching on, then update the cache with this new value
            //   iff no other threads have updated the cache in the meantime
            if (DoPropertyCaching)
            {
                lock (cache)
                {
                    if (cache.IsEmpty)
                    {
                        cache.Value = newValue;
                    }
                }
            }
        }

        /// <summary>
        /// Caches in a caller-owned field in which null means "not cached", so a property whose
        /// server value is null is fetched again on every read.
        /// </summary>
        protected String GetCachedStringProperty(String propertyName, AccessPermissions permRequired, ref String cachedValue)
        {
            if (DoPropertyCaching)
            {
                String result = cachedValue;
                if (result == null)
                {
                    // The fetched value is written back through the ref parameter, so the caller's
                    // field holds it for later reads.
                    result = cachedValue = GetRemoteStringProperty(propertyName, permRequired);
                }
                else
                {
                    PropertyGetCheck(propertyName, permRequired);
                }
                return result;
            }
            return GetRemoteStringProperty(propertyName, permRequired);
        }

        /// <summary>
        /// Shorthand that requires the default Examine permission.
        /// </summary>
        protected String GetCachedStringProperty(String propertyName, ref String cachedValue)
        {
            return GetCachedStringProperty(propertyName, _defaultReadPermission, ref cachedValue);
        }
        
        /// <summary>
        /// Unlike the boolean version, null counts as valid here and is cached as a null string;
        /// only a non-string type is rejected.
        /// </summary>
        protected bool CacheStringPropertyValue(String propertyName, PropertyCache<String> cache, object newValue)
        {
            bool result = false;
            if (newValue == null)
            {
                result = true;
            }
            else if (newValue.GetType() != typeof(String))
            {
                LogWarning("String value expected in \"{0}\" property changed event is actually of type {1}.", propertyName, newValue.GetType());
            }
            else
            {
                result = true;
            }
            
            if (DoPropertyCaching)
            {
                if (result)
                    cache.Value = (String)newValue;
                else
                    cache.Clear();
            }

            return result;
        }

        /// <summary>
        /// Generic cached reader for reference types; a value that is not a T becomes null through
        /// the as cast.
        /// </summary>
        protected T GetCachedResourceProperty<T>(String propertyName, PropertyCache<T> cache) where T:class
        {
            T result;

            if (DoPropertyCaching)
            {
                bool cacheIsEmpty;
        
                // Read the cache atomically
                lock (cache) 
                {
                    cacheIsEmpty = cache.IsEmpty;
                    result = cache.Value;
                }

                if (cacheIsEmpty)
                {
                    result = GetRemoteProperty(propertyName, cache.ReadPermission) as T;
                    // The cache is filled only while the proxy is Active.
                    if (!IsDisposed)
                    {
                        try
                        {
                            // Update the cache atomically
                            lock (cache) 
                            {
                                if (cache.IsEmpty)
                                {
                                    cache.Value = result;
                                }
                                else
                                {
                                    cache.Clear();
                                }
                            }
                        } 
                        catch (System.ArgumentNullException)
                        { 
                            // DN132018:
                            // The cache.Value setter will throw this exception if StateCache has been disposed while it 
                            // was here. Issue is caused by a race condition between our dispose thread.
                        }
                        catch (System.NullReferenceException)
                        {
                            // DN137654: 
                            // A ResourceProxy does not have locks. This means that a disposal thread can run concurrently
                            // with another operational thread (aside: this we have known for some time).
                            // One failure mode of this (and there are several) is that when the 'lock' above ("GetCachedResourceProperty") begins execution
                            // it will throw when it attempts to access the _session reference (which may have been zeroed
                            // by a concurrent thread working inside of "Dispose()").
                        }
                    }
                }
                else
                {
                    // A cache hit runs the same read check as an uncached read.
                    PropertyGetCheck(propertyName, cache.ReadPermission);
                }
            }
            else
            {
                result = GetRemoteProperty(propertyName, cache.ReadPermission) as T;
            }
            
            return result;
        }

        /// <summary>
        /// First disposal phase: the session is notified, this proxy is unlinked as an owned
        /// resource, and the session deletes the resource.
        /// </summary>
        protected virtual void PerformInitialCleanup()
        {
            if (!_fastDisposal)
            {
                InitialDisposalTrace();
            }

            _session.ResourceProxyDisposed(this);

            _session.UnlinkOwnedResource(this);
            _session.DeleteResource(this);
        }

        /// <summary>
        /// Second disposal phase: clears the session link and stops the finalizer from running
        /// FastDispose again.
        /// </summary>
        protected virtual void PerformFinalCleanup()
        {
            if (!_fastDisposal)
            {
                // must trace this before breaking the _session link
                FinalDisposalTrace();
            }

            // After this, _session is null, so any later operation that needs the session fails.
            _session = null;
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs both disposal phases at once without traces; safe to call again, since a Disposed
        /// proxy returns at once.
        /// </summary>
        public void FastDispose()
        {
            if (_disposalState == DisposalState.Disposed)
                return;

            // Set before any cleanup, so neither phase writes disposal traces.
            _fastDisposal = true;
            try
            {
                // A proxy already in Disposing (from Dispose(true)) skips the first phase and only
                // runs the final one.
                if (_disposalState == DisposalState.Active)
                {
                    _disposalState = DisposalState.Disposing;
                    PerformInitialCleanup();
                }
            }  
            catch { }
            finally
            {
                _disposalState = DisposalState.Disposed;
                PerformFinalCleanup();
            }
        }

        /// <summary>
        /// Sealed, so subclasses change disposal only by overriding PerformInitialCleanup and
        /// PerformFinalCleanup.
        /// </summary>
        protected sealed override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Explicit disposal runs only the first phase here; a second Dispose call on a
                // proxy past Active does nothing.
                if (_disposalState == DisposalState.Active)
                {
                    try
                    {
                        _disposalState = DisposalState.Disposing;
                        PerformInitialCleanup();
                    }
                    catch{}
                    finally
                    {
                        // In finally, the proxy is queued with the session for the second phase
                        // even if the first phase threw; Session is still reachable because the
                        // state is Disposing.
                        Session.QueueForDisposal(this);
                    }
                }
            }
            else
            {
                // we're a finalizer
                FastDispose();
            }

            // The base class disposes on both the explicit and the finalizer path.
            base.Dispose(disposing);
        }

        /// <summary>
        /// True only after the final phase; a proxy in Disposing reports false.
        /// </summary>
        public bool IsFullyDisposed
        {
            get { return _disposalState == DisposalState.Disposed; }
        }

        /// <summary>
        /// Stricter check: rejects both Disposing and Disposed, for operations that must not start
        /// once disposal begins.
        /// </summary>
        public void DisposedCheck()
        {
            if (_disposalState != DisposalState.Active)
            {
                throw new System.ObjectDisposedException(CompleteObjectDesc);
            }
        }

        /// <summary>
        /// Same test as DisposedCheck, with a caller-supplied message in the exception.
        /// </summary>
        public void DisposedCheck(string message)
        {
            if (_disposalState != DisposalState.Active)
            {
                throw new System.ObjectDisposedException(CompleteObjectDesc, message);
            }
        }

        /// <summary>
        /// Weaker check: rejects only Disposed, so reads that need no permission and Session still
        /// work during the gap between phases.
        /// </summary>
        public void FullyDisposedCheck()
        {
            if (_disposalState == DisposalState.Disposed)
            {
                throw new System.ObjectDisposedException(CompleteObjectDesc);
            }
        }


        /// <summary>
        /// Case-sensitive ordinal match of each entry against "Voice"; an array without it, or an
        /// empty array, gives false.
        /// </summary>
        protected static bool ContainsVoice(string[] contactTypes)
        {
            for (int i = 0; i < contactTypes.Length; i++)
            {
                if (contactTypes[i].Equals("Voice", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
