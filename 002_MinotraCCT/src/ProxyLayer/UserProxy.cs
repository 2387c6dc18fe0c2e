/*
 * Acts as the client-side proxy for a user resource. It keeps per-property caches of state,
 * notification and name fields, and refreshes them from WCF state and property events, which it
 * turns into client event arguments. Getters read a cache under its lock and fall back to a remote
 * Session call when the cache is empty. Agents are built on demand from related resource
 * descriptions, and the Force* operations validate an agent argument before a remote call.
 */
using Minotra.CCT.WCF;
using System;
using System.Collections.Generic;
using System.Security.Permissions;

namespace Minotra.CCT.ProxyLayer
{
  internal abstract class UserProxy : ResourceProxy, IUser
  {
    /// <summary>
    /// Filled either by HandleStateEvent or lazily by the State getter on the first read.
    /// </summary>
    PropertyCache<FullState<ResourceState>> _cachedState = new PropertyCache<FullState<ResourceState>>();

    /// <summary>
    /// All four caches are emptied by ClearPropertyCache on every state event; the three name
    /// caches are also emptied by a UserName property event.
    /// </summary>
    PropertyCache<UserNotification> _cachedNotification = new PropertyCache<UserNotification>();
    PropertyCache<string> _cachedFirstName = new PropertyCache<string>();
    PropertyCache<string> _cachedLastName = new PropertyCache<string>();
    PropertyCache<string> _cachedFullName = new PropertyCache<string>();

    protected UserProxy(SessionProxy session, CCTResourceDescription resDesc) : base(session, resDesc)
    {
    }

    protected virtual ICapabilities ConvertCapabilities(CCTResourceCapabilities caps)
    {
      return new UserCapabilitiesProxy(caps);
    }

	  internal override CCTEventArgs HandleStateEvent(ProxyObject sender, Minotra.CCT.WCF.CCTResourceState newState, CCTResourceCapabilities newCaps, CCTResourcePermissions newPerms)
    {
      // Base handling runs before this class's own state caching and cache clearing.
      base.HandleStateEvent(sender, newState, newCaps, newPerms);
      FullState<ResourceState> newFullState = Converter.ToFullResourceState(newState);

      // An unrecognized state is logged and leaves the cached state unchanged, but an event
      // carrying Unknown is still returned below.
      if (newFullState.CurrState == ResourceState.Unknown)
      {
        LogWarning("Unrecognized user state received in state change message: {0}",
                   newState.CurrentState);
      }
      else if (newFullState.CurrState != newFullState.PrevState)
      {
        // Only stored when current and previous differ; an event whose current equals its previous
        // state leaves the old snapshot in place.
        _cachedState.Value = newFullState;	// we must keep our downloaded "current" current
      }

      // Any state event empties the name and notification caches, so the next getter call fetches
      // fresh values remotely.
      ClearPropertyCache();
      IUserCapabilities caps = null;
      // Capabilities reach the event only for InService with non-null caps; for any other state
      // the event carries null capabilities.
      if (newFullState.CurrState == ResourceState.InService && newCaps != null)
        caps = ConvertCapabilities(newCaps) as IUserCapabilities;

      return new UserStateEventArgs(this, newFullState.CurrState, newFullState.PrevState, newFullState.StateReason, caps, (AccessPermissions)newPerms);
    }

    protected override void ClearPropertyCache()
    {
      _cachedNotification.Clear();
      _cachedFirstName.Clear();
      _cachedLastName.Clear();
      _cachedFullName.Clear();
      base.ClearPropertyCache();
    }

    /// <summary>
    /// Maps a WCF property name to a client property and updates related caches; an unrecognized
    /// name yields null, which makes HandlePropertyEvent return null.
    /// </summary>
    protected virtual Property ConvertProperty(CCTEvent propEvent)
    {
      switch (propEvent.PropertyName)
      {
        case("UserID"):
        {
          // Added for "name" caching                        
          Description.Name = propEvent.NewValue as string;
          return UserProperty.UserID;
        }
        case("UserName"):
        {
          // Only the name caches are emptied here; the notification cache is kept.
          lock (this)
          {
            // Clear full name despite possiblity of mediaID attr.
            _cachedFirstName.Clear();
            _cachedLastName.Clear();
            _cachedFullName.Clear();
          }
          return UserProperty.UserName;
        }
        case("Hierarchy"):
        {
          return UserProperty.Hierarchy;
        }
        case("Notification"):
        {
          // The event's value both updates the notification cache and builds the property, so
          // later Notification reads need no remote call.
          UserNotification notify = UserNotification.Create(propEvent.NewValue as CCTUserNotification);
          _cachedNotification.Value = notify;
          // >> use faster type-specific TS conversion to display
          if (notify != null)
            propEvent.NewValueTraceString = notify.ToString();
          return new NotificationUserProperty(notify);
        }
        default:
          return null;
      } // switch
    } // ConvertProperty()

    /// <summary>
    /// Handles a propEvent message from WCF.
    /// </summary>
    /// <param name="propEvent">WCF-level event object.</param>
    /// <returns>Client event argument object.</returns>
    internal override CCTEventArgs HandlePropertyEvent(ProxyObject sender, CCTEvent propEvent)
    {
      UserProperty userProp = ConvertProperty(propEvent) as UserProperty;
      if (userProp != null) // propEvent.PropertyName was recognized
      {
        IAgentCapabilities newCaps = null;
        if (propEvent.NewCapabilities != null)
        {
          // The as cast gives null when the converted capabilities do not implement
          // IAgentCapabilities.
          newCaps = ConvertCapabilities(propEvent.NewCapabilities) as IAgentCapabilities;
        }

        return new UserPropertyEventArgs(this, userProp, newCaps);
      }
      else // propEvent.PropertyName is not recognized
      {
        return null;
      }
    } // HandlePropertyEvent()

    #region IUser Members

    public ResourceState State
    {
      get
      {
        FullState<ResourceState> stateSnapshot;
        bool notEmpty;

        // The lock guards only the read; a remote fetch runs outside it, so two concurrent callers
        // may both fetch, and the later write wins.
        lock (_cachedState)
        {
          notEmpty = !_cachedState.IsEmpty;
          if (notEmpty)
            stateSnapshot = _cachedState.Value; // returns copy
          else
            stateSnapshot = null;
        }

        // if nothing or timed out, (re)download
        if (!notEmpty)
        {
          CCTResourceState newState = Session.GetState(this);
          stateSnapshot = Converter.ToFullResourceState(newState);
          _cachedState.Value = stateSnapshot;
        }

        return stateSnapshot.CurrState;
      }
    }

    public string UserID
    {
      get { return this.Name; }
    }

    public virtual UserType UserType
    {
      get { return UserType.Unknown; }
    }

    public string FirstName
    {
      get { return GetCachedStringProperty("FirstName", _cachedFirstName); }
    }

    public string LastName
    {
      get { return GetCachedStringProperty("LastName", _cachedLastName); }
    }

    public string FullName
    {
      get { return GetCachedStringProperty("FullName", _cachedFullName); }
    }

    public UserNotification Notification
    {
      get
      {
        PropertyGetCheck("Notification");
        UserNotification retVal = null;

        // Without the feature the getter returns null and makes no remote call.
        if (!Session.UserNotificationFeatureSupported)
          return retVal;

        // With caching on, the first read fetches and stores the value; with caching off, each
        // read makes a remote call.
        if (DoPropertyCaching)
        {
          // this caches the complex value for efficiency but may yield stale data
          // don't bother with property exception catching - this never throws getter exceptions
          bool notEmpty;
          lock (_cachedNotification)
          {
            notEmpty = !_cachedNotification.IsEmpty;
            if (notEmpty) 
              retVal = _cachedNotification.Value;
          }

          if (!notEmpty)
          {
            retVal = UserNotification.Create(Session.GetPropertyValue(this, "Notification") as CCTUserNotification);
            _cachedNotification.Value = retVal;
          } // get/update from source
        }
        else
        {
          // don't bother with property exception catching - this never throws getter exceptions
          retVal = UserNotification.Create(Session.GetPropertyValue(this, "Notification") as CCTUserNotification);
        }
        return retVal;
      } // get
    } // Notification

    public void ClearNotification()
    {
      // Without the feature this is a silent no-op.
      if (Session.UserNotificationFeatureSupported)
        CallRemoteVoidMethod("ClearNotification");
    } // ClearNotification()

    #endregion
	
    #region IUser Members

    public event UserPropertyEventHandler UserPropertyChanged
    {
      // Handlers are registered and removed by their delegate's Target object.
      add { AddEventHandler("UserPropertyChanged", value.Target); }
      remove { RemoveEventHandler("UserPropertyChanged", value.Target); }
    }

    public IAgent[] Agents
    {
      get
      {
        PropertyGetCheck("Agents");

        List<IAgent> agents = new List<IAgent>();

        // BUG 4694: Skip user-related terminals not central control
        List<CCTResourceDescription> user2Resources = GetRelatedResources("User");
        // Only descriptions whose specialization starts with "Agent" (ordinal, case-sensitive) are
        // created; results that are not AgentProxy are skipped, so the array may be shorter than
        // the list.
        foreach (CCTResourceDescription res in user2Resources)
        {
          // fail-safe - no exception, just skip if not assoc. with remote controlled platform
          if (!res.Specialization.StartsWith("Agent", StringComparison.Ordinal))
            continue;
          AgentProxy agentSt = Session.CreateResource(res) as AgentProxy;
          if (agentSt != null)
            agents.Add(agentSt);
        }

        return agents.ToArray(); // create new array always on get

      } // get
    } // Agents

    public void ForceLogout(IAgent agent)
    {
      // The agent argument is checked and turned into its proxy before the remote call.
      AgentProxy agentSt = Session.CheckAgentArgument(agent, "agent");
      CallRemoteVoidMethod("ForceLogout", agentSt);
    }

    public void ForceReady(IAgent agent)
    {
      AgentProxy agentSt = Session.CheckAgentArgument(agent, "agent");
      CallRemoteVoidMethod("ForceReady", agentSt);
    }

    public void ForceNotReady(IAgent agent, string reasonCode)
    {
      AgentProxy agentSt = Session.CheckAgentArgument(agent, "agent");
      CallRemoteVoidMethod("ForceNotReady", agentSt, reasonCode);
    }

    #endregion

    public override string ToString()
    {
      // Gives the specialization and name joined by one space.
      return Specialization + " " + Name;
    }
  }
}
