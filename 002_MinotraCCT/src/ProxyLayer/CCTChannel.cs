using System;
using System.Collections.Generic;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Net.Security;
using System.ComponentModel;
using System.Runtime.InteropServices;

using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.IO.Pipes;

namespace Minotra.CCT.ProxyLayer
{
    //---------------------------------------------------------------
    // This class represents a connection to a server. It handles all
    // channel-related functions and delivers CCT events to the
    // client application.
    //---------------------------------------------------------------
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal sealed class CCTChannel : ProxyObject, WCF.ICCTSessionCallback
    {
        // SSPI Security Error Codes
        // For details see:
        // http://msdn.microsoft.com/en-us/library/dn469075.aspx#ERRORCLASS
        // http://msdn.microsoft.com/en-us/library/dn469075.aspx#NegoExtErrorCodes

        // System.Security.Authentication.AuthenticationException
        //   -> System.ComponentModel.Win32Exception (NativeErrorCode 0x80090311)
        //
        // This is also what you get when the ADFS server presents a self-signed
        // certificate and the Application Server does not trust that certificate
        // (not installed in the Local Machine's Trusted People certificate store).
        private const uint SEC_E_NO_AUTHENTICATING_AUTHORITY = 0x80090311;

        // System.Security.Authentication.AuthenticationException
        //   -> System.ComponentModel.Win32Exception (NativeErrorCode 0x80090324)
        private const uint SEC_E_TIME_SKEW = 0x80090324;

        // The time (in ms) to wait before trying to connect again.
        // This applies when a connection attempt of any kind failed.
        public static int RetryConnectTimeout = 10 * 1000;

        // The time (in ms) to wait before trying to reconnect the connection after a loss.
        public static int ReconnectTimeout = 1 * 1000;

        // The time (in ms) to wait for the client to receive all session setup resource events
        // from the server.
        public static int SetupTimeout = 10 * 1000;

        // The time (in ms) without activity after which to send a heartbeat to the server.
        public static int HeartbeatTimeout = 60 * 1000;

        //---------------------------------------------------------------
        // Fields
        //---------------------------------------------------------------
        private LinkDesignator _id;
        /// <summary>
        /// Supplies the server names, port, credentials and login options, and its own State
        /// decides whether a connect request is honoured in SetState.
        /// </summary>
        private Toolkit _toolkit;
        /// <summary>
        /// Chosen once in the constructor from the designator and used to build the endpoint
        /// address in Connect.
        /// </summary>
        private string _server;

        /// <summary>
        /// True from Open until Close; when false, reaching Disconnected carries straight on to
        /// Closed instead of waiting for a reconnect.
        /// </summary>
        private bool _run;
        /// <summary>
        /// Gates every retry in ProgressChannelState: without it a channel in ConnectFailed,
        /// InitFailed or Disconnected stays there.
        /// </summary>
        private bool _autoReconnect;
        /// <summary>
        /// Read through the private State property and written only by SetState.
        /// </summary>
        private ChannelState _state;
        /// <summary>
        /// Reason stored with the last state change; ProgressChannelState passes it to Disconnect
        /// for InitiateDisconnection, and the final Closed transition reuses it.
        /// </summary>
        private LinkStateReason _reason;
        /// <summary>
        /// Set on ConnectFailed and InitFailed, cleared on Active and Standby, and passed with
        /// every link-state notification; null means IsRetryPossible reports true.
        /// </summary>
        private ConnectionFailureInfo _connFailureInfo = null;

        /// <summary>
        /// A new factory is built by each Connect; ConnectFailed aborts it and Disconnect closes or
        /// aborts it and then sets the field to null.
        /// </summary>
        private DuplexChannelFactory<WCF.ICCTSession> _factory;
        /// <summary>
        /// The server proxy; set by Connect and cleared by ConnectFailed, Disconnecting,
        /// Disconnected and Disconnect, so concurrent readers can find it null mid-call.
        /// </summary>
        private WCF.ICCTSession _remoteSession;
        private WCF.CCTVersion _clientVersion;
        /// <summary>
        /// Non-null only after a successful login; LoggedIn is derived from it, and every failure
        /// or disconnect state clears it.
        /// </summary>
        private WCF.CCTVersion _serverVersion;
        /// <summary>
        /// Read from the server in ConfigureSession; exception handlers compare a captured copy
        /// with it so a stale exception cannot tear down a newer session.
        /// </summary>
        private long _sessionNumber;
        private string _traceIdentifier;
        /// <summary>
        /// Basis of every timeout in ProgressChannelState; set by Connect, Login, SendHeartbeat and
        /// RegisterActivity.
        /// </summary>
        private DateTime _lastActivity;
        /// <summary>
        /// Heartbeats sent since the last real activity; RegisterActivity traces it and sets it
        /// back to zero.
        /// </summary>
        private int _heartbeatCount;
        /// <summary>
        /// Set in ConfigureSession from the server version and cleared by Disconnect; chooses which
        /// remote call a heartbeat makes.
        /// </summary>
        private bool _serverTimeSupported;
        /// <summary>
        /// Client UTC time of the last real ServerTime query; outside heartbeats queries are
        /// throttled to one per 60 seconds from it.
        /// </summary>
        private DateTime _lastServerTimeQueried;
        /// <summary>
        /// Client UTC minus server UTC at the last query, so a positive value means the client
        /// clock is ahead.
        /// </summary>
        private TimeSpan _lastServerTimeDelta;
        /// <summary>
        /// Delta last written to the trace; ConfigureSession sets it to TimeSpan.MaxValue so the
        /// first measurement is always reported.
        /// </summary>
        private TimeSpan _lastReportedServerTimeDelta;
        /// <summary>
        /// Last state reported to listeners; starting at Unknown means the first mapped state
        /// differs and is reported.
        /// </summary>
        private LinkState _linkState = new LinkState(LinkStateCode.Unknown);

        /// <summary>
        /// Session resources keyed by ID, guarded by lock(this); recreated on each
        /// InitiateConnection, filled by server callbacks and handed off once, after which it is
        /// null.
        /// </summary>
        private Dictionary<Guid, WCF.CCTResourceDescription> _resources;

        /// <summary>
        /// Shared by every channel; the names listed here are subscribed by ConfigureSession and
        /// reported by IsChannelRequiredEvent.
        /// </summary>
        private static List<string> _resourceEventTypes;

        //---------------------------------------------------------------
        // Events
        //---------------------------------------------------------------
        public event LinkStateEventHandler LinkStateChanged;
        /// <summary>
        /// Raised synchronously on the server callback thread for every event OnEvent does not
        /// consume itself.
        /// </summary>
        public event CCTEventHandler CCTEventReceived;

        //---------------------------------------------------------------
        // Constructor
        //---------------------------------------------------------------
        public CCTChannel(LinkDesignator id, Toolkit toolkit, SessionProxy session)
            : base(session, new WCF.CCTResourceDescription(Guid.Empty, id.ToString(), "Channel", ""))
        {
            // Store the designator and toolkit first; the switch below reads server names from the
            // toolkit.
            _id = id;
            _toolkit = toolkit;
            switch (id)
            {
                case LinkDesignator.CampusAlternate:
                    _server = _toolkit.CampusAlternateServer;
                    break;
                case LinkDesignator.GeographicAlternate:
                    _server = _toolkit.GeographicAlternateServer;
                    break;
                // Any designator other than the two alternates connects to the toolkit's main
                // server.
                default:
                    _server = _toolkit.Server;
                    break;
            }

            // Built by the first channel constructed and reused by all later ones.
            if (_resourceEventTypes == null)
            {
                _resourceEventTypes = new List<string>();
                _resourceEventTypes.Add("AddressStateChanged");
                _resourceEventTypes.Add("TerminalStateChanged");
                _resourceEventTypes.Add("UserStateChanged");
            }
        }

        //---------------------------------------------------------------
        // Public properties
        //---------------------------------------------------------------
        public LinkDesignator ID
        {
            get { return _id; }
        }

        public string Server
        {
            get { return _server; }
        }

        public int Port
        {
            // Every link uses the same port from the toolkit, so only the server name differs
            // between links.
            get { return _toolkit.Port; }
        }

        public static Version ClientAPIVersion
        {
            // Taken from the assembly that defines CCTEventArgs; Login wraps it in a CCTVersion
            // and sends it to the server.
            get { return typeof(CCTEventArgs).Assembly.GetName().Version; }
        }

        public WCF.CCTVersion ServerVersion
        {
            get { return _serverVersion; }
        }

        public bool ServerTimeSupported
        {
            get { return _serverTimeSupported; }
        }

        /// <summary>
        /// Traces a new delta only when it moved more than 500 ms from the last traced one.
        /// Example: last traced 100 ms, new 700 ms gives a difference of 600 ms, so it is traced
        /// and 700 becomes the reference; a following 650 ms differs by 50 ms and is not traced.
        /// </summary>
        private void ReportServerTimeDelta(DateTime newServerUtcTime, TimeSpan newClientServerDelta)
        {
            bool bReport = false;

            try
            {
                // With the reference at TimeSpan.MaxValue, a negative new delta makes Subtract
                // overflow and a non-negative one gives a huge duration, so either path reports
                // the first measurement.
                TimeSpan diff = newClientServerDelta.Subtract(_lastReportedServerTimeDelta);
                bReport = (diff.Duration().TotalMilliseconds > 500);
            }
            catch (OverflowException /*ex*/)
            {
                bReport = true;
            }
            if (bReport)
            {
                _lastReportedServerTimeDelta = newClientServerDelta;
                string comparison = "synchronized";
                // The delta is client minus server, so its sign tells which clock runs ahead.
                if (newClientServerDelta > TimeSpan.Zero)
                {
                    comparison = "client ahead";
                }
                else if (newClientServerDelta < TimeSpan.Zero)
                {
                    comparison = "server ahead";
                }
                // Converted with the client machine's time zone, for the trace only.
                DateTime newServerLocalTime = newServerUtcTime.ToLocalTime();
                Trace("Server Time: UTC=[ {0} ]    Local=[ {1} ]    Client/Server Delta=[ {2} msecs  ({3}) ]",
                      newServerUtcTime.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                      newServerLocalTime.ToLongTimeString(),
                      newClientServerDelta.TotalMilliseconds,
                      comparison);
            }
        }

        /// <summary>
        /// Returns the estimated server UTC time as client UTC now minus the cached delta. Example:
        /// cached delta 2 s (client ahead), client clock 10:00:05 gives 10:00:03. The server is
        /// queried on every heartbeat, otherwise only when at least 60 s have passed since the last
        /// query.
        /// </summary>
        private DateTime GetServerTime(bool bIsHeartbeat)
        {
            bool bGetTime = bIsHeartbeat;

            DateTime nowUtc = DateTime.UtcNow;        
            if (!bIsHeartbeat)
            {
                TimeSpan sinceLastQuery = nowUtc.Subtract(_lastServerTimeQueried);
                // Duration makes the gap positive, so a client clock moved backwards still counts
                // as elapsed time.
                sinceLastQuery = sinceLastQuery.Duration();
                bGetTime = (sinceLastQuery.TotalSeconds >= 60);
            }

            if (bGetTime)
            {
                // A remote call that can throw to the caller; the client clock is read again after
                // it returns, so the delta includes the time the reply took.
                DateTime newServerUtcTime = _remoteSession.ServerTime;
                nowUtc = DateTime.UtcNow;
                _lastServerTimeQueried = nowUtc;
                _lastServerTimeDelta = _lastServerTimeQueried.Subtract(newServerUtcTime);
                ReportServerTimeDelta(newServerUtcTime, _lastServerTimeDelta);
            }
            // After a fresh query this equals the server time just received, since nowUtc and the
            // stored delta come from the same reading.
            return nowUtc.Subtract(_lastServerTimeDelta);
        }

        public DateTime ServerTime
        {
            get
            {
                // Reading this can make a remote call, at most once a minute per the throttle in
                // GetServerTime.
                return GetServerTime(false);
            }
        }

        public DateTime LastLoginTime
        {
            get
            {
                // Asked of the server on each read, through the field rather than RemoteSession,
                // so the read does not count as activity.
                return _remoteSession.LastLoginTime;
            }
        }

        public long SessionNumber
        {
            get { return _sessionNumber; }
        }

        public bool IsConnected
        {
            get
            {
                // Standby and Active are the only states with a usable logged-in session; the
                // setup states before them count as not connected.
                switch (_state)
                {
                    case ChannelState.Standby:
                    case ChannelState.Active:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public bool IsConnectedToActive
        {
            get { return (_state == ChannelState.Active); }
        }

        public bool LoggedIn
        {
            // Becomes true when Login stores the server version; any failure or disconnect state
            // sets it back to false.
            get { return (_serverVersion != null); }
        }

        public bool AutoReconnect
        {
            get { return _autoReconnect; }
            set { _autoReconnect = value; }
        }

        public LinkState LinkState
        {
            get { return _linkState; }
        }

        public ConnectionFailureInfo ConnectionFailureInfo
        {
            get { return _connFailureInfo; }
        }

        public bool IsRetryPossible
        {
            get
            {
                // With no failure recorded a retry is always allowed; otherwise the recorded
                // failure decides.
                if (_connFailureInfo == null)
                    return true;
                return _connFailureInfo.IsRetryPossible;
            }
        }

        /// <summary>
        /// Hands the resources gathered during setup to the caller exactly once per connection and
        /// only while Active. Setting the dictionary to null ends the hand-off: later resource
        /// events then fall through OnEvent to CCTEventReceived instead of being stored. Returns
        /// null when not Active or already handed off.
        /// </summary>
        public List<WCF.CCTResourceDescription> RetrieveSessionResources()
        {
            List<WCF.CCTResourceDescription> resources = null;

            if (this.State == ChannelState.Active)
            {
                // Server callbacks write the dictionary concurrently, so the copy and the hand-off
                // happen under the same lock they use.
                lock (this)
                {
                    if (_resources != null)
                    {
                        resources = new List<WCF.CCTResourceDescription>(_resources.Values);
                        _resources = null;
                    }
                }
            }
            return resources;
        }

        public WCF.ICCTSession RemoteSession
        {
            get
            {
                // Every use of the proxy through this property counts as activity and postpones
                // the next heartbeat.
                RegisterActivity();
                return _remoteSession;
            }
        }

        public static bool IsChannelRequiredEvent(string eventName)
        {
            // Case-sensitive match against the three names added in the constructor.
            return _resourceEventTypes.Contains(eventName);
        }

        //---------------------------------------------------------------
        // Public methods
        //---------------------------------------------------------------
        public void Open()
        {
            // Only a Closed channel can be opened; calling Open on a running channel does nothing.
            if (this.State == ChannelState.Closed)
            {
                Trace("Opening the channel...");
                // Set before the transition so that a Disconnected reached later is not turned
                // into Closed.
                _run = true;
                // SetState can ignore this request for the geographic alternate or while the
                // toolkit is on a geographic alternate, leaving the state unchanged although the
                // channel is still scheduled below.
                SetState(ChannelState.InitiateConnection);

                // Schedule the channel to run.
                ChannelRunner.ScheduleChannel(this);
            }
        }

        public void Close()
        {
            // Clearing _run first makes the Disconnected transition reached through Drop continue
            // to Closed, which unschedules the channel.
            if (_run)
            {
                _run = false;
                Drop();
            }
        }

        public void Drop()
        {
            // A connect in progress is blocking a pool thread, so the session is torn down right
            // here; Connect's handlers then find the state is no longer Connecting and record no
            // failure.
            if (_state == ChannelState.Connecting)
            {
                // If connecting on a socket then break the connection.
                Disconnect(LinkStateReason.ChannelClosed);
            }
            else
            {
                // Initiate a disconnect and let the channel cleanup
                // activities disconnect the channel gracefully.
                SetState(ChannelState.InitiateDisconnection, LinkStateReason.ChannelClosed);
            }
        }

        #region Pooled channel state handling methods

        private bool _callbackInProgress = false;

        /// <summary>
        /// Obtains the callback to use with the thread pool to progress this channel's state.
        /// The caller uses this to ensure that only one thread pool thread will queue this channel
        /// for progress checking.
        /// </summary>
        /// <returns>
        /// null if this channel's state progress checking is already in progress
        /// and the channel should not be queued otherwise.
        /// </returns>
        public WaitCallback GetChannelProgressCallback()
        {
            // Checked and set under lock(this), so two ChannelRunner passes cannot both queue
            // ProgressChannelState for this channel.
            lock (this)
            {
                if (!_callbackInProgress)
                {
                    _callbackInProgress = true;
                    return new WaitCallback(ProgressChannelState);
                }
            }
            return null;
        }

        /// <summary>
        /// Reviews the current state of the channel and take steps to progress one state closer
        /// to the ready state. Not all states require progressing to the next state immediately.
        /// In such cases the channel will remain in the current state until the conditions are
        /// appropriate for continuing.
        /// Sets the channel's state progress checking flag so other threads can use this method
        /// correctly.
        /// </summary>
        /// <param name="state">Not used.</param>
        private void ProgressChannelState(object state)
        {
            // Advances at most one step per call, with every wait measured from _lastActivity.
            // Example: a Connect started at time T and failed; with RetryConnectTimeout at 10000
            // ms, the first pass later than T + 10 s moves ConnectFailed back to
            // InitiateConnection.
            if (this.State != ChannelState.Closed)
            {
                DateTime now = DateTime.UtcNow;
                TimeSpan timeSinceLastActivity = now.Subtract(_lastActivity);
                double elapsed = timeSinceLastActivity.TotalMilliseconds;

                switch (State)
                {
                    case ChannelState.Closed: break;

                    case ChannelState.InitiateConnection:
                        // Runs on this pool thread and blocks until login succeeds or fails.
                        Connect();
                        break;

                    case ChannelState.InitiateDisconnection:
                        // Uses the reason stored when InitiateDisconnection was set, so the final
                        // Disconnected state carries it.
                        Disconnect(_reason);
                        break;

                    case ChannelState.ConnectFailed:
                        if (this.AutoReconnect && (elapsed > RetryConnectTimeout))
                        {
                            SetState(ChannelState.InitiateConnection);
                        }
                        break;

                    // A failed setup goes through InitiateDisconnection to log out and close the
                    // half-built session; from Disconnected the shorter ReconnectTimeout then
                    // applies.
                    case ChannelState.InitFailed:
                        if (this.AutoReconnect && (elapsed > RetryConnectTimeout))
                        {
                            SetState(ChannelState.InitiateDisconnection);
                        }
                        break;

                    case ChannelState.Disconnected:
                        if (this.AutoReconnect && (elapsed > ReconnectTimeout))
                        {
                            SetState(ChannelState.InitiateConnection);
                        }
                        break;

                    case ChannelState.ReceivingResources:
                        // Each resource batch received registers activity, so this measures
                        // silence since the last batch, not time since the connect began.
                        if (elapsed > SetupTimeout)
                        {
                            // Integer division, so the default 10000 ms reads as 10 seconds.
                            string strErr = string.Format("The connection to the server timed out because the server failed to progress the setup of the session after {0} seconds.", SetupTimeout / 1000);
                            OperationFailureException ex = new OperationFailureException(this, "Connect", Error.OperationTimeout, strErr);
                            SetState(ChannelState.InitFailed, LinkStateReason.SessionSetupFailure, null, ex);
                        }
                        break;

                    case ChannelState.CompletingSetup:
                        // Reached after SessionSetupComplete reported success; ConfigureSession
                        // decides between Active, Standby and InitFailed.
                        ConfigureSession();
                        break;

                    case ChannelState.Standby:
                    case ChannelState.Active:
                        // The heartbeat runs as a separate work item so this pass never waits on
                        // the server; SendHeartbeat resets _lastActivity first, so later passes do
                        // not queue another one until HeartbeatTimeout elapses again.
                        if (elapsed > HeartbeatTimeout)
                        {
                            // Prevent the heartbeat from timing out by calling the server with test access.
                            ThreadPool.QueueUserWorkItem(new WaitCallback(SendHeartbeat));
                        }
                        break;
                }
            }

            // Always cleared when the pass ends, allowing GetChannelProgressCallback to hand out
            // the callback again.
            lock (this)
            {
                _callbackInProgress = false;
            }
        }

        #endregion // Pooled channel state handling methods

        //---------------------------------------------------------------
        // Heartbeat
        //---------------------------------------------------------------
        private void SendHeartbeat(object state)
        {
            // Set before the call, so ProgressChannelState does not queue further heartbeats while
            // this one is outstanding.
            DateTime startTime = _lastActivity = DateTime.UtcNow;
            bool success = false;
            Exception thrownException = null;
            // Captured before the call so the exception handlers can tell whether the session that
            // failed is still the current one.
            long sessionNumber = this.SessionNumber;
            string message;

            try
            {
                if (_heartbeatCount == 0)
                {
                    Trace("No activity on the channel.  Starting to send heartbeats...");
                }

                _heartbeatCount++;

                if (ServerTimeSupported)
                {
                    // A forced query doubles as the keep-alive and refreshes the clock delta;
                    // servers without server time get a plain read of the session ID instead.
                    GetServerTime(true);
                }
                else
                {
                    // Any remote call resets the server's idle timer; reading the ID is used here
                    // because its result only rewrites InternalID.
                    InternalID = _remoteSession.ID;
                }

                // Reached only when the remote call returned; every catch leaves success false, so
                // the failure is logged below.
                success = true;

            }
            catch (NullReferenceException /*ex*/)
            {
                // The channel was closed. We can safely ignore this.
            }
            catch (CommunicationException ex)
            {
                // Disconnects only if the channel is still connected and on the same session.
                HandleCommunicationException(sessionNumber, ex);
            }
            catch (TimeoutException ex)
            {
                // A channel that does not fault when its server goes away (Mono) shows it only here.
                HandleTimeoutException(sessionNumber, ex);
            }
            catch (Exception ex)
            {
                // Other exceptions do not change the channel state; they are only logged with the
                // failure message below.
                thrownException = ex;
            }

            // Check on the health of the heartbeat: duration and status.
            //
            DateTime endTime = DateTime.UtcNow;
            // A heartbeat taking over 2 s is logged as a warning when it succeeded and noted in
            // the message when it failed.
            double elapsed = endTime.Subtract(startTime).TotalMilliseconds;

            if (!success)
            {
                message = "Failed to send heartbeat.";
                if (elapsed > 2 * 1000)
                    message += string.Format(" ({0} msecs elapsed since HB sent)", elapsed);
                if (thrownException != null)
                    LogException(message, thrownException);
                else
                    LogError(message);
            }
            else
            {
                if (elapsed > 2 * 1000)
                    LogWarning("Heartbeat request took {0} msecs to complete.", elapsed);
            }
        }

        //---------------------------------------------------------------
        // Event handling
        //---------------------------------------------------------------
        private void SendLinkStatusWorker(object state)
        {
            // Runs on a pool thread queued by SetState, so listeners never run inside a state
            // transition; a handler exception is logged and goes no further.
            LinkStateEventArgs args = (LinkStateEventArgs)state;
            if (LinkStateChanged != null)
            {
                try
                {
                    LinkStateChanged(this, args);
                }
                catch (Exception ex)
                {
                    LogException(string.Format("Notification of link status change failed: Status={0}.", args.State), ex);
                }
            }
        }

        /// <summary>
        /// Maps internal states to the reportable link state. InitiateConnection,
        /// InitiateDisconnection, ReceivingResources, CompletingSetup and Closed map to null, which
        /// SetState treats as nothing to report. Connecting carries no reason; the other mapped
        /// states carry the reason passed in.
        /// </summary>
        private static LinkState ToLinkState(ChannelState channelState, LinkStateReason reason)
        {
            LinkState state = null;

            switch (channelState)
            {
                case ChannelState.Connecting:
                    state = new LinkState(LinkStateCode.Connecting);
                    break;

                case ChannelState.ConnectFailed:
                case ChannelState.InitFailed:
                    state = new LinkState(LinkStateCode.ConnectionFailed, reason);
                    break;

                case ChannelState.Disconnected:
                case ChannelState.Disconnecting:
                    state = new LinkState(LinkStateCode.Disconnected, reason);
                    break;

                case ChannelState.Standby:
                    state = new LinkState(LinkStateCode.ConnectedStandby, reason);
                    break;

                case ChannelState.Active:
                    state = new LinkState(LinkStateCode.ConnectedActive, reason);
                    break;
            }
            return state;
        }

        //---------------------------------------------------------------
        // State management
        //---------------------------------------------------------------
        private ChannelState State
        {
            get { return _state; }
        }

        /// <summary>
        /// Every state change goes through here in this order: the connect gate, recording the
        /// state, side effects per state, the link-state notification, then any follow-up
        /// transition (InitiateDisconnection after losing Active, Closed after Disconnected when
        /// not running). It is called from pool threads and WCF callback threads alike and takes no
        /// lock of its own.
        /// </summary>
        private void SetState(ChannelState state, LinkStateReason reason, string message, Exception exception)
        {
            // Connect requests are filtered against the toolkit's state, so alternates do not
            // connect when they are not wanted.
            if (state == ChannelState.InitiateConnection)
            {
                // Avoid trying to connect if appropriate.
                if (this.ID == LinkDesignator.GeographicAlternate)
                {
                    // If not looking for a geographic alternative, ignore this request.
                    switch (_toolkit.State)
                    {
                        case ToolkitState.Connecting:
                        case ToolkitState.Reconnecting:
                            break;

                        default:
                            return;
                    }
                }
                else
                {
                    // If connected to a geographic alternative, ignore this request.
                    if (_toolkit.State == ToolkitState.ConnectedGeographic)
                        return;
                }
            }

            bool state_changed = false;
            bool disconnectAfterTransition = false;
            // Repeating the current state skips every side effect but still reaches the link-state
            // comparison below, except a repeated Disconnected, which returns.
            if (this._state != state)
            {
                ChannelState prior_state = this._state;
                this._state = state;
                this._reason = reason;

                Trace("Channel state change: State={0}, Reason={1}, Message={2}",
                    state, reason, message == null ? "<null>" : message);

                state_changed = true;

                switch (state)
                {
                    case ChannelState.InitiateConnection:
                        lock (this)
                        {
                            // A fresh dictionary for each connection attempt, created under the
                            // lock the callbacks use, so resources from an earlier session are
                            // never mixed in.
                            _resources = new Dictionary<Guid, WCF.CCTResourceDescription>();
                        }
                        // Asks ChannelRunner to run a progress pass for the new state; the same
                        // happens for InitiateDisconnection and CompletingSetup below.
                        ChannelRunner.RunChannel(this);
                        break;

                    case ChannelState.InitiateDisconnection:
                        ChannelRunner.RunChannel(this);
                        break;

                    case ChannelState.ConnectFailed:
                        // A failed connect leaves no usable session, so the version and proxy
                        // references are dropped here.
                        _serverVersion = null;
                        _remoteSession = null;
                        // The failed attempt's factory, and the channel it made, are aborted before
                        // a retry creates new ones.
                        if (_factory != null)
                            _factory.Abort();
                        // Recorded before the notification below, so listeners receive this
                        // failure with the ConnectionFailed state.
                        _connFailureInfo = new ConnectionFailureInfo(reason, message, exception);
                        break;

                    case ChannelState.CompletingSetup:
                        ChannelRunner.RunChannel(this);
                        break;

                    case ChannelState.InitFailed:
                        _serverVersion = null;
                        // The proxy is kept: InitFailed leads to InitiateDisconnection, and
                        // Disconnect needs it to log out and close the channel.
                        _connFailureInfo = new ConnectionFailureInfo(reason, message, exception);
                        break;

                    case ChannelState.Disconnected:
                    case ChannelState.Disconnecting:
                        // Disconnect captures the proxy before it moves to Disconnecting, so
                        // clearing these fields here does not stop its teardown.
                        _serverVersion = null;
                        _remoteSession = null;
                        break;

                    case ChannelState.Active:
                        // A usable session clears any earlier failure, which makes IsRetryPossible
                        // true again.
                        _connFailureInfo = null;
                        break;

                    case ChannelState.Standby:
                        // Compared with the state held before this change; Standby reached from
                        // any other state is kept.
                        if (prior_state == ChannelState.Active)
                        {
                            // A transition from Active to Standby means the active server may have been
                            // lost or taken over. In this case the channel is disconnected once the link
                            // state has been reported, so that a new connection to the active server can
                            // be established.
                            disconnectAfterTransition = true;
                        }

                        _connFailureInfo = null;
                        break;

                    case ChannelState.Closed:
                        // The last state; Open is the only way out of it.
                        ChannelRunner.UnscheduleChannel(this);
                        break;
                }
            }
            else
            {
                if (state == ChannelState.Disconnected)
                {
                    // If we are already in the disconnected state then we should not
                    // send further disconnected signals to the channel.
                    return;
                }
            }

            // Only a change in the mapped state is reported, with _connFailureInfo as set above,
            // so repeated internal transitions do not repeat notifications.
            LinkState linkState = ToLinkState(state, reason);
            if (linkState != null && !linkState.Equals(_linkState))
            {
                _linkState = linkState;
                LinkStateEventArgs args = new LinkStateEventArgs(this.ID, this.Server, linkState, _connFailureInfo);
                // Each notification is queued as its own work item rather than raised on the
                // thread that changed the state.
                ThreadPool.QueueUserWorkItem(new WaitCallback(SendLinkStatusWorker), args);
            }

            if (disconnectAfterTransition)
            {
                // Runs after the Standby notification was queued, so listeners see Standby before
                // the disconnection that follows it.
                SetState(ChannelState.InitiateDisconnection, LinkStateReason.TransitionToStandby);
            }

            // Example: Close clears _run and calls Drop, a pass runs Disconnect, Disconnect sets
            // Disconnected, and this line then moves on to Closed, which unschedules the channel.
            if (state_changed && !_run && state == ChannelState.Disconnected)
            {
                SetState(ChannelState.Closed, _reason);
            }
        }

        private void SetState(ChannelState state, LinkStateReason reason)
        {
            // Transition without a message or exception; the failure info recorded for failure
            // states then holds only the reason.
            SetState(state, reason, null, null);
        }

        private void SetState(ChannelState state)
        {
            // Transition with the default reason.
            SetState(state, LinkStateReason.Default, null, null);
        }

        //---------------------------------------------------------------
        // Session management
        //---------------------------------------------------------------
        private void Login()
        {
            // Collects the login options; ApplicationName and Profile are always sent, the rest
            // only when the toolkit sets them.
            Dictionary<string, string> options = new Dictionary<string, string>();
            options.Add("ApplicationName", _toolkit.ApplicationName);
            options.Add("Profile", _toolkit.Profile.ToString());

            if (_toolkit.IsContactControlService)
            {
                options.Add("ContactControlService", true.ToString());
            }
            // ManualAcquisition takes precedence: when it is true the Workstation option is not
            // sent at all.
            if (_toolkit.ManualAcquisition == true)
            {
                options.Add("ManualAcquisition", _toolkit.ManualAcquisition.ToString());
            }
            else if (_toolkit.Workstation != null)
            {
                options.Add("Workstation", _toolkit.Workstation);
            }

            // Kept in a field so the fallback Login below sends the same version.
            _clientVersion = new WCF.CCTVersion(ClientAPIVersion);

            try
            {
                ServerCallTrace(this, "LoginWithOptions(ClientVersion={0}, options.Count={1})", _clientVersion, options.Count);
                // Goes through RemoteSession, so it counts as activity; for a freshly created WCF
                // channel this first call also opens the connection.
                _serverVersion = RemoteSession.LoginWithOptions(_clientVersion, options);
                ServerCallTrace(this, "LoginWithOptions - Result: ServerVersion={0}", _serverVersion);
            }
            catch (ActionNotSupportedException ex)
            {
                // Servers prior to SCC 4.0 do not support the LoginWithOptions method.
                // Fall back to the older login method.
                LogException("LoginWithOptions failed (ActionNotSupportedException). Try older Login method.", ex);
                ServerCallTrace(this, "Login(ClientVersion={0}, Workstation={1})", _clientVersion, _toolkit.Workstation != null ? _toolkit.Workstation : "<null>");
                // The fallback sends only the client version and workstation; the other options
                // are not passed.
                _serverVersion = RemoteSession.Login(_clientVersion, _toolkit.Workstation);
                ServerCallTrace(this, "Login - Result: ServerVersion={0}", _serverVersion);
            }

            // Restarts the timers so the setup wait in ReceivingResources begins after login, not
            // at the start of Connect.
            _lastActivity = DateTime.UtcNow;

            // The application name is sent separately only below LastLoginTimeFeatureWCFVersion,
            // and SetApplicationName sends it only at ApplicationNameWCFVersion or higher, so only
            // servers between the two receive it this way.
            bool sendAppNameRequired = ServerVersion.WCFVersion.CompareTo(WCF.CCTVersion.LastLoginTimeFeatureWCFVersion) >= 0;
            if (!sendAppNameRequired)
            {
                // Send the application name to the server in case the server is older than the client's expectations.
                SetApplicationName();
            }
        }

        //---------------------------------------------------------------
        // Connection management
        //---------------------------------------------------------------
        private void Connect()
        {
            // Runs on a pool thread from ProgressChannelState and ends in ReceivingResources on
            // success or ConnectFailed on failure. Each handler records the failure only while the
            // state is still Connecting, because Drop may already have moved the channel on from
            // another thread and its outcome must not be overwritten.
            Trace("Connecting to server...");
            _lastActivity = DateTime.UtcNow;

            // Setting Connecting first is what lets Drop recognise an attempt in progress.
            SetState(ChannelState.Connecting);

            try
            {
                NetTcpBinding tcpBinding;

                // Transport security over TCP, with a reliable session only when the toolkit asks
                // for one.
                tcpBinding = new NetTcpBinding(SecurityMode.Transport, _toolkit.UseReliableSession);

                if (_toolkit.UseReliableSession)
                {
                    // Set Reliable options
                    tcpBinding.ReliableSession.Ordered = true;
                }

                // Opening a connection gives up after 5 seconds; the traced send and receive
                // timeouts keep the binding defaults.
                tcpBinding.OpenTimeout = new TimeSpan(0, 0, 5);
                Trace("Binding timeouts: Open={0}, Send={1}, Receive={2}", tcpBinding.OpenTimeout, tcpBinding.SendTimeout, tcpBinding.ReceiveTimeout);

                EndpointAddress address = new EndpointAddress(
                    string.Format(
                        "{0}://{1}:{2}/CCT/Session",
                        tcpBinding.Scheme,
                        this.Server,
                        this.Port
                        ));

                ServiceEndpoint endpoint = new ServiceEndpoint(
                    ContractDescription.GetContract(typeof(WCF.ICCTSession)),
                    tcpBinding, address);
                Trace("Service Address: {0}  {1}", address.Uri, _toolkit.UseReliableSession ? " [ReliableSession]" : "");

                // Mono hands no operation's KnownTypes to its serializer, so every object-typed
                // value and every _State event would fail to deserialize: give each operation a
                // serializer behavior that passes them. Mono also leaves the factory's Credentials
                // null for a hand-built endpoint unless the endpoint carries ClientCredentials.
                foreach (OperationDescription operation in endpoint.Contract.Operations)
                {
                    // The default serializer behavior is removed before the replacement is added,
                    // so each operation ends up with exactly one serializer behavior.
                    operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                    operation.Behaviors.Add(new KnownTypesSerializerBehavior(operation));
                }
                endpoint.Behaviors.Add(new ClientCredentials());
                Trace("Creating CCT service channel factory...");
                // This channel is the callback instance, so server callbacks arrive on OnEvent,
                // CreateSessionResources, SessionSetupComplete, AddCodes and RemoveCodes.
                _factory = new DuplexChannelFactory<WCF.ICCTSession>(this, endpoint);
                Trace("CCT service channel factory created: State={0}", _factory.State);

                NetworkCredential networkCredential;
                // Explicit Windows credentials are set only without single sign-on; with single
                // sign-on the factory's default client credential stays in place.
                if (_toolkit.Credentials.IsSingleSignOn == false)
                {
                    networkCredential = new NetworkCredential(_toolkit.Credentials.UserID, _toolkit.Credentials.Password, _toolkit.Credentials.Domain);
                    Trace("Setting credentials on ChannelFactory: \"{0}\\{1}\"", networkCredential.Domain, networkCredential.UserName);

                    _factory.Credentials.Windows.ClientCredential = networkCredential;
                }

                Trace("Creating CCT service channel...");
                // Creating the channel does not contact the server; the first remote call, in
                // Login, opens it.
                _remoteSession = _factory.CreateChannel();

                IClientChannel channel = _remoteSession as IClientChannel;
                Trace("CCT service channel created: State={0}, OperationTimeout={1}", channel.State, channel.OperationTimeout);

                // The handlers act only while IsConnected, so closes and faults during connect or
                // teardown do not start another disconnection.
                channel.Closing += new EventHandler(OnChannelClosing);
                channel.Closed += new EventHandler(OnChannelClosed);
                channel.Faulted += new EventHandler(OnChannelFaulted);

                Login();
            }
            catch (EndpointNotFoundException ex)
            {
                LogException("Connect failed. (EndpointNotFoundException)", ex);

                // Drop may have disconnected the channel meanwhile; the failure is recorded only
                // if this attempt still owns the state.
                if (this.State == ChannelState.Connecting)
                {
                    string message = ex.Message + Environment.NewLine + Environment.NewLine + "Possible cause: Invalid server address supplied or server not online.";
                    SetState(ChannelState.ConnectFailed, LinkStateReason.Unreachable, message, ex);
                }
            }
            catch (ActionNotSupportedException ex)
            {
                LogException("Connect failed. (ActionNotSupportedException)", ex);

                if (this.State == ChannelState.Connecting)
                {
                    string message = ex.Message + Environment.NewLine + Environment.NewLine + "Possible cause: The connect method is not supported by the server (the server requires an upgrade).";
                    SetState(ChannelState.ConnectFailed, LinkStateReason.ClientServerIncompatibility, message, ex);
                }
            }
            catch (AuthenticationException ex)
            {
                // credential failure detected before sending anything to the server
                LogException("Connect failed. (AuthenticationException)", ex);

                if (this.State == ChannelState.Connecting)
                {
                    SetState(ChannelState.ConnectFailed, LinkStateReason.AuthenticationFailure, ex.Message, ex);
                }
            }
            catch (SecurityNegotiationException ex)
            {
                // One example: The ADFS server presents a self-signed certificate and the
                // Application Server does not trust that certificate.
                LogException("Connect failed. (SecurityNegotiationException)", ex);

                // Defaults to InvalidCredentials, refined below from the inner exception.
                string detailedMessage = null;
                LinkStateReason detailedReason = LinkStateReason.InvalidCredentials;
                if (ex.InnerException != null)
                {
                    Trace("The SecurityNegotiationException has an inner exception of type {0}.", ex.InnerException.GetType());
                }

                // InvalidCredentialException derives from AuthenticationException, so both casts
                // succeed for it and the first branch below takes it.
                InvalidCredentialException invalidCredentialException = ex.InnerException as InvalidCredentialException;
                AuthenticationException authenticationException = ex.InnerException as AuthenticationException;
                if (invalidCredentialException != null)
                {
                    detailedReason = LinkStateReason.InvalidCredentials;
                    detailedMessage = invalidCredentialException.Message;

                    if (invalidCredentialException.InnerException != null)
                    {
                        Trace("The InvalidCredentialException has an inner exception of type {0}.", invalidCredentialException.InnerException.GetType());
                    }

                    Win32Exception win32Exception = authenticationException.InnerException as Win32Exception;
                    if (win32Exception != null)
                    {
                        Trace("Inner Win32Exception: NativeErrorCode=0x{0:X}, Message={1}", win32Exception.NativeErrorCode, win32Exception.Message);
                    }
                }
                else if (authenticationException != null)
                {
                    if (authenticationException.InnerException != null)
                    {
                        Trace("The AuthenticationException has an inner exception of type {0}.", authenticationException.InnerException.GetType());
                    }

                    Win32Exception win32Exception = authenticationException.InnerException as Win32Exception;
                    if (win32Exception != null)
                    {
                        Trace("Inner Win32Exception: NativeErrorCode=0x{0:X}, Message={1}", win32Exception.NativeErrorCode, win32Exception.Message);
                        detailedMessage = win32Exception.Message;
                        // Only these two native codes change the reason to AuthenticationFailure;
                        // any other code keeps InvalidCredentials with the Win32 message.
                        switch ((uint)win32Exception.NativeErrorCode)
                        {
                            case SEC_E_NO_AUTHENTICATING_AUTHORITY:
                                {
                                    detailedReason = LinkStateReason.AuthenticationFailure;
                                }
                                break;
                            case SEC_E_TIME_SKEW:
                                {
                                    detailedReason = LinkStateReason.AuthenticationFailure;
                                    detailedMessage = "The time on the client and/or server computer is too different from the time on the domain controller for authentication to succeed.";
                                    detailedMessage += Environment.NewLine;
                                    detailedMessage += Environment.NewLine;
                                    detailedMessage += "Please make sure the times on the client and server computers are set correctly and try again.";
                                }
                                break;
                        }
                    }
                }
                if (this.State == ChannelState.Connecting)
                {
                    SetState(ChannelState.ConnectFailed, detailedReason, detailedMessage, ex);
                }
            }
            catch (FaultException<WCF.UnauthorizedAccessFault> ex)
            {
                // A fault declared by the server in the login contract maps to a specific reason;
                // these typed handlers must come before the plain FaultException one.
                LogException("Connect failed. (UnauthorizedAccessFault)", ex);

                if (this.State == ChannelState.Connecting)
                {
                    SetState(ChannelState.ConnectFailed, LinkStateReason.UnauthorizedUser, ex.Message, ex);
                }
            }
            catch (FaultException<WCF.LicenseFault> ex)
            {
                LogException("Connect failed. (LicenseFault)", ex);

                if (this.State == ChannelState.Connecting)
                {
                    SetState(ChannelState.ConnectFailed, LinkStateReason.NoLicense, ex.Message, ex);
                }
            }
            catch (FaultException<WCF.OperationFailureFault> ex)
            {
                LogException("Connect failed. (OperationFailureFault)", ex);

                if (this.State == ChannelState.Connecting)
                {
                    // No message is passed, so the failure info holds only the reason and the
                    // exception.
                    SetState(ChannelState.ConnectFailed, LinkStateReason.LoginOperationFailure, null, ex);
                }
            }
            catch (FaultException ex)
            {
                LogException("Connect failed. (FaultException)", ex);

                if (this.State == ChannelState.Connecting)
                {
                    SetState(ChannelState.ConnectFailed, LinkStateReason.LoginOperationFailure, null, ex);
                }
            }
            catch (CommunicationObjectAbortedException ex)
            {
                // Must precede the CommunicationException handler it derives from; an abort while
                // no longer Connecting is expected from Drop and is not logged.
                if (this.State == ChannelState.Connecting)
                {
                    LogException("Connect failed. (CommunicationObjectAbortedException)", ex);
                    SetState(ChannelState.ConnectFailed, LinkStateReason.ChannelClosed, null, ex);
                }
            }
            catch (CommunicationException ex)
            {
                LogException("Connect failed. (CommunicationException)", ex);

                // Defaults to Unreachable unless the inner socket error shows a rejected
                // authentication.
                string message = null;
                LinkStateReason detailedReason = LinkStateReason.Unreachable;

                if (ex.InnerException != null)
                {
                    Trace("The CommunicationException has an inner exception of type {0}.", ex.InnerException.GetType());
                }
                SocketException socketEx = ex.InnerException as SocketException;
                if (socketEx != null)
                {
                    Trace("SocketException information: SocketErrorCode={0}, NativeErrorCode=0x{1:X}, Message={2}", socketEx.SocketErrorCode, socketEx.NativeErrorCode, socketEx.Message);
                    if (socketEx.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        // A reset during NegotiateStream authentication, recognised from the
                        // exception's stack trace, is treated as the server rejecting the
                        // credentials.
                        if (ex.StackTrace.Contains("System.Net.Security.NegotiateStream.AuthenticateAsClient"))
                        {
                            // If we can't connect to the server due authentication failure server will reset
                            // the socket connection. In this case we get CommunicationEXception with
                            // SocketException InnerException (ErrorCode=10054).
                            Trace("Treating this CommunicationException as an authentication failure.");
                            detailedReason = LinkStateReason.InvalidCredentials;
                            message = "The server rejected the client credentials and reset the socket connection.";
                        }
                    }
                }

                if (this.State == ChannelState.Connecting)
                {
                    SetState(ChannelState.ConnectFailed, detailedReason, message, ex);
                }
            }
            catch (TimeoutException ex)
            {
                LogException("Connect failed. (TimeoutException)", ex);

                if (this.State == ChannelState.Connecting)
                {
                    // The added hint points at the server's session limit as a possible cause.
                    string message = ex.Message + Environment.NewLine + Environment.NewLine + "Possible cause: The limit of active sessions has been reached.";
                    SetState(ChannelState.ConnectFailed, LinkStateReason.Unreachable, message, ex);
                }
            }
            catch (ThreadAbortException /*ex*/)
            {
                // This exception is raised when the program/thread is aborted.
                LogWarning("Connect failed. (Channel thread aborted)");
            }
            catch (ObjectDisposedException ex)
            {
                if (this.State == ChannelState.Connecting)
                {
                    LogException("Connect failed. (ObjectDisposedException)", ex);
                    // A disposed object during connect is recorded as a login failure.
                    SetState(ChannelState.ConnectFailed, LinkStateReason.LoginOperationFailure, null, ex);
                }
            }
            catch (Exception ex)
            {
                LogException(string.Format("Connect failed. ({0})", ex.GetType()), ex);

                if (this.State == ChannelState.Connecting)
                {
                    // Anything unexpected is reported as Unreachable and, like the other failures,
                    // retried once RetryConnectTimeout passes if AutoReconnect is set.
                    SetState(ChannelState.ConnectFailed, LinkStateReason.Unreachable, null, ex);
                }
            }

            // Only the success path is still in Connecting here; the channel then waits for the
            // server to send resources and call SessionSetupComplete.
            if (this.State == ChannelState.Connecting)
            {
                SetState(ChannelState.ReceivingResources);
            }
        }

        // Should not be called from CCTProxy's API
        private void SetApplicationName()
        {
            try
            {
                // Reads ServerVersion, which Login has just set; any exception from here on is
                // only logged, and the connection continues.
                Version version = ServerVersion.WCFVersion;
                if (version.CompareTo(WCF.CCTVersion.ApplicationNameWCFVersion) >= 0)
                {
                    Trace("Sending application name \"{0}\" to server...", _toolkit.ApplicationName);
                    // Goes through RemoteSession, so the call counts as activity.
                    RemoteSession.ApplicationName = _toolkit.ApplicationName;
                    Trace("Application name set successfully.");
                }
            }
            catch (Exception ex)
            {
                LogException("Failed to send application name to the server.", ex);
            }
        }

        /// <summary>
        /// Runs in CompletingSetup, after the server reported a successful setup. It reads the
        /// session's ID and number, decides whether the server supports server time, subscribes to
        /// events and sets Active or Standby from the session's state. Any failure moves the
        /// channel to InitFailed, but only if it is still in CompletingSetup.
        /// </summary>
        private void ConfigureSession()
        {
            Trace("Configuring session...");
            try
            {
                ServerCallTrace(this, "ID.get");
                InternalID = RemoteSession.ID;
                ServerCallTrace(this, "ID.get - Result: {0}", InternalID);

                ServerCallTrace(this, "Number.get");
                _sessionNumber = RemoteSession.Number;
                ServerCallTrace(this, "Number.get - Result: {0}", _sessionNumber);
                // Until this point TraceIdentifier is null.
                _traceIdentifier = _sessionNumber.ToString();

                Version version = ServerVersion.WCFVersion;

                _serverTimeSupported = (version.CompareTo(WCF.CCTVersion.ServerTimeWCFVersion) >= 0);
                if (_serverTimeSupported)
                {
                    // Forces the first clock measurement of this session into the trace.
                    _lastReportedServerTimeDelta = TimeSpan.MaxValue;
                    GetServerTime(true);
                }

                // Session state events are requested only from servers at
                // ApplicationNameWCFVersion or later.
                if (version.CompareTo(WCF.CCTVersion.ApplicationNameWCFVersion) >= 0)
                {
                    // Listen for server state change events.
                    ControlEvents("SessionStateChanged", true);
                }

                // A remote call that also counts as activity through RemoteSession.
                WCF.CCTResourceState state = this.RemoteSessionState;
                // A SessionStateChanged event may already have moved the channel to Active or
                // Standby, or a disconnect may have begun, so the state read here is applied only
                // if setup is still pending.
                if (this.State == ChannelState.CompletingSetup)
                {
                    if (state.CurrentState.Equals("Active"))
                    {
                        SetState(ChannelState.Active);
                    }
                    else
                    {
                        SetState(ChannelState.Standby);
                    }
                }

                // Subscribed only after the state is settled; ControlEvents handles its own
                // errors, so a failure here never reaches the handlers below, and a communication
                // error disconnects because the channel now counts as connected.
                foreach (string eventName in _resourceEventTypes)
                {
                    ControlEvents(eventName, true);
                }
            }
            catch (FaultException<WCF.OperationFailureFault> ex)
            {
                LogException("ConfigureSession failed. (OperationFailureFault)", ex);

                if (this.State == ChannelState.CompletingSetup)
                {
                    // Every setup failure is recorded only while setup is still pending, so a
                    // disconnect started meanwhile keeps its own state.
                    SetState(ChannelState.InitFailed, LinkStateReason.SessionSetupFailure, null, ex);
                }
            }
            catch (FaultException ex)
            {
                LogException("ConfigureSession failed. (FaultException)", ex);

                if (this.State == ChannelState.CompletingSetup)
                {
                    SetState(ChannelState.InitFailed, LinkStateReason.SessionSetupFailure, null, ex);
                }
            }
            catch (CommunicationObjectAbortedException ex)
            {
                if (this.State == ChannelState.CompletingSetup)
                {
                    LogException("ConfigureSession failed. (CommunicationObjectAbortedException)", ex);
                    SetState(ChannelState.InitFailed, LinkStateReason.ChannelClosed, null, ex);
                }
            }
            catch (CommunicationException ex)
            {
                LogException("ConfigureSession failed. (CommunicationException)", ex);
                if (this.State == ChannelState.CompletingSetup)
                {
                    // A communication failure during setup is reported as a faulted channel, not a
                    // setup failure.
                    SetState(ChannelState.InitFailed, LinkStateReason.ChannelFaulted, null, ex);
                }
            }
            catch (ThreadAbortException /*ex*/)
            {
                // This exception is raised when the program/thread is aborted.
                LogWarning("ConfigureSession failed. (Channel thread aborted)");
            }
            catch (ObjectDisposedException ex)
            {
                if (this.State == ChannelState.CompletingSetup)
                {
                    LogException("ConfigureSession failed. (ObjectDisposedException)", ex);
                    SetState(ChannelState.InitFailed, LinkStateReason.LoginOperationFailure, null, ex);
                }
            }
            catch (Exception ex)
            {
                LogException(string.Format("ConfigureSession failed. ({0})", ex.GetType()), ex);
                if (this.State == ChannelState.CompletingSetup)
                {
                    SetState(ChannelState.InitFailed, LinkStateReason.SessionSetupFailure, ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Tears the session down in order: Disconnecting, logout when possible, close or abort the
        /// channel, close or abort the factory, then Disconnected and a new progress pass. Reached
        /// from ProgressChannelState for InitiateDisconnection and directly from Drop while
        /// connecting.
        /// </summary>
        private void Disconnect(LinkStateReason reason)
        {
            Trace("Disconnecting channel...");
            // Cleared first, so a heartbeat running during teardown does not query server time.
            _serverTimeSupported = false;
            // Captured because the Disconnecting transition below clears _remoteSession.
            WCF.ICCTSession remoteSession = _remoteSession;
            // Read before the Disconnecting transition, which clears _serverVersion.
            bool loggedIn = this.LoggedIn;

            // Reported with the caller's reason; IsConnected turns false here, so the channel
            // event handlers ignore the close that follows.
            SetState(ChannelState.Disconnecting, reason);

            if (remoteSession != null)
            {
                IClientChannel channel = remoteSession as IClientChannel;
                try
                {
                    try
                    {
                        // Logout is only attempted on an opened channel after a successful login.
                        if (loggedIn == true && channel.State == CommunicationState.Opened)
                        {
                            ServerCallTrace(this, "Logout()");
                            remoteSession.Logout();
                        }

                        if (channel != null)
                        {
                            // Close would throw on a faulted channel, so a faulted one is aborted
                            // instead.
                            if (channel.State != CommunicationState.Faulted)
                            {
                                Trace("Disconnect: Closing CCT service channel (State={0})...", channel.State);
                                channel.Close();
                            }
                            else
                            {
                                Trace("Disconnect: Aborting CCT service channel (State={0})...", channel.State);
                                channel.Abort();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A faulted-channel exception is expected at this point and is not logged;
                        // any failure still ends in an abort.
                        if (!(ex is CommunicationObjectFaultedException))
                        {
                            LogException("Disconnect", ex);
                        }

                        if (channel != null)
                        {
                            Trace("Disconnect: Aborting CCT service channel (State={0})...", channel.State);
                            channel.Abort();
                        }
                    }
                }
                finally
                {
                    // Cleared even if closing failed, so no later call reaches the old session.
                    _remoteSession = null;
                    _serverVersion = null;
                }

            }

            if (_factory != null)
            {
                try
                {
                    try
                    {
                        Trace("Disconnect: Closing CCT service factory (State={0})...", _factory.State);
                        // A factory closed without error is simply released in the finally block.
                        _factory.Close();
                    }
                    catch (NullReferenceException)
                    {
                        // NullReferenceException [@] System.ServiceModel.Dispatcher.ListenerExceptionStatusInfo..ctor
                        // Presumed to be from class ListenerExceptionStatusInfo
                        // Cause Unknown
                        // Further exceptions occur when the factory is closed/aborted after this,
                        // so pass straight through and let the factory be released.
                    }
                    catch (Exception ex)
                    {
                        if (!(ex is CommunicationObjectFaultedException))
                        {
                            LogException("Disconnect", ex);
                        }

                        if (_factory != null)
                        {
                            Trace("Disconnect: Aborting CCT service factory (State={0})...", _factory.State);
                            _factory.Abort();
                        }
                    }
                }
                finally
                {
                    _factory = null;
                }
            }

            // Skipped if already Disconnected; otherwise the transition may go on to Closed when
            // the channel is no longer running.
            if (this.State != ChannelState.Disconnected)
            {
                SetState(ChannelState.Disconnected, reason);
            }
            // Gives the new state a progress pass without waiting for ChannelRunner's next cycle,
            // for example to start the reconnect wait.
            ChannelRunner.RunChannel(this); // trigger next steps
            Trace("Channel disconnected.");
        }

        private WCF.CCTResourceState RemoteSessionState
        {
            get
            {
                ServerCallTrace(this, "State.get");
                // Asks the server for the state of this session's own resource; the call counts as
                // activity.
                WCF.CCTResourceState resultState = RemoteSession.GetResourceState(InternalID);
                ServerCallTrace(this, "State.get - Result: {0}", resultState.CurrentState);
                return resultState;
            }
        }

        /// <summary>
        /// Subscribes or unsubscribes one event type for this session and never throws:
        /// communication and timeout errors disconnect the channel if the same session is still
        /// current, and others are only logged.
        /// </summary>
        private void ControlEvents(string eventName, bool enable)
        {
            // Example: UserStateChanged with enable true is traced as "UserStateChanged +=".
            string methodName = string.Format("{0} {1}", eventName, enable ? "+=" : "-=");
            long sessionNumber = this.SessionNumber;
            try
            {
                ServerCallTrace(this, methodName);
                RemoteSession.ControlEvents(InternalID, eventName, enable);
            }
            catch (CommunicationException ex)
            {
                HandleCommunicationException(sessionNumber, ex);
            }
            catch (TimeoutException ex)
            {
                HandleTimeoutException(sessionNumber, ex);
            }
            catch (NullReferenceException /*ex*/)
            {
                // Race condition because the channel was closed while this method was executing.
                // We can safely ignore this.
            }
            catch (Exception ex)
            {
                LogException(string.Format("Failed to enable the \"{0}\" event type on the remote session.", eventName), ex);
            }
        }

        /// <summary>
        /// Maps the server's reported state onto the channel: Active and Standby become the
        /// matching channel states, with Standby after Active leading to a disconnection in
        /// SetState. Shutdown goes straight to Disconnected, which clears the session references
        /// and, if the channel is not running, continues to Closed. Any other value is ignored.
        /// </summary>
        private void HandleServerStateChange(WCF.CCTResourceState state)
        {
            Trace("Received server state change: {0}", state);
            // Determine the server's state and take appropriate action.
            switch (state.CurrentState)
            {
                case "Active":
                    SetState(ChannelState.Active, LinkStateReason.TransitionToActive);
                    break;
                case "Standby":
                    SetState(ChannelState.Standby, LinkStateReason.TransitionToStandby);
                    break;
                case "Shutdown":
                    // The server may be shutting down. Disconnect the client.
                    SetState(ChannelState.Disconnected, LinkStateReason.ChannelClosed);
                    break;
            }
        }

        private void OnChannelFaulted(object sender, EventArgs args)
        {
            // Acts only while Standby or Active; faults during connect or teardown are left to the
            // code doing that work.
            if (this.IsConnected)
            {
                LogError("Communication channel faulted.");
                SetState(ChannelState.InitiateDisconnection, LinkStateReason.ChannelFaulted);
            }
        }

        private void OnChannelClosing(object sender, EventArgs args)
        {
            // Any close of a live channel is treated like a fault, with the same reason.
            if (this.IsConnected)
            {
                LogWarning("Communication channel closing.");
                SetState(ChannelState.InitiateDisconnection, LinkStateReason.ChannelFaulted);
            }
        }

        private void OnChannelClosed(object sender, EventArgs args)
        {
            if (this.IsConnected)
            {
                LogWarning("Communication channel closed.");
                SetState(ChannelState.InitiateDisconnection, LinkStateReason.ChannelFaulted);
            }
        }

        public void HandleCommunicationException(long sessionNumber, CommunicationException exception)
        {
            // The exception is always logged, even when it belongs to an earlier session.
            LogException("Server communication problem.", exception);

            // Do some analysis and determine what to do with the channel.
            if (this.IsConnected && sessionNumber == this.SessionNumber)
            {
                // Like a timeout, this goes through InitiateDisconnection, whose teardown closes or
                // aborts the channel and factory.
                SetState(ChannelState.InitiateDisconnection, LinkStateReason.ChannelFaulted);
            }
        }

        public void HandleTimeoutException(long sessionNumber, TimeoutException exception)
        {
            // Logged in every case; only a timeout on the current, connected session disconnects
            // it, with RequestTimeout as the reason.
            LogException("The server failed to respond to a request within the timeout period.", exception);

            // Do some analysis and determine what to do with the channel.
            if (this.IsConnected && sessionNumber == this.SessionNumber)
            {
                SetState(ChannelState.InitiateDisconnection, LinkStateReason.RequestTimeout);
            }
        }

        //---------------------------------------------------------------
        // Callback handler
        //---------------------------------------------------------------
        private void RegisterActivity()
        {
            // Called by every server callback and every RemoteSession access, so heartbeats are
            // sent only when the link has been quiet for HeartbeatTimeout.
            _lastActivity = DateTime.UtcNow;

            if (_heartbeatCount > 0)
            {
                Trace("Activity detected on the channel.  {0} heartbeats were sent to keep the channel alive.", _heartbeatCount);
            }
            // The count restarts after any real activity, which also makes SendHeartbeat trace the
            // start of the next heartbeat series.
            _heartbeatCount = 0;
        }

        /// <summary>
        /// Server callback, possibly running on several threads at once. Events are dropped unless
        /// the channel is Standby or Active, so during setup resources arrive only through
        /// CreateSessionResources. _State events for this session change the channel state;
        /// resource state events update the setup dictionary until it has been handed off;
        /// everything else goes to CCTEventReceived.
        /// </summary>
        public void OnEvent(Guid sender, WCF.CCTEvent eventArgs)
        {
            if (this.IsDisposed || !this.IsConnected)
            {
                return;
            }

            RegisterActivity();

            if (eventArgs.PropertyName == "_State")
            {
                WCF.CCTResourceDescription resource = eventArgs.Resource;
                // The cast depends on the new value deserializing as a resource state, which
                // KnownTypesSerializerBehavior provides for.
                WCF.CCTResourceState newState = (WCF.CCTResourceState)eventArgs.NewValue;
                switch (eventArgs.Resource.Type)
                {
                    // Handle the session resource state in this class only.
                    case "Session":
                        // We know the channel is alive by virtue of receiving events
                        if (this.InternalID.Equals(resource.ID))
                        {
                            HandleServerStateChange(newState);
                        }
                        return;

                    // Handle shared resource events in this class.
                    case "Address":
                    case "Terminal":
                    case "User":
                        lock (this)
                        {
                            // Update the resource list unless disposed.
                            if (_resources != null)
                            {
                                // A resource reaching a termination state is removed, so
                                // RetrieveSessionResources hands off only live resources.
                                if (newState.IsTerminationState)
                                {
                                    // Resource no longer exists: remove it from list.
                                    _resources.Remove(resource.ID);
                                }
                                else
                                {
                                    // New or updated resource state: update list.
                                    _resources[resource.ID] = resource;
                                }
                                // Stored events are consumed here; once the dictionary has been
                                // handed off, control falls out of the lock to the forwarding
                                // below.
                                return;
                            }
                        }
                        break;
                }
            }

            // For everything else pass the event to proxy object event handler.
            if (CCTEventReceived != null)
            {
                // Raised on the callback thread; the sender is the server's resource ID, not this
                // channel.
                CCTEventReceived(sender, eventArgs);
            }
        }

        // Called for each resource returned for a channel setup operation
        public void CreateSessionResources(List<WCF.CCTResourceDescription> resList)
        {
            // Called once per batch; each batch registers activity and so restarts the setup
            // timeout.
            RegisterActivity();

            lock (this)
            {
                if (_resources != null)
                {
                    foreach (WCF.CCTResourceDescription res in resList)
                    {
                        // Update the resource list unless disposed.
                        if (_resources != null)
                        {
                            // A repeated ID replaces the earlier description rather than adding a
                            // second entry.
                            _resources[res.ID] = res;
                        }
                    }
                }
            }
        }

        // Called once at the end of a channel setup operation
        public void SessionSetupComplete(bool success, string message)
        {
            // Ends the ReceivingResources wait either way: success leads to CompletingSetup,
            // failure to InitFailed.
            RegisterActivity();

            Trace("Session setup complete signal received: Success={0}, Message={1}", success, message);

            if (success)
            {
                int resCount;

                lock (this)
                {
                    resCount = _resources.Count;
                }

                Trace("Session resources: {0}", resCount);
                // The transition asks ChannelRunner for a pass, which calls ConfigureSession.
                SetState(ChannelState.CompletingSetup);
            }
            else
            {
                // Translate the error type prefix encoded in the message to an operation failure exception.
                Error error = Error.InternalServerError;
                LinkStateReason detailedReason = LinkStateReason.SessionSetupFailure;
                // An optional "[Type]text" prefix names the error. Example: "[Type]text" loses its
                // leading bracket, is split at the first ']' into "Type" and "text", and
                // Converter.ToError("Type") picks the error. Without a ']', the split yields one
                // part and the message keeps the text with its leading brackets removed.
                if (message.StartsWith("[", System.StringComparison.Ordinal))
                {
                    message = message.TrimStart(new char[] { '[' });
                    string[] str = message.Split(new char[] { ']' }, 2); // Split into [0] = "Type" [1] = "Message"
                    if (str.Length == 2) // Ensure there is an actual type and message.
                    {
                        message = str[1];
                        error = Converter.ToError(str[0]);
                        // An unknown type falls back to InternalServerError, while
                        // ApplicationNotEnabled gets its own link-state reason.
                        if (error == Error.Unknown)
                        {
                            error = Error.InternalServerError; // Guard against unknown type strings from the server.
                        }
                        else if (error == Error.ApplicationNotEnabled)
                        {
                            detailedReason = LinkStateReason.UnauthorizedApplication;
                        }
                    }
                }

                OperationFailureException ex = new OperationFailureException(this, "Connect", error, message);
                // InitFailed keeps the proxy, so a later InitiateDisconnection can log out and
                // close it.
                SetState(ChannelState.InitFailed, detailedReason, message, ex);
            }
        }

        public void AddCodes(List<WCF.CCTCode> codes)
        {
            // We know the channel is alive by virtue of receiving events
            RegisterActivity();
            // Code lists are passed straight to the owning session object.
            Session.AddCodes(codes);
        }

        public void RemoveCodes(List<WCF.CCTCode> codes)
        {
            // We know the channel is alive by virtue of receiving events
            RegisterActivity();
            // Removal is forwarded in the same way as AddCodes.
            Session.RemoveCodes(codes);
        }

        //---------------------------------------------------------------
        // Cleanup
        //---------------------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            // Close returns at once if the channel is not running; otherwise it starts a
            // disconnection that a later progress pass completes.
            Trace("Disposing of channel.");
            Close();
            Trace("Channel disposed.");
            base.Dispose(disposing);
        }

        internal string TraceIdentifier
        {
            // Holds the session number as text once ConfigureSession has read it.
            get { return _traceIdentifier; }
        }

        private static void ServerCallTrace(ProxyObject resource, string format, params object[] args)
        {
            // Delegates to the toolkit's static trace, which receives the resource and the
            // formatted call.
            Toolkit.ServerCallTrace(resource, format, args);
        }

        /// <summary>
        /// Hands the operation's own KnownTypes (filled from the contract's ServiceKnownType
        /// attributes) to its serializer, which Mono does not do for synchronous operations.
        /// </summary>
        private sealed class KnownTypesSerializerBehavior : DataContractSerializerOperationBehavior
        {
            /// <summary>
            /// The operation whose known types are added to every serializer it creates.
            /// </summary>
            private readonly OperationDescription _operation;

            public KnownTypesSerializerBehavior(OperationDescription operation)
                : base(operation)
            {
                _operation = operation;
            }

            public override System.Runtime.Serialization.XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
            {
                // The operation's own known types come first, then any the caller passes; a null
                // list leaves only the operation's types.
                List<Type> allKnownTypes = new List<Type>(_operation.KnownTypes);
                if (knownTypes != null)
                    allKnownTypes.AddRange(knownTypes);
                return new System.Runtime.Serialization.DataContractSerializer(type, name, ns, allKnownTypes);
            }
        }
    }
}
