using Minotra.CCT.WCF;
using System;
using System.Collections.Generic;
using System.Security.Permissions;

namespace Minotra.CCT.ProxyLayer
{
  /// <summary>
  /// Proxy for one call leg on an address. Registers itself with its address and contact on
  /// creation and removes itself from them during cleanup; terminal connections are tracked only
  /// when the address was in service at construction.
  /// </summary>
  internal class ConnectionProxy : ResourceProxy, IConnection
  {
    PropertyCache<FullState<ConnectionState>> _cachedState = new PropertyCache<FullState<ConnectionState>>();

    AddressProxy _address;
    ContactProxy _contact;
    List<ITerminalConnection> _terminalConnections = null;
    // Added for support of GetConnection() with no argument
    string _contactID;

    internal ConnectionProxy(SessionProxy session, CCTResourceDescription resDesc, AddressProxy address, ContactProxy contact)
      : base(session, resDesc)
    {
      _address = address;
      _contact = contact;
      _contactID = contact.ID;
      // An out-of-service address leaves the list null, so every terminal connection method treats
      // null as "none" rather than empty.
      if (!address.IsOOS)
        _terminalConnections = new List<ITerminalConnection>();

      // Registration happens after every field is set, so the address and contact never see a
      // half-built connection.
      _address.AddConnection(this);

      // adds to the contact's collection and sets unsub trigger
      _contact.AddConnection(this);
    }

    /// <summary>
    /// Refers to the situation when associated termConns are no longer
    /// going to be relevant (and thus purged) but do not have to remove
    /// themselves from the connection's terminalconnections list
    /// since the list is about to be cleared
    /// </summary>
    internal void DisposeTermConns()
    {
      // Null means the address was out of service at construction, so there is nothing to dispose
      // or clear.
      if (_terminalConnections == null)
        return;
      // Called from a base CCTObject.Dispose which can be called from main or GC threads
      // so protect our collection
      List<TermConnProxy> subList;
      try
      {
        // The list is copied under the lock and disposed outside it, because each disposal may try
        // to remove itself from this same list.
        subList = new List<TermConnProxy>();
        lock (_terminalConnections)
        {
          foreach (TermConnProxy termConn in _terminalConnections)
          {
            subList.Add(termConn);
          }
        }
        foreach (TermConnProxy toDispose in subList)
        {
          toDispose.Dispose();
        }
      }
      catch // if session shut down while we're trying to dispose
      {
      }
      finally // (bug 6026) always clear out list
      {
        // The list is cleared in finally, even when a disposal throws, so no disposed terminal
        // connection stays reachable.
        lock (_terminalConnections)
          _terminalConnections.Clear();
      }
    }

    protected override void PerformInitialCleanup()
    {
      // Base cleanup runs before this proxy unregisters from its address and contact. Each
      // unregister has its own try, so a failure at the address still lets the contact removal
      // run.
      base.PerformInitialCleanup();

      try // remove self from our address's internal observer list
      {
        if (_address != null)
          _address.RemoveConnection(this);
      }
      catch
      {
        // might be due to session triggered cleanup, which would cease to exist soon afterwards
      }
      try // removes from the contact's collection
      {
        // singleton objects can be shared between sessions, in which case
        // one session might clean up their stuff before the other (bug 5084)
        if (_contact != null)
          _contact.RemoveConnection(this);
      }
      catch
      {
        // theoretically shouldn't happen but just to be safe
      }
    }

    protected override void PerformFinalCleanup()
    {
      // Terminal connections are disposed while the address and contact are still set, and the
      // references are nulled only afterwards.
      DisposeTermConns();
      _address = null;
      _contact = null;
      base.PerformFinalCleanup();
    }

    protected virtual ICapabilities ConvertCapabilities(CCTResourceCapabilities caps)
    {
      return new ConnectionCapabilitiesProxy(caps);
    }

    /// <summary>
    /// No property name is recognized here, so this always returns null and the base property
    /// handler always yields null.
    /// </summary>
    protected virtual Property ConvertProperty(CCTEvent propEvent)
    {
      return null;
    } // ConvertProperty()

    /// <summary>
    /// Processes a WCF state change message for a connection object.
    /// </summary>
    /// <param name="newState">New state of object.</param>
    /// <param name="newCaps">New capabilities of object.</param>
    /// <returns>Client-side event argument object.</returns>
	  internal override CCTEventArgs HandleStateEvent(ProxyObject sender, CCTResourceState newState, CCTResourceCapabilities newCaps, CCTResourcePermissions newPerms)
    {
      // The cache is overwritten on every state event, whoever sent it, so later getters read the
      // pushed state without a remote call.
      _cachedState.Value = Converter.ToFullConnectionState(newState);

      // When the address relays the event, capabilities come from the message. Otherwise the
      // overload that takes the address is used, and the sender is cast to an address, which gives
      // null when it is not one.
      if (sender == _address) // means that only current state has changed
      { // use state change event where cap change will be passed from address
        IConnectionCapabilities caps = (IConnectionCapabilities)ConvertCapabilities(newCaps);
        return new ConnectionStateEventArgs(_address, this, _cachedState.Value.CurrState, _cachedState.Value.PrevState,
                                            _cachedState.Value.StateReason, _contact, caps);

      } // --------------------------------- use state/cap change
      else // use state change event from a state/cap change from our direct connection with cc_server
      {
        return new ConnectionStateEventArgs(sender as IAddress, this, _cachedState.Value.CurrState, _cachedState.Value.PrevState, _cachedState.Value.StateReason, 
                                            _contact, _address);
      } // use state/cap change event
    } // HandleStateEvent()

	/// <summary>
    /// Processes a propEvent message from WCF for connection object.
    /// </summary>
    /// <param name="propEvent">WCF-level event object.</param>
    /// <returns>Client-side event argument object.</returns>
    internal override CCTEventArgs HandlePropertyEvent(ProxyObject sender, CCTEvent propEvent)
    {
      ConnectionProperty connProp = ConvertProperty(propEvent) as ConnectionProperty;
      // Null means the property name was not recognized, and the event is then dropped.
      if (connProp != null) // propEvent.PropertyName was recognized
      {
        IConnectionCapabilities newCaps = null;
        if (propEvent.NewCapabilities != null)
        {
          newCaps = ConvertCapabilities(propEvent.NewCapabilities) as IConnectionCapabilities;
        }

        return new ConnectionPropertyEventArgs(_address, this, connProp, newCaps);

      } // if propEvent.PropertyName was recognized
      
      return null;
    } // HandlePropertyEvent()

    internal void AddTerminalConnection(TermConnProxy termconn)
	  {
		  // Both methods are no-ops after disposal or when the list is null. They take the lock
		  // that DisposeTermConns and the TerminalConnections getter use.
		  if (!IsDisposed && _terminalConnections != null)
		    lock (_terminalConnections)
		      _terminalConnections.Add(termconn);
	  }

	  internal void RemoveTerminalConnection(TermConnProxy termconn)
	  {
		  if (!IsDisposed && _terminalConnections != null)
		    lock (_terminalConnections)
		      _terminalConnections.Remove(termconn);
	  }


  	/// <summary>
    /// Shortcut that checks what our address's condition is.
    /// </summary>
    internal bool IsOOS { get { return _address.IsOOS; } }
    
    /// <summary>
    /// Protected access to address field
    /// </summary>
    internal AddressProxy AddressProxy { get { return _address; } }
    /// <summary>
    /// Protected access to contact field
    /// </summary>
    internal ContactProxy ContactProxy { get { return _contact; } }

    /// <summary>
    /// A filled cache is read under its lock. An empty one triggers a remote state fetch that is
    /// stored back, so two threads may both fetch and the last write wins.
    /// </summary>
    private FullState<ConnectionState> FullStateSnapshot
    {
      get
      {
        // Typically connection state is not cached but (nov18/2005) since at the moment there's
        // really no other way to get state, (and WCF doesn't cache any state) then we construct
        // it on-the-fly if not supplied via state event. The reason is that we really  want to
        // uniform interface that treats each object model object identically to its CCT counterpart
        // and its security model requires complete set of state/cap/perms for each event. The reason
        // that's required is to update last-fetched items ("get" caching) for all objects accessible
        // via objects that issue events. Since that type of caching is supposedly minimal, we can
        // afford to lose a tiny bit of performance.

        bool notEmpty;
        FullState<ConnectionState> cachedState = null;
        lock (_cachedState)
        {
          notEmpty = !_cachedState.IsEmpty;
          if (notEmpty)
            cachedState = _cachedState.Value; // returns copy
        }

        // if nothing or timed out, remote call to get state
        if (!notEmpty)
        {
          CCTResourceState newState = Session.GetState(this);
          cachedState = Converter.ToFullConnectionState(newState);
          _cachedState.Value = cachedState;
        }

        return cachedState;
      }
    }

    public bool ConnectionStateChangedEventsEnabled
    {
      get
      {
        return _address.ConnectionStateChangedEventsEnabled;
      }
    }

    internal override int GetEventHandlerCount(string eventType)
    {
      try 
      {
        // The address can already be gone while this connection is still being disposed, and a
        // missing address then reports zero handlers.
        return _address.GetEventHandlerCount(eventType);
      }
      catch (NullReferenceException)
      {
        // This will occur if the address has disconnected from CMD,
        // which may occur before the connection has completed disposal.
        return 0; 
      }
    }

    public override AccessPermissions Permissions
    {
      get
      {
        // A connection has no permissions of its own and borrows its address's permissions while
        // it still has one.
        if (_address != null)
          return _address.Permissions;
        // Connection doesn't have its own permissions
        else
          return base.Permissions;
      }
    }

    #region IConnection Members

    public IConnectionCapabilities Capabilities
    {
      get
      {
        return GetCapabilities();
      }
    }

    public IConnectionCapabilities GetCapabilities()
    {
      // A disposed or out-of-service connection returns capabilities built from null instead of
      // making a remote call.
      if (IsDisposed || this.IsOOS)
        return new ConnectionCapabilitiesProxy(null);
      // >> otherwise remote call to get last reported state
      CCTResourceCapabilities wcfCaps = GetResourceCapabilities();
      return ConvertCapabilities(wcfCaps) as IConnectionCapabilities;
    }


    /// <summary>
    /// Bug 2508: Return AddressProxy itself instead of throwing exception
    /// </summary>

    public IAddress Address
    {
      get
      {
        BasicPropertyGetCheck("Address");
        return _address;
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

    public override string ContactID
    {
      get
      {
        return _contactID;
      }
    }

    public ConnectionState CurrentState
    {
      get 
      {
        BasicPropertyGetCheck("CurrentState");
        return FullStateSnapshot.CurrState;
      }
    }

    public ConnectionState PreviousState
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

    public virtual ITerminalConnection[] TerminalConnections
    {
      get 
      {
        PropertyGetCheck("TerminalConnections");
        if (_terminalConnections != null)
        {
          // Bug 965: Since TermConns (and possibly other objects?) are not
          // being immediately initialized before this point, try to retrieve
          // at this point if someone is asking for them
          if (_terminalConnections.Count == 0)
          {
            List<CCTResourceDescription> tcDescs = GetRelatedResources("TermConn");
            foreach (CCTResourceDescription tcDesc in tcDescs)
              Session.CreateResource(tcDesc);
          } // if empty

          lock (_terminalConnections)
          {
            ClientCallTrace("TerminalConnections.get - {0} terminal connections" , _terminalConnections.Count);
            // A copy is returned so callers never hold the live list.
            return _terminalConnections.ToArray();
          }
        }
        else // if _terminalConnections == null (_address.IsOOS)
        {
          ClientCallTrace("TerminalConnections.get - 0 terminal connections");
          return new ITerminalConnection[0];
        }
      }
    }

    public void Accept()
    {
      CallRemoteVoidMethod("Accept");
    }

    public void Disconnect()
    {
      CallRemoteVoidMethod("Disconnect");
    }

    public IConnection Park(string destAddress)
    {
      // The destination is checked before the remote call. Park and Redirect return null when the
      // remote result is not a connection.
      CheckAddressStringArgument("Park", destAddress, "destAddress", "Destination");
      return CallRemoteMethod("Park", destAddress) as IConnection;
    }

    public IConnection Redirect(string destAddress)
    {
      CheckAddressStringArgument("Redirect", destAddress, "destAddress", "Destination");
      return CallRemoteMethod("Redirect", destAddress) as IConnection;
    }

    public void Reject()
    {
      CallRemoteVoidMethod("Reject");
    }

    public void Alert()
    {
      CallRemoteVoidMethod("Alert");
    }

    #endregion
  }

  /// <summary>
  /// Differs from the base only in producing agent-specific capabilities.
  /// </summary>
  internal class AgentConnectionProxy : ConnectionProxy, IAgentConnection, IConnection
  {
    internal AgentConnectionProxy(SessionProxy session, CCTResourceDescription resDesc, AddressProxy address, ContactProxy contact)
        : base(session, resDesc, address, contact)
    { 
    }


    #region IAgentConnection Members - none right now

    /// <summary>
    /// Per-platform instance method to generate specialized capabilities.
    /// </summary>
    protected override ICapabilities ConvertCapabilities(CCTResourceCapabilities caps)
    {
      return new AgentConnectionCapabilitiesProxy(caps);
    }
    #endregion

  } // class AgentConnectionProxy
}
