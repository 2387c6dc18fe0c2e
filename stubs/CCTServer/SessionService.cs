// Part of the CCT server stand-in (see CCTServer.cs): ICCTSession, one Session per client channel.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Minotra.CCT.WCF;

namespace Minotra.CCT.Stubs
{
    /// <summary>
    /// One logged-in client. Its callbacks are sent in order from its own thread, and its events
    /// carry its own sequence numbers.
    /// </summary>
    internal class Session
    {
        private readonly BlockingCollection<Action<ICCTSessionCallback>> _outgoing = new BlockingCollection<Action<ICCTSessionCallback>>();
        private readonly ICCTSessionCallback _callback;
        private readonly Thread _sender;
        private long _sequence = -1;
        private int _ended;

        public Session(CCTServer server, ICCTSessionCallback callback, Dictionary<string, string> options)
        {
            Server = server;
            _callback = callback;
            ID = Guid.NewGuid();
            Options = options ?? new Dictionary<string, string>();
            ApplicationName = Option("ApplicationName");
            Description = new CCTResourceDescription(ID, "Session", "Session", "", CCTResourcePermissions.All);
            _sender = new Thread(SendLoop);
            _sender.IsBackground = true;
            _sender.Name = "Session callbacks";
            _sender.Start();
        }

        public CCTServer Server { get; private set; }
        public SwitchModel Model { get { return Server.Model; } }
        public Guid ID { get; private set; }
        public long Number { get; set; }
        public Dictionary<string, string> Options { get; private set; }

        public string Option(string name)
        {
            string value;
            return Options.TryGetValue(name, out value) ? value : null;
        }
        public string ApplicationName { get; set; }
        public DateTime LastLoginTime { get; set; }
        public int CodesEnabled { get; set; }
        public CCTResourceDescription Description { get; private set; }
        public bool Ended { get { return _ended != 0; } }

        /// <summary>The supervisor whose terminal is this session's workstation, or null.</summary>
        public Device Supervisor { get; set; }

        private void SendLoop()
        {
            foreach (Action<ICCTSessionCallback> send in _outgoing.GetConsumingEnumerable())
            {
                try
                {
                    send(_callback);
                }
                catch (Exception ex)
                {
                    Server.Write("Session {0}: callback failed: {1}", Number, ex.Message);
                    End();
                }
            }
        }

        public void Post(Action<ICCTSessionCallback> send)
        {
            try
            {
                if (!Ended)
                    _outgoing.Add(send);
            }
            catch (InvalidOperationException)
            {
                // Ended meanwhile.
            }
        }

        /// <summary>Numbers the event in this session's sequence and queues it.</summary>
        public void SendEvent(Guid sender, CCTEvent evt)
        {
            evt.Resource = Model.Describe(this, evt.Resource);
            if (evt.RelatedResources != null)
                evt.RelatedResources = evt.RelatedResources.Select(r => Model.Describe(this, r)).ToList();
            lock (_outgoing)
            {
                evt.Sequence = Interlocked.Increment(ref _sequence);
                Post(callback => callback.OnEvent(sender, evt));
            }
        }

        /// <summary>The server's state as a session _State event (consumed by the channel, unnumbered).</summary>
        public void SendSessionState()
        {
            CCTResourceState state = new CCTResourceState(Server.State, "", "Default");
            Post(callback => callback.OnEvent(ID, new CCTEvent(Description, null, state)));
        }

        public void SendCodes(List<CCTCode> codes, bool added)
        {
            if (CodesEnabled <= 0 || codes.Count == 0)
                return;
            if (added)
                Post(callback => callback.AddCodes(codes));
            else
                Post(callback => callback.RemoveCodes(codes));
        }

        /// <summary>Ends the session (on logout, channel close or abort, or server stop) once what is queued is sent.</summary>
        public void End()
        {
            if (Interlocked.Exchange(ref _ended, 1) != 0)
                return;
            Model.RemoveSession(this);
            ManualResetEvent sent = new ManualResetEvent(false);
            _outgoing.Add(callback => sent.Set());
            _outgoing.CompleteAdding();
            if (Thread.CurrentThread != _sender)
                sent.WaitOne(2000);
            Server.Write("Session {0} ({1}) ended.", Number, ApplicationName);
        }
    }

    /// <summary>The service: one instance per server, each call finds its Session by its WCF session ID.</summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    internal partial class SessionService : ICCTSession
    {
        private readonly CCTServer _server;
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();

        public SessionService(CCTServer server)
        {
            _server = server;
        }

        private SwitchModel Model { get { return _server.Model; } }

        private Session Current
        {
            get
            {
                Session session;
                lock (_sessions)
                    _sessions.TryGetValue(OperationContext.Current.SessionId, out session);
                if (session == null || session.Ended)
                    throw Faults.OperationFailure("Session", Faults.InvalidRequest, "The session is not logged in.");
                return session;
            }
        }

        //---------------------------------------------------------------
        // Login and logout
        //---------------------------------------------------------------
        public CCTVersion LoginWithOptions(CCTVersion clientVersion, Dictionary<string, string> options)
        {
            OperationContext context = OperationContext.Current;
            Session session = new Session(_server, context.GetCallbackChannel<ICCTSessionCallback>(), options);
            string sessionId = context.SessionId;
            lock (_sessions)
                _sessions[sessionId] = session;
            context.Channel.Closed += delegate { EndSession(sessionId); };
            context.Channel.Faulted += delegate { EndSession(sessionId); };
            Model.AddSession(session);
            _server.Write("Session {0} logged in: {1}", session.Number, string.Join(", ", session.Options.Select(o => o.Key + "=" + o.Value)));

            if (!Model.IsApplicationEnabled(session.ApplicationName))
            {
                string message = string.Format("[ApplicationNotEnabled]The application \"{0}\" is not enabled on this server.", session.ApplicationName);
                session.Post(callback => callback.SessionSetupComplete(false, message));
            }
            else
            {
                List<CCTResourceDescription> resources = Model.SessionResources(session);
                session.Post(callback => callback.CreateSessionResources(resources));
                session.Post(callback => callback.SessionSetupComplete(true, ""));
            }
            return new CCTVersion(new Version(9, 0, 0, 0));
        }

        public CCTVersion Login(CCTVersion clientVersion, string workstation)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            if (workstation != null)
                options.Add("Workstation", workstation);
            return LoginWithOptions(clientVersion, options);
        }

        public void Logout()
        {
            EndSession(OperationContext.Current.SessionId);
        }

        private void EndSession(string sessionId)
        {
            Session session;
            lock (_sessions)
            {
                if (_sessions.TryGetValue(sessionId, out session))
                    _sessions.Remove(sessionId);
            }
            if (session != null)
                session.End();
        }

        //---------------------------------------------------------------
        // Session information
        //---------------------------------------------------------------
        public Guid ID { get { return Current.ID; } }

        public long Number { get { return Current.Number; } }

        public string ApplicationName
        {
            set { Current.ApplicationName = value; }
        }

        public DateTime ServerTime
        {
            get { Session session = Current; return DateTime.UtcNow; }
        }

        public DateTime LastLoginTime { get { return Current.LastLoginTime; } }

        public void MarkResourceForAcquisition(Guid id)
        {
            Session session = Current;
            if (Model.Get(id) == null)
                throw Faults.OperationFailure("MarkResourceForAcquisition", 34, "No such resource.");
        }

        public void AcquireResources()
        {
            Session session = Current;
        }

        public ReadOnlyCollection<CCTSessionInfo> GetConcurrentUserSessions(string appName)
        {
            Session current = Current;
            List<CCTSessionInfo> infos = Model.Sessions
                .Where(s => appName == null || s.ApplicationName == appName)
                .Select(s => new CCTSessionInfo(s.ID, s.Number, "", s.ApplicationName, s.Option("Workstation") ?? ""))
                .ToList();
            return new ReadOnlyCollection<CCTSessionInfo>(infos);
        }

        public bool ForceDisconnectSession(Guid id)
        {
            Session current = Current;
            Session target = Model.FindSession(id);
            if (target == null)
                throw Faults.OperationFailure("ForceDisconnectSession", 34, "No session has this ID.");
            target.SendEvent(target.ID, new CCTEvent(target.Description, null, "SessionForceDisconnect"));
            return true;
        }

        public void ControlEvents(Guid id, string eventType, bool enable)
        {
            Session session = Current;
            if (id != session.ID && Model.Get(id) == null)
                throw Faults.ResourceNotFound(id);
        }

        //---------------------------------------------------------------
        // Contact-center codes
        //---------------------------------------------------------------
        public int ContactCenterCodesEnabled
        {
            get { return Current.CodesEnabled; }
            set { Current.CodesEnabled = value; }
        }

        public List<CCTCode> GetCodesByType(List<int> whichTypes)
        {
            Session session = Current;
            return Model.CodesByType(whichTypes);
        }

        public List<CCTCode> GetCodesByNumber(List<string> whichCodes)
        {
            Session session = Current;
            return Model.CodesByNumber(whichCodes);
        }

        //---------------------------------------------------------------
        // Resources
        //---------------------------------------------------------------
        private Device Resource(Guid id)
        {
            Device device;
            lock (Model.SyncRoot)
                device = Model.Get(id);
            if (device == null)
                throw Faults.ResourceNotFound(id);
            return device;
        }

        public CCTResourceDescription GetResource(Guid id)
        {
            Session session = Current;
            return id == session.ID ? session.Description : Model.Describe(session, Resource(id).Description);
        }

        public CCTResourceState GetResourceState(Guid id)
        {
            Session session = Current;
            if (id == session.ID)
                return new CCTResourceState(_server.State, "", "Default");
            return Resource(id).State;
        }

        public CCTResourceCapabilities GetResourceCapabilities(Guid id)
        {
            Session session = Current;
            if (id == session.ID)
                return new CCTResourceCapabilities();
            return Resource(id).CapabilitiesContract;
        }

        public List<CCTResourceDescription> GetRelatedResources(Guid id, string resourceType)
        {
            Session session = Current;
            lock (Model.SyncRoot)
            {
                List<CCTResourceDescription> related = Model.Related(session, id == session.ID ? null : Resource(id), resourceType);
                return (List<CCTResourceDescription>)Model.Describe(session, related);
            }
        }

        public object GetPropertyValue(Guid id, string propertyName)
        {
            Session session = Current;
            Device device = Resource(id);
            return Typed(propertyName, () => Model.Describe(session, Model.GetProperty(session, device, propertyName)));
        }

        public void SetPropertyValue(Guid id, string propertyName, object value)
        {
            Session session = Current;
            Device device = Resource(id);
            Typed(propertyName, () => { Model.SetProperty(session, device, propertyName, value); return true; });
        }

        public object CallMethod(Guid id, string methodName, params object[] args)
        {
            Session session = Current;
            Device device = Resource(id);
            return Typed(methodName, () => Model.Describe(session, Model.Call(session, device, methodName, args)));
        }

        /// <summary>Runs an operation on the model; arguments of the wrong form come back as a typed fault.</summary>
        private T Typed<T>(string operation, Func<T> run)
        {
            try
            {
                lock (Model.SyncRoot)
                    return run();
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is IndexOutOfRangeException)
            {
                throw Faults.OperationFailure(operation, Faults.InvalidParameter, "The arguments do not fit " + operation + ".");
            }
        }
    }
}
