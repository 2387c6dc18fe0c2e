using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Reflection;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Configuration;
using Minotra.CCT;
using Minotra.CCT.WCF;
using Minotra.CCT.ProxyLayer;

namespace Minotra.CCT
{
    /// <summary>
    ///  Main entry point to the Communication Control Toolkit from the client application.
    ///  Maintains the Communications Control Toolkit Services Profile, keeps track of connection to the Toolkit Server and Global Catalog Server,
    ///  and creates new instances of the objects that are part of the Call Control domain and that serves as proxies 
    ///  to the Toolkit Server object representing the real Address, Terminal, and Contact objects from the TSAPI View
    /// </summary>
    /// <include file='Toolkit.Examples' path='examples/Toolkit/InitializeAndConnect/*' />
    public class Toolkit
    {
        /// <summary>
        /// This name identifies toolkit-level entries in trace and log output, as opposed to
        /// entries from proxy objects.
        /// </summary>
        private const string ToolkitObjectName = "Toolkit";
        private const string ToolkitSourceName = "TOOLKIT";

        // Settings from toolkit application
        private string _server = "localhost";
        private int _port = 29373;
        private string _altServer;
        private string _geoServer;
        private bool _autoReconnect;
        private CCTCredentials _credentials = new CCTCredentials();
        private string _workstation;

        // Global setting default false but can be overridden by value in config file
        private static bool g_useReliableSession;

        // Connection failure info per link
        private Dictionary<LinkDesignator, ConnectionFailureInfo> _connFailureInfo = new Dictionary<LinkDesignator, ConnectionFailureInfo>();
        private bool _manualAcquisition;

        // Connection management
        private SessionProxy _clientSession;
        private DisconnectCause _disconnectCause;
        /// <summary>
        /// Declared as an int rather than a bool so it can be used with Interlocked.Exchange. A
        /// value of 1 means a SessionDisconnected event may still be raised for the current
        /// session.
        /// </summary>
        private int _disconnectEnabled;

        // Event handling
        /// <summary>
        /// Event invoked when client session is established.
        /// </summary>
        public event SessionConnectedEventHandler SessionConnected;
        /// <summary>
        ///  Event invoked when client session is closed.
        /// </summary>
        public event SessionDisconnectedEventHandler SessionDisconnected;
        /// <summary>
        /// Event invoked when a Link State changes.
        /// </summary>
        public event LinkStateEventHandler LinkStateChanged;

        /// <summary>
        /// These are static, so every Toolkit instance in the process shares one queue and one
        /// delivery thread. Events from all instances are delivered in the order they were queued.
        /// </summary>
        static AutoResetEvent g_eventSignal = new AutoResetEvent(false);
        static Queue<EventArgs> g_eventQueue = new Queue<EventArgs>();
        static Thread g_eventThread;

        // Manage trace switch
        static SourceSwitch _TraceSwitch = new SourceSwitch("ToolkitTrace", "Off");
        /// <summary>
        /// The source starts at Off. Configuration for the "TOOLKIT" source can raise its level.
        /// </summary>
        static TraceSource _TraceSource = new TraceSource(ToolkitSourceName, SourceLevels.Off);
        static BooleanSwitch _LifecycleSwitch = new BooleanSwitch("ToolkitLifecycle", "Allows CCT Toolkit object lifecycle statements to be traced.");

        static string g_appName = "<unknown app>";
        static string g_versionInfo;

        // Internal switch states
        private bool _cachingDisabled;
        private bool _allowStandbyConnection;
        private bool _isContactControlService;

        // Profile Service
        private ClientProfile _profile;

        /// <summary>
        ///  Initializes the Toolkit class extracting the diagnistic settings.
        /// </summary>
        static Toolkit()
        {
            // The delivery thread is started before configuration is read, so it exists even if
            // later static setup fails.
            g_eventSignal.Reset();
            g_eventThread = new Thread(new ThreadStart(EventSenderThread));
            g_eventThread.Name = "ToolkitEvent";
            // A background thread, so the endless wait loop does not keep the process alive after
            // the application's foreground threads end.
            g_eventThread.IsBackground = true;
            g_eventThread.Start();

            // A TraceSource reads its configured switch and listeners only when first touched;
            // touching the listeners here puts a configured CCTTraceListener in use from the start.
            TraceListenerCollection configuredListeners = _TraceSource.Listeners;

            // A missing or malformed config section is ignored. g_useReliableSession then keeps
            // its default of false.
            try
            {
                GetConfigurationSettings();
            }
            catch (ConfigurationException)
            {
                // It's not a problem if we cannot load a config file
            }

            // Check for build version attribute
            Assembly asy = typeof(Toolkit).Assembly;
            // The result reads "AssemblyVersion <version>", followed by ", FileVersion <version>"
            // when the attribute is present.
            StringBuilder verInfo = new StringBuilder(String.Format("AssemblyVersion {0}", asy.GetName().Version));
            AssemblyFileVersionAttribute[] fileAttributes = (AssemblyFileVersionAttribute[])asy.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
            if (fileAttributes != null && fileAttributes.Length > 0)
            {
                verInfo.AppendFormat(", FileVersion {0}", fileAttributes[0].Version);
            }
            g_versionInfo = verInfo.ToString();

            //
            // Get application name - the first command line argument will be 
            // the EXE filename, and we strip off the drive and path info, if
            // present (since this info is unlikely to be useful).
            //
            // Note that it's possible that this could fail. For example, if the
            // code that is executed here isn't paert of an executable file (but a
            // DLL, COM object, etc.) we can't expect to find the .EXE filename. It
            // we don't, we can manage...
            //
            try
            {
                string[] argv = System.Environment.GetCommandLineArgs();
                // If there are no command-line arguments or the path is invalid, the exception is
                // swallowed and g_appName keeps "<unknown app>".
                g_appName = Path.GetFileName(argv[0]);
            }
            catch { }
        }

        /// <summary>
        /// Default constructor for the CCT Toolkit.
        /// </summary>
        public Toolkit()
        {
            // Every instance logs the process name and the assembly version at Information level
            // when it is constructed.
            ToolkitLogInfo("--- Toolkit started by {0}: Minotra.CCT {1} ---", g_appName, g_versionInfo);
        }

        /// <summary>
        /// Sets/Gets the IP address or fully qualified hostname of the Contact Center Server.  
        /// The server machine must be running the CCT Service.  
        /// For in-process clients, this property can be set to "localhost".
        /// </summary>
        /// <exception cref="ArgumentException">If set to null or an empty string.</exception>
        public string Server
        {
            get { return _server; }
            set
            {
                string v = null;
                if (value != null)
                {
                    v = value.Trim();
                    if (v.Length == 0)
                        throw new ArgumentException("The \"Server\" property cannot be set to an empty string.");
                }
                else
                    throw new ArgumentNullException("value");
                _server = v;

                // The failure cached for the primary link described the old server, so it is
                // dropped. Unlike the alternate servers, this setter does not require the
                // Disconnected state.
                lock (_connFailureInfo)
                    _connFailureInfo.Remove(LinkDesignator.Primary);
            }
        }

        /// <summary>
        /// Sets/Gets the IP address or fully qualified hostname of a campus-alternate Contact Center Server.
        /// The server machine must be running the CCT Service.  
        /// For in-process clients, this property can be set to "localhost".
        /// Set to null to turn off campus resiliency.
        /// </summary>
        /// <remarks>
        /// This property can only be set when the Toolkit is in the <see cref="State">Disconnected</see> state.
        /// </remarks>
        /// <exception cref="ArgumentException">If set to an empty string.</exception>
        /// <exception cref="InvalidOperationException">If the Toolkit is already in the <see cref="State">Connected</see> state.</exception>
        public string CampusAlternateServer
        {
            get { return _altServer; }
            set
            {
                string v = null;
                if (value != null)
                {
                    v = value.Trim();
                    if (v.Length == 0)
                        throw new ArgumentException("The \"CampusAlternateServer\" property cannot be set to an empty string.");
                }
                // Validation runs before the state check, so an empty string throws
                // ArgumentException even while connected. Null is allowed and turns the alternate
                // link off.
                if (State != ToolkitState.Disconnected)
                    throw new InvalidOperationException("The \"CampusAlternateServer\" property can only be set when the Toolkit object is in the Disconnected state.");
                _altServer = v;

                lock (_connFailureInfo)
                    _connFailureInfo.Remove(LinkDesignator.CampusAlternate);
            }
        }

        /// <summary>
        /// Sets/Gets the IP address or fully qualified hostname of a geographic-alternate Contact Center Server.
        /// The server machine must be running the CCT Service.  
        /// For in-process clients, this property can be set to "localhost".
        /// Set to null to turn off geographic resiliency.
        /// </summary>
        /// <remarks>
        /// This property can only be set when the Toolkit is in the <see cref="State">Disconnected</see> state.
        /// </remarks>
        /// <exception cref="ArgumentException">If set to an empty string.</exception>
        /// <exception cref="InvalidOperationException">If the Toolkit is already in the <see cref="State">Connected</see> state.</exception>
        public string GeographicAlternateServer
        {
            get { return _geoServer; }
            set
            {
                string v = null;
                if (value != null)
                {
                    v = value.Trim();
                    if (v.Length == 0)
                        throw new ArgumentException("The \"GeographicAlternateServer\" property cannot be set to an empty string.");
                }
                // As with the campus alternate, null is accepted and empty or whitespace-only text
                // is rejected before the state check.
                if (State != ToolkitState.Disconnected)
                    throw new InvalidOperationException("The \"GeographicAlternateServer\" property can only be set when the Toolkit object is in the Disconnected state.");
                _geoServer = v;

                lock (_connFailureInfo)
                    _connFailureInfo.Remove(LinkDesignator.GeographicAlternate);
            }
        }

        /// <summary>
        /// Sets/Gets the state of the automatic reconnect feature.  
        /// When enabled, the Toolkit will attempt to reestablish 
        /// the connection to the server when the connection is broken.
        /// </summary>
        /// <remarks>
        /// This property can only be set when the Toolkit is in the <see cref="State">Disconnected</see> state.
        /// </remarks>
        /// <exception cref="InvalidOperationException">If the Toolkit is already in the <see cref="State">Connected</see> state.</exception>
        public bool AutoReconnect
        {
            get { return _autoReconnect; }
            set
            {
                if (State != ToolkitState.Disconnected)
                    throw new InvalidOperationException("The \"AutoReconnect\" property can only be set when the Toolkit object is in the Disconnected state.");
                _autoReconnect = value;
            }
        }

        /// <summary>
        /// Determines whether or not the toolkit proxy objects are to cache state information.
        /// Caching is disabled only when the toolkit is connected to the Contact Center Proxy Server.
        /// </summary>
        internal bool IsCachingDisabled
        {
            get { return _cachingDisabled; }
            set { _cachingDisabled = value; }
        }

        /// <summary>
        /// Determines whether or not the toolkit should attempt a connection to
        /// inactive server connections.
        /// Occurs only when attempting to campus resiliency set.
        /// </summary>
        internal bool AllowStandbyConnection
        {
            get { return _allowStandbyConnection; }
            set { _allowStandbyConnection = value; }
        }

        /// <summary>
        /// Determines whether or not the toolkit is a Contact Control Service.
        /// </summary>
        internal bool IsContactControlService
        {
            get { return _isContactControlService; }
            set { _isContactControlService = value; }
        }

        /// <summary>
        /// Sets/Gets the Profile Service object holds configuration related to the current
        /// user profile for Communication Control Toolkit feautures.
        /// </summary>
        /// <remarks>
        /// This property can only be set when the Toolkit is in the <see cref="State">Disconnected</see> state.
        /// </remarks>
        /// <exception cref="InvalidOperationException">If the Toolkit is already in the <see cref="State">Connected</see> state.</exception>
        public ClientProfile Profile
        {
            get { return _profile; }
            set
            {
                if (State != ToolkitState.Disconnected)
                    throw new InvalidOperationException("The \"Profile\" property can only be set when the Toolkit object is in the Disconnected state.");
                _profile = value;
            }
        }

        /// <summary>
        /// Gets the Link State of the specified link designator as maintained by 
        /// the Toolkit client proxy object.
        /// </summary>
        public LinkState GetLinkState(LinkDesignator id)
        {
            switch (id)
            {
                case LinkDesignator.CampusAlternate:
                    // An alternate link with no server set is reported as Unconfigured without
                    // consulting the session.
                    if (CampusAlternateServer == null)
                        return new LinkState(LinkStateCode.Unconfigured);
                    break;
                case LinkDesignator.GeographicAlternate:
                    if (GeographicAlternateServer == null)
                        return new LinkState(LinkStateCode.Unconfigured);
                    break;
            }

            try
            {
                if (_clientSession != null)
                    return _clientSession.GetLinkState(id);
            }
            catch (NullReferenceException) { }

            return new LinkState(LinkStateCode.Unknown);
        }

        /// <summary>
        /// Get the link connection failure information associated with the specified link
        /// as last reported by the server.
        /// </summary>
        /// <returns>Information describing the last connection failure, else null.</returns>
        public ConnectionFailureInfo GetLinkConnectionFailure(LinkDesignator id)
        {
            ConnectionFailureInfo info;
            lock (_connFailureInfo)
                _connFailureInfo.TryGetValue(id, out info);
            return info;
        }

        /// <summary>
        /// Sets/Gets the TCP port number that the CCT Service is configured to use for listening for connections. The default is 29373.
        /// </summary>
        public int Port
        {
            get { return _port; }
            set
            {
                // The accepted range is 0 through 65535 inclusive, so 0 passes this check.
                if ((value < 0) || (value > 65535))
                {
                    string msg = String.Format("The specified port number is outside the legal range for TCP port numbers ({0}..{1}).", 0, 65535);
                    throw new ArgumentOutOfRangeException("value", value, msg);
                }
                _port = value;
            }
        }

        /// <summary>
        /// Sets/Gets the workstation name.
        /// </summary>
        public string Workstation
        {
            get { return _workstation; }
            set { _workstation = value; }
        }

        /// <summary>
        /// Sets/Gets the value that indicates whether the toolkit is in automatic or manual connection
        /// acquisition mode.  Defaults to false (automatic).
        /// </summary>
        /// <remarks>
        /// Must be set before calling CreateSession.
        /// </remarks>
        public bool ManualAcquisition
        {
            get
            {
                return _manualAcquisition;
            }
            set
            {
                // The acquisition mode is fixed for the lifetime of a session. Changing it is only
                // allowed while disconnected.
                if (State != ToolkitState.Disconnected)
                    throw new InvalidOperationException("The \"ManualAcquisition\" property can only be set when the Toolkit object is in the Disconnected state.");

                _manualAcquisition = value;
            }
        }

        /// <summary>
        /// Sets/Gets the object holding information necessary to authenticate against the Communication Control Service.
        /// The default value contains empty user name and password, indicating no authentication attempt by service.
        /// </summary>
        public CCTCredentials Credentials
        {
            get { return _credentials; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                _credentials = value;
                lock (_connFailureInfo)
                    _connFailureInfo.Clear();   // Clear cached failure info to allow creds to be attached to any failure events
            }
        }

        /// <summary>
        /// Global setting to determine if the reliable session is enabled.
        /// </summary>
        internal bool UseReliableSession
        {
            // This reads the static value, so every Toolkit instance in the process shares one
            // setting.
            get { return g_useReliableSession; }
        }

        /// <summary>
        /// Returns a reference to the Session object.
        /// </summary>
        /// <returns>a valid ISession object if the Toolkit object is in the <see cref="State">Connected</see> state,
        /// null otherwise.</returns>
        public ISession Session
        {
            get
            {
                // A session that exists but is not yet connected, or is reconnecting, is hidden as
                // null.
                if (IsConnected)
                    return _clientSession;
                else
                    return null;
            }
        }

        /// <summary>
        /// Retrieves the current connection state of the Communications Control Toolkit.
        /// </summary>
        public ToolkitState State
        {
            get
            {
                ToolkitState state = ToolkitState.Disconnected;

                try
                {
                    // With no session, the state is always Disconnected. The same check-then-use
                    // race as in GetLinkState is absorbed by the catch.
                    if (_clientSession != null)
                        state = _clientSession.State;
                }
                catch (NullReferenceException) { }

                ToolkitTrace("State.get - Result: {0}", state);
                return state;
            }
        }

        /// <summary>
        /// Determines if the connection to the Communications Control Toolkit service is alive.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // These four states count as connected. Connecting, Reconnecting and any other
                // state count as not connected.
                switch (State)
                {
                    case ToolkitState.Connected:
                    case ToolkitState.ConnectedNoActive:
                    case ToolkitState.ConnectedNoStandby:
                    case ToolkitState.ConnectedGeographic:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Gets the server that is currently acting as the toolkit's active server link.
        /// </summary>
        /// <remarks>
        /// Most useful for determining which server is currently being used when campus resiliency is configured, and
        /// therefore more than one server is potentially valid. If there is no active server, null is returned.
        /// </remarks>
        /// <returns>The currently active server address, else null.</returns>
        public string ActiveServer
        {
            get
            {
                try
                {
                    if (_clientSession != null)
                        return _clientSession.ActiveServer;
                }
                catch { } // eat it and return null
                return null;
            }
        }

        /// <summary>
        /// Sets up the Toolkit for communication with Communication Control Toolkit Service.
        /// Once connection has been established, the Toolkit is said to transition to the Connected state.
        /// </summary>
        /// <exception cref="InvalidOperationException">If attempting to create a new session when already been in Connected state.</exception>
        /// <exception cref="EndpointNotFoundException">If the Toolkit could not connect to the Server.</exception>
        public ISession Connect()
        {
            ClientCallTrace("Connect()");

            // Holding the lock across the state check and the creation of the new session stops
            // two concurrent Connect calls from both seeing Disconnected and both building a
            // session. The blocking Connect on the session runs outside the lock.
            lock (this)
            {
                switch (State)
                {
                    case ToolkitState.Connected:
                    case ToolkitState.ConnectedNoActive:
                    case ToolkitState.ConnectedNoStandby:
                    case ToolkitState.ConnectedGeographic:
                        throw new InvalidOperationException("A connection to the Communication Control Toolkit server has already been established.");
                    case ToolkitState.Connecting:
                        throw new InvalidOperationException("A connection to the Communication Control Toolkit server has already been initiated.");
                    case ToolkitState.Reconnecting:
                        throw new InvalidOperationException("The Communication Control Toolkit is attempting to automatically reconnect to the server.");
                }
                // The disconnected event is disabled while connecting. A failed attempt then runs
                // ToolkitCleanup without raising SessionDisconnected for a session that never
                // reached the application.
                Interlocked.Exchange(ref _disconnectEnabled, 0);
                // This is the default cause for any disconnect that does not go through Disconnect
                // or ForceDisconnect, such as a dropped link. Those two methods overwrite it
                // before disconnecting.
                _disconnectCause = DisconnectCause.ConnectionDropped;

                // The field is replaced before the connect attempt, so State and IsConnected
                // report the new session's state (for example Connecting) while Connect is still
                // running.
                _clientSession = new SessionProxy(this);
            }

            // Clear cached connection failure info prior to connecting to allow new failure events to report properly on each connect
            lock (_connFailureInfo)
                _connFailureInfo.Clear();

            bool ret = false;
            try
            {
                _clientSession.Connect();
                // The disconnected event is re-armed only after the session connected
                // successfully, so one disconnected event can follow each successful connect.
                Interlocked.Exchange(ref _disconnectEnabled, 1);
                ret = true;
            }
            catch (Exception e)
            {
                LogException(ToolkitObjectName, "Failed to connect to server(s).", e);
                throw;
            }
            finally
            {
                // Cleanup runs in finally rather than in catch so that it also runs when the
                // session throws something the catch rethrows. After a failure the field is null
                // and State is Disconnected again, so Connect can be retried.
                if (ret == false)
                    ToolkitCleanup();
            }
            // Session returns null if the connection already dropped between the connect and this
            // read.
            return this.Session;
        }

        internal void SendConnectToApplication(SessionProxy session)
        {
            // The flag is armed here as well as in Connect, so a session that the server connects
            // on its own, for example after a reconnect, can later report a disconnect.
            Interlocked.Exchange(ref _disconnectEnabled, 1);
            // The event is queued to the static sender thread instead of being raised here, so the
            // caller does not block on application handlers.
            QueueEvent(new SessionConnectedEventArgs(this, session, State));
        }

        internal void SendDisconnectToApplication(SessionProxy session)
        {
            // Disconnect Event is a "one-shot" per connection..
            if (Interlocked.Exchange(ref _disconnectEnabled, 0) == 1)
            {
                QueueEvent(new SessionDisconnectedEventArgs(this, session, _disconnectCause, State));
            }
        }

        internal void InternalDisconnect()
        {
            // This path is shared by Disconnect, ForceDisconnect and internal drop handling. Each
            // sets the cause beforehand.
            ToolkitTrace("InternalDisconnect");

            // The session is captured before ToolkitCleanup sets the field to null, so the
            // disconnected event still carries the session that was closed.
            SessionProxy session = _clientSession;
            // Cleanup happens before the event is queued. By the time a handler runs, State
            // already reads Disconnected.
            ToolkitCleanup();
            SendDisconnectToApplication(session);

            ToolkitTrace("InternalDisconnect - Complete");
        }

        /// <summary>
        ///  Closes the connection to the Communication Control Toolkit service.
        /// </summary>
        /// <exception cref="InvalidOperationException">If attempting to disconnect but no Communications Control Toolkit connection is established.</exception>
        public void Disconnect()
        {
            ClientCallTrace("Disconnect()");

            if (_clientSession == null)
                throw new InvalidOperationException("A connection to the Communication Control Toolkit server is not currently established.");

            SessionProxy session = _clientSession;
            // The cause must be set before InternalDisconnect, because the event arguments read
            // _disconnectCause when the event is queued.
            _disconnectCause = DisconnectCause.ApplicationInitiated;
            // The flag is armed explicitly so that an application-initiated disconnect is reported
            // even if the flag had already been cleared.
            Interlocked.Exchange(ref _disconnectEnabled, 1);

            InternalDisconnect();

            // This only sends if the flag is still 1, meaning the send inside InternalDisconnect
            // did not consume it. SendDisconnectToApplication itself clears the flag again, so at
            // most one further event can result.
            if (_disconnectEnabled == 1)
            {
                SendDisconnectToApplication(session);
            }

            ClientCallTrace("Disconnect() - Complete");
        }

        /// <summary>
        /// Forcefully closes a CCT connection to the CCT service.
        /// </summary>
        internal void ForceDisconnect()
        {
            // The cause and flag are set before InternalDisconnect for the same reason as in
            // Disconnect: the queued event reads them at that point.
            _disconnectCause = DisconnectCause.ForceDisconnect;
            Interlocked.Exchange(ref _disconnectEnabled, 1);
            InternalDisconnect();
        }

        /// <summary>
        /// (Internal to the toolkit; for client use only)
        /// Get/Set the application name that appears in some of the trace records.
        /// </summary>
        internal string ApplicationName
        {
            get { return g_appName; }
            set { g_appName = value; }
        }

        // Must be called on first failure of server connection to prevent future Toolkit events from being sent to application
        private void ToolkitCleanup()
        {
            ToolkitTrace("ToolkitCleanup");

            if (_clientSession != null)
            {
                try
                {
                    _clientSession.Dispose();
                }
                catch (Exception e)
                {
                    LogException(ToolkitObjectName, "Disposing of session proxy object.", e);
                }
                finally
                {
                    // The field is cleared in finally so that the toolkit returns to Disconnected
                    // even when Dispose throws.
                    _clientSession = null;
                }
            }
            ToolkitTrace("ToolkitCleanup - Complete");
        }

        /// <summary>
        /// Delivers link state changes to application.
        /// </summary>
        /// <param name="args">arg object containing a link state report</param>
        internal void SendLinkStateNotification(LinkStateEventArgs args)
        {
            // Cache connection failure info locally to allow recall of last failure
            lock (_connFailureInfo)
            {
                // Only the two connected codes clear a link's cached failure. Any other code
                // replaces the cached failure only when the report carries one, so a bare state
                // change keeps the last known failure.
                switch (args.State.Code)
                {
                    // Any successful connection state removes the stored failure info
                    case LinkStateCode.ConnectedStandby:
                    case LinkStateCode.ConnectedActive:
                        _connFailureInfo.Remove(args.LinkID);
                        break;
                    // Store failure info based on link reporting it
                    default:
                        if (args.FailureInfo != null)
                            _connFailureInfo[args.LinkID] = args.FailureInfo;
                        break;
                }
            }

            // Unlike the session events, LinkStateChanged is raised synchronously on the thread
            // that delivered the report. Exceptions from handlers propagate to that caller.
            if (LinkStateChanged != null)
            {
                ClientEventTrace(args.ToString());
                LinkStateChanged(this, args);
            }
        }

        /// <summary>
        ///  Delivers event to send thread.
        /// </summary>
        /// <param name="args">arg object to be queued.</param>
        private static void QueueEvent(EventArgs args)
        {
            lock (g_eventQueue)
            {
                g_eventQueue.Enqueue(args);
                // The signal is set while the queue lock is held. A wakeup that arrives while the
                // sender is already draining is not lost, because the AutoResetEvent stays set
                // until the next WaitOne.
                g_eventSignal.Set();
            }
        }

        /// <summary>
        ///  Dequeued next event for sending.
        /// </summary>
        private static EventArgs GetNextEvent()
        {
            lock (g_eventQueue)
            {
                if (g_eventQueue.Count > 0)
                    return g_eventQueue.Dequeue();
                else
                    return null;
            }
        }

        /// <summary>
        ///  Sends events queued to application.
        /// </summary>
        private static void EventSenderThread()
        {
            ToolkitTrace("Toolkit event delivery thread started.");
            EventArgs args = null;

            while (true)
            {
                args = null;
                g_eventSignal.WaitOne();
                // Several Set calls can collapse into one signal, so each wakeup drains the whole
                // queue rather than taking one item.
                while ((args = GetNextEvent()) != null)
                {
                    // Process any queued arg types accordingly

                    SessionConnectedEventArgs connectedArgs = args as SessionConnectedEventArgs;
                    if (connectedArgs != null)
                    {
                        // The handler is looked up on the toolkit that queued the event, which
                        // keeps instances apart even though the queue is shared.
                        if (connectedArgs.SessionToolkit.SessionConnected != null)
                        {
                            try
                            {
                                ClientEventTrace(connectedArgs.ToString());
                                // A handler exception is logged and swallowed so the delivery
                                // thread keeps running for later events.
                                connectedArgs.SessionToolkit.SessionConnected(connectedArgs);
                                ToolkitTrace("Application finished connect handling.");
                            }
                            catch (Exception e)
                            {
                                LogException(ToolkitObjectName, "Sending connect event to application.", e);
                            }
                        }
                        connectedArgs = null;
                    }

                    SessionDisconnectedEventArgs disconnGot = args as SessionDisconnectedEventArgs;
                    if (disconnGot != null)
                    {
                        if (disconnGot.SessionToolkit.SessionDisconnected != null)
                        {
                            try
                            {
                                ClientEventTrace(disconnGot.ToString());
                                disconnGot.SessionToolkit.SessionDisconnected(disconnGot);
                                ToolkitTrace("Application finished disconnect handling.");
                            }
                            catch (ObjectDisposedException e)
                            {
                                LogWarning(ToolkitObjectName, "Did not deliver disconnect event to application - ObjectDisposed: {0}", e.ObjectName);
                            }
                            catch (Exception e)
                            {
                                LogException(ToolkitObjectName, "Sending disconnect event to application.", e);
                            }
                        }
                        disconnGot = null;
                    }
                }
            }
        }
        /// <summary>
        ///  Wraps an event handler delegate for ContactScopeEvents (placing codes in the
        ///  ContactScopeType items) so that no synchronization work is necessary by the
        ///  client. 
        /// </summary>
        public ContactScopeEventHandler CreateEventHandler(ContactScopeEventHandler clientEventHandler)
        {
            // A null form means the proxy has no GUI control to marshal onto. The synchronisation
            // this gives is decided inside EventHandlerProxy.
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, null);
            return new ContactScopeEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for ConnectionStateEvents.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public ConnectionStateEventHandler CreateEventHandler(ConnectionStateEventHandler clientEventHandler)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, null);
            return new ConnectionStateEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for TermConnStateEvents.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public TermConnStateEventHandler CreateEventHandler(TermConnStateEventHandler clientEventHandler)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, null);
            return new TermConnStateEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for AddressPropertyEvent.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public AddressPropertyEventHandler CreateEventHandler(AddressPropertyEventHandler clientEventHandler)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, null);
            return new AddressPropertyEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for TerminalPropertyEvent.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public TerminalPropertyEventHandler CreateEventHandler(TerminalPropertyEventHandler clientEventHandler)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, null);
            return new TerminalPropertyEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for UserPropertyEvent.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public UserPropertyEventHandler CreateEventHandler(UserPropertyEventHandler clientEventHandler)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, null);
            return new UserPropertyEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for ContactPropertyEvent.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public ContactPropertyEventHandler CreateEventHandler(ContactPropertyEventHandler clientEventHandler)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, null);
            return new ContactPropertyEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for ConnectionPropertyEvent.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public ConnectionPropertyEventHandler CreateEventHandler(ConnectionPropertyEventHandler clientEventHandler)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, null);
            return new ConnectionPropertyEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for TermConnPropertyEvent.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public TermConnPropertyEventHandler CreateEventHandler(TermConnPropertyEventHandler clientEventHandler)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, null);
            return new TermConnPropertyEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for AddressStateEvents.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public AddressStateEventHandler CreateEventHandler(AddressStateEventHandler clientEventHandler)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, null);
            return new AddressStateEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for UserStateEvents.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public UserStateEventHandler CreateEventHandler(UserStateEventHandler clientEventHandler)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, null);
            return new UserStateEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for TerminalStateEvents.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public TerminalStateEventHandler CreateEventHandler(TerminalStateEventHandler clientEventHandler)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, null);
            return new TerminalStateEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for ForcedAnswerEvents.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public ForcedAnswerEventHandler CreateEventHandler(ForcedAnswerEventHandler clientEventHandler)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, null);
            return new ForcedAnswerEventHandler(thunks.HandleServerEvent);
        }
        /// <summary>
        ///  Wraps an event handler delegate for ContactScopeEvents (placing codes in the
        ///  ContactScopeType items) so that no synchronization work is necessary by the
        ///  client. 
        /// </summary>
        /// <remarks>
        ///  The call back must be invoed on the same thread as the Form instance.
        ///  This is the responsibility of the client.
        /// </remarks>
        public ContactScopeEventHandler CreateGUIEventHandler(ContactScopeEventHandler clientEventHandler, Form guiForm)
        {
            // The form is handed to the proxy so delivery can be directed to the form's thread.
            // The remark above puts the thread requirement on the caller.
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, guiForm);
            return new ContactScopeEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for ConnectionStateEvents.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public ConnectionStateEventHandler CreateGUIEventHandler(ConnectionStateEventHandler clientEventHandler, Form guiForm)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, guiForm);
            return new ConnectionStateEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for TermConnStateEvents.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public TermConnStateEventHandler CreateGUIEventHandler(TermConnStateEventHandler clientEventHandler, Form guiForm)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, guiForm);
            return new TermConnStateEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for AddressPropertyEvent.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public AddressPropertyEventHandler CreateGUIEventHandler(AddressPropertyEventHandler clientEventHandler, Form guiForm)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, guiForm);
            return new AddressPropertyEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for TerminalPropertyEvent.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public TerminalPropertyEventHandler CreateGUIEventHandler(TerminalPropertyEventHandler clientEventHandler, Form guiForm)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, guiForm);
            return new TerminalPropertyEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for UserPropertyEvent.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public UserPropertyEventHandler CreateGUIEventHandler(UserPropertyEventHandler clientEventHandler, Form guiForm)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, guiForm);
            return new UserPropertyEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for ContactPropertyEvent.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public ContactPropertyEventHandler CreateGUIEventHandler(ContactPropertyEventHandler clientEventHandler, Form guiForm)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, guiForm);
            return new ContactPropertyEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for ConnectionPropertyEvent.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public ConnectionPropertyEventHandler CreateGUIEventHandler(ConnectionPropertyEventHandler clientEventHandler, Form guiForm)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, guiForm);
            return new ConnectionPropertyEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for TermConnPropertyEvent.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public TermConnPropertyEventHandler CreateGUIEventHandler(TermConnPropertyEventHandler clientEventHandler, Form guiForm)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, guiForm);
            return new TermConnPropertyEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for AddressStateEvents.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public AddressStateEventHandler CreateGUIEventHandler(AddressStateEventHandler clientEventHandler, Form guiForm)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, guiForm);
            return new AddressStateEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for UserStateEvents.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public UserStateEventHandler CreateGUIEventHandler(UserStateEventHandler clientEventHandler, Form guiForm)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, guiForm);
            return new UserStateEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for TerminalStateEvents.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public TerminalStateEventHandler CreateGUIEventHandler(TerminalStateEventHandler clientEventHandler, Form guiForm)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, guiForm);
            return new TerminalStateEventHandler(thunks.HandleServerEvent);
        }

        /// <summary>
        ///  Wraps an event handler delegate for ForcedAnswerEvents.  Causes events to
        ///  be delivered in the client's thread, which makes GUI design simpler.
        /// </summary>
        public ForcedAnswerEventHandler CreateGUIEventHandler(ForcedAnswerEventHandler clientEventHandler, Form guiForm)
        {
            EventHandlerProxy thunks = new EventHandlerProxy(clientEventHandler, guiForm);
            return new ForcedAnswerEventHandler(thunks.HandleServerEvent);
        }

        private static void GetConfigurationSettings()
        {
            // The section is read as a plain key/value dictionary. Keys and values are cast to
            // string, and unknown keys are ignored.
            System.Collections.IDictionary transportSettings = (System.Collections.IDictionary)ConfigurationManager.GetSection("CommunicationControlToolkit");
            if (transportSettings != null)
            {
                foreach (System.Collections.DictionaryEntry item in transportSettings)
                {
                    string key = (string)item.Key;
                    string val = (string)item.Value;

                    switch (key)
                    {
                        case "UseReliableSession":
                            try
                            {
                                // bool.Parse accepts "true" or "false" in any letter case, with
                                // surrounding whitespace. An invalid value keeps the previous
                                // setting, which defaults to false.
                                g_useReliableSession = bool.Parse(val);
                            }
                            catch (FormatException e)
                            {
                                ToolkitLogWarning("UseReliableSession value \"{0}\" is invalid: {1}", val, e.Message);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Test whether or not output should be emitted at the specified severity
        /// </summary>
        /// <param name="severity">TRACE/LOG severity to test</param>
        /// <returns></returns>
        private static bool ShouldTrace(TraceEventType severity)
        {
            // Determine whether to use .NET or legacy trace method
            if (CCTTraceListener.InUse)
                return _TraceSource.Switch.ShouldTrace(severity);
            else
                return _TraceSwitch.ShouldTrace(severity);
        }

        /// <summary>
        /// Write a categorized CCT Toolkit message to trace/log
        /// </summary>
        private static void CategorizedLog(string objname, TraceEventType severity, CCTTraceCategory category, string format, params object[] args)
        {
            if (!ShouldTrace(severity))
                return;

            // The TraceSource path lets the listener add the timestamp and source. The legacy path
            // formats them into the line itself with DateTime.Now.
            if (CCTTraceListener.InUse)
                _TraceSource.TraceData(severity, 0, 
                    CCTTraceListener.FormatSourceBasedMessage(null, category, objname, format, args));
            else
                System.Diagnostics.Trace.WriteLine(
                    CCTTraceListener.FormatTraceBasedMessage(DateTime.Now, ToolkitSourceName, 0, severity, 
                   null, category, objname, format, args));
        }

        /// <summary>
        /// Log a CCT Toolkit information message
        /// </summary>
        internal static void LogInfo(string objname, string format, params object[] args)
        {
            CategorizedLog(objname, TraceEventType.Information, CCTTraceCategory.Info, format, args);
        }

        /// <summary>
        /// Log a CCT Toolkit warning message
        /// </summary>
        internal static void LogWarning(string objname, string format, params object[] args)
        {
            CategorizedLog(objname, TraceEventType.Warning, CCTTraceCategory.Warn, format, args);
        }

        /// <summary>
        /// Log a CCT Toolkit error message
        /// </summary>
        internal static void LogError(string objname, string format, params object[] args)
        {
            CategorizedLog(objname, TraceEventType.Error, CCTTraceCategory.Error, format, args);
        }

        /// <summary>
        /// Log a CCT Toolkit error that was caused by an exception
        /// </summary>
        internal static void LogException(string objname, string cause, Exception ex)
        {
            // Handle known exception types as a special case with respect to format...
            FaultException fe = ex as FaultException;
            if (fe != null)
            {
                // A missing server method is logged at Error severity. Other faults are logged as
                // warnings, and non-fault exceptions are logged as Critical with the full
                // exception text.
                FaultException<MethodNotFoundFault> mnfe = fe as FaultException<MethodNotFoundFault>;
                if (mnfe != null)
                {
                    CategorizedLog(objname, TraceEventType.Error, CCTTraceCategory.Error, 
                        "MethodDoesNotExist: Method={0}, Message={1}, Reason=\"{2}\"", 
                        mnfe.Detail.Method, mnfe.Detail.Message, mnfe.Reason);
                }
                else
                {
                    CategorizedLog(objname, TraceEventType.Warning, CCTTraceCategory.Error, 
                        "Code={0}, Action={1}, Cause=\"{2}\", Reason=\"{3}\"", fe.Code.Name, fe.Action, cause, fe.Reason);
                }
            }
            else
            {
                CategorizedLog(objname, TraceEventType.Critical, CCTTraceCategory.Except, "Cause=\"{0}\", Exception=\"{1}\"", cause, ex);
            }
        }

        /// <summary>
        /// Write categorized diagnostic trace to .NET Trace (categorized in TraceSource) or the obsolete "home-made" Trace
        /// </summary>
        private static void CategorizedTrace(string objname, CCTTraceCategory category, string format, params object[] args)
        {
            // All trace categories are verbose-level output, so one check gates every Trace,
            // CallTrace and EventTrace variant.
            if (!ShouldTrace(TraceEventType.Verbose))
                return;

            if (CCTTraceListener.InUse)
                _TraceSource.TraceData(TraceEventType.Verbose, 0, 
                    CCTTraceListener.FormatSourceBasedMessage(null, category, objname, format, args));
            else
                System.Diagnostics.Trace.WriteLine(
                    CCTTraceListener.FormatTraceBasedMessage(DateTime.Now, ToolkitSourceName, 0, TraceEventType.Verbose, 
                    null, category, objname, format, args));
        }

        /// <summary>
        /// Write categorized contact correlated diagnostic trace to .NET Trace (categorized in TraceSource) or the "home-made" Trace
        /// </summary>
        private static void CategorizedTrace(ProxyObject proxy, string contactID, CCTTraceCategory category, string format, params object[] args)
        {
            if (!ShouldTrace(TraceEventType.Verbose))
                return;

            if (CCTTraceListener.InUse)
                _TraceSource.TraceData(TraceEventType.Verbose, 0, 
                    CCTTraceListener.FormatSourceBasedMessage(contactID, category, proxy.LogObjectDesc, format, args));
            else
                System.Diagnostics.Trace.WriteLine(
                    CCTTraceListener.FormatTraceBasedMessage(DateTime.Now, ToolkitSourceName, 0, TraceEventType.Verbose, 
                    contactID, category, proxy.LogObjectDesc, format, args));
        }

        /// <summary>
        /// Write categorized contact correlated diagnostic trace to .NET Trace (categorized in TraceSource) or the "home-made" Trace
        /// </summary>
        private static void CategorizedTrace(ProxyObject proxy, CCTTraceCategory category, string format, params object[] args)
        {
            CategorizedTrace(proxy, proxy.ContactID, category, format, args);
        }

        /// <summary>
        /// Write a diagnostic trace
        /// </summary>
        internal static void Trace(string objname, string format, params object[] args)
        {
            CategorizedTrace(objname, CCTTraceCategory.Trace, format, args);
        }

        /// <summary>
        /// Write a diagnostic trace correlated by contact (if any)
        /// </summary>
        internal static void Trace(ProxyObject proxy, string format, params object[] args)
        {
            CategorizedTrace(proxy, CCTTraceCategory.Trace, format, args);
        }

        /// <summary>
        /// Write a diagnostic CALL INVOCATION trace correlated by contact (if any)
        /// </summary>
        internal static void ClientCallTrace(ProxyObject proxy, string format, params object[] args)
        {
            CategorizedTrace(proxy, CCTTraceCategory.CallIn, format, args);
        }

        /// <summary>
        /// Write a diagnostic CALL INVOCATION trace
        /// </summary>
        private static void ClientCallTrace(string format, params object[] args)
        {
            CategorizedTrace(ToolkitObjectName, CCTTraceCategory.CallIn, format, args);
        }

        /// <summary>
        /// Write a diagnostic TWS CALL trace
        /// </summary>
        internal static void ServerCallTrace(string objname, string format, params object[] args)
        {
            CategorizedTrace(objname, CCTTraceCategory.CallOut, format, args);
        }

        /// <summary>
        /// Write a diagnostic TWS CALL trace correlated by contact (if any)
        /// </summary>
        internal static void ServerCallTrace(ProxyObject proxy, string format, params object[] args)
        {
            CategorizedTrace(proxy, CCTTraceCategory.CallOut, format, args);
        }

        /// <summary>
        /// Write a diagnostic "target contact correlated" CLIENT sent (outbound) EVENT trace
        /// </summary>
        internal static void ClientEventTrace(ProxyObject source, ProxyObject target, string format, params object[] args)
        {
            // If the receiving object is a call object, append its contact ID if any, else append the source's contact ID (if any)
            string contactID = target != null ? target.ContactID : source.ContactID;
            CategorizedTrace(source, contactID, CCTTraceCategory.EvntOut, format, args);
        }

        /// <summary>
        /// Write a diagnostic CLIENT sent (outbound) EVENT trace that isn't correlated by contact
        /// </summary>
        private static void ClientEventTrace(string format, params object[] args)
        {
            CategorizedTrace(ToolkitObjectName, CCTTraceCategory.EvntOut, format, args);
        }

        /// <summary>
        /// Write a diagnostic "target contact correlated" SERVER sent (inbound) EVENT trace
        /// </summary>
        internal static void ServerEventTrace(ProxyObject source, ProxyObject target, string format, params object[] args)
        {
            // If the receiving object is a call object, append its contact ID if any, else append the source's contact ID (if any)
            string contactID = target != null ? target.ContactID : source.ContactID;
            CategorizedTrace(source, contactID, CCTTraceCategory.EvntIn, format, args);
        }

        /// <summary>
        /// Write a diagnostic object lifecycle trace correlated by contact (if any)
        /// </summary>
        internal static void LifecycleTrace(ProxyObject proxy, string format, params object[] args)
        {
            // Lifecycle output needs both the ToolkitLifecycle switch and verbose tracing enabled,
            // because CategorizedTrace applies its own check as well.
            if (_LifecycleSwitch.Enabled)
                CategorizedTrace(proxy, CCTTraceCategory.Object, format, args);
        }

        /// <summary>
        /// Trace when creating an object instance.
        /// </summary>
        internal static void CreationTrace(ProxyObject proxy)
        {
            if (_LifecycleSwitch.Enabled)
            {
                // Special case: include permissions string for resource proxies
                if (proxy is ResourceProxy)
                    CategorizedTrace(proxy, CCTTraceCategory.Object, "++< Created {0} [Permissions:{1}] >++", 
                        proxy.InternalID, ((ResourceProxy)proxy).Permissions);
                else
                    CategorizedTrace(proxy, CCTTraceCategory.Object, "++< Created {0} >++", proxy.InternalID);
            }
        }
        internal static void InitialDisposalTrace(ProxyObject proxy)
        {
            if (_LifecycleSwitch.Enabled)
                CategorizedTrace(proxy, CCTTraceCategory.Object, "--< Disposing {0} >--", proxy.InternalID);
        }
        internal static void FinalDisposalTrace(ProxyObject proxy)
        {
            if (_LifecycleSwitch.Enabled)
                CategorizedTrace(proxy, CCTTraceCategory.Object, "--< Deleted {0} >--", proxy.InternalID);
        }

        // Write Toolkit trace
        private static void ToolkitTrace(string format, params object[] args)
        {
            CategorizedTrace(ToolkitObjectName, CCTTraceCategory.Trace, format, args);
        }

        // Write Toolkit category-emitting event log
        private static void ToolkitLogInfo(string format, params object[] args)
        {
            LogInfo(ToolkitObjectName, format, args);
        }
        private static void ToolkitLogWarning(string format, params object[] args)
        {
            LogWarning(ToolkitObjectName, format, args);
        }
    }
}
