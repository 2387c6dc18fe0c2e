// Part of the CCT server stand-in (see CCTServer.cs): the switch's resources, read from
// switch.xml, and the sessions logged in to it. Every answer is computed from this state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Minotra.CCT.WCF;

namespace Minotra.CCT.Stubs
{
    /// <summary>One resource of the switch: an address, a terminal, a user, a contact, a connection or a terminal connection.</summary>
    public class Device
    {
        public Device(string type, string specialization, string name)
            : this(NameGuid(type + ":" + name), type, specialization, name)
        {
        }

        public Device(Guid id, string type, string specialization, string name, CCTResourcePermissions permissions = CCTResourcePermissions.All)
        {
            Description = new CCTResourceDescription(id, name, type, specialization ?? "", permissions);
            Props = new Dictionary<string, object>();
            State = new CCTResourceState("InService", "", "Default");
            Capabilities = new List<string>();
            Terminals = new List<Device>();
            ContactTypes = new List<string>();
        }

        public CCTResourceDescription Description { get; private set; }
        public Guid ID { get { return Description.ID; } }
        public string Name { get { return Description.Name; } }
        public string Type { get { return Description.Type; } }
        public string Specialization { get { return Description.Specialization; } }
        public bool IsAgent { get { return Specialization == "Agent"; } }
        public CCTResourceState State { get; set; }
        public List<string> Capabilities { get; private set; }
        public bool IsLocal { get { return Description.Permissions != CCTResourcePermissions.None; } }

        /// <summary>Values a contact or a terminal connection carries (attached data, UUI, mute ...).</summary>
        public Dictionary<string, object> Props { get; private set; }

        // Addresses, terminals and the parts of a call
        public Device Address { get; set; }
        public Device Terminal { get; set; }
        public Device Connection { get; set; }
        public Device Contact { get; set; }
        public List<Device> Terminals { get; private set; }
        public List<string> ContactTypes { get; private set; }

        // Addresses and terminals: features
        public bool DoNotDisturb { get; set; }
        public ArrayList Forwarding { get; set; }
        public CCTMessageWaiting MessageWaiting { get; set; }
        public bool Controlled { get; set; }
        public bool ForcedAnswer { get; set; }
        public Device Agent { get; set; }

        // Users
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string LoginID { get; set; }
        public string Password { get; set; }
        public string SupervisorName { get; set; }
        public bool LoggedIn { get; set; }
        public bool Ready { get; set; }
        public string ReasonCode { get; set; }
        public Device LoginTerminal { get; set; }
        public Device VoiceTerminal { get; set; }
        public List<string> OffsiteSettings { get; set; }
        public CCTServerEndpoint OffsiteServer { get; set; }
        public List<string> OffsiteStatus { get; set; }
        public CCTUserNotification Notification { get; set; }

        public CCTResourceCapabilities CapabilitiesContract
        {
            get
            {
                CCTResourceCapabilities caps = new CCTResourceCapabilities();
                caps.AddRange(Capabilities);
                return caps;
            }
        }

        /// <summary>A stable ID, so that a restarted stand-in hands out the same IDs.</summary>
        public static Guid NameGuid(string text)
        {
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        public override string ToString()
        {
            return Type + "(" + Name + ")";
        }
    }

    /// <summary>The switch: its devices, codes and the sessions that see them.</summary>
    public partial class SwitchModel
    {
        private static readonly string[] AddressCapabilities = { "Originate", "Transfer", "Conference", "Consult", "DoNotDisturb", "Forward", "GetMessageWaiting", "SetMessageWaiting", "BargeIn", "Observe", "Whisper" };
        private static readonly string[] RoutePointCapabilities = { "Control", "GetControlStatus", "Release", "GiveBusy", "GiveIVR", "GiveMusic", "GiveOverflow", "GiveRAN", "GiveRingback", "GiveSilence" };
        private static readonly string[] TerminalCapabilities = { "Originate", "Transfer", "Conference", "Consult", "DoNotDisturb", "Forward", "Pickup", "PickupFromGroup" };
        private static readonly string[] MonitoringCapabilities = { "BargeIn", "Observe", "Whisper", "NonSkillsetBargeIn", "NonSkillsetObserve" };
        private static readonly string[] AgentTerminalCapabilities = { "Login", "Logout", "SetReadyStatus", "GetReadyStatus", "SetNotReadyReason", "GetNotReadyReason", "CallSupervisor" };
        private static readonly string[] AgentCapabilities = { "Login", "Logout", "GetReadyStatus", "SetReadyStatus", "GetNotReadyReason", "SetNotReadyReason", "SetACWCode", "SetStaticVoiceTerminal", "Retrieve", "GetSupervisor", "SetOffsiteServer", "GetOffsiteStatus", "LoginOffsite", "RecoverOffsite" };

        private readonly object _lock = new object();
        private readonly List<Device> _devices = new List<Device>();
        private readonly Dictionary<Guid, Device> _byId = new Dictionary<Guid, Device>();
        private readonly List<CCTCode> _codes = new List<CCTCode>();
        private readonly List<string> _applications = new List<string>();
        private readonly Dictionary<string, List<string>> _groups = new Dictionary<string, List<string>>();
        private readonly List<Session> _sessions = new List<Session>();
        private readonly Dictionary<string, DateTime> _lastLogins = new Dictionary<string, DateTime>();
        private long _sessionNumbers;

        public object SyncRoot { get { return _lock; } }

        public static SwitchModel Load(string path)
        {
            XElement root = XDocument.Load(path).Root;
            SwitchModel model = new SwitchModel();
            foreach (XElement e in root.Elements("address"))
            {
                Device address = new Device("Address", (string)e.Attribute("type"), (string)e.Attribute("name"));
                address.Capabilities.AddRange(AddressCapabilities);
                if (address.Specialization == "RoutePoint")
                    address.Capabilities.AddRange(RoutePointCapabilities);
                model.Add(address);
            }
            foreach (XElement e in root.Elements("terminal"))
            {
                Device terminal = new Device("Terminal", (string)e.Attribute("type"), (string)e.Attribute("name"));
                terminal.ForcedAnswer = (string)e.Attribute("forcedAnswer") == "true";
                terminal.Address = model.Find("Address", (string)e.Attribute("address"));
                terminal.Address.Terminals.Add(terminal);
                terminal.ContactTypes.AddRange(Words((string)e.Attribute("contactTypes")));
                terminal.Capabilities.AddRange(TerminalCapabilities);
                if (terminal.IsAgent)
                    terminal.Capabilities.AddRange(AgentTerminalCapabilities.Concat(MonitoringCapabilities));
                if (terminal.ForcedAnswer)
                    terminal.Capabilities.Add("ForcedAnswer");
                model.Add(terminal);
            }
            foreach (XElement e in root.Elements("user"))
            {
                Device user = new Device("User", (string)e.Attribute("type"), (string)e.Attribute("name"));
                user.FirstName = (string)e.Attribute("firstName") ?? "";
                user.LastName = (string)e.Attribute("lastName") ?? "";
                user.LoginID = (string)e.Attribute("loginId");
                user.Password = (string)e.Attribute("password");
                XElement offsite = e.Element("offsite");
                if (offsite != null)
                {
                    user.OffsiteSettings = new List<string> { "Mode=" + (string)offsite.Attribute("mode") };
                    foreach (string flag in new[] { "mandatory", "alternatePhoneAllowed" })
                        if ((string)offsite.Attribute(flag) == "True")
                            user.OffsiteSettings.Add(char.ToUpperInvariant(flag[0]) + flag.Substring(1) + "=True");
                    user.OffsiteSettings.AddRange(offsite.Elements("phone").Select(p => "Phone=" + p.Value));
                }
                user.SupervisorName = (string)e.Attribute("supervisor");
                foreach (string name in Words((string)e.Attribute("terminals")))
                    user.Terminals.Add(model.Find("Terminal", name));
                user.VoiceTerminal = user.Terminals.FirstOrDefault();
                user.ContactTypes.AddRange(user.Terminals.SelectMany(t => t.ContactTypes).Distinct());
                if (user.Specialization != "Supervisor")
                    user.Capabilities.AddRange(AgentCapabilities);
                model.Add(user);
            }
            foreach (XElement e in root.Elements("code"))
                model._codes.Add(new CCTCode((int)e.Attribute("type"), (string)e.Attribute("number"), (string)e.Attribute("name")));
            foreach (XElement e in root.Elements("group"))
                model._groups[(string)e.Attribute("name")] = Words((string)e.Attribute("addresses")).ToList();
            foreach (XElement e in root.Elements("application"))
                model._applications.Add((string)e.Attribute("name"));
            return model;
        }

        private static IEnumerable<string> Words(string text)
        {
            return (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private void Add(Device device)
        {
            _devices.Add(device);
            _byId[device.ID] = device;
        }

        internal void Remove(Device device)
        {
            _devices.Remove(device);
            _byId.Remove(device.ID);
        }

        public Device Find(string type, string name)
        {
            lock (_lock)
            {
                Device device = _devices.FirstOrDefault(d => d.Type == type && d.Name == name);
                if (device == null)
                    throw new ArgumentException(string.Format("The switch has no {0} named {1}.", type, name));
                return device;
            }
        }

        internal Device Get(Guid id)
        {
            Device device;
            _byId.TryGetValue(id, out device);
            return device;
        }

        internal IEnumerable<Device> Devices(string type)
        {
            return _devices.Where(d => d.Type == type);
        }

        /// <summary>The applications the server lets in; empty lets every application in.</summary>
        internal bool IsApplicationEnabled(string name)
        {
            return _applications.Count == 0 || _applications.Contains(name);
        }

        //---------------------------------------------------------------
        // Sessions
        //---------------------------------------------------------------
        internal void AddSession(Session session)
        {
            lock (_lock)
            {
                session.Number = ++_sessionNumbers;
                DateTime previous;
                string account = session.ApplicationName ?? "";
                session.LastLoginTime = _lastLogins.TryGetValue(account, out previous) ? previous : DateTime.UtcNow;
                _lastLogins[account] = DateTime.UtcNow;
                // A session whose workstation is a supervisor's terminal is that supervisor's.
                Device workstation = _devices.FirstOrDefault(d => d.Type == "Terminal" && d.Name == session.Option("Workstation"));
                session.Supervisor = _devices.FirstOrDefault(d => d.Type == "User" && d.Specialization.EndsWith("Supervisor", StringComparison.Ordinal) && d.Terminals.Contains(workstation));
                _sessions.Add(session);
            }
        }

        internal void RemoveSession(Session session)
        {
            lock (_lock)
                _sessions.Remove(session);
        }

        internal Session FindSession(Guid id)
        {
            lock (_lock)
                return _sessions.FirstOrDefault(s => s.ID == id);
        }

        internal List<Session> Sessions
        {
            get { lock (_lock) return new List<Session>(_sessions); }
        }

        internal void EndAllSessions(CCTServer server)
        {
            foreach (Session session in Sessions.Where(s => s.Server == server))
                session.End();
        }

        internal void SendServerState(CCTServer server)
        {
            foreach (Session session in Sessions.Where(s => s.Server == server))
                session.SendSessionState();
        }

        /// <summary>Every resource a session sees at login.</summary>
        internal List<CCTResourceDescription> SessionResources(Session session)
        {
            lock (_lock)
                return _devices.Where(d => d.IsLocal && (d.Type == "Address" || d.Type == "Terminal" || d.Type == "User"))
                    .Select(d => Describe(session, d.Description)).ToList();
        }

        /// <summary>
        /// What a session may do with a device: everything, but in a supervisor's session only with
        /// the supervisor's own devices; its agents' devices are monitored, the others identified.
        /// </summary>
        private CCTResourcePermissions Permissions(Session session, Device device)
        {
            switch (device.Type)
            {
                case "Connection":
                    return Permissions(session, device.Address);
                case "TermConn":
                    return Permissions(session, device.Terminal);
                case "Contact":
                    return Connections(device).Aggregate(CCTResourcePermissions.None, (p, c) => p | Permissions(session, c.Address));
            }
            Device supervisor = session.Supervisor;
            if (!device.IsLocal || supervisor == null)
                return device.Description.Permissions;
            Func<Device, bool> owns = user => user == device || user.Terminals.Any(t => t == device || t.Address == device);
            if (owns(supervisor))
                return CCTResourcePermissions.All;
            if (_devices.Any(u => u.Type == "User" && u.SupervisorName == supervisor.Name && owns(u)))
                return CCTResourcePermissions.Monitor;
            return CCTResourcePermissions.Identify;
        }

        /// <summary>A device's description as the session sees it (session and gone resources as they are).</summary>
        internal CCTResourceDescription Describe(Session session, CCTResourceDescription description)
        {
            Device device;
            lock (_lock)
            {
                device = description == null ? null : Get(description.ID);
                if (device == null)
                    return description;
                return new CCTResourceDescription(device.Description) { Permissions = Permissions(session, device) };
            }
        }

        /// <summary>A result as the session sees it: descriptions in it carry the session's permissions.</summary>
        internal object Describe(Session session, object value)
        {
            CCTResourceDescription description = value as CCTResourceDescription;
            if (description != null)
                return Describe(session, description);
            List<CCTResourceDescription> list = value as List<CCTResourceDescription>;
            return list == null ? value : list.Select(d => Describe(session, d)).ToList();
        }

        //---------------------------------------------------------------
        // Contact-center codes
        //---------------------------------------------------------------
        internal List<CCTCode> CodesByType(List<int> types)
        {
            lock (_lock)
                return _codes.Where(c => types == null || types.Contains(c.Type)).ToList();
        }

        internal List<CCTCode> CodesByNumber(List<string> numbers)
        {
            lock (_lock)
                return _codes.Where(c => numbers == null || numbers.Contains(c.Number)).ToList();
        }

        internal CCTCode FindCode(string number)
        {
            lock (_lock)
                return _codes.FirstOrDefault(c => c.Number == number);
        }

        /// <summary>Adds codes to the switch and tells every session that has codes enabled.</summary>
        public void AddCodes(List<CCTCode> codes)
        {
            lock (_lock)
                _codes.AddRange(codes);
            foreach (Session session in Sessions)
                session.SendCodes(codes, true);
        }

        /// <summary>Removes codes (by number) from the switch and tells every session that has codes enabled.</summary>
        public void RemoveCodes(List<string> numbers)
        {
            List<CCTCode> removed;
            lock (_lock)
            {
                removed = _codes.Where(c => numbers.Contains(c.Number)).ToList();
                _codes.RemoveAll(removed.Contains);
            }
            foreach (Session session in Sessions)
                session.SendCodes(removed, false);
        }

        //---------------------------------------------------------------
        // Events
        //---------------------------------------------------------------
        /// <summary>A session hears a device's events only with Listen permission on it.</summary>
        internal bool Hears(Session session, Device sender)
        {
            return (Permissions(session, sender) & CCTResourcePermissions.Listen) != CCTResourcePermissions.None;
        }

        /// <summary>
        /// Sends an event to every session that hears one of the senders, from the first one it hears
        /// (each session numbers it in its own sequence).
        /// </summary>
        internal void Broadcast(IEnumerable<Device> senders, Func<CCTEvent> createEvent)
        {
            foreach (Session session in Sessions)
            {
                Device sender = senders.FirstOrDefault(s => Hears(session, s));
                if (sender != null)
                    session.SendEvent(sender.ID, createEvent());
            }
        }

        internal void SendState(Device device, IEnumerable<Device> senders, params Device[] related)
        {
            Broadcast(senders, () =>
            {
                CCTEvent evt = new CCTEvent(device.Description, device.CapabilitiesContract, device.State);
                foreach (Device r in related)
                    evt.AddRelatedResource(r.Description);
                return evt;
            });
        }

        internal void SendProperty(Device device, Device sender, string property, object value)
        {
            SendProperty(device, new[] { sender }, property, value);
        }

        internal void SendProperty(Device device, IEnumerable<Device> senders, string property, object value)
        {
            Broadcast(senders, () => new CCTEvent(device.Description, property, device.CapabilitiesContract, value, null));
        }

        //---------------------------------------------------------------
        // Queries
        //---------------------------------------------------------------
        internal List<CCTResourceDescription> Related(Session session, Device device, string type)
        {
            IEnumerable<Device> related = Enumerable.Empty<Device>();
            switch ((device == null ? "Session" : device.Type) + "/" + (type ?? ""))
            {
                case "Address/Terminal":
                case "User/Terminal":
                    related = device.Terminals;
                    break;
                case "Terminal/Address":
                    related = new[] { device.Address };
                    break;
                case "User/User":
                    related = _devices.Where(d => d.Type == "User" && d.SupervisorName == device.Name);
                    break;
                case "Session/Contact":
                    related = _devices.Where(d => d.Type == "Contact" && InScope(d));
                    break;
                case "Address/Connection":
                    related = _devices.Where(d => d.Type == "Connection" && d.Address == device);
                    break;
                case "Terminal/TermConn":
                    related = _devices.Where(d => d.Type == "TermConn" && d.Terminal == device);
                    break;
                case "Connection/TermConn":
                    related = TermConns(device);
                    break;
                case "Connection/":
                    related = new[] { device.Address, device.Contact };
                    break;
                case "TermConn/":
                    related = new[] { device.Terminal, device.Connection, device.Connection.Address, device.Connection.Contact };
                    break;
            }
            return related.Select(d => d.Description).ToList();
        }
    }
}
