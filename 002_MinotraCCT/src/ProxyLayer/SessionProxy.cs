/*
 * Manages one client session against a primary server and up to two optional alternates (campus
 * and geographic), and keeps a local proxy object for every server resource the session can see.
 * InternalConnect opens one channel per configured server and waits until their link states
 * settle. It then picks an active channel and an optional standby. Assigning the active channel
 * probes protocol-version features, recreates the session's resources, enables the always-on
 * events and tells the toolkit. Later link-state changes can demote, drop or promote channels.
 * Property reads, writes and method calls go through the active channel's remote session, and WCF
 * faults are turned into toolkit exceptions. Server events are sorted by property name, turned
 * into proxy updates and queued to a delivery thread that starts only after resource acquisition.
 * One static background thread, shared by every session, runs delayed proxy disposal and
 * proxy-count tracing once per second.
 */
namespace Minotra.CCT.ProxyLayer
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ServiceModel;
	using System.Threading;

	using Minotra.CCT.WCF;

	/// <summary>
	/// Passes itself as its own Session in the constructor, so code written against ProxyObject can
	/// reach the session the same way from the session and from every resource proxy.
	/// </summary>
	internal sealed class SessionProxy : ProxyObject, ISession
	{
		/// <summary>
		/// Length of time (in seconds) that a disposed proxy object is retained prior 
		/// to its actual destruction.
		/// </summary>
		/// <remarks>
		/// Windows forms, by design, will throw exceptions when making calls to Invoke (and some other 
		/// threading methods) after a form has been closed or when the current thread is inside the Dispose
		/// method of a control.
		/// So we need to keep our managed objects "around" for a little while after they've been disposed
		/// so that they don't get finalized in the midst of being downloaded/uploaded by Invoke calls (i.e.
		/// so that the Finalize method doesn't get entered prior to the Dispose method being exited).
		/// </remarks>
		public const int DelayedDisposalSeconds = 5;

		/// <summary>
		/// Raw connection state. The State property refines Connected into sub-states from the
		/// current channels, so read State rather than this field when reporting to the
		/// application.
		/// </summary>
		private ToolkitState _state;

		/// <summary>
		/// Source of every configuration switch used here (AutoReconnect, ManualAcquisition,
		/// AllowStandbyConnection, alternate server addresses). It also receives connect,
		/// disconnect and link-state notifications.
		/// </summary>
		private readonly Toolkit _toolkit;

		/// <summary>
		/// Set by AcquireResources once it returns normally. Cleared again when a newly activated
		/// channel's server lacks one of the manually selected resources, so the application must
		/// select and acquire again.
		/// </summary>
		private bool _manualResourceSelectionComplete;
		/// <summary>
		/// Created only in manual acquisition mode. In auto mode it stays null, and
		/// InternalAcquireResources relies on that null to skip the manual marking step.
		/// </summary>
		private List<CCTResourceDescription> _manualResourceSelectionList;

		/// <summary>
		/// True from just before the channels are opened until the initial channel resolution in
		/// InternalConnect ends. While it is true, OnLinkStateChange hands every notification to
		/// OnInitialLinkStateChange instead of doing failover. Connect's finally block also clears
		/// it.
		/// </summary>
		private bool _connecting;

		/// <summary>
		/// Keyed by LinkDesignator, so there is at most one channel per role. Dictionary.Add throws
		/// if the same designator is added twice. Code that iterates or mutates it during
		/// link-state handling or shutdown takes a lock on this dictionary.
		/// </summary>
		private Dictionary<LinkDesignator, CCTChannel> _channels = new Dictionary<LinkDesignator, CCTChannel>();
		/// <summary>
		/// Only the ActiveChannel setter and ShutdownChannels write this field. The setter runs
		/// feature probing and notifications; ShutdownChannels bypasses them.
		/// </summary>
		private CCTChannel _activeChannel;
		/// <summary>
		/// A connected channel that is not active. It is cleared when the setter promotes it.
		/// IsConnected and SessionNumber fall back to it when there is no active channel.
		/// </summary>
		private CCTChannel _standbyChannel;

		/// <summary>
		/// Yields null when there is no active channel and also when reading Server throws, because
		/// every exception is swallowed. The getter therefore never throws.
		/// </summary>
		internal string ActiveServer
		{
			get
			{
				try
				{
					if (_activeChannel != null)
					{
						return _activeChannel.Server;
					}
				}
				catch
				{ }
				return null;
			}
		}

		/// <summary>
		/// Prefers the active channel, then the standby. Returns -1 when neither exists or the read
		/// throws; TraceIdentifier treats any value of zero or less as "not connected".
		/// </summary>
		public long SessionNumber
		{
			get
			{
				try
				{
					if (_activeChannel != null)
					{
						return _activeChannel.SessionNumber;
					}
					else if (_standbyChannel != null)
					{
						return _standbyChannel.SessionNumber;
					}
				}
				catch
				{ }
				return -1;
			}
		}
		/// <summary>
		/// Read by the ActiveChannel setter to choose Connecting instead of Disconnected when the
		/// active channel is cleared, and by State to decide whether a missing campus channel
		/// counts.
		/// </summary>
		internal bool AutoReconnection
		{
			get
			{
				return _toolkit.AutoReconnect;
			}
		}

		/// <summary>
		/// Null whenever no channel is active. The remote-call methods dereference it directly and
		/// rely on the resulting NullReferenceException. Their catch blocks then report
		/// ServerCommunicationFailure if this is still null or the session is not connected.
		/// </summary>
		private ICCTSession UseRemoteSession
		{
			get
			{
				CCTChannel channel = ActiveChannel;
				if (channel != null)
				{
					return channel.RemoteSession;
				}
				return null;
			}
		}

		/// <summary>
		/// Auto-reset event signalled by OnInitialLinkStateChange. InternalConnect waits on it once
		/// after opening all channels. Dispose closes it.
		/// </summary>
		private AutoResetEvent _channelCreatedEvent = new AutoResetEvent(false);

		/// <summary>
		/// The setter does most of the session's activation and deactivation work. Switching from
		/// one channel to another must therefore go through null first, as OnLinkStateChange does.
		/// </summary>
		private CCTChannel ActiveChannel
		{
			get
			{
				return _activeChannel;
			}
			set
			{
				// Re-assigning the current channel is a no-op, so repeated promotion of the same
				// channel does not rerun feature probing, resource creation or the connect
				// notification.
				if (value == _activeChannel)
				{
					// Already in the state we want - ignore request.
					return;
				}
				// A non-null channel cannot directly replace another non-null channel. The call is
				// logged and nothing changes, including the session state.
				if (value != null && _activeChannel != null)
				{
					// Internal logic error
					LogError("Attempted to set the active channel when already set.");
					return;
				}

				_activeChannel = value;
				// Promoting the standby clears the standby slot, so one channel never occupies
				// both roles.
				if (value == _standbyChannel)
				{
					_standbyChannel = null;
				}

				if (_activeChannel != null)
				{
					// The session takes the channel's identity. GetProxy matches incoming event
					// senders against this InternalID to route session-level events to the session
					// itself.
					InternalID = _activeChannel.InternalID;

					// Resources the server already holds for this session become proxies before
					// any feature flag is computed. CreateResource skips IDs already in the table,
					// so re-activation does not duplicate proxies.
					List<CCTResourceDescription> sessionResources = _activeChannel.RetrieveSessionResources();
					if (sessionResources != null)
					{
						Trace("Received a list of {0} resources to create in this session from Channel {1}.", sessionResources.Count, _activeChannel);
						foreach (CCTResourceDescription resDesc in sessionResources)
						{
							this.CreateResource(resDesc);
						}
					}

					// Each feature below is enabled when the server's WCF protocol version is at
					// least the version that introduced it. For example, a server reporting
					// exactly ServerTimeWCFVersion gives CompareTo 0, so server time counts as
					// supported.
					Version serverProtocolVer = ActiveChannel.ServerVersion.WCFVersion;

					// Determine if the server computer's clock is supported
					_serverTimeSupported = serverProtocolVer.CompareTo(CCTVersion.ServerTimeWCFVersion) >= 0;

					// Determine if the force disconnect feature is supported in this version of the protocol
					ForceDisconnectFeatureSupported = serverProtocolVer.CompareTo(CCTVersion.ForceDisconnectFeatureWCFVersion) >= 0;
					Trace("Force Disconnect Feature: {0}",
							(ForceDisconnectFeatureSupported ? "Supported" : "Not Supported"));
					// Remove then conditional Add keeps at most one "SessionForceDisconnect" entry
					// in the always-on list. It is present only while the current server supports
					// the feature, however often channels change.
					_permanentEventTypes.Remove("SessionForceDisconnect");
					if (ForceDisconnectFeatureSupported == true)
					{
						_permanentEventTypes.Add("SessionForceDisconnect");
					}

					// Determine if the named north user notification feature is supported in this version of the protocol
					this.UserNotificationFeatureSupported = serverProtocolVer.CompareTo(CCTVersion.UserNotificationFeatureWCFVersion) >= 0;
					Trace("User Notification Feature: {0}",
						(this.UserNotificationFeatureSupported ? "Supported" : "Not Supported"));

					// Determine if the contact center codes feature is supported in this version of the protocol
					this.ContactCenterCodesFeatureSupported = serverProtocolVer.CompareTo(CCTVersion.ContactCenterCodesFeatureWCFVersion) >= 0;
					// The server is asked whether codes are actually enabled, through the channel
					// that was just assigned. Any integer below the Disabled level is read as a
					// failed query, and the feature is then treated as unsupported.
					if (this.ContactCenterCodesFeatureSupported == true)
					{
						// Check whether it's actually enabled on server
						int enabled = CallSessionMethod<int>("ContactCenterCodesEnabled.get",
								new SessionMethodDelegate(GetContactCenterCodesEnabledDelegate));
						if (enabled < (int)ContactCenterCodesEnabledLevel.Disabled)
						{
							// Hmmm... some problem asking the server... gonna bail here!
							this.ContactCenterCodesFeatureSupported = false;
						}
					}
					Trace("Contact Center Codes Feature: {0}",
						(this.ContactCenterCodesFeatureSupported ? "Supported" : "Not Supported"));

					// Determine if the offsite login feature is supported in this version of the protocol
					this.OffsiteLoginFeatureSupported = serverProtocolVer.CompareTo(CCTVersion.OffsiteLoginFeatureWCFVersion) >= 0;
					Trace("Offsite Login Feature: {0}",
						(this.OffsiteLoginFeatureSupported ? "Supported" : "Not Supported"));

					// Determine if the "last login time" feature is supported in this version of the protocol
					this.LastLoginTimeFeatureSupported = serverProtocolVer.CompareTo(CCTVersion.LastLoginTimeFeatureWCFVersion) >= 0;
					Trace("Last Login Time Feature: {0}",
						(this.LastLoginTimeFeatureSupported ? "Supported" : "Not Supported"));

					// Manual acquisition selections made against an earlier server are checked
					// against this server. FindResource matches by type and name, not by ID.
					if (_toolkit.ManualAcquisition)
					{
						if (_manualResourceSelectionComplete)
						{
							// We've already done the manual acquisition selection process - BUT
							// the process was BEFORE the current server was connected, so we
							// need to verify that the resources we think we have are truly there
							// on the newly connected server...

							foreach (CCTResourceDescription manuallyAcquiredResDesc in _manualResourceSelectionList)
							{
								// One missing resource is enough to discard the whole selection
								// and reopen the selection phase. GetCapabilities will then offer
								// AcquireResources again.
								if (this.FindResource(manuallyAcquiredResDesc) == null)
								{
									// One or more our manually acquired resources are missing from the new server...
									// So we're gonna have to start the process all over...  Clear the list and try again...
									_manualResourceSelectionList.Clear();
									_manualResourceSelectionComplete = false;
									break;
								}
							}
						}
					}

					// Send Event Control requests for any always on events
					Trace("Enabling always-on events...");
					// Every always-on event type is enabled on the new channel. A failure is
					// logged and rethrown out of the setter. At that point _activeChannel is
					// already assigned, but _state has not become Connected and the application
					// has not been told.
					foreach (String eventType in _permanentEventTypes)
					{
						try
						{
							this.ControlEvents(this, eventType, true);
						}
						catch (Exception eventEnableException)
						{
							LogException("ControlEvents", eventEnableException);
							throw;
						}
					}
					Trace("Always-on events enabled.");

					if (!_toolkit.ManualAcquisition)
					{
						try
						{
							// Servers whose protocol predates AcquireResourcesWCFVersion are
							// marked as already acquired, so InternalAcquireResources never calls
							// AcquireResources on them. For example, an older version gives
							// CompareTo below 0, the flag becomes true and the trace reads
							// "DISABLED".
							_resourcesAcquired = serverProtocolVer.CompareTo(CCTVersion.AcquireResourcesWCFVersion) < 0;
						}
						catch (Exception exc)
						{
							LogException("Failed to determine the need to call AcquireResources on the session.", exc);
							_resourcesAcquired = false;
						}

						Trace("Delayed acquisition of resources is {0}.", (_resourcesAcquired ? "DISABLED" : "ENABLED"));
					}
					else
					{
						// In manual mode, acquisition always waits for an explicit
						// AcquireResources call, whatever the server version.
						_resourcesAcquired = false;
					}

				    // State becomes Connected before the toolkit is told, so handlers reached from
				    // SendConnectToApplication already see a connected session.
				    _state = ToolkitState.Connected;
					_toolkit.SendConnectToApplication(this);
					return;
				}
				else
				{
					// On losing the active channel the order is: state, application notification,
					// identity reset, then release of every proxy. All resources are rebuilt from
					// the server when a channel becomes active again.
					_state = AutoReconnection ? ToolkitState.Connecting : ToolkitState.Disconnected;

					_toolkit.SendDisconnectToApplication(this);
					InternalID = Guid.Empty;

					ReleaseAllResources();
				}
			}
		}

		/// <summary>
		/// Decides when the initial connect may stop waiting. It signals when every channel's state
		/// is known (neither Unconfigured nor Connecting) or when any channel is ConnectedActive.
		/// Example: Primary ConnectedActive, campus still Connecting, geographic Unconfigured gives
		/// checked 1 of 3 and active 1, so the event is set.
		/// </summary>
		private void OnInitialLinkStateChange(object sender, LinkStateEventArgs args)
		{
			Trace("OnInitialLinkStateChange: {0}", args);

			// Connecting notifications during the initial phase are dropped entirely and never
			// reach the application.
			if (args.State.Code == LinkStateCode.Connecting)
			{
				// At the beginning of the connection process, so ignore any state change to or from Connecting state.
				return;
			}

			// At this point, all specialized handling is done - so call the toolkit user's link state
			// handler and see what happens...
			_toolkit.SendLinkStateNotification(args);

			// Now, take a look at the states of all the channels.
			// If all channels have been resolved then we're done and should notify the event
			// waiter that activity has completed.
			int channelsChecked = 0;
			// The counts are taken under the channel lock. The comparison below reads
			// _channels.Count outside it, after the lock has been released.
			int channelsActive = 0;

			lock (_channels)
			{
				foreach (CCTChannel checkChannel in _channels.Values)
				{
					if (checkChannel.LinkState.Code != LinkStateCode.Unconfigured
						&& checkChannel.LinkState.Code != LinkStateCode.Connecting)
					{
						// Channel state is known
						channelsChecked++;
					}
					if (checkChannel.LinkState.Code == LinkStateCode.ConnectedActive)
					{
						// Channel is active
						channelsActive++;
					}
				}
			}

			if (channelsChecked == _channels.Count)
			{
				Trace("Initial connection: All channels have determined their initial link status.");
				_channelCreatedEvent.Set();
			}
			else if (channelsActive > 0)
			{
				Trace("Initial connection: An active channel has been established.");
				_channelCreatedEvent.Set();
			}
		}

		/// <summary>
		/// Runs the failover logic after the initial connect. The new active channel is computed
		/// under the channel lock. The change is then applied through the ActiveChannel setter
		/// outside the lock, the application is notified, and the toolkit may be disconnected.
		/// </summary>
		private void OnLinkStateChange(object sender, LinkStateEventArgs args)
		{
			CCTChannel channel = (CCTChannel)sender;
			if (_connecting)
			{
				OnInitialLinkStateChange(sender, args);
				return;
			}

			Trace("OnLinkStateChange: {0}", args);

			CCTChannel oldActiveChannel;
			CCTChannel newActiveChannel;
			lock (_channels)
			{
				oldActiveChannel = ActiveChannel;
				newActiveChannel = ActiveChannel;
				// True when the notification comes from the channel that is currently active; only
				// then can Standby or Disconnected demote it.
				bool handlingActiveChannel = (channel == oldActiveChannel);

				switch (args.State.Code)
				{
					// A newly active channel is adopted only when there is no active channel. In
					// every duplicate-active branch below, newActiveChannel still refers to the
					// current active channel, so this call never swaps channels.
					case LinkStateCode.ConnectedActive:
						if (newActiveChannel == null)
						{
							// Normal calse - we went from no active channel to one...
							newActiveChannel = channel;
							break;
						}
						else
						{
							// We've got a problem - multiple Active channels
							// This can happen when one channel has stayed connected 
							// as a Standby yet it becomes Active enough to warrant notification.
							// Resolve the situation as described in the following if/else logic...
							if (_toolkit.AutoReconnect == true)
							{
								// The notifying channel reports TransitionToActive, so the current
								// active channel is dropped.
								if (args.State.Reason == LinkStateReason.TransitionToActive)
								{
									// Ideal situation - this happens when the server is in standby
									// and we've chosen a server that is a stand-alone but no connection 
									// has been established to this channel at this time.
									// Close the current active channel and take the newly active one.
									LogWarning("The {0} channel has transitioned to the active state.  The currently established active channel will be disconnected.", channel);
									newActiveChannel.Drop();
								}
								else if (channel.ID == LinkDesignator.GeographicAlternate)
								{
									// More likely the current channel is pointing at a server as active
									// that isn't really active.  Assume connection to pseudo-active server and
									// drop this connection.
									LogWarning("The {0} channel is active but an active on-campus connection is already established.  Dropping the channel.", channel);
									// With an active channel already in place, a geographic
									// channel that reports active is the one dropped.
									channel.Drop();
								}
								else if (newActiveChannel.ID == LinkDesignator.GeographicAlternate)
								{
									// Again - most likely the current channel is pointing at a server as active
									// that really should be standby.  Resolve similar to above...
									LogWarning("The {0} channel is active but an active geographic connection is already established.  Dropping the channel.", channel);
									// The current active channel is the geographic one, so the
									// newly active channel is dropped and the geographic
									// connection is kept.
									channel.Drop();
								}
								else
								{
									// Unique situation - server is uncertain as to its true
									// active state and is reporting federated active status.
									// Treat this channel as standby.
									LogWarning("The {0} channel is active but an active on-campus connection is already established.  This channel will be treated as a standby channel.", channel);
								}
							}
							else
							{
								LogWarning("The {0} channel is active but an active connection is already established.  This channel will be closed.", channel);
								// Without auto reconnection a second active channel is closed
								// rather than dropped, and the existing active channel stays.
								channel.Close();
							}
						}
						break; // LinkStateCode.ConnectedActive:
					case LinkStateCode.ConnectedStandby:
						// A Standby report matters only for the active channel. Any other channel
						// going to standby leaves the active channel unchanged.
						if (handlingActiveChannel)
						{
							LogWarning("Active communication channel transitioned to Standby.");
							newActiveChannel = null;
						}
						break;
					case LinkStateCode.Disconnected:
						// The warning is suppressed once the session is disposed, because channel
						// shutdown during Dispose produces these reports.
						if (!IsDisposed)
						{
							LogWarning("Communication channel {0} disconnected from server: {1}", channel, channel.Server);
						}
						if (handlingActiveChannel)
						{
							newActiveChannel = null;
						}
						break;
				}
			} // lock _channels

			// Promotion takes the first channel, in dictionary order, whose IsConnectedToActive is
			// true. This scan runs outside the channel lock.
			if (newActiveChannel == null)
			{
				// See if we can promote a standby to an active role...
				foreach (CCTChannel scanChannel in _channels.Values)
				{
					if (scanChannel.IsConnectedToActive)
					{
						newActiveChannel = scanChannel;
						break;
					}
				}
				if (newActiveChannel != null)
				{
					LogInfo("The {0} channel is assuming the role of the Active channel.",
						newActiveChannel);
				}
			}

			// Has the active channel state changed?
			if (newActiveChannel != oldActiveChannel)
			{
				// Favor the end-state to be the heartbeat event going so our application doesn't think
				// we're connected when we're not...

				// Old first
				if (oldActiveChannel != null)
				{
					// The old channel is cleared before the new one is set, because the setter
					// refuses to replace one non-null channel with another. The null step also
					// sends the disconnect, releases every proxy and resets the feature flags
					// before the new channel recreates them.
					ActiveChannel = null;
				}
				if (newActiveChannel != null)
				{
					ActiveChannel = newActiveChannel;
				}
			}

			// After disposal only Disconnected reports still reach the application.
			if (IsDisposed == false || args.State.Code == LinkStateCode.Disconnected)
			{
				_toolkit.SendLinkStateNotification(args);
			}

			// If we're losing our active connections then see if we should bail. A disposed
			// session has already left the toolkit, which may hold a newer session by now.
			if (ActiveChannel == null && _toolkit.AutoReconnect == false && IsDisposed == false)
			{
				// Only without auto reconnection. With it, the ActiveChannel setter has already
				// left the state as Connecting.
				_toolkit.InternalDisconnect();
			}
		}

		/// <summary>
		/// Clears _activeChannel directly instead of through the setter, so no disconnect
		/// notification or resource release happens here. The channels are copied and removed under
		/// the lock, then disposed one by one outside it. A failing dispose is logged and does not
		/// stop the rest.
		/// </summary>
		private void ShutdownChannels()
		{
			_activeChannel = null;
			if (_channels != null)
			{
				Trace("Shutting down channels...");
				List<CCTChannel> removedChannels;
				lock (_channels)
				{
					removedChannels = new List<CCTChannel>(_channels.Values);
					_channels.Clear();
				}

				// Force a disconnect of the server channels
				foreach (CCTChannel channel in removedChannels)
				{
					try
					{
						channel.Dispose();
					}
					catch (Exception exc)
					{
						LogException("Dispose of channel failed.", exc);
					}
				}
				Trace("All channels shut down.");
			}
		}

		/// <summary>
		/// Brackets InternalConnect with state changes: Connecting during the attempt, Connected on
		/// success, Disconnected on any exception, which is rethrown. The finally block resets
		/// _connecting even when InternalConnect throws before its own reset.
		/// </summary>
		internal void Connect()
		{
			try
			{
				try
				{
					_state = ToolkitState.Connecting;
					InternalConnect();
					_state = ToolkitState.Connected;
				}
				catch
				{
					_state = ToolkitState.Disconnected;
					throw;
				}
			}
			finally
			{
				_connecting = false;
			}
		}

		private void InternalConnect()
		{
			// The primary channel always exists. The campus and geographic channels are added only
			// when the toolkit has an address for them. Every channel reports link changes and
			// events to this session.
			CCTChannel defaultChannel = new CCTChannel(LinkDesignator.Primary, _toolkit, this);
			defaultChannel.LinkStateChanged += new LinkStateEventHandler(this.OnLinkStateChange);
			defaultChannel.CCTEventReceived += new CCTEventHandler(this.OnEvent);
			_channels.Add(defaultChannel.ID, defaultChannel);

			if (_toolkit.CampusAlternateServer != null)
			{
				CCTChannel campusChannel = new CCTChannel(LinkDesignator.CampusAlternate, _toolkit, this);
				campusChannel.LinkStateChanged += new LinkStateEventHandler(this.OnLinkStateChange);
				campusChannel.CCTEventReceived += new CCTEventHandler(this.OnEvent);
				_channels.Add(campusChannel.ID, campusChannel);
			}
			if (_toolkit.GeographicAlternateServer != null)
			{
				CCTChannel geographicChannel = new CCTChannel(LinkDesignator.GeographicAlternate, _toolkit, this);
				geographicChannel.LinkStateChanged += new LinkStateEventHandler(this.OnLinkStateChange);
				geographicChannel.CCTEventReceived += new CCTEventHandler(this.OnEvent);
				_channels.Add(geographicChannel.ID, geographicChannel);
			}

			// Set after every channel is registered and before any is opened, so even the first
			// notification of an opening channel is routed to the initial handler.
			_connecting = true;
			foreach (CCTChannel channel in _channels.Values)
			{
				channel.Open();
			}

			Trace("Waiting for the channel(s) to connect...");

			// WaitOne takes milliseconds, and the message divides by 1000 to show seconds. For
			// example, if SetupTimeout were 2000, the wait would last 60000 ms and the error would
			// say 60 seconds.
			int timeout = CCTChannel.SetupTimeout * 30;

			if (_channelCreatedEvent.WaitOne(timeout, false) == false)
			{
				LogError("Timed out waiting for the channel(s) to connect...");
				string msg = string.Format("The connection to the server timed out after {0} seconds.", timeout / 1000);
				throw new OperationFailureException(this, "Connect", Error.OperationTimeout, msg);
			}

			// Sorts the settled channels. The first ConnectedActive channel wins. Among failed
			// channels, one whose retry is not possible replaces one whose retry is possible.
			// Example: Primary failed with retry possible, campus failed without it; campus is the
			// failure reported.
			CCTChannel failedChannel = null;
			CCTChannel standbyChannel = null;
			CCTChannel activeChannel = null;
			foreach (CCTChannel channel in _channels.Values)
			{
				switch (channel.LinkState.Code)
				{
					case LinkStateCode.ConnectionFailed:
					case LinkStateCode.Disconnected:
						if (failedChannel == null)
						{
							failedChannel = channel;
						}
						else if (failedChannel.IsRetryPossible == true
							&& channel.IsRetryPossible == false)
						{
							failedChannel = channel;
						}
						break;
					case LinkStateCode.ConnectedActive:
						if (activeChannel == null)
						{
							activeChannel = channel;
						}
						break;
					case LinkStateCode.ConnectedStandby:
						// A second standby channel ends the connect with
						// ServerCommunicationFailure, because no active server can be chosen from
						// two standbys.
						if (standbyChannel == null)
						{
							standbyChannel = channel;
						}
						else
						{
							string msg = "Connections have been made to two standby servers.";
							msg += Environment.NewLine + Environment.NewLine + "Possible cause: Invalid server address supplied in the \"Server\", \"CampusAlternateServer\" or \"GeographicAlternateServer\" property.";
							throw new OperationFailureException(this, "Connect", Error.ServerCommunicationFailure, msg);
						}
						break;
				}

			}

			// Without an active channel the outcome depends on whether failure details exist. A
			// failed channel turns into an exception. Otherwise the outcome depends on whether
			// standby-only connections are allowed.
			if (activeChannel == null)
			{
				// We haven't made an active connection
				string failureMsg;
				if (failedChannel != null)
				{
					// Highest match - we know what happened...
					failureMsg = failedChannel.ConnectionFailureInfo.Message;
					Trace("Failed channel: {0}", failedChannel.ConnectionFailureInfo);

					// Maps the failure reason to an exception type: unreachable is a communication
					// failure, incompatibility a protocol error, credential problems
					// UnauthorizedAccessException, missing licence LicenseException. A login
					// failure rethrows the stored exception, translating it first when it is a WCF
					// fault.
					switch (failedChannel.LinkState.Reason)
					{
						case LinkStateReason.Unreachable:
							throw new OperationFailureException(this, "Connect", Error.ServerCommunicationFailure, failureMsg);

						case LinkStateReason.ClientServerIncompatibility:
							throw new OperationFailureException(this, "Connect", Error.ProtocolError, failureMsg);

						case LinkStateReason.AuthenticationFailure:
						case LinkStateReason.InvalidCredentials:
						case LinkStateReason.UnauthorizedUser:
							throw new UnauthorizedAccessException(failureMsg,
									failedChannel.ConnectionFailureInfo.Exception);

						case LinkStateReason.LoginOperationFailure:
							{
								FaultException fault = failedChannel.ConnectionFailureInfo.Exception as FaultException;
								if (fault != null)
								{
									throw ToException(fault, this, "Connect");
								}
								else
								{
									throw failedChannel.ConnectionFailureInfo.Exception;
								}
							}

						case LinkStateReason.NoLicense:
							throw new LicenseException(failureMsg);

						// Reuses the error code of a stored OperationFailureException, and also
						// its message when the failure info had none. Everything else becomes
						// ServerCommunicationFailure.
						default:
							Error err = Error.ServerCommunicationFailure;
							OperationFailureException oe = failedChannel.ConnectionFailureInfo.Exception as OperationFailureException;
							if (oe != null)
							{
								err = oe.Error;
								if (failureMsg == null)
								{
									// if no message was explicitly defined, reuse the one from the OperationFailureException
									failureMsg = oe.Message;
								}
							}
							throw new OperationFailureException(this, "Connect", err, failureMsg);
					}
				}
				else
				{
					// Failed connection info not received
					if (_toolkit.AllowStandbyConnection == false)
					{
						if (standbyChannel != null)
						{
							failureMsg = "The server is in standby state.  Connections to a standby server are only allowed when using the high availability feature.";
							failureMsg += Environment.NewLine + Environment.NewLine + "Possible cause: Invalid server address supplied or \"CampusAlternateServer\" property not datafilled.";
							// The rejected standby channel is disposed before throwing.
							standbyChannel.Dispose();
							throw new OperationFailureException(this, "Connect", Error.ServerCommunicationFailure, failureMsg);
						}
						else
						{
							// At this point we expect one channel to be active - 
							// something went wrong along the way...
							LogError("OOPS! We found no active or failed channels after the initial connection phase!");
							throw new OperationFailureException(this, "Connect", Error.Unknown, "CCT Toolkit error.");
						}
					}
				}
			}

			// Connections are resolved - the remainder of the disconnect methods can assume that errors
			// are OUTSIDE OF THE CONNECTION PHASE
			_connecting = false;

			// Set the active channels based on connection success
			ActiveChannel = activeChannel;
			// Assigned after the ActiveChannel setter so it survives. With a standby-only session
			// the setter gets null while _activeChannel is already null, so it returns at once.
			// _state then stays as Connect sets it, and State reports ConnectedNoActive.
			_standbyChannel = standbyChannel;

			// Remove all channels except the active if the developer is not interested in state handling
			List<CCTChannel> channelsToRemove = new List<CCTChannel>(_channels.Values);
			// A copy is iterated because Close may affect the channels. With auto reconnection
			// every channel is told to reconnect. Without it, non-active channels are closed
			// unless standby connections are allowed.
			foreach (CCTChannel channel in channelsToRemove)
			{
				if (_toolkit.AutoReconnect)
				{
					channel.AutoReconnect = _toolkit.AutoReconnect;
				}
				else if (channel != activeChannel && _toolkit.AllowStandbyConnection == false)
				{
					Trace("AutoReconnect not enabled; closing non-active channel \"{0}\"...", channel);
					// The link-state handler is detached before Close, so closing a deliberately
					// discarded channel is not reported through OnLinkStateChange.
					channel.LinkStateChanged -= new LinkStateEventHandler(OnLinkStateChange);
					channel.Close();
				}
			}
		}

		/// <summary>
		/// Counts every channel except the geographic one. Example: Primary connected and campus
		/// down gives 1 of 2, so false. With no channels the result is 0 == 0, so true.
		/// </summary>
		private bool AllCampusChannelsConnected
		{
			get
			{
				int nCampusChannels = 0;
				int nCampusChannelsConnected = 0;

				foreach (CCTChannel channel in _channels.Values)
				{
					if (channel.ID != LinkDesignator.GeographicAlternate)
					{
						nCampusChannels += 1;
						if (channel.IsConnected) { nCampusChannelsConnected += 1; }
					}
				}

				return (nCampusChannelsConnected == nCampusChannels);
			}
		}

		/// <summary>
		/// Refines Connected in priority order: standby only (ConnectedNoActive), then active on
		/// the geographic server (ConnectedGeographic), then a campus channel down while auto
		/// reconnection is on (ConnectedNoStandby). Every other state is returned unchanged.
		/// </summary>
		internal ToolkitState State
		{
			get
			{
				ToolkitState state = _state;
				if (state == ToolkitState.Connected)
				{
					if (_activeChannel == null && _standbyChannel != null)
					{
						state = ToolkitState.ConnectedNoActive;
					}
					else if (_activeChannel != null && _activeChannel.ID == LinkDesignator.GeographicAlternate)
					{
						state = ToolkitState.ConnectedGeographic;
					}
					else if (!AllCampusChannelsConnected && AutoReconnection)
					{
						state = ToolkitState.ConnectedNoStandby;
					}
				}

				return state;
			}
		}

		/// <summary>
		/// Counts the standby channel as well, so a standby-only session reads as connected.
		/// DisposedCheck relies on this property.
		/// </summary>
		internal bool IsConnected
		{
			get
			{
				CCTChannel channel = ActiveChannel;
				if (channel == null)
				{
					channel = _standbyChannel;
				}
				return (channel != null && channel.IsConnected);
			}
		}

		internal bool IsCachingDisabled
		{
			get
			{
				return _toolkit.IsCachingDisabled;
			}
		}

		/// <summary>
		/// A channel that reports ConnectedActive but is not the chosen active channel is shown as
		/// standby, so callers see a single active link. Designators with no channel read as
		/// Unconfigured.
		/// </summary>
		internal LinkState GetLinkState(LinkDesignator id)
		{
			CCTChannel channel = null;
			if (_channels.TryGetValue(id, out channel))
			{
				if (channel.LinkState.Code == LinkStateCode.ConnectedActive
					&& channel != ActiveChannel)
				{
					return new LinkState(LinkStateCode.ConnectedStandby);
				}
				return channel.LinkState;
			}
			return new LinkState(LinkStateCode.Unconfigured);
		}

		/// <summary>
		/// Clears the three owned tables and then the master table. Proxies are disposed outside
		/// the lock from a snapshot. Event handlers and the code manager are released, and feature
		/// flags return to their defaults: three to true and the negotiated ones to false.
		/// _serverTimeSupported and LastLoginTimeFeatureSupported are not touched here; the setter
		/// recomputes them.
		/// </summary>
		private void ReleaseAllResources()
		{
			lock (_addrHash)
			{
				_addrHash.Clear();
			}
			lock (_termHash)
			{
				_termHash.Clear();
			}
			lock (_userHash)
			{
				_userHash.Clear();
			}

			List<ResourceProxy> resources = new List<ResourceProxy>();
			lock (_resourceHash)
			{
				resources.AddRange(_resourceHash.Values);
				_resourceHash.Clear();
			}

			Trace("Disposing of all resource proxy objects...");

			foreach (ResourceProxy proxy in resources)
			{
				proxy.Dispose();
			}

			DeleteAllEventHandlers();

			if (codeManager != null)
			{
				CodeManager.ReleaseCodeManager(this, codeManager);
				codeManager = null;
				codesEnabled = ContactCenterCodesEnabledLevel.Disabled;
			}
			_resourcesAcquired = false;
			_contactsRetrieved = false;
			ContactAllPropertiesSupported = true;
			UserReadyStatusSupported = true;
			ForceDisconnectFeatureSupported = false;
			this.UserNotificationFeatureSupported = false;
			this.ContactCenterCodesFeatureSupported = false;
			TermConnParticipationReasonSupported = true;
			this.OffsiteLoginFeatureSupported = false;
		}

		/// <summary>
		/// Created lazily by EventThread and started only at the end of resource acquisition.
		/// </summary>
		private EventDeliveryThread _eventThread;
		/// <summary>
		/// True once the server no longer needs an AcquireResources call. Set by acquisition, by
		/// the old-server version check, or by a MethodDoesNotExist reply.
		/// </summary>
		private bool _resourcesAcquired;
		/// <summary>
		/// Passed by reference to RetrieveResources so contacts are fetched from the server only
		/// once per activation.
		/// </summary>
		private bool _contactsRetrieved;
		private bool _serverTimeSupported;

		/// <summary>
		/// Gates GetConcurrentUserSessions, ForceDisconnectSession and the "ForceDisconnect"
		/// capability. Recomputed each time a channel becomes active.
		/// </summary>
		private bool ForceDisconnectFeatureSupported;
		public bool UserNotificationFeatureSupported;
		public bool ContactCenterCodesFeatureSupported;
		public bool ContactAllPropertiesSupported = true;
		public bool UserReadyStatusSupported = true;
		public bool TermConnParticipationReasonSupported = true;
		public bool OffsiteLoginFeatureSupported;
		public bool LastLoginTimeFeatureSupported;

		/// <summary>
		/// Event types enabled on the server whenever a channel becomes active. Application
		/// subscriptions to these types never send enable or disable requests.
		/// </summary>
		private List<string> _permanentEventTypes;

		/// <summary>
		/// Cache for LastLoginTime. It is filled by the first successful read and then returned
		/// without contacting the server.
		/// </summary>
		private DateTime? _lastLoginTime = null;

		/// <summary>
		/// Live proxy counts per resource type, changed with Interlocked. ProxyCountsChanged is
		/// read and cleared by the timer thread.
		/// </summary>
		private int ProxyCount_User;
		private int ProxyCount_Terminal;
		private int ProxyCount_Address;
		private int ProxyCount_Contact;
		private int ProxyCount_Connection;
		private int ProxyCount_TermConn;
		private bool ProxyCountsChanged = false;

		/// <summary>
		/// Master table of every resource proxy by InternalID. The three typed tables below hold
		/// only address, terminal and user proxies with full permissions. Each table is locked on
		/// itself, and code holding the master lock takes a typed lock inside it.
		/// </summary>
		private Dictionary<Guid, ResourceProxy> _resourceHash = new Dictionary<Guid, ResourceProxy>();
		private Dictionary<Guid, AddressProxy> _addrHash = new Dictionary<Guid, AddressProxy>();
		private Dictionary<Guid, TerminalProxy> _termHash = new Dictionary<Guid, TerminalProxy>();
		private Dictionary<Guid, UserProxy> _userHash = new Dictionary<Guid, UserProxy>();
		/// <summary>
		/// Starts signalled and works as a mutex around InternalAcquireResources: WaitOne takes it
		/// and the finally block sets it back.
		/// </summary>
		private AutoResetEvent _acquireSyncEvent = new AutoResetEvent(true);

		/// <summary>
		/// Prefills the shared disposal queue with one null marker per delay second. Each cycle
		/// appends a marker and dequeues until it meets one. Example: with 5 markers, a proxy
		/// queued now sits behind them and is disposed on the sixth cycle, about five to six
		/// seconds later.
		/// </summary>
		static SessionProxy()
		{
			g_disposalQueue = new Queue<ResourceProxy>();

			// Fill the delayed disposal queue
			for (int i = 0; i < DelayedDisposalSeconds; i++)
			{
				g_disposalQueue.Enqueue(null);
			}
			g_sessionThread = new Thread(new ThreadStart(TimerThread));
			g_sessionThread.Name = "Session";
			// A background thread, so the endless loop does not keep the process alive.
			g_sessionThread.IsBackground = true; // allow program to exit even when thread is running...
			g_sessionThread.Start();
		}

		/// <summary>
		/// The base proxy gets a description with an empty Guid; the real identity comes from the
		/// channel on activation. The manual selection list exists only in manual mode. The
		/// instance subscribes to the static timer event, and Dispose unsubscribes it.
		/// </summary>
		public SessionProxy(Toolkit toolkit)
			: base(null, new CCTResourceDescription(Guid.Empty, "", "Session", ""))
		{
			Session = this;
			_toolkit = toolkit;
			if (toolkit.ManualAcquisition)
			{
				_manualResourceSelectionList = new List<CCTResourceDescription>();
			}
			// Always null in a new instance, so each session starts with the same six always-on
			// event types.
			if (_permanentEventTypes == null)
			{
				_permanentEventTypes = new List<string>();
				_permanentEventTypes.Add("AddressStateChanged");
				_permanentEventTypes.Add("TerminalStateChanged");
				_permanentEventTypes.Add("UserStateChanged");
				_permanentEventTypes.Add("ConnectionStateChanged");
				_permanentEventTypes.Add("TermConnStateChanged");
				_permanentEventTypes.Add("ContactPropertyChanged");
			}

			SessionProxy.PeriodicEvent += new System.EventHandler(DisplayProxyCounts);

			LogInfo("Session proxy created.");
		}

		private static Thread g_sessionThread;

		// Timer event used for proxy count reporting
		private static event System.EventHandler PeriodicEvent;


		/// <summary>
		/// Runs for the whole process. Each second it runs one disposal cycle, then raises
		/// PeriodicEvent through a local copy, so an unsubscription on another thread between the
		/// check and the call cannot null it.
		/// </summary>
		private static void TimerThread()
		{
			Toolkit.Trace("Session", "Timer thread started.");

			while (true)
			{
				// No need to check more often than once per second since our granularity is 
				// in seconds -->> Delayed proxy disposal timer
				Thread.Sleep(1000);

				DisposalCycle();
				EventHandler ev = PeriodicEvent;
				if (ev != null)
				{
					ev(null, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Runs on the timer thread and traces only when a proxy was created or disposed since the
		/// last tick.
		/// </summary>
		private void DisplayProxyCounts(object sender, EventArgs args)
		{
			if (ProxyCountsChanged)
			{
				ProxyCountsChanged = false;
				Toolkit.LifecycleTrace(this, "Proxy Object Counts: User={0}, Terminal={1}, Address={2}, Contact={3}, Connection={4}, TermConn={5}",
					this.ProxyCount_User, this.ProxyCount_Terminal,
					this.ProxyCount_Address, this.ProxyCount_Contact,
					this.ProxyCount_Connection, this.ProxyCount_TermConn);
			}
		}

		private void FinalProxyCounts()
		{
			Toolkit.LifecycleTrace(this, "Final Proxy Object Counts: User={0}, Terminal={1}, Address={2}, Contact={3}, Connection={4}, TermConn={5}",
				this.ProxyCount_User, this.ProxyCount_Terminal,
				this.ProxyCount_Address, this.ProxyCount_Contact,
				this.ProxyCount_Connection, this.ProxyCount_TermConn);
		}

		/// <summary>
		/// Types outside the six listed return before setting ProxyCountsChanged, so they neither
		/// count nor trigger a trace.
		/// </summary>
		internal void ResourceProxyCreated(ResourceProxy proxy)
		{
			switch (proxy.Type)
			{
				case "Address":
					Interlocked.Increment(ref ProxyCount_Address);
					break;
				case "Terminal":
					Interlocked.Increment(ref ProxyCount_Terminal);
					break;
				case "User":
					Interlocked.Increment(ref ProxyCount_User);
					break;
				case "Contact":
					Interlocked.Increment(ref ProxyCount_Contact);
					break;
				case "Connection":
					Interlocked.Increment(ref ProxyCount_Connection);
					break;
				case "TermConn":
					Interlocked.Increment(ref ProxyCount_TermConn);
					break;
				default:
					// we don't track these cases...
					return;
			}

			ProxyCountsChanged = true;
		}

		internal void ResourceProxyDisposed(ResourceProxy proxy)
		{
			switch (proxy.Type)
			{
				case "Address":
					Interlocked.Decrement(ref this.ProxyCount_Address);
					break;
				case "Terminal":
					Interlocked.Decrement(ref this.ProxyCount_Terminal);
					break;
				case "User":
					Interlocked.Decrement(ref this.ProxyCount_User);
					break;
				case "Contact":
					Interlocked.Decrement(ref this.ProxyCount_Contact);
					break;
				case "Connection":
					Interlocked.Decrement(ref this.ProxyCount_Connection);
					break;
				case "TermConn":
					Interlocked.Decrement(ref this.ProxyCount_TermConn);
					break;
				default:
					// we don't track these cases...
					return;
			}
			ProxyCountsChanged = true;
		}

		/// <summary>
		/// Returns the existing proxy when the ID is already in the master table. Otherwise it
		/// builds one by type; unknown types give null. Connection and TermConn need related
		/// resources, and the server is asked for them when the caller supplied none. A null
		/// description returns null.
		/// </summary>
		internal ResourceProxy CreateResource(CCTResourceDescription resInfo,
				List<CCTResourceDescription> relatedResources)
		{
			if (resInfo == null)
			{
				return null;
			}

			ResourceProxy proxy = GetResource(resInfo.ID);

			if (proxy == null)
			{
				switch (resInfo.Type)
				{
					case "Terminal":
						proxy = CreateTerminal(resInfo);
						break;
					case "Address":
						proxy = CreateAddress(resInfo);
						break;
					case "User":
						proxy = CreateUser(resInfo);
						break;
					case "Contact":
						proxy = CreateContact(resInfo);
						break;
					case "Connection":
						if (relatedResources == null)
						{
							relatedResources = GetRelatedResources(resInfo);
						}
						proxy = CreateConnection(resInfo, relatedResources);
						break;
					case "TermConn":
						if (relatedResources == null)
						{
							relatedResources = GetRelatedResources(resInfo);
						}
						proxy = CreateTermConn(resInfo, relatedResources);
						break;
				}
			}

			return proxy;
		}

		internal ResourceProxy CreateResource(CCTResourceDescription resInfo)
		{
			return CreateResource(resInfo, null);
		}

		/// <summary>
		/// Adds an address, terminal or user proxy to its typed table. An ID already present is
		/// ignored, and other types are ignored. The creators call this while holding the master
		/// table lock.
		/// </summary>
		internal void LinkOwnedResource(ResourceProxy proxy)
		{
			switch (proxy.Type)
			{
				case "Address":
					lock (_addrHash)
					{
						if (_addrHash.ContainsKey(proxy.InternalID) == false)
						{
							_addrHash.Add(proxy.InternalID, (AddressProxy)proxy);
						}
					}
					break;
				case "Terminal":
					lock (_termHash)
					{
						if (_termHash.ContainsKey(proxy.InternalID) == false)
						{
							_termHash.Add(proxy.InternalID, (TerminalProxy)proxy);
						}
					}
					break;
				case "User":
					lock (_userHash)
					{
						if (_userHash.ContainsKey(proxy.InternalID) == false)
						{
							_userHash.Add(proxy.InternalID, (UserProxy)proxy);
						}
					}
					break;
			}

		}
		/// <summary>
		/// Removes from the typed table only. The master table entry is removed separately by
		/// DeleteResource.
		/// </summary>
		internal void UnlinkOwnedResource(ResourceProxy proxy)
		{
			switch (proxy.Type)
			{
				case "Address":
					lock (_addrHash)
					{
						if (_addrHash.ContainsKey(proxy.InternalID))
						{
							Trace("Unlinking address from session: {0}", proxy.Description);
							_addrHash.Remove(proxy.InternalID);
						}
					}
					break;
				case "Terminal":
					lock (_termHash)
					{
						if (_termHash.ContainsKey(proxy.InternalID))
						{
							Trace("Unlinking terminal from session: {0}", proxy.Description);
							_termHash.Remove(proxy.InternalID);
						}
					}
					break;
				case "User":
					lock (_userHash)
					{
						if (_userHash.ContainsKey(proxy.InternalID))
						{
							Trace("Unlinking user from session: {0}", proxy.Description);
							_userHash.Remove(proxy.InternalID);
						}
					}
					break;
			}
		}
		/// <summary>
		/// Removes from the master table only. SendManualAcquisitionRequests pairs this with
		/// UnlinkOwnedResource so both kinds of table drop the proxy.
		/// </summary>
		internal void DeleteResource(ResourceProxy proxy)
		{
			lock (_resourceHash)
			{
				if (_resourceHash.ContainsKey(proxy.InternalID))
				{
					Trace("Removing resource from resource table: {0}", proxy.Description);
					_resourceHash.Remove(proxy.InternalID);
				}
			}
		}

		private ResourceProxy GetResource(Guid id)
		{
			lock (_resourceHash)
			{
				ResourceProxy proxy = null;
				if (_resourceHash.ContainsKey(id))
				{
					proxy = _resourceHash[id];
				}
				return proxy;
			}
		}

		/// <summary>
		/// Lets events whose sender is the session's own ID route to the session, which is not
		/// stored in the master table.
		/// </summary>
		private ProxyObject GetProxy(Guid id)
		{
			ProxyObject proxy = GetResource(id);
			if ((proxy == null) && (id == this.InternalID))
			{
				proxy = this;
			}
			return proxy;
		}

		/// <summary>
		/// A leading "OOS" is stripped before choosing the subclass; for example "OOSAgent" becomes
		/// "Agent" and gives AgentAddressProxy. Only proxies whose permissions equal All join the
		/// owned address table.
		/// </summary>
		private AddressProxy CreateAddress(CCTResourceDescription resInfo)
		{
			string val = (resInfo.Specialization.StartsWith("OOS", StringComparison.Ordinal) == false)
					? resInfo.Specialization
					: resInfo.Specialization.Substring(3);

			AddressProxy proxy;
			switch (val)
			{
				case "Agent":
					proxy = new AgentAddressProxy(this, resInfo);
					break;
				case "RoutePoint":
					proxy = new RoutePointAddressProxy(this, resInfo);
					break;
				case "Treatment":
					proxy = new TreatmentAddressProxy(this, resInfo);
					break;
				default:
					proxy = new AddressProxy(this, resInfo);
					break;
			}

			lock (_resourceHash)
			{
				_resourceHash.Add(proxy.InternalID, proxy);
				if (proxy.Permissions == AccessPermissions.All)
				{
					this.LinkOwnedResource(proxy);
				}
			}
			return proxy;
		}

		/// <summary>
		/// Unlike addresses and users, terminal specializations are matched as given, with no
		/// prefix stripping.
		/// </summary>
		private TerminalProxy CreateTerminal(CCTResourceDescription resInfo)
		{
			TerminalProxy proxy;
			switch (resInfo.Specialization)
			{
				case "Agent":
					proxy = new AgentTerminalProxy(this, resInfo);
					break;
				default:
					proxy = new TerminalProxy(this, resInfo);
					break;
			}

			lock (_resourceHash)
			{
				_resourceHash.Add(proxy.InternalID, proxy);
				if (proxy.Permissions == AccessPermissions.All)
				{
					this.LinkOwnedResource(proxy);
				}
			}
			return proxy;
		}

		/// <summary>
		/// An unrecognised user specialization creates nothing and stores nothing, so
		/// CreateResource returns null for it.
		/// </summary>
		private UserProxy CreateUser(CCTResourceDescription resInfo)
		{
			string val = (resInfo.Specialization.StartsWith("OOS", StringComparison.Ordinal) == false)
					? resInfo.Specialization
					: resInfo.Specialization.Substring(3);

			UserProxy proxy;
			switch (val)
			{
				case "Agent":
					proxy = new AgentProxy(this, resInfo);
					break;
				case "AgentSupervisor":
					proxy = new AgentSupervisorProxy(this, resInfo);
					break;
				case "Supervisor":
					proxy = new SupervisorProxy(this, resInfo);
					break;
				default:
					proxy = null;
					break;
			}

			if (proxy != null)
			{
				lock (_resourceHash)
				{
					_resourceHash.Add(proxy.InternalID, proxy);
					if (proxy.Permissions == AccessPermissions.All)
					{
						this.LinkOwnedResource(proxy);
					}
				}
			}
			return proxy;
		}

		/// <summary>
		/// Rechecks the table under its lock and returns any existing entry. The cast yields null
		/// if that entry is not a contact.
		/// </summary>
		private ContactProxy CreateContact(CCTResourceDescription resInfo)
		{
			ResourceProxy proxy;
			lock (_resourceHash)
			{
				if (_resourceHash.TryGetValue(resInfo.ID, out proxy) == false)
				{
					proxy = new ContactProxy(this, resInfo);
					_resourceHash.Add(proxy.InternalID, proxy);
				}
			}
			return proxy as ContactProxy;
		}

		/// <summary>
		/// The last Address and the last Contact in the related list are used. The connection needs
		/// both, an address proxy that exists or may be created, and a contact proxy. Any missing
		/// piece is logged and null is returned.
		/// </summary>
		private ConnectionProxy CreateConnection(CCTResourceDescription resInfo, List<CCTResourceDescription> relatedResources)
		{
			CCTResourceDescription addrRes = null;
			CCTResourceDescription contactRes = null;
			foreach (CCTResourceDescription resDesc in relatedResources)
			{
				if (resDesc.Type.Equals("Address"))
				{
					addrRes = resDesc;
				}
				else if (resDesc.Type.Equals("Contact"))
				{
					contactRes = resDesc;
				}
			}
			if (addrRes == null)
			{
				LogError("CreateConnection: No related address resource found when creating {0}", resInfo);
				return null;
			}
			if (contactRes == null)
			{
				LogError("CreateConnection: No related contact resource found when creating {0}", resInfo);
				return null;
			}

			AddressProxy address = this.GetAddress(addrRes.ID) as AddressProxy;
			if (address == null)
			{
				// The address is created locally only when the description grants no Examine
				// permission. A readable address that is missing locally is treated as an error.
				if ((addrRes.Permissions & CCTResourcePermissions.Examine) == CCTResourcePermissions.None)
				{
					address = this.CreateAddress(addrRes);
				}
				else
				{
					LogError("CreateConnection: {0} does not exist.", addrRes);
					return null;
				}
			}

			ContactProxy contact = this.CreateResource(contactRes) as ContactProxy;
			if (contact == null)
			{
				LogError("CreateConnection: {0} could not be created.", contactRes);
				return null;
			}

			// Same "OOS" prefix handling as for addresses, applied to the connection's own
			// specialization.
			string specialization = resInfo.Specialization;
			if (specialization.StartsWith("OOS", StringComparison.Ordinal))
			{
				specialization = specialization.Substring(3);
			}

			ResourceProxy connection = null;
			lock (_resourceHash)
			{
				// Rechecked under the lock, so a connection created in between is returned instead
				// of being added twice.
				if (_resourceHash.TryGetValue(resInfo.ID, out connection) == false)
				{
					switch (specialization)
					{
						case "Agent":
							connection = new AgentConnectionProxy(this, resInfo, address, contact);
							break;
						case "RoutePoint":
							connection = new RoutePointConnectionProxy(this, resInfo, address, contact);
							break;
						case "Treatment":
							connection = new TreatmentConnectionProxy(this, resInfo, address, contact);
							break;
						default:
							connection = new ConnectionProxy(this, resInfo, address, contact);
							break;
					}
					if (connection != null)
					{
						_resourceHash.Add(connection.InternalID, connection);
					}
				}
			}
			return connection as ConnectionProxy;
		}

		/// <summary>
		/// The terminal must already exist locally, and the related connection is created on
		/// demand. The last Terminal, Connection and Address in the list are used.
		/// </summary>
		private TermConnProxy CreateTermConn(CCTResourceDescription resInfo, List<CCTResourceDescription> relatedResources)
		{
			CCTResourceDescription termRes = null;
			CCTResourceDescription addrRes = null;
			CCTResourceDescription connRes = null;

			foreach (CCTResourceDescription resDesc in relatedResources)
			{
				if (resDesc.Type.Equals("Terminal"))
				{
					termRes = resDesc;
				}
				else if (resDesc.Type.Equals("Connection"))
				{
					connRes = resDesc;
				}
				else if (resDesc.Type.Equals("Address"))
				{
					addrRes = resDesc;
				}
			}
			if (termRes == null)
			{
				LogError("CreateTermConn: No related terminal resource found when creating {0}", resInfo);
				return null;
			}
			if (connRes == null)
			{
				LogError("CreateTermConn: No related connection resource found when creating {0}", resInfo);
				return null;
			}

			TerminalProxy terminal = this.GetTerminal(termRes.ID) as TerminalProxy;
			if (terminal == null)
			{
				LogError("CreateTermConn: {0} does not exist.", termRes);
				return null;
			}

			ConnectionProxy connection;
			// With an address in the list, the same list is passed on so creating the connection
			// needs no server call. Without one, the connection fetches its own related resources.
			if (addrRes == null)
			{
				connection = this.CreateResource(connRes) as ConnectionProxy;
			}
			else
			{
				connection = this.CreateResource(connRes, relatedResources) as ConnectionProxy;
			}
			if (connection == null)
			{
				LogError("CreateTermConn: {0} could not be created.", connRes);
				return null;
			}

			ResourceProxy term = null;
			lock (_resourceHash)
			{
				if (_resourceHash.TryGetValue(resInfo.ID, out term) == false)
				{

					switch (resInfo.Specialization)
					{
						case "Agent":
							// For the Agent specialization the terminal is passed as
							// AgentTerminalProxy; the cast yields null if it is not one.
							term = new AgentTermConnProxy(this, resInfo, terminal as AgentTerminalProxy, connection);
							break;
						default:
							term = new TermConnProxy(this, resInfo, terminal, connection);
							break;
					}
					if (term != null)
					{
						_resourceHash.Add(term.InternalID, term);
					}
				}
			}
			return term as TermConnProxy;
		}

		internal ClientProfile Profile
		{
			get
			{
				return _toolkit.Profile;
			}
		}

		/// <summary>
		/// True only for the FullControl profile.
		/// </summary>
		internal bool ControllableProfile
		{
			get
			{
				return (_toolkit.Profile == ClientProfile.FullControl);
			}
		}

		// Exception translation ---------------------------------------------------------

		private static Exception ToException(FaultException fault, ProxyObject localResource, string operation)
		{
			// Fault types are tested in order: OperationFailure, InvalidState, MethodNotFound,
			// ResourceNotFound, Permission, and anything else last. Each match is traced and
			// turned into a toolkit or framework exception that is returned, not thrown.
			FaultException<OperationFailureFault> opfFault = fault as FaultException<OperationFailureFault>;
			if (opfFault != null)
			{
				Error serverError = Converter.ToError(opfFault.Detail.Error);
				if (opfFault.Detail.ErrorInfo != null)
				{
					ServerCallTrace(localResource, "{0} - FAULT(OperationFailure): Error={1}, ErrorInfo={2}, Message={3}",
							operation, serverError, opfFault.Detail.ErrorInfo, opfFault.Detail.Message);
				}
				else
				{
					ServerCallTrace(localResource, "{0} - FAULT(OperationFailure): Error={1}, ErrorInfo=<null>, Message={2}",
							operation, serverError, opfFault.Detail.Message);
				}

				// Login-related errors, including a denied agent licence, become
				// AgentLoginException carrying the server error. Parameter errors become the
				// matching framework argument exceptions. Errors without a case become
				// OperationFailureException with the provider-specific code.
				switch (serverError)
				{
					case Error.AgentAlreadyLoggedIn:
						return new AgentAlreadyLoggedInException(localResource, opfFault.Detail.Operation, opfFault.Detail.Message);

					case Error.AgentLoginFailed:
					case Error.LicenseLimitExceeded:

					case Error.ActiveAgentLimitExceeded:
					case Error.MultimediaAgentLimitExceeded:
					case Error.AgentConfigurationIncomplete:
					case Error.NoVoiceTerminalAssociated:
					case Error.MultimediaOperationDisabled:
					case Error.OffsiteCallSetupFailed:
					case Error.TerminalHasActiveCall:
						return new AgentLoginException(localResource, opfFault.Detail.Operation, serverError, opfFault.Detail.Message, opfFault.Detail.ErrorInfo);

					case Error.AgentLicenseRequestDenied:
						return new AgentLoginException(localResource, opfFault.Detail.Operation, serverError, opfFault.Detail.Message, opfFault.Detail.ErrorInfo);

					case Error.DeviceNotFound:
						return new ResourceNotFoundException(localResource, opfFault.Detail.Operation, opfFault.Detail.Message);

					case Error.InvalidContactType:
						return new InvalidContactTypeException(localResource, opfFault.Detail.Operation, opfFault.Detail.Message, opfFault.Detail.ErrorInfo);

					case Error.MissingContactType:
						return new MissingContactTypeException(localResource, opfFault.Detail.Operation, opfFault.Detail.Message, opfFault.Detail.ErrorInfo);

					case Error.NoAgentPresent:
						return new NoAgentPresentException(localResource, opfFault.Detail.Operation, opfFault.Detail.Message);

					case Error.ReadonlyIntrinsic:
						return new ReadonlyIntrinsicException(localResource, opfFault.Detail.Operation, opfFault.Detail.ErrorInfo);

					case Error.InvalidParty:
						return new InvalidPartyException(localResource, opfFault.Detail.Operation, opfFault.Detail.Message, opfFault.Detail.ErrorInfo);

					// When ErrorInfo is present it is passed as the parameter name.
					// ArgumentNullException and ArgumentOutOfRangeException take the parameter
					// name as their first argument.
					case Error.InvalidParameter:
						if (opfFault.Detail.ErrorInfo == null)
						{
							return new ArgumentException(opfFault.Detail.Message);
						}
						else
						{
							return new ArgumentException(opfFault.Detail.Message, opfFault.Detail.ErrorInfo);
						}

					case Error.NullParameter:
						if (opfFault.Detail.ErrorInfo == null)
						{
							return new ArgumentNullException(opfFault.Detail.Message);
						}
						else
						{
							return new ArgumentNullException(opfFault.Detail.ErrorInfo, opfFault.Detail.Message);
						}

					case Error.ParameterOutOfRange:
						return new ArgumentOutOfRangeException(opfFault.Detail.ErrorInfo, opfFault.Detail.Message);

					case Error.OutOfService:
						return new OutOfServiceException(opfFault.Detail.Message);

					case Error.OperationNotSupported:
						return new NotSupportedException(opfFault.Detail.Message);

					case Error.InvalidRequest:
						return new InvalidOperationException(opfFault.Detail.Message);

					default:
						return new OperationFailureException(localResource, opfFault.Detail.Operation,
															 serverError, opfFault.Detail.ProviderSpecificError, opfFault.Detail.Message);
				}
			}

			FaultException<InvalidStateFault> invFault = fault as FaultException<InvalidStateFault>;
			if (invFault != null)
			{
				ServerCallTrace(localResource, "{0} - FAULT(InvalidState): ResourceType={1}, State={2}, Message={3}",
						operation, invFault.Detail.ResourceType, invFault.Detail.State, invFault.Detail.Message);
				switch (invFault.Detail.ResourceType)
				{
					case "Connection":
						return new InvalidConnectionStateException(invFault.Detail.Message, Converter.ToConnectionState(invFault.Detail.State));
					case "Contact":
						return new InvalidContactStateException(invFault.Detail.Message);
					case "TermConn":
						return new InvalidTerminalConnectionStateException(invFault.Detail.Message, Converter.ToTermConnState(invFault.Detail.State));
					case "User":
						return new InvalidAgentStateException(invFault.Detail.Message);
					case "Session":
						return new InvalidSessionStateException(invFault.Detail.Message);
					default:
						return new InvalidStateException(invFault.Detail.Message);
				}
			}

			FaultException<MethodNotFoundFault> mnfFault = fault as FaultException<MethodNotFoundFault>;
			if (mnfFault != null)
			{
				ServerCallTrace(localResource, "{0} - FAULT(MethodDoesNotExist): {1}", operation, mnfFault.Detail.Message);
				return new OperationFailureException(localResource, mnfFault.Detail.Method, Error.MethodDoesNotExist, mnfFault.Detail.Message);
			}

			FaultException<ResourceNotFoundFault> rnfFault = fault as FaultException<ResourceNotFoundFault>;
			if (rnfFault != null)
			{
				ServerCallTrace(localResource, "{0} - FAULT(ResourceNotFound): {1}", operation, rnfFault.Detail.Message);
				// A resource the server no longer knows is reported as a disposed local object.
				// HandleFault then disposes that local proxy.
				return new ObjectDisposedException(localResource.CompleteObjectDesc);
			}

			FaultException<PermissionFault> perFault = fault as FaultException<PermissionFault>;
			if (perFault != null)
			{
				ServerCallTrace(localResource, "{0} - FAULT(Permission): {1}", operation, perFault.Detail.Message);
				// The server's missing-permission value is cast straight to AccessPermissions.
				return new PermissionException((AccessPermissions)perFault.Detail.MissingPermission, localResource.CompleteType, localResource.Name, operation);
			}

			// Any other fault, typed or plain, is reported with its own type.
			ServerCallTrace(localResource, "{0} - FAULT(<unrecognized> {1}): {2}", operation, fault.GetType(), fault.Message);
			return new OperationFailureException(localResource, operation, Error.Unknown, fault.Message);
		}

		/// <summary>
		/// Callers throw the returned exception. When translation yields ObjectDisposedException
		/// the local object is disposed first. For session-level calls that object is the session
		/// itself.
		/// </summary>
		private static Exception HandleFault(FaultException fault, ProxyObject localResource, string operation)
		{
			Exception exc = ToException(fault, localResource, operation);
			localResource.ClientCallTrace("{0} - Throwing {1}", operation, exc);

			ObjectDisposedException odExc = exc as ObjectDisposedException;
			if (odExc != null)
			{
				localResource.Dispose();
			}

			return exc;
		}

		internal bool ResourcesAcquired
		{
			get
			{
				return _resourcesAcquired;
			}
		}

		/// <summary>
		/// Shared pattern of the remote calls below. The channel is captured once and its session
		/// number read inside the try, so a missing channel raises NullReferenceException, which
		/// becomes ServerCommunicationFailure when disconnected. Fault catches must come before the
		/// CommunicationException catch, because WCF's FaultException derives from
		/// CommunicationException.
		/// </summary>
		internal List<CCTResourceDescription> GetRelatedResources(ResourceProxy localResource, string relatedType)
		{
			CCTChannel channel = ActiveChannel;
			long sessionNumber = 0;
			try
			{
				sessionNumber = channel.SessionNumber;
				Toolkit.ServerCallTrace(localResource, "GetRelatedResources({0})", Tracer.PrintObject(relatedType));
				List<CCTResourceDescription> rc = UseRemoteSession.GetRelatedResources(localResource.InternalID, relatedType);
				Toolkit.ServerCallTrace(localResource, "GetRelatedResources - Result: {0}", Tracer.PrintObject(rc));
				return rc;
			}
			catch (FaultException<ResourceNotFoundFault> fault)
			{
				// An unknown resource gives an empty list instead of an error.
				LogException(string.Format("Reading related resources of {0}.", localResource), fault);
				// not sure if we should consider this to be a failure, since there may be really no resource
				List<CCTResourceDescription> rc = new List<CCTResourceDescription>();
				Toolkit.ServerCallTrace(localResource, "GetRelatedResources - Result: {0}", Tracer.PrintObject(rc));
				return rc;
			}
			catch (FaultException<OperationFailureFault> fault)
			{
				LogException(string.Format("Reading related resources of {0}.", localResource.ToString()), fault);
				throw ToException(fault, localResource, "GetRelatedResources");
			}
			catch (CommunicationException commExc)
			{
				// The session number read before the call is passed on with the error, so the
				// channel knows which session failed.
				channel.HandleCommunicationException(sessionNumber, commExc);
				throw new OperationFailureException(localResource, "GetRelatedResources", Error.ServerCommunicationFailure, "The communication with the server has failed.");
			}
			catch (TimeoutException timeoutExc)
			{
				channel.HandleTimeoutException(sessionNumber, timeoutExc);
				throw new OperationFailureException(localResource, "GetRelatedResources", Error.OperationTimeout, "The server failed to respond to the request.");
			}
			catch (NullReferenceException nullRefExc)
			{
				if (UseRemoteSession == null || IsConnected == false)
				{
					throw new OperationFailureException(localResource, "GetRelatedResources", Error.ServerCommunicationFailure, "The communication with the server has failed.");
				}
				LogException(string.Format("Reading related resources of {0}.", localResource), nullRefExc);
				throw;
			}
			catch (Exception exc)
			{
				LogException(string.Format("Reading related resources of {0}.", localResource), exc);
				throw;
			}
		}

		/// <summary>
		/// Same flow for a description that may have no proxy yet. There is no OperationFailure
		/// catch here, so any fault other than ResourceNotFound reaches the CommunicationException
		/// handler as a communication failure.
		/// </summary>
		private List<CCTResourceDescription> GetRelatedResources(CCTResourceDescription resDesc, string relatedType)
		{
			CCTChannel channel = ActiveChannel;
			long sessionNumber = 0;
			try
			{
				sessionNumber = channel.SessionNumber;
				Toolkit.ServerCallTrace(resDesc.ToString(), "GetRelatedResources({0})", Tracer.PrintObject(relatedType));
				List<CCTResourceDescription> rc = UseRemoteSession.GetRelatedResources(resDesc.ID, relatedType);
				Toolkit.ServerCallTrace(resDesc.ToString(), "GetRelatedResources - Result: {0}", Tracer.PrintObject(rc));
				return rc;
			}
			catch (FaultException<ResourceNotFoundFault> fault)
			{
				LogException(string.Format("Reading related resources of {0}.", resDesc), fault);
				// not sure if we should consider this to be a failure, since there may be really no resource
				List<CCTResourceDescription> rc = new List<CCTResourceDescription>();
				Toolkit.ServerCallTrace(resDesc.ToString(), "GetRelatedResources - Result: {0}", Tracer.PrintObject(rc));
				return rc;
			}
			catch (CommunicationException commExc)
			{
				channel.HandleCommunicationException(sessionNumber, commExc);
				throw new OperationFailureException(this, "GetRelatedResources", Error.ServerCommunicationFailure, "The communication with the server has failed.");
			}
			catch (TimeoutException timeoutExc)
			{
				channel.HandleTimeoutException(sessionNumber, timeoutExc);
				throw new OperationFailureException(this, "GetRelatedResources", Error.OperationTimeout, "The server failed to respond to the request.");
			}
			catch (NullReferenceException nullRefExc)
			{
				if (UseRemoteSession == null || IsConnected == false)
				{
					throw new OperationFailureException(this, "GetRelatedResources", Error.ServerCommunicationFailure, "The communication with the server has failed.");
				}
				LogException(string.Format("Reading related resources of {0}.", resDesc), nullRefExc);
				throw;
			}
			catch (Exception exc)
			{
				LogException(string.Format("Reading related resources of {0}.", resDesc), exc);
				throw;
			}
		}

		/// <summary>
		/// Passes null as the related type.
		/// </summary>
		internal List<CCTResourceDescription> GetRelatedResources(CCTResourceDescription resDesc)
		{
			return this.GetRelatedResources(resDesc, null);
		}

		/// <summary>
		/// Every fault goes through HandleFault, so ResourceNotFound disposes the proxy whose state
		/// was requested.
		/// </summary>
		internal CCTResourceState GetState(ResourceProxy localResource)
		{
			CCTChannel channel = ActiveChannel;
			long sessionNumber = 0;
			try
			{
				sessionNumber = channel.SessionNumber;
				ServerCallTrace(localResource, "GetResourceState()");
				CCTResourceState state = UseRemoteSession.GetResourceState(localResource.InternalID);
				ServerCallTrace(localResource, "GetResourceState - Result: {0}", state);
				return state;
			}
			catch (FaultException fault)
			{
				throw HandleFault(fault, localResource, "GetState");
			}
			catch (CommunicationException commExc)
			{
				channel.HandleCommunicationException(sessionNumber, commExc);
				throw new OperationFailureException(localResource, "GetState", Error.ServerCommunicationFailure, "The communication with the server has failed.");
			}
			catch (TimeoutException timeoutExc)
			{
				channel.HandleTimeoutException(sessionNumber, timeoutExc);
				throw new OperationFailureException(localResource, "GetState", Error.OperationTimeout, "The server failed to respond to the request.");
			}
			catch (NullReferenceException nullRefExc)
			{
				if (UseRemoteSession == null || IsConnected == false)
				{
					throw new OperationFailureException(localResource, "GetState", Error.ServerCommunicationFailure, "The communication with the server has failed.");
				}
				LogException(string.Format("Reading state of {0}.", localResource), nullRefExc);
				throw;
			}
			catch (Exception exc)
			{
				LogException(string.Format("Reading state of {0}.", localResource), exc);
				throw;
			}
		}

		/// <summary>
		/// Before acquisition, only user resources ask the server; the rest return null. A missing
		/// remote session, an unknown resource, a communication failure or a timeout all give an
		/// empty capability set. Other faults are thrown after translation.
		/// </summary>
		internal CCTResourceCapabilities GetCapabilities(ResourceProxy localResource)
		{
			if (!this.ResourcesAcquired && localResource.Description.Type != "User")
			{
				return null;
			}
			CCTResourceCapabilities capabilities = null;
			CCTChannel channel = ActiveChannel;
			long sessionNumber = 0;
			try
			{
				sessionNumber = channel.SessionNumber;
				ServerCallTrace(localResource, "GetCapabilities()");
				capabilities = UseRemoteSession.GetResourceCapabilities(localResource.InternalID);
			}
			catch (NullReferenceException nullRefExc)
			{
				if (UseRemoteSession == null)
				{
					capabilities = new CCTResourceCapabilities();
				}
				else
				{
					LogException(string.Format("Reading capabilities of {0}.", localResource), nullRefExc);
					throw;
				}
			}
			catch (FaultException<ResourceNotFoundFault> fault)
			{
				LogException(string.Format("Reading capabilities of {0}.", localResource), fault);
				capabilities = new CCTResourceCapabilities();
			}
			catch (FaultException fault)
			{
				throw HandleFault(fault, localResource, "GetCapabilities");
			}
			catch (CommunicationException commExc)
			{
				channel.HandleCommunicationException(sessionNumber, commExc);
				// we suppress this
				capabilities = new CCTResourceCapabilities();
			}
			catch (TimeoutException timeoutExc)
			{
				channel.HandleTimeoutException(sessionNumber, timeoutExc);
				// we suppress this
				capabilities = new CCTResourceCapabilities();
			}
			catch (Exception exc)
			{
				LogException(string.Format("Reading capabilities of {0}.", localResource), exc);
				throw;
			}
			ServerCallTrace(localResource, "GetCapabilities - Result: {0}", capabilities);
			return capabilities;
		}

		/// <summary>
		/// Description results become proxies through CreateResource. Sensitive non-null results
		/// are wrapped as SensitiveString at the given trace level before being traced, so the
		/// trace shows the wrapper.
		/// </summary>
		internal object GetPropertyValue(ResourceProxy localResource, string propertyName, bool resultIsSensitive, int sensitiveTraceLevel)
		{
			CCTChannel channel = ActiveChannel;
			long sessionNumber = 0;
			try
			{
				sessionNumber = channel.SessionNumber;
				ServerCallTrace(localResource, "{0}.get", propertyName);
				Object result = UseRemoteSession.GetPropertyValue(localResource.InternalID, propertyName);

				// we need to use some intelligence when processing proxies serialized across the channels
				CCTResourceDescription proxyDesc = result as CCTResourceDescription;
				if (proxyDesc != null)
				{
					result = CreateResource(proxyDesc);
				}
				else if (resultIsSensitive && result != null)
				{
					result = SensitiveString.Create((string)result, sensitiveTraceLevel);
				}

				ServerCallTrace(localResource, "{0}.get - Result: {1}", propertyName, Tracer.PrintObject(result));

				return result;
			}
			catch (FaultException fault)
			{
				throw HandleFault(fault, localResource, propertyName + ".get");
			}
			catch (CommunicationException commExc)
			{
				channel.HandleCommunicationException(sessionNumber, commExc);
				throw new OperationFailureException(localResource, propertyName + ".get", Error.ServerCommunicationFailure, "The communication with the server has failed.");
			}
			catch (TimeoutException timeoutExc)
			{
				channel.HandleTimeoutException(sessionNumber, timeoutExc);
				throw new OperationFailureException(localResource, propertyName + ".get", Error.OperationTimeout, "The server failed to respond to the request.");
			}
			catch (NullReferenceException nullRefExc)
			{
				if (UseRemoteSession == null || IsConnected == false)
				{
					throw new OperationFailureException(localResource, propertyName+".get", Error.ServerCommunicationFailure, "The communication with the server has failed.");
				}
				LogException(string.Format("Reading {0} property value on {1}.", propertyName, localResource), nullRefExc);
				throw;
			}
			catch (Exception exc)
			{
				LogException(string.Format("Reading {0} property value on {1}.", propertyName, localResource), exc);
				throw;
			}
		}

		internal object GetPropertyValue(ResourceProxy localResource, string propertyName)
		{
			return this.GetPropertyValue(localResource, propertyName, false, 0);
		}

		/// <summary>
		/// Proxies are sent by Guid, AttachedData as its XML and UserUserInfo as its string. The
		/// trace shows the value before this conversion. Exceptions with no catch here are not
		/// logged.
		/// </summary>
		internal void SetPropertyValue(ResourceProxy localResource, string propertyName, object value)
		{
			CCTChannel channel = ActiveChannel;
			long sessionNumber = 0;
			try
			{
				sessionNumber = channel.SessionNumber;
				ServerCallTrace(localResource, "{0}.set({1})", propertyName, Tracer.PrintObject(value));
				ResourceProxy proxyObject = value as ResourceProxy;
				if (proxyObject != null)
				{
					value = proxyObject.InternalID;
				}
				else if (value is AttachedData)
				{
					value = ((AttachedData)value).XMLData;
				}
				else if (value is UserUserInfo)
				{
					value = ((UserUserInfo)value).StringData;
				}

				UseRemoteSession.SetPropertyValue(localResource.InternalID, propertyName, value);

				ServerCallTrace(localResource, "{0}.set - Result: Success", propertyName);
			}
			catch (FaultException fault)
			{
				throw HandleFault(fault, localResource, propertyName + ".set");
			}
			catch (CommunicationException commExc)
			{
				channel.HandleCommunicationException(sessionNumber, commExc);
				throw new OperationFailureException(localResource, propertyName + ".set", Error.ServerCommunicationFailure, "The communication with the server has failed.");
			}
			catch (TimeoutException timeoutExc)
			{
				channel.HandleTimeoutException(sessionNumber, timeoutExc);
				throw new OperationFailureException(localResource, propertyName + ".set", Error.OperationTimeout, "The server failed to respond to the request.");
			}
			catch (NullReferenceException nullRefExc)
			{
				if (UseRemoteSession == null || IsConnected == false)
				{
					throw new OperationFailureException(localResource, propertyName + ".set", Error.ServerCommunicationFailure, "The communication with the server has failed.");
				}
				LogException(string.Format("Setting {0} property value on {1}.", propertyName, localResource), nullRefExc);
				throw;
			}
		}

		/// <summary>
		/// Replaces proxies with their Guids in place, so an array the caller passed directly is
		/// changed.
		/// </summary>
		private static void TranslateProxyObjectsToGuids(object[] args)
		{
			if (args != null)
			{
				for (int i = 0; i < args.Length; i++)
				{
					ResourceProxy proxyObject = args[i] as ResourceProxy;
					if (proxyObject != null)
					{
						args[i] = proxyObject.InternalID;
					}
				}
			}
		}

		/// <summary>
		/// The call is traced before translation, so the log shows proxies rather than Guids. A
		/// description returned by the server is turned into a local proxy.
		/// </summary>
		internal object CallRemoteMethod(ResourceProxy localResource, string methodName, params object[] args)
		{
			// Note: the following assumes none of method args passed here are sensitive!
			ServerCallTrace(localResource, Tracer.PrintMethodCall(methodName, args));
			TranslateProxyObjectsToGuids(args);

			CCTChannel channel = ActiveChannel;
			long sessionNumber = 0;
			try
			{
				sessionNumber = channel.SessionNumber;

				object result = UseRemoteSession.CallMethod(localResource.InternalID, methodName, args);

				ServerCallTrace(localResource, "{0} - Result: {1}", methodName, Tracer.PrintObject(result));

				// we need to use some intelligence when processing proxies serialized across the channels
				CCTResourceDescription proxyDesc = result as CCTResourceDescription;
				if (proxyDesc != null)
				{
					result = CreateResource(proxyDesc);
				}

				return result;
			}
			catch (FaultException fault)
			{
				throw HandleFault(fault, localResource, methodName);
			}
			catch (CommunicationException commExc)
			{
				channel.HandleCommunicationException(sessionNumber, commExc);
				throw new OperationFailureException(localResource, methodName, Error.ServerCommunicationFailure, "The communication with the server has failed.");
			}
			catch (TimeoutException timeoutExc)
			{
				channel.HandleTimeoutException(sessionNumber, timeoutExc);
				throw new OperationFailureException(localResource, methodName, Error.OperationTimeout, "The server failed to respond to the request.");
			}
			catch (NullReferenceException nullRefExc)
			{
				if (UseRemoteSession == null || IsConnected == false)
				{
					throw new OperationFailureException(localResource, methodName, Error.ServerCommunicationFailure, "The communication with the server has failed.");
				}
				LogException(string.Format("Calling {0} method on {1}.", methodName, localResource), nullRefExc);
				throw;
			}
			catch (Exception exc)
			{
				LogException(string.Format("Calling {0} method on {1}.", methodName, localResource), exc);
				throw;
			}
		}

		/// <summary>
		/// Same error handling as CallRemoteMethod; the server's return value is discarded.
		/// </summary>
		internal void CallRemoteVoidMethod(ResourceProxy localResource, string methodName, params object[] args)
		{
			// Note: the following assumes none of method args passed here are sensitive!
			ServerCallTrace(localResource, Tracer.PrintMethodCall(methodName, args));
			TranslateProxyObjectsToGuids(args);

			CCTChannel channel = ActiveChannel;
			long sessionNumber = 0;
			try
			{
				sessionNumber = channel.SessionNumber;

				// We don't need a return value for Void methods
				UseRemoteSession.CallMethod(localResource.InternalID, methodName, args);

				ServerCallTrace(localResource, "{0} - Result: <void>", methodName);
			}
			catch (FaultException fault)
			{
				throw HandleFault(fault, localResource, methodName);
			}
			catch (CommunicationException commExc)
			{
				channel.HandleCommunicationException(sessionNumber, commExc);
				throw new OperationFailureException(localResource, methodName, Error.ServerCommunicationFailure, "The communication with the server has failed.");
			}
			catch (TimeoutException timeoutExc)
			{
				channel.HandleTimeoutException(sessionNumber, timeoutExc);
				throw new OperationFailureException(localResource, methodName, Error.OperationTimeout, "The server failed to respond to the request.");
			}
			catch (NullReferenceException nullRefExc)
			{
				if (UseRemoteSession == null || IsConnected == false)
				{
					throw new OperationFailureException(localResource, methodName, Error.ServerCommunicationFailure, "The communication with the server has failed.");
				}
				LogException(string.Format("Calling {0} method on {1}.", methodName, localResource), nullRefExc);
				throw;
			}
			catch (Exception exc)
			{
				LogException(string.Format("Calling {0} method on {1}.", methodName, localResource), exc);
				throw;
			}
		}

		/// <summary>
		/// Channel-required events for the session itself are ignored here. When disabling,
		/// communication failures, timeouts and a missing session are swallowed so unsubscribing
		/// still works while disconnected. When enabling they throw.
		/// </summary>
		internal void ControlEvents(ProxyObject localResource, string eventName, bool enable)
		{
			// Protect ourselves from the goofball that tries to control a channel-required event 
			// before it's been enabled by the toolkit...
			if (localResource == this
				&& CCTChannel.IsChannelRequiredEvent(eventName))
			{
				return;
			}

			string method = string.Format("{0} {1}", eventName, (enable ? "+=" : "-="));
			CCTChannel channel = ActiveChannel;
			long sessionNumber = 0;
			try
			{
				sessionNumber = channel.SessionNumber;
				ServerCallTrace(localResource, method);

				UseRemoteSession.ControlEvents(localResource.InternalID, eventName, enable);
			}
			catch (FaultException fault)
			{
				throw HandleFault(fault, localResource, method);
			}
			catch (CommunicationException commExc)
			{
				channel.HandleCommunicationException(sessionNumber, commExc);
				if (enable)
				{
					throw new OperationFailureException(localResource, method, Error.ServerCommunicationFailure, "The communication with the server has failed.");
				}
			}
			catch (TimeoutException timeoutExc)
			{
				channel.HandleTimeoutException(sessionNumber, timeoutExc);
				if (enable)
				{
					throw new OperationFailureException(localResource, method, Error.OperationTimeout, "The server failed to respond to the request.");
				}
			}
			catch (NullReferenceException nullRefExc)
			{
				if (UseRemoteSession == null || IsConnected == false)
				{
					if (enable)
					{
						throw new OperationFailureException(localResource, method, Error.ServerCommunicationFailure, "The communication with the server has failed.");
					}
				}
				else
				{
					LogException(string.Format("Controlling {0} event on {1}.", eventName, localResource), nullRefExc);
					throw;
				}
			}
			catch (Exception exc)
			{
				LogException(string.Format("Controlling {0} event on {1}.", eventName, localResource), exc);
				throw;
			}
		}

		/// <summary>
		/// Always-on types are never switched by subscriptions; every other type is.
		/// </summary>
		private bool IsControllableEventType(string eventType)
		{
			if (_permanentEventTypes.Contains(eventType))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// True while at least one application handler is registered for remote connection state
		/// changes.
		/// </summary>
		internal bool RemoteConnectionStateChangedEventsEnabled
		{
			get
			{
				return GetEventHandlerCount("RemoteConnectionStateChanged") > 0;
			}
		}

		/// <summary>
		/// DisposedCheck throws when the session is disposed or merely disconnected. The lookup
		/// returns null if the ID is missing or of another type.
		/// </summary>
		internal ITerminal GetTerminal(Guid id)
		{
			DisposedCheck();
			return this.GetResource(id) as ITerminal;
		}

		internal IAddress GetAddress(Guid id)
		{
			DisposedCheck();
			return this.GetResource(id) as IAddress;
		}

		internal IUser GetUser(Guid id)
		{
			DisposedCheck();
			return this.GetResource(id) as IUser;
		}

		/// <summary>
		/// Validation shared by the Check methods: null gives ArgumentNullException, a foreign
		/// implementation gives ArgumentException, a disposed proxy fails its DisposedCheck, and a
		/// proxy from another session gives ArgumentException. The proxy is returned already cast.
		/// </summary>
		internal AddressProxy CheckAddressArgument(IAddress address, string argName)
		{
			if (address == null)
			{
				throw new ArgumentNullException(argName);
			}
			AddressProxy proxy = address as AddressProxy;
			if (proxy == null)
			{
				throw new ArgumentException("The supplied address argument is not a CCT address object.", argName);
			}
			proxy.DisposedCheck("The supplied address argument has been disposed.");
			if (proxy.Session != this)
			{
				throw new ArgumentException("The supplied address argument does not belong to the current CCT session.", argName);
			}
			return proxy;
		}

		internal TerminalProxy CheckTerminalArgument(ITerminal terminal, string argName)
		{
			if (terminal == null)
			{
				throw new ArgumentNullException(argName);
			}
			TerminalProxy proxy = terminal as TerminalProxy;
			if (proxy == null)
			{
				throw new ArgumentException("The supplied terminal argument is not a CCT terminal object.", argName);
			}
			proxy.DisposedCheck("The supplied terminal argument has been disposed.");
			if (proxy.Session != this)
			{
				throw new ArgumentException("The supplied terminal argument does not belong to the current CCT session.", argName);
			}
			return proxy;
		}

		internal ContactProxy CheckContactArgument(IContact contact, string argName)
		{
			if (contact == null)
			{
				throw new ArgumentNullException(argName);
			}
			ContactProxy proxy = contact as ContactProxy;
			if (proxy == null)
			{
				throw new ArgumentException("The supplied contact argument is not a CCT contact object.", argName);
			}
			proxy.DisposedCheck("The supplied contact argument has been disposed.");
			if (proxy.Session != this)
			{
				throw new ArgumentException("The supplied contact argument does not belong to the current CCT session.", argName);
			}
			return proxy;
		}

		internal ConnectionProxy CheckConnectionArgument(IConnection conn, string argName)
		{
			if (conn == null)
			{
				throw new ArgumentNullException(argName);
			}
			ConnectionProxy proxy = conn as ConnectionProxy;
			if (proxy == null)
			{
				throw new ArgumentException("The supplied connection argument is not a CCT connection object.", argName);
			}
			proxy.DisposedCheck("The supplied connection argument has been disposed.");
			if (proxy.Session != this)
			{
				throw new ArgumentException("The supplied connection argument does not belong to the current CCT session.", argName);
			}
			return proxy;
		}

		internal TermConnProxy CheckTermConnArgument(ITerminalConnection termconn, string argName)
		{
			if (termconn == null)
			{
				throw new ArgumentNullException(argName);
			}
			TermConnProxy proxy = termconn as TermConnProxy;
			if (proxy == null)
			{
				throw new ArgumentException("The supplied terminal connection argument is not a CCT terminal connection object.", argName);
			}
			proxy.DisposedCheck("The supplied terminal connection argument has been disposed.");
			if (proxy.Session != this)
			{
				throw new ArgumentException("The supplied terminal connection argument does not belong to the current CCT session.", argName);
			}
			return proxy;
		}

		/// <summary>
		/// Requires an AgentProxy, so only objects of that class or its subclasses pass.
		/// </summary>
		internal AgentProxy CheckAgentArgument(IAgent agent, string argName)
		{
			if (agent == null)
			{
				throw new ArgumentNullException(argName);
			}
			AgentProxy proxy = agent as AgentProxy;
			if (proxy == null)
			{
				throw new ArgumentException("The supplied agent argument is not a CCT agent object.", argName);
			}
			proxy.DisposedCheck("The supplied agent argument has been disposed.");
			if (proxy.Session != this)
			{
				throw new ArgumentException("The supplied agent argument does not belong to the current CCT session.", argName);
			}
			return proxy;
		}

		internal UserProxy CheckUserArgument(IUser user, string argName)
		{
			if (user == null)
			{
				throw new ArgumentNullException(argName);
			}
			UserProxy proxy = user as UserProxy;
			if (proxy == null)
			{
				throw new ArgumentException("The supplied user argument is not a CCT user object.", argName);
			}
			proxy.DisposedCheck("The supplied user argument has been disposed.");
			if (proxy.Session != this)
			{
				throw new ArgumentException("The supplied user argument does not belong to the current CCT session.", argName);
			}
			return proxy;
		}

		internal CodeManager CodeManager
		{
			get
			{
				return this.codeManager;
			}
		}

		/// <summary>
		/// Created on first use but not started. InternalAcquireResources starts it in its finally
		/// block, so events queued earlier wait until then.
		/// </summary>
		private EventDeliveryThread EventThread
		{
			get
			{
				if (_eventThread == null)
				{
					Trace("Creating event delivery thread...");
					_eventThread = new EventDeliveryThread(this);
					// Starting of the thread is deferred until resources are acquired
				}
				return _eventThread;
			}
		}

		/// <summary>
		/// Copies the server's sequence number into the arguments before queuing.
		/// </summary>
		private void SendEventToApplication(CCTEvent rcvdEvent, CCTEventArgs args, ProxyObject source, ProxyObject target)
		{
			args.Sequence = rcvdEvent.Sequence;

			this.EventThread.Queue(rcvdEvent, args, source, target);
		}

		/// <summary>
		/// Dropped events still go through the delivery queue, carrying a reason instead of a
		/// target.
		/// </summary>
		private void QueueEventPlaceholder(CCTEvent rcvdEvent, ProxyObject source, string nullReason)
		{
			this.EventThread.Queue(rcvdEvent, new NullEventArgs(rcvdEvent, nullReason), source, null);
		}

		/// <summary>
		/// A termination state only looks up an existing proxy; any other state creates the proxy
		/// if needed. After queuing, a terminated address or terminal is detached from every
		/// related terminal or address, taken from snapshots, and the proxy is disposed.
		/// </summary>
		private void OnStateEvent(ProxyObject source, CCTEvent stateEvent)
		{
			CCTResourceState state = (CCTResourceState)stateEvent.NewValue;
			string rcvdEventType = stateEvent.EventType;

			ResourceProxy proxy;

			if (state.IsTerminationState)
			{
				proxy = GetResource(stateEvent.Resource.ID);
			}
			else
			{
				proxy = CreateResource(stateEvent.Resource, stateEvent.RelatedResources);
			}

			if (proxy != null)
			{
				CCTEventArgs args = proxy.HandleStateEvent(source, state, stateEvent.NewCapabilities, stateEvent.Resource.Permissions);
				if (args != null)
				{
					// The proxy may report a different event type than the one received. That type
					// is what the Connection check below compares.
					rcvdEventType = args.EventType;
					SendEventToApplication(stateEvent, args, source, proxy);
				}
				else
				{
					QueueEventPlaceholder(stateEvent, source, "IGNORED");
				}
				if (state.IsTerminationState)
				{
					string resType = proxy.Description.Type;
					switch (resType)
					{
						case "Address":
							{
								AddressProxy addr = (AddressProxy)proxy;
								List<TerminalProxy> terms;
								lock (_termHash)
								{
									terms = new List<TerminalProxy>(_termHash.Values);
								}
								foreach (TerminalProxy term in terms)
								{
									term.RemoveRelatedAddress(addr);
								}
							}
							break;
						case "Terminal":
							{
								TerminalProxy term = (TerminalProxy)proxy;
								List<AddressProxy> addrs;
								lock (_addrHash)
								{
									addrs = new List<AddressProxy>(_addrHash.Values);
								}
								foreach (AddressProxy addr in addrs)
								{
									addr.RemoveRelatedTerminal(term);
								}
							}
							break;
						case "Connection":
							ConnectionProxy conn = (ConnectionProxy)proxy;
							// A connection that is not OOS and ends through a remote state event
							// stays undisposed.
							if (!conn.IsOOS && rcvdEventType.Equals("RemoteConnectionStateChanged"))
							{
								return;
							}
							break;
					}
					proxy.Dispose();
				}
			}
			else
			{
				QueueEventPlaceholder(stateEvent, source, "IGNORED(ResourceNotFound)");
			}
		}

		/// <summary>
		/// Property events never create proxies; an unknown resource gives a placeholder.
		/// </summary>
		private void OnPropertyEvent(ProxyObject source, CCTEvent propertyEvent)
		{
			ResourceProxy proxy = GetResource(propertyEvent.Resource.ID);
			if (proxy != null)
			{
				CCTEventArgs args = proxy.HandlePropertyEvent(source, propertyEvent);
				if (args != null)
				{
					SendEventToApplication(propertyEvent, args, source, proxy);
				}
				else
				{
					QueueEventPlaceholder(propertyEvent, source, "IGNORED");
				}
			}
			else
			{
				QueueEventPlaceholder(propertyEvent, source, "IGNORED(ResourceNotFound)");
			}
		}

		private void OnSignalEvent(ProxyObject source, CCTEvent signalEvent)
		{
			string rcvdEvent = signalEvent.EventType;
			CCTEventArgs args = null;
			ProxyObject proxy;
			// Contacts entering scope are created. Contacts leaving scope are only looked up, and
			// an unknown one gives a placeholder.
			if (rcvdEvent == "ContactEnteringScope")
			{
				proxy = this;

				ContactProxy newContact = this.CreateResource(signalEvent.Resource) as ContactProxy;
				args = new ContactScopeEventArgs(this, newContact, true);
			}
			else if (rcvdEvent == "ContactLeavingScope")
			{
				proxy = this;

				ContactProxy oldContact = this.GetResource(signalEvent.Resource.ID) as ContactProxy;
				if (oldContact != null)
				{
					args = new ContactScopeEventArgs(this, oldContact, false);
				}
			}
			else if (rcvdEvent == "SessionForceDisconnect")
			{
				// After the toolkit's forced disconnect no arguments exist, so the event is queued
				// as an ignored placeholder against the session.
				proxy = this;
				//Shut ourselves down immediately...
				_toolkit.ForceDisconnect();
			}
			else
			{
				proxy = GetResource(signalEvent.Resource.ID);
				if (proxy != null)
				{
					args = ((ResourceProxy)proxy).HandleSignalEvent(source, rcvdEvent);
				}
			}
			if (args != null)
			{
				SendEventToApplication(signalEvent, args, source, proxy);
			}
			else
			{
				if (proxy == null)
				{
					QueueEventPlaceholder(signalEvent, source, "IGNORED(ResourceNotFound)");
				}
				else
				{
					QueueEventPlaceholder(signalEvent, source, "IGNORED");
				}
			}
		}

		/// <summary>
		/// Routes each event by property name: "_State" to state handling, "_Signal" to signals,
		/// names without a leading underscore to property changes, and other underscore names to a
		/// warning. Events after disposal or from unknown senders are dropped. Handler exceptions
		/// are logged and not rethrown.
		/// </summary>
		public void OnEvent(Guid sender, CCTEvent eventArgs)
		{
			if (IsDisposed)
			{
				return;
			}

			ProxyObject proxy = GetProxy(sender);
			if (proxy == null)
			{
				LogError("Event source not found - sender:{0}, event:{1}", sender, eventArgs);
				return;
			}

			try
			{
				if (eventArgs.PropertyName == "_State")
				{
					OnStateEvent(proxy, eventArgs);
				}
				else if (eventArgs.PropertyName == "_Signal")
				{
					OnSignalEvent(proxy, eventArgs);
				}
				else if (eventArgs.PropertyName.StartsWith("_", StringComparison.Ordinal) == false)
				{
					OnPropertyEvent(proxy, eventArgs);
				}
				else
				{
					LogWarning("Unrecognized special property name in event: \"{0}\"", eventArgs.PropertyName);
				}
			}
			catch (Exception exc)
			{
				LogException("Exception during event handling.", exc);
			}
		}

		// Contact Center Codes
		private ContactCenterCodesEnabledLevel codesEnabled;

		// Contact Center Codes
		// GetCodesByType
		internal List<CCTCode> GetCodesByType(List<int> whichTypes)
		{
			// The session must be connected. The list is passed through as the single delegate
			// argument.
			DisposedCheck();
			return this.CallSessionMethod<List<CCTCode>>("GetCodesByType",
					new SessionMethodDelegate(GetCodesByTypeDelegate), whichTypes);
		}

		/// <summary>
		/// The argument arrives boxed at index 0 and is cast back for the remote call.
		/// </summary>
		private object GetCodesByTypeDelegate(params object[] parms)
		{
			return UseRemoteSession.GetCodesByType((List<int>)parms[0]);
		}

		// Contact Center Codes
		// GetCodesByNumber
		internal List<CCTCode> GetCodesByNumber(List<string> whichCodes)
		{
			DisposedCheck();
			return this.CallSessionMethod<List<CCTCode>>("GetCodesByNumber",
					new SessionMethodDelegate(GetCodesByNumberDelegate), whichCodes);
		}

		private object GetCodesByNumberDelegate(params object[] parms)
		{
			return UseRemoteSession.GetCodesByNumber((List<string>)parms[0]);
		}

		// Contact Center Codes
		// AddCodes
		public void AddCodes(List<CCTCode> codes)
		{
			// Server-originated change. Codes are ignored while no code manager exists, that is
			// while codes are disabled.
			ServerEventTrace("AddCodes({0})", Tracer.PrintObject(codes));
			if (this.CodeManager != null)
			{
				this.CodeManager.AddCodes(codes);
			}
		}

		// Contact Center Codes
		// RemoveCodes
		public void RemoveCodes(List<CCTCode> codes)
		{
			// Same as AddCodes: without a code manager the removed codes are ignored.
			ServerEventTrace("RemoveCodes({0})", Tracer.PrintObject(codes));
			if (this.CodeManager != null)
			{
				this.CodeManager.RemoveCodes(codes);
			}
		}

		private CodeManager codeManager;

		/// <summary>
		/// The server is asked to enable the event only when InsertEventHandler returns true and
		/// the type is not always-on.
		/// </summary>
		private void AddEventHandler(string eventType, object proxyTarget)
		{
			this.DisposedCheck();
			this.ClientCallTrace(eventType + " +=");
			if (this.InsertEventHandler(eventType, proxyTarget))
			{
				if (IsControllableEventType(eventType))
				{
					this.ControlEvents(this, eventType, true);
				}
			}
			else
			{
				Trace("Event type \"{0}\" already registered on server.", eventType);
			}
		}

		/// <summary>
		/// Does nothing after disposal. The server is asked to disable the event only when
		/// DeleteEventHandler returns true and the type is controllable.
		/// </summary>
		private void RemoveEventHandler(string eventType, object proxyTarget)
		{
			if (IsDisposed)
			{
				return;
			}
			this.ClientCallTrace(eventType + " -=");
			if (this.DeleteEventHandler(eventType, proxyTarget))
			{
				if (IsControllableEventType(eventType))
				{
					this.ControlEvents(this, eventType, false);
				}
			}
		}

		/// <summary>
		/// Takes two names: the WCF name is used in traces and fault translation, the toolkit name
		/// in communication and timeout exceptions. The delegate performs the remote call through
		/// UseRemoteSession.
		/// </summary>
		private object CallSessionMethod(string wcfMethodName, string cctMethodName, SessionMethodDelegate method, params object[] parms)
		{
			CCTChannel channel = ActiveChannel;
			long sessionNumber = 0;
			try
			{
				sessionNumber = channel.SessionNumber;
				ServerCallTrace(this, Tracer.PrintMethodCall(wcfMethodName, parms));

				object result = method(parms);

				ServerCallTrace(this, "{0} - Result: {1}", wcfMethodName, Tracer.PrintObject(result));
				return result;
			}
			catch (FaultException fault)
			{
				throw HandleFault(fault, this, wcfMethodName);
			}
			catch (CommunicationException commExc)
			{
				channel.HandleCommunicationException(sessionNumber, commExc);
				throw new OperationFailureException(this, cctMethodName, Error.ServerCommunicationFailure, "The communication with the server has failed.");
			}
			catch (TimeoutException timeoutExc)
			{
				channel.HandleTimeoutException(sessionNumber, timeoutExc);
				throw new OperationFailureException(this, cctMethodName, Error.OperationTimeout, "The server failed to respond to the request.");
			}
			catch (NullReferenceException nullRefExc)
			{
				if (UseRemoteSession == null || IsConnected == false)
				{
					throw new OperationFailureException(this, cctMethodName, Error.ServerCommunicationFailure, "The communication with the server has failed.");
				}
				LogException(string.Format("Calling {0}.", wcfMethodName), nullRefExc);
				throw;
			}
			catch (Exception exc)
			{
				LogException(string.Format("Calling {0}.", wcfMethodName), exc);
				throw;
			}
		}

		private T CallSessionMethod<T>(string methodName, SessionMethodDelegate method, params object[] parms)
		{
			// Example: CallSessionMethod<int>("ContactCenterCodesEnabled.get", …) unboxes the
			// server's integer reply.
			return (T)CallSessionMethod(methodName, methodName, method, parms);
		}

		//Void as a constant for convenience...
		private const string Void = "<void>";

		private void SetSessionProperty(string propertyName, SessionMethodDelegate method, object value)
		{
			// The delegate's Void result is what the trace shows for a setter.
			CallSessionMethod(propertyName + ".set", propertyName + ".set", method, value);
		}

		// Public interface -----------------------------------------------------
		public Guid ID
		{
			get
			{
				return this.InternalID;
			}
		}

		public Version ServerAPIVersion
		{
			get
			{
				// Null without an active channel, including standby-only sessions.
				if (this.ActiveChannel != null)
				{
					return this.ActiveChannel.ServerVersion.APIVersion;
				}
				return null;
			}
		}

		public Version ClientAPIVersion
		{
			get
			{
				return CCTChannel.ClientAPIVersion;
			}
		}

		public event TerminalStateEventHandler TerminalStateChanged
		{
			add
			{
				// Each event accessor registers the handler delegate's Target object, not the
				// delegate. A static handler has a null Target.
				this.AddEventHandler("TerminalStateChanged", value.Target);
			}
			remove
			{
				this.RemoveEventHandler("TerminalStateChanged", value.Target);
			}
		}

		public event AddressStateEventHandler AddressStateChanged
		{
			add
			{
				this.AddEventHandler("AddressStateChanged", value.Target);
			}
			remove
			{
				this.RemoveEventHandler("AddressStateChanged", value.Target);
			}
		}

		public event UserStateEventHandler UserStateChanged
		{
			add
			{
				this.AddEventHandler("UserStateChanged", value.Target);
			}
			remove
			{
				this.RemoveEventHandler("UserStateChanged", value.Target);
			}
		}

		public event ConnectionStateEventHandler ConnectionStateChanged
		{
			add
			{
				this.AddEventHandler("ConnectionStateChanged", value.Target);
			}
			remove
			{
				this.RemoveEventHandler("ConnectionStateChanged", value.Target);
			}
		}

		public event ConnectionStateEventHandler RemoteConnectionStateChanged
		{
			add
			{
				this.AddEventHandler("RemoteConnectionStateChanged", value.Target);
			}
			remove
			{
				this.RemoveEventHandler("RemoteConnectionStateChanged", value.Target);
			}
		}

		public event TermConnStateEventHandler TermConnStateChanged
		{
			add
			{
				this.AddEventHandler("TermConnStateChanged", value.Target);
			}
			remove
			{
				this.RemoveEventHandler("TermConnStateChanged", value.Target);
			}
		}

		public event TerminalPropertyEventHandler TerminalPropertyChanged
		{
			add
			{
				this.AddEventHandler("TerminalPropertyChanged", value.Target);
			}
			remove
			{
				this.RemoveEventHandler("TerminalPropertyChanged", value.Target);
			}
		}

		public event AddressPropertyEventHandler AddressPropertyChanged
		{
			add
			{
				this.AddEventHandler("AddressPropertyChanged", value.Target);
			}
			remove
			{
				this.RemoveEventHandler("AddressPropertyChanged", value.Target);
			}
		}

		public event UserPropertyEventHandler UserPropertyChanged
		{
			add
			{
				this.AddEventHandler("UserPropertyChanged", value.Target);
			}
			remove
			{
				this.RemoveEventHandler("UserPropertyChanged", value.Target);
			}
		}

		public event ContactPropertyEventHandler ContactPropertyChanged
		{
			add
			{
				this.AddEventHandler("ContactPropertyChanged", value.Target);
			}
			remove
			{
				this.RemoveEventHandler("ContactPropertyChanged", value.Target);
			}
		}

		public event ConnectionPropertyEventHandler ConnectionPropertyChanged
		{
			add
			{
				this.AddEventHandler("ConnectionPropertyChanged", value.Target);
			}
			remove
			{
				this.RemoveEventHandler("ConnectionPropertyChanged", value.Target);
			}
		}

		public event TermConnPropertyEventHandler TermConnPropertyChanged
		{
			add
			{
				this.AddEventHandler("TermConnPropertyChanged", value.Target);
			}
			remove
			{
				this.RemoveEventHandler("TermConnPropertyChanged", value.Target);
			}
		}

		public event ContactScopeEventHandler ContactEnteringScope
		{
			add
			{
				this.AddEventHandler("ContactEnteringScope", value.Target);
			}
			remove
			{
				this.RemoveEventHandler("ContactEnteringScope", value.Target);
			}
		}

		public event ContactScopeEventHandler ContactLeavingScope
		{
			add
			{
				this.AddEventHandler("ContactLeavingScope", value.Target);
			}
			remove
			{
				this.RemoveEventHandler("ContactLeavingScope", value.Target);
			}
		}

		public event ForcedAnswerEventHandler ForcedAnswer
		{
			add
			{
				this.AddEventHandler("ForcedAnswer", value.Target);
			}
			remove
			{
				this.RemoveEventHandler("ForcedAnswer", value.Target);
			}
		}

		public ISessionCapabilities GetCapabilities()
		{
			// Built locally from flags without a server call. AcquireResources is offered only in
			// manual mode while selection is open and nothing is acquired yet.
			CCTResourceCapabilities capabilities = new CCTResourceCapabilities();
			if (_toolkit.ManualAcquisition && !_manualResourceSelectionComplete && !_resourcesAcquired)
			{
				capabilities.Add("AcquireResources");
			}
			if (_serverTimeSupported)
			{
				capabilities.Add("GetServerTime");
			}
			if (this.ForceDisconnectFeatureSupported)
			{
				capabilities.Add("ForceDisconnect");
			}
			if (this.ContactCenterCodesFeatureSupported)
			{
				capabilities.Add("GetContactCenterCodes");
			}
			if (this.LastLoginTimeFeatureSupported)
			{
				capabilities.Add("GetLastLoginTime");
			}
			return new SessionCapabilitiesProxy(capabilities);
		}

		public void RetrieveResources(string resourceType, ref bool retrievedFlag)
		{
			// The flag is set before the server call. Once set, later calls return without
			// contacting the server.
			if (retrievedFlag == false)
			{
				retrievedFlag = true;
				List<CCTResourceDescription> relatedResources = this.UseRemoteSession.GetRelatedResources(this.InternalID, resourceType);
				Trace("Retrieved {0} {1} resources for this session.", relatedResources.Count, resourceType);
				foreach (CCTResourceDescription resDesc in relatedResources)
				{
					this.CreateResource(resDesc);
				}
			}
		}

		/// <summary>
		/// Allowed only in manual mode and only before acquisition or completed selection. The
		/// description is added once, under a lock on the session.
		/// </summary>
		private void MarkProxyForAcquisition(ResourceProxy proxy)
		{
			if (!_toolkit.ManualAcquisition)
			{
				throw new NotSupportedException("The CCT session was created in auto acquisition mode.  MarkForAcquisition is not supported in this mode.");
			}
			if (_resourcesAcquired || _manualResourceSelectionComplete)
			{
				throw new NotSupportedException("The CCT session has already acquired its resources.  MarkForAcquisition is not supported following acquisition.");
			}
			lock (this)
			{
				if (!_manualResourceSelectionList.Contains(proxy.Description))
				{
					Trace("Adding \"{0}\" to manually acquired list.", proxy.Description);
					_manualResourceSelectionList.Add(proxy.Description);
				}
			}
		}

		/// <summary>
		/// Matches by name within the owned table for addresses, terminals and users. If none
		/// matches, it scans the master table by type and name. The owned tables hold only fully
		/// permitted proxies, so others are found only by the fallback.
		/// </summary>
		private ResourceProxy FindResource(CCTResourceDescription desc)
		{
			switch (desc.Type)
			{
				case "Address":
					lock (_addrHash)
					{
						foreach (AddressProxy addrItem in _addrHash.Values)
						{
							if (addrItem.Name.Equals(desc.Name))
							{
								return addrItem;
							}
						}
						break;
					}
				case "Terminal":
					lock (_termHash)
					{
						foreach (TerminalProxy termItem in _termHash.Values)
						{
							if (termItem.Name.Equals(desc.Name))
							{
								return termItem;
							}
						}
						break;
					}

				case "User":
					lock (_userHash)
					{
						foreach (UserProxy userItem in _userHash.Values)
						{
							if (userItem.Name.Equals(desc.Name))
							{
								return userItem;
							}
						}
						break;
					}
			}

			lock (_resourceHash)
			{
				foreach (ResourceProxy item in _resourceHash.Values)
				{
					if (item.Description.Type.Equals(desc.Type)
						&& item.Name.Equals(desc.Name))
					{
						return item;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Collects the proxies to keep, which are the selected ones plus each selected terminal's
		/// addresses and each selected address's terminals, into removeProxies. Every other
		/// address, terminal or user is then removed from the tables without being disposed.
		/// Finally each kept proxy is marked on the server.
		/// </summary>
		private bool SendManualAcquisitionRequests()
		{
			bool ok = true;
			List<ResourceProxy> removeProxies = new List<ResourceProxy>();
			List<ResourceProxy> proxies;
			lock (_resourceHash)
			{
				proxies = new List<ResourceProxy>(_resourceHash.Values);
				foreach (CCTResourceDescription desc in _manualResourceSelectionList)
				{
					ResourceProxy proxy = FindResource(desc);
					if (proxy != null)
					{
						removeProxies.Add(proxy);

						// Include relatives in our list of acquirable resources...
						TerminalProxy termProxy = proxy as TerminalProxy;
						AddressProxy addrProxy = proxy as AddressProxy;
						if (termProxy != null)
						{
							foreach (IAddress relatedAddr in termProxy.RelatedAddresses)
							{
								AddressProxy relatedProxy = relatedAddr as AddressProxy;
								if (removeProxies.Contains(relatedProxy) == false)
								{
									removeProxies.Add(relatedProxy);
								}
							}
						}
						else if (addrProxy != null)
						{
							foreach (ITerminal relatedTerm in addrProxy.RelatedTerminals)
							{
								TerminalProxy relatedProxy = relatedTerm as TerminalProxy;
								if (removeProxies.Contains(relatedProxy) == false)
								{
									removeProxies.Add(relatedProxy);
								}
							}
						}
					}
				}
			}
			foreach (ResourceProxy proxy in proxies)
			{
				switch (proxy.Type)
				{
					case "Address":
					case "Terminal":
					case "User":
						if (!removeProxies.Contains(proxy))
						{
							UnlinkOwnedResource(proxy);
							DeleteResource(proxy);
						}
						break;
				}
			}
			// Send acquisition requests for all selected resources
			foreach (ResourceProxy proxy in removeProxies)
			{
				CCTChannel channel = ActiveChannel;
				long sessionNumber = 0;
				try
				{
					sessionNumber = channel.SessionNumber;
					Toolkit.ServerCallTrace(this.ToString(), "MarkResourceForAcquisition({0})", proxy);
					UseRemoteSession.MarkResourceForAcquisition(proxy.InternalID);
					Toolkit.ServerCallTrace(this.ToString(), "MarkResourceForAcquisition - Result: OK");
				}
				catch (FaultException<ResourceNotFoundFault> fault)
				{
					LogException(string.Format("Marking CCT resource {0} for acquisition.", proxy.InternalID), fault);
					// A resource the server no longer knows is skipped, and marking continues with
					// the next.
					continue;
				}
				catch (CommunicationException commExc)
				{
					channel.HandleCommunicationException(sessionNumber, commExc);
					// A communication failure, a timeout or any other error stops marking and
					// returns false. InternalAcquireResources then throws
					// ServerCommunicationFailure.
					ok = false;
					break;
				}
				catch (TimeoutException timeoutExc)
				{
					channel.HandleTimeoutException(sessionNumber, timeoutExc);
					ok = false;
					break;
				}
				catch (Exception exc)
				{
					LogException(string.Format("Marking CCT resource {0} for acquisition.", proxy.InternalID), exc);
					ok = false;
					break;
				}
			}
			return ok;
		}

		public void MarkForAcquisition(IUser user)
		{
			ClientCallTrace("MarkForAcquisition(user={0})", user);
			CheckUserArgument(user, "user");
			// The argument is validated first, so a disposed or foreign proxy is rejected before
			// the mode checks.
			MarkProxyForAcquisition(user as ResourceProxy);
			ClientCallTrace("MarkForAcquisition - Result: Ok");
		}

		public void MarkForAcquisition(ITerminal terminal)
		{
			ClientCallTrace("MarkForAcquisition(terminal={0})", terminal);
			CheckTerminalArgument(terminal, "terminal");
			MarkProxyForAcquisition(terminal as ResourceProxy);
			ClientCallTrace("MarkForAcquisition - Result: Ok");
		}

		public void MarkForAcquisition(IAddress address)
		{
			ClientCallTrace("MarkForAcquisition(address={0})", address);
			CheckAddressArgument(address, "address");
			MarkProxyForAcquisition(address as ResourceProxy);
			ClientCallTrace("MarkForAcquisition - Result: Ok");
		}

		public void AcquireResources()
		{
			ClientCallTrace("AcquireResources()");
			InternalAcquireResources();
			// Selection is marked complete only when acquisition returns normally.
			_manualResourceSelectionComplete = true;
			ClientCallTrace("AcquireResources - Result: Ok");
		}

		private void InternalAcquireResources()
		{
			if (this.IsDisposed)
			{
				return;
			}
			try
			{
				// Serializes acquisition between threads. On a closed event after disposal WaitOne
				// throws ObjectDisposedException, which is logged below.
				this._acquireSyncEvent.WaitOne();
				if (!this._resourcesAcquired)
				{
					// In manual mode the selection is marked first, and the bulk acquire runs only
					// if every mark succeeded or was skipped.
					if (_manualResourceSelectionList != null && !SendManualAcquisitionRequests())
					{
						throw new OperationFailureException(this, "AcquireResources", Error.ServerCommunicationFailure, "The selected resources could not be marked for acquisition.");
					}
					Toolkit.ServerCallTrace(this, "AcquireResources()");
					this.UseRemoteSession.AcquireResources();
					Toolkit.ServerCallTrace(this, "AcquireResources - Result: Ok");
					this._resourcesAcquired = true;
				}
			}
			catch (ObjectDisposedException disposedExc)
			{
				LogException("Session disposed while acquiring resources.", disposedExc);
			}
			catch (OperationFailureException fault)
			{
				// this error happens with old CCT servers (1.0 and 1.1), which have no support for
				// deferred acquisition, so it's okay to swallow this error here
				LogException("Resource acquisition failure.", fault);
				// A server without the method counts as already acquired. Every other operation
				// failure is rethrown.
				if (fault.Error == Error.MethodDoesNotExist)
				{
					this._resourcesAcquired = true;
				}
				else
				{
					throw;
				}
			}
			catch (Exception exc)
			{
				LogException("Resource acquisition failure.", exc);
				throw;
			}
			finally
			{
				// Runs whether or not acquisition succeeded: the event thread starts and the gate
				// reopens. After disposal neither happens.
				if (!this.IsDisposed)
				{
					this.EventThread.Start();
					try
					{
						this._acquireSyncEvent.Set();
					}
					catch (ObjectDisposedException disposedExc)
					{
						LogException("Session disposed while acquiring resources.", disposedExc);
					}
				}
			}
		}

		/// <summary>
		/// Acquires first in auto mode or after manual selection. Returns only controllable
		/// terminals, sorted by name. A duplicate name is logged and the first terminal kept; for
		/// example two terminals both named "T1" give one entry.
		/// </summary>
		public ITerminal[] Terminals
		{
			get
			{
				ClientCallTrace("Terminals.get");
				if (!_toolkit.ManualAcquisition || _manualResourceSelectionComplete)
				{
					InternalAcquireResources();
				}
				SortedDictionary<string, ITerminal> result = new SortedDictionary<string, ITerminal>();
				lock (_termHash)
				{
					foreach (TerminalProxy term in _termHash.Values)
					{
						if (term.IsControllable)
						{
							try
							{
								result.Add(term.Name, term);
							}
							catch (ArgumentException argExc)
							{
								LogException(string.Format("Creating sorted terminal list: Name={0}, Count={1}", term.Name, _termHash.Count), argExc);
							}
						}
					}
				}
				ITerminal[] r = new ITerminal[result.Count];
				result.Values.CopyTo(r, 0);
				ClientCallTrace("Terminals.get - {0} terminals", r.Length);
				return r;
			}
		}

		/// <summary>
		/// Same rules as Terminals, applied to the owned address table.
		/// </summary>
		public IAddress[] Addresses
		{
			get
			{
				ClientCallTrace("Addresses.get");
				if (!_toolkit.ManualAcquisition || _manualResourceSelectionComplete)
				{
					InternalAcquireResources();
				}
				SortedDictionary<string, IAddress> result = new SortedDictionary<string, IAddress>();
				lock (_addrHash)
				{
					foreach (AddressProxy addr in _addrHash.Values)
					{
						if (addr.IsControllable)
						{
							try
							{
								result.Add(addr.Name, addr);
							}
							catch (ArgumentException argExc)
							{
								LogException(string.Format("Creating sorted address list: Name={0}, Count={1}", addr.Name, _addrHash.Count), argExc);
							}
						}
					}
				}
				IAddress[] r = new IAddress[result.Count];
				result.Values.CopyTo(r, 0);
				ClientCallTrace("Addresses.get - {0} addresses", r.Length);
				return r;
			}
		}

		public IContact[] CurrentContacts
		{
			get
			{
				DisposedCheck();
				ClientCallTrace("Contacts.get");
				// Contacts are fetched once per activation. Disposed contacts still in the table
				// are left out of the result.
				RetrieveResources("Contact", ref _contactsRetrieved);
				ArrayList result = new ArrayList();
				lock (_resourceHash)
				{
					foreach (ResourceProxy anyResource in _resourceHash.Values)
					{
						if (anyResource.IsDisposed == false && anyResource is ContactProxy)
						{
							result.Add(anyResource);
						}
					}
				}
				ClientCallTrace("Contacts.get - {0} contacts", result.Count);
				return (IContact[])result.ToArray(typeof(IContact));
			}
		}

		/// <summary>
		/// Linear, case-sensitive scan of owned addresses. There is no disposal check, so a
		/// released session returns null.
		/// </summary>
		public IAddress GetAddress(string addressName)
		{
			if (addressName == null)
			{
				throw new ArgumentNullException("addressName");
			}
			lock (_addrHash)
			{
				foreach (AddressProxy _addrItem in _addrHash.Values)
				{
					if (_addrItem.Name.Equals(addressName))
					{
						return _addrItem;
					}
				}
			}
			return null;
		}

		public ITerminal GetTerminal(string terminalName)
		{
			if (terminalName == null)
			{
				throw new ArgumentNullException("terminalName");
			}
			lock (_termHash)
			{
				foreach (TerminalProxy _termItem in _termHash.Values)
				{
					if (_termItem.Name.Equals(terminalName))
					{
						return _termItem;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Returns every owned user that is of type T, sorted by UserID. A duplicate UserID makes
		/// SortedDictionary.Add throw to the caller, unlike the name duplicates in Terminals.
		/// </summary>
		private T[] GetUserArray<T>()
			where T : IUser
		{
			if (!_toolkit.ManualAcquisition || _manualResourceSelectionComplete)
			{
				InternalAcquireResources();
			}
			SortedDictionary<string, T> result = new SortedDictionary<string, T>();
			lock (_userHash)
			{
				foreach (IUser u in _userHash.Values)
				{
					if (u is T)
					{
						result.Add(u.UserID, (T)u);
					}
				}
			}
			T[] r = new T[result.Count];
			result.Values.CopyTo(r, 0);
			return r;
		}

		public IAgent[] Agents
		{
			get
			{
				ClientCallTrace("Agents.get");
				IAgent[] r = GetUserArray<IAgent>();
				ClientCallTrace("Agents.get - {0} agents", r.Length);
				return r;
			}
		}

		public ISupervisor[] Supervisors
		{
			get
			{
				ClientCallTrace("Supervisors.get");
				ISupervisor[] r = GetUserArray<ISupervisor>();
				ClientCallTrace("Supervisors.get - {0} supervisors", r.Length);
				return r;
			}
		}

		public IUser[] Users
		{
			get
			{
				ClientCallTrace("Users.get");
				IUser[] r = GetUserArray<IUser>();
				ClientCallTrace("Users.get - {0} users", r.Length);
				return r;
			}
		}

		public SessionInfo[] GetConcurrentUserSessions(bool bSameApplication)
		{
			ClientCallTrace("GetConcurrentUserSessions(bSameApplication={0})", bSameApplication);
			this.DisposedCheck();

			// Gated on the force-disconnect protocol version.
			if (!this.ForceDisconnectFeatureSupported)
			{
				// the server is too old to support this request
				throw new NotSupportedException("The \"GetConcurrentUserSessions\" method is not supported by the CCT server.");
			}

			// Null when the caller wants sessions of every application.
			string applicationName = bSameApplication ? _toolkit.ApplicationName : null;

			ReadOnlyCollection<CCTSessionInfo> resultList = null;
			resultList = this.CallSessionMethod<ReadOnlyCollection<CCTSessionInfo>>("GetConcurrentUserSessions",
					new SessionMethodDelegate(GetConcurrentUserSessionsDelegate), applicationName);

			List<SessionInfo> sessionList = new List<SessionInfo>();
			if (resultList != null)
			{
				foreach (CCTSessionInfo sessionInfo in resultList)
				{
					sessionList.Add(new SessionInfo(sessionInfo));
				}
			}
			ClientCallTrace("GetConcurrentUserSessions - {0} sessions", sessionList.Count);
			return sessionList.ToArray();
		}

		private object GetConcurrentUserSessionsDelegate(params object[] parms)
		{
			return UseRemoteSession.GetConcurrentUserSessions((string)parms[0]);
		}


		public bool ForceDisconnectSession(SessionInfo session)
		{
			ClientCallTrace("ForceDisconnectSession({0})", session);
			if (session == null)
			{
				throw new ArgumentNullException("session");
			}
			this.DisposedCheck();

			// Gated on the same protocol version as GetConcurrentUserSessions.
			if (!this.ForceDisconnectFeatureSupported)
			{
				// the server is too old to support this request
				throw new NotSupportedException("The \"ForceDisconnectSession\" method is not supported by the CCT server.");
			}

			return this.CallSessionMethod<bool>("ForceDisconnectSession", new SessionMethodDelegate(ForceDisconnectSessionDelegate), session.ID);
		}

		private object ForceDisconnectSessionDelegate(params object[] parms)
		{
			return UseRemoteSession.ForceDisconnectSession((Guid)parms[0]);
		}

		public DateTime ServerTime
		{
			get
			{
				this.DisposedCheck();
				// Every failure except faults and unexpected exceptions surfaces as
				// ObjectDisposedException("Session"). A ResourceNotFound fault disposes the
				// session itself.
				if (!_serverTimeSupported)
				{
					// The server is too old to support this request
					throw new NotSupportedException("The \"ServerTime\" property is not supported by the CCT server.");
				}
				CCTChannel channel = ActiveChannel;
				if (channel == null)
				{
					throw new ObjectDisposedException("Session");
				}
				long sessionNumber = 0;
				try
				{
					sessionNumber = channel.SessionNumber;
					return channel.ServerTime;
				}
				catch (NullReferenceException)
				{
					throw new ObjectDisposedException("Session");
				}
				catch (FaultException fault)
				{
					throw HandleFault(fault, this, "ServerTime.get");
				}
				catch (CommunicationException commExc)
				{
					channel.HandleCommunicationException(sessionNumber, commExc);
					throw new ObjectDisposedException("Session");
				}
				catch (TimeoutException timeoutExc)
				{
					channel.HandleTimeoutException(sessionNumber, timeoutExc);
					throw new ObjectDisposedException("Session");
				}
				catch (Exception exc)
				{
					LogException("Reading ServerTime property.", exc);
					throw;
				}
			}
		}

		public DateTime LastLoginTime
		{
			get
			{
				this.DisposedCheck();
				if (!this.LastLoginTimeFeatureSupported)
				{
					// The server is too old to support this request
					throw new NotSupportedException("The \"LastLoginTime\" property is not supported by the CCT server.");
				}
				// After the first successful read, the cached value is returned even when
				// disconnected.
				if (this._lastLoginTime != null)
				{
					return this._lastLoginTime.Value;
				}
				CCTChannel channel = ActiveChannel;
				if (channel == null)
				{
					throw new ObjectDisposedException("Session");
				}
				long sessionNumber = 0;
				try
				{
					sessionNumber = channel.SessionNumber;
					this._lastLoginTime = new DateTime?(channel.LastLoginTime);
					return this._lastLoginTime.Value;
				}
				catch (NullReferenceException)
				{
					throw new ObjectDisposedException("Session");
				}
				catch (FaultException fault)
				{
					throw HandleFault(fault, this, "LastLoginTime.get");
				}
				catch (CommunicationException commExc)
				{
					channel.HandleCommunicationException(sessionNumber, commExc);
					throw new ObjectDisposedException("Session");
				}
				catch (TimeoutException timeoutExc)
				{
					channel.HandleTimeoutException(sessionNumber, timeoutExc);
					throw new ObjectDisposedException("Session");
				}
				catch (Exception exc)
				{
					LogException("Reading LastLoginTime property.", exc);
					throw;
				}
			}
		}

		public ContactCenterCodesEnabledLevel ContactCenterCodesEnabled
		{
			get
			{
				ClientCallTrace("ContactCenterCodesEnabled.get - {0}", this.codesEnabled);
				return this.codesEnabled;
			}
			set
			{
				this.DisposedCheck();
				ClientCallTrace("ContactCenterCodesEnabled.set({0})", value);
				// Disabled can always be set. Other levels need server support.
				if (!this.ContactCenterCodesFeatureSupported && value != ContactCenterCodesEnabledLevel.Disabled)
				{
					// The server is too old to support this request
					throw new NotSupportedException("The CCT Server does not support Contact Center Codes.");
				}

				// The server is updated before the local value, so a failed call leaves the local
				// level unchanged. Enabling creates a code manager if none exists; disabling
				// releases it.
				if (this.codesEnabled != value)
				{ // see if there's been an actual change in the setting...
					this.SetSessionProperty("ContactCenterCodesEnabled",
							new SessionMethodDelegate(SetContactCenterCodesEnabledDelegate), value);
					this.codesEnabled = value;

					if (this.codesEnabled != ContactCenterCodesEnabledLevel.Disabled)
					{
						// Codes feature enabled...
						if (this.codeManager == null)
						{
							this.codeManager = CodeManager.GetCodeManager(this);
						}
					}
					else if (this.codeManager != null)
					{
						// Codes feature disabled...
						CodeManager.ReleaseCodeManager(this, this.codeManager);
						this.codeManager = null;
					}
				}
			}
		}

		private object GetContactCenterCodesEnabledDelegate(params object[] parms)
		{
			return UseRemoteSession.ContactCenterCodesEnabled;
		}

		/// <summary>
		/// Returns the Void marker so the call trace shows "&lt;void&gt;".
		/// </summary>
		private object SetContactCenterCodesEnabledDelegate(params object[] parms)
		{
			UseRemoteSession.ContactCenterCodesEnabled = (int)parms[0];
			return Void;
		}

		/// <summary>
		/// Both conditions are required: server support, and a code manager, which exists only
		/// while codes are enabled.
		/// </summary>
		public void ContactCenterCodesCheck()
		{
			if (this.ContactCenterCodesFeatureSupported != true)
			{
				// The server is too old to support this request
				throw new NotSupportedException("The CCT Server does not support Contact Center Codes.");
			}
			if (this.CodeManager == null)
			{
				throw new InvalidOperationException("Contact Center Codes are not enabled.");
			}
		}

		// Contact Center Codes
		public ReadOnlyCollection<ContactCenterCode> NotReadyReasonCodes
		{
			get
			{
				this.DisposedCheck();
				ClientCallTrace("NotReadyReasonCodes.get");
				this.ContactCenterCodesCheck();

				List<ContactCenterCode> resultList = this.CodeManager.GetNotReadyReasonCodes(this);
				ClientCallTrace("NotReadyReasonCodes - Result: {0}", Tracer.PrintObject(resultList));

				return resultList.AsReadOnly();
			}
		}

		// Contact Center Codes
		public ReadOnlyCollection<ContactCenterCode> AfterCallWorkCodes
		{
			get
			{
				this.DisposedCheck();
				ClientCallTrace("AfterCallWorkCodes.get");
				this.ContactCenterCodesCheck();

				List<ContactCenterCode> resultList = this.CodeManager.GetAfterCallWorkCodes(this);
				this.ClientCallTrace("AfterCallWorkCodes - Result: {0}", Tracer.PrintObject(resultList));

				return resultList.AsReadOnly();
			}
		}

		// Contact Center Codes
		public string GetContactCenterCodeName(string number)
		{
			this.DisposedCheck();
			ClientCallTrace("GetContactCenterCodeName", number);
			// Null gives ArgumentNullException and an empty string ArgumentOutOfRangeException. An
			// unknown code yields null.
			if (string.IsNullOrEmpty(number))
			{
				if (number == null)
				{
					throw new ArgumentNullException("number");
				}
				else
				{
					throw new ArgumentOutOfRangeException("number");
				}
			}
			this.ContactCenterCodesCheck();

			ContactCenterCode code = this.CodeManager.FindCode(this, number, true);

			string result = ((code != null) ? code.DisplayName : null);
			ClientCallTrace("GetContactCenterCodeName - Result: {0}", Tracer.PrintObject(result));

			return result;
		}

		/// <summary>
		/// Shared by every session; its null markers set the disposal delay.
		/// </summary>
		private static Queue<ResourceProxy> g_disposalQueue;

		private static void DisposalCycle()
		{
			// The queue lock is released while each proxy is disposed. A FastDispose failure is
			// logged and the cycle continues with the next entry.
			ResourceProxy proxy;
			lock (g_disposalQueue)
			{
				g_disposalQueue.Enqueue(null);
				proxy = g_disposalQueue.Dequeue();
			}
			while (proxy != null)
			{
				try
				{
					proxy.FastDispose();
				}
				catch (Exception exc)
				{
					Toolkit.LogException("Disposer", "Disposal of proxy object failed", exc);
				}
				lock (g_disposalQueue)
				{
					proxy = g_disposalQueue.Dequeue();
				}
			}
		}

		// This method is called by the resource proxy classes to put themselves in the disposal queue
		public void QueueForDisposal(ResourceProxy resource)
		{
			lock (g_disposalQueue)
			{
				// The proxy waits behind the markers already queued; see the static constructor's
				// example for the delay.
				g_disposalQueue.Enqueue(resource);
			}
		}

		// Purpose: Raises exception if object is disposed or not connected
		private void DisposedCheck()
		{
			// Also throws when merely disconnected, so callers cannot tell disposal from a lost
			// connection by the exception type.
			if (this.IsDisposed || IsConnected == false)
			{
				throw new ObjectDisposedException(this.CompleteObjectDesc);
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Order: channels shut down, event thread disposed, timer unsubscribed, toolkit
			// disconnected, proxies released, wait handles closed, code manager released.
			// ReleaseAllResources already releases the code manager, so the later release normally
			// finds it null. ShutdownChannels bypasses the ActiveChannel setter.
			Trace("Disposing of session proxy.");

			ShutdownChannels();

			if (_eventThread != null)
			{
				_eventThread.Dispose();
				_eventThread = null;
			}

			PeriodicEvent -= new System.EventHandler(DisplayProxyCounts);

			_toolkit.InternalDisconnect();

			ReleaseAllResources();

			_acquireSyncEvent.Close();
			_channelCreatedEvent.Close();

			if (this.codeManager != null)
			{
				CodeManager.ReleaseCodeManager(this, this.codeManager);
				this.codeManager = null;
			}

			FinalProxyCounts();
			base.Dispose(disposing);
			Trace("Session proxy disposed.");
		}

		// returns ServerID if connected to server, or null if not
		internal string TraceIdentifier
		{
			get
			{
				// Positive only with a live channel; SessionNumber returns -1 without one.
				long id = this.SessionNumber;
				if (id > 0)
				{
					return id.ToString();
				}
				return null;
			}
		}

		private static void ServerCallTrace(ProxyObject resource, string format, params object[] args)
		{
			Toolkit.ServerCallTrace(resource, format, args);
		}

		public override string ToString()
		{
			// Example: session number 42 gives "Session 42"; without a channel it gives "Session
			// ?".
			string id = TraceIdentifier;
			if (id == null)
			{
				id = "?";
			}
			return "Session " + id;
		}
	}
}
