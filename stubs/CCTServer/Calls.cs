// Part of the CCT server stand-in (see CCTServer.cs): the call model. A contact (a call) has
// connections on addresses, and a connection has terminal connections on the address's terminals.
// A number that is no configured address is a remote party, on a foreign address the sessions
// have no permissions on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Minotra.CCT.WCF;

namespace Minotra.CCT.Stubs
{
    public partial class SwitchModel
    {
        private static readonly Regex Dialable = new Regex(@"^\+?[0-9*#]+$");
        private static readonly string[] ContactCapabilities = { "Drop", "AddParty", "BargeIn", "Observe", "Whisper", "GetAttachedData", "SetAttachedData", "GetUUI", "SetUUI", "GetIntrinsics", "SetIntrinsics", "GetCallingTerminal", "GetOriginalDestination", "GetLastRedirectedAddress" };
        private static readonly string[] ConsultProperties = { "ConsultContact", "TransferConsultContact", "ConferenceConsultContact" };
        private static readonly string[] ContactProperties = { "CalledAddress", "CallingAddress", "CallingTerminal", "Data", "UUI", "OriginalDestination", "LastRedirectedAddress", "MainContactID", "IsMonitored", "HasRoutePointConnection" };
        private int _contactNumbers = 1000;
        private int _legNumbers;

        /// <summary>An agent is on a call while a terminal connection on its terminal is not dropped.</summary>
        private bool IsOnCall(Device agent)
        {
            return agent.LoginTerminal != null && _devices.Any(d => d.Type == "TermConn" && d.Terminal == agent.LoginTerminal);
        }

        private IEnumerable<Device> Connections(Device contact)
        {
            return _devices.Where(d => d.Type == "Connection" && d.Contact == contact).ToList();
        }

        private IEnumerable<Device> TermConns(Device connection)
        {
            return _devices.Where(d => d.Type == "TermConn" && d.Connection == connection).ToList();
        }

        private bool InScope(Device contact)
        {
            return Connections(contact).Any(c => c.IsLocal);
        }

        //---------------------------------------------------------------
        // The parts of a call
        //---------------------------------------------------------------
        private Device NewContact(string callingAddress, string callingTerminal, string calledAddress, string contactType)
        {
            Device contact = new Device(Guid.NewGuid(), "Contact", "", "C" + (++_contactNumbers));
            contact.State = new CCTResourceState("Active", "", "Default");
            contact.Capabilities.AddRange(ContactCapabilities);
            contact.ContactTypes.Add(contactType ?? "Voice");
            foreach (string name in ContactProperties)
                contact.Props[name] = null;
            contact.Props["CallingAddress"] = callingAddress;
            contact.Props["CallingTerminal"] = callingTerminal;
            contact.Props["CalledAddress"] = calledAddress;
            contact.Props["OriginalDestination"] = calledAddress;
            contact.Props["MainContactID"] = contact.Name;
            contact.Props["IsMonitored"] = false;
            contact.Props["HasRoutePointConnection"] = false;
            contact.Props["Intrinsics"] = new List<CCTIntrinsic> { new CCTIntrinsic("OriginatingAddress", callingAddress, true, false) };
            contact.Props["ActivityCodes"] = new List<string>();
            Add(contact);
            return contact;
        }

        private Device LocalAddress(string name)
        {
            return _devices.FirstOrDefault(d => d.Type == "Address" && d.IsLocal && d.Name == name);
        }

        /// <summary>The local addresses holding a contact, which report its remote legs and properties.</summary>
        private IEnumerable<Device> LocalAddresses(Device contact)
        {
            return Connections(contact).Select(c => c.Address).Where(a => a.IsLocal).ToList();
        }

        /// <summary>The foreign address of a remote party: no session has any permission on it.</summary>
        private Device RemoteAddress(string number)
        {
            Device address = _devices.FirstOrDefault(d => d.Type == "Address" && d.Name == number && !d.IsLocal);
            if (address == null)
            {
                address = new Device(Device.NameGuid("Remote:" + number), "Address", "", number, CCTResourcePermissions.None);
                Add(address);
            }
            return address;
        }

        private Device NewConnection(Device address, Device contact, string state, string reason)
        {
            string specialization = address.Specialization == "Agent" || address.Specialization == "RoutePoint" || address.Specialization == "Treatment" ? address.Specialization : "";
            bool enteringScope = address.IsLocal && !InScope(contact);
            Device connection = new Device(Guid.NewGuid(), "Connection", specialization, "L" + (++_legNumbers), address.Description.Permissions);
            connection.Address = address;
            connection.Contact = contact;
            connection.State = new CCTResourceState("Idle", "", "Default");
            Add(connection);
            if (enteringScope)
                Signal(contact, null, "ContactEnteringScope");
            SetState(connection, state, reason);
            return connection;
        }

        private Device NewTermConn(Device terminal, Device connection, string state, string reason)
        {
            Device termConn = new Device(Guid.NewGuid(), "TermConn", terminal.IsAgent ? "Agent" : "", "T" + (++_legNumbers));
            termConn.Terminal = terminal;
            termConn.Connection = connection;
            termConn.State = new CCTResourceState("Idle", "", "Default");
            termConn.Props["Muted"] = false;
            termConn.Props["ParticipationReason"] = reason;
            foreach (string consult in ConsultProperties)
                termConn.Props[consult] = null;
            if (terminal.IsAgent)
                termConn.Props["ActivityCode"] = null;
            Add(termConn);
            SetState(termConn, state, reason);
            return termConn;
        }

        /// <summary>Moves a connection or terminal connection to a new state and tells the sessions.</summary>
        private void SetState(Device device, string state, string reason, bool ends = false)
        {
            device.State = new CCTResourceState(state, device.State.CurrentState, reason) { IsTerminationState = ends };
            RefreshCapabilities(device);
            if (device.Type == "Connection")
            {
                IEnumerable<Device> senders = device.IsLocal ? new[] { device.Address } : LocalAddresses(device.Contact);
                SendState(device, senders, device.Address, device.Contact);
            }
            else
            {
                SendState(device, new[] { device.Terminal }, device.Terminal, device.Connection, device.Connection.Address, device.Connection.Contact);
            }
            if (ends)
            {
                Remove(device);
                // A pending not-ready or after-call-work state takes effect once the agent's call ends.
                Device agent = device.Type == "TermConn" ? device.Terminal.Agent : null;
                if (agent != null && ((string)(agent.Props.ContainsKey("DetailedState") ? agent.Props["DetailedState"] : "")).EndsWith("Pending", StringComparison.Ordinal))
                    SendReadyStatus(agent);
            }
        }

        /// <summary>A connection's or terminal connection's capabilities follow its state.</summary>
        private void RefreshCapabilities(Device device)
        {
            device.Capabilities.Clear();
            device.Capabilities.AddRange(device.Type == "Connection" ? ConnectionCapabilities(device) : TermConnCapabilities(device));
        }

        private IEnumerable<string> ConnectionCapabilities(Device connection)
        {
            string[] routing = connection.Specialization == "RoutePoint" && connection.State.CurrentState != "Disconnected"
                ? new[] { "Route", "Retrieve", "GiveSilence", "GiveBusy", "GiveOverflow", "GiveRingback", "GiveMusic", "GiveRAN", "GiveIVR" } : new string[0];
            switch (connection.State.CurrentState)
            {
                case "Offered":
                    return routing.Concat(new[] { "Accept", "Reject", "Alert", "Disconnect", "Redirect" });
                case "Alerting":
                    return routing.Concat(new[] { "Reject", "Disconnect", "Redirect", "Park" });
                case "Disconnected":
                    return routing;
                default:
                    return routing.Concat(new[] { "Disconnect", "Park" });
            }
        }

        private IEnumerable<string> TermConnCapabilities(Device termConn)
        {
            List<string> caps = new List<string>();
            switch (termConn.State.CurrentState)
            {
                case "Ringing":
                    caps.Add("Answer");
                    break;
                case "Active":
                    caps.AddRange(new[] { "Hold", "GenerateDTMF", "Mute", "BlindTransfer", "InitiateTransfer", "InitiateConference", "Consult", "JoinConference" });
                    break;
                case "Held":
                    caps.Add("Unhold");
                    if (termConn.Props.ContainsKey("TransferConsultContact") && termConn.Props["TransferConsultContact"] != null)
                        caps.Add("CompleteTransfer");
                    if (termConn.Props.ContainsKey("ConferenceConsultContact") && termConn.Props["ConferenceConsultContact"] != null)
                        caps.Add("CompleteConference");
                    break;
            }
            if (termConn.Specialization == "Agent")
                caps.AddRange(new[] { "Emergency", "GetActivityCode", "SetActivityCode" });
            return caps;
        }

        /// <summary>A signal about a resource; a null sender means each session itself.</summary>
        private void Signal(Device resource, Device sender, string signal)
        {
            foreach (Session session in Sessions)
            {
                if (sender == null || Hears(session, sender))
                    session.SendEvent(sender == null ? session.ID : sender.ID, new CCTEvent(resource.Description, resource.CapabilitiesContract, signal));
            }
        }

        /// <summary>A contact property change, sent from a local address holding the contact.</summary>
        private void SendContactProperty(Device contact, string property, object value)
        {
            SendProperty(contact, LocalAddresses(contact), property, value);
        }

        //---------------------------------------------------------------
        // Placing, answering and ending calls
        //---------------------------------------------------------------
        private void CheckDestination(string destination, Device from, string operation)
        {
            if (string.IsNullOrEmpty(destination) || !Dialable.IsMatch(destination))
                throw Faults.OperationFailure(operation, 9, "The destination \"" + destination + "\" cannot be dialed.");
            if (from != null && destination == from.Name)
                throw Faults.OperationFailure(operation, 30, "An address cannot call itself.");
        }

        private Device Originate(Device address, Device terminal, string destination, string contactType, string reason, string operation)
        {
            if (terminal == null || terminal.Address != address)
                throw Faults.OperationFailure(operation, Faults.InvalidParameter, "The terminal is not on the address.");
            if (contactType != null && !terminal.ContactTypes.Contains(contactType))
                throw Faults.OperationFailure(operation, 33, "The terminal does not handle " + contactType + " contacts.");
            CheckDestination(destination, address, operation);
            Device contact = NewContact(address.Name, terminal.Name, destination, contactType ?? terminal.ContactTypes.FirstOrDefault());
            Device origin = NewConnection(address, contact, "Initiated", reason);
            NewTermConn(terminal, origin, "Active", reason);
            SetState(origin, "Established", reason);
            Reach(contact, destination, reason);
            return contact;
        }

        /// <summary>Adds a party to a call: a configured address rings, any other number is a remote party.</summary>
        private Device Reach(Device contact, string destination, string reason)
        {
            Device address = LocalAddress(destination);
            if (address == null)
                return NewConnection(RemoteAddress(destination), contact, "Alerting", reason);
            if (address.Specialization == "RoutePoint")
                return Queue(address, contact, reason);
            Device connection = NewConnection(address, contact, "Alerting", reason);
            foreach (Device terminal in address.Terminals)
            {
                Device termConn = NewTermConn(terminal, connection, "Ringing", reason);
                if (terminal.ForcedAnswer && terminal.Agent != null)
                {
                    Answer(termConn);
                    Signal(termConn, terminal, "ForcedAnswer");
                }
            }
            return connection;
        }

        private void Answer(Device termConn)
        {
            if (termConn.State.CurrentState != "Ringing")
                throw Faults.InvalidState(termConn, "Only a ringing terminal connection can be answered.");
            Device connection = termConn.Connection;
            SetState(termConn, "Active", "Default");
            SetState(connection, "Established", "Default");
            foreach (Device other in TermConns(connection).Where(t => t != termConn))
                SetState(other, "Dropped", "Default", true);
            foreach (Device remote in Connections(connection.Contact).Where(c => !c.IsLocal && c.State.CurrentState == "Alerting"))
                SetState(remote, "Established", "Default");
        }

        /// <summary>Ends one connection with its terminal connections; a call left with one party ends.</summary>
        private void Disconnect(Device connection, string reason)
        {
            Device contact = connection.Contact;
            if (Connections(contact).Count() <= 2)
            {
                Release(contact, reason);
                return;
            }
            EndConnection(connection, reason);
        }

        /// <summary>Ends a connection; a contact whose last local connection this is leaves scope first.</summary>
        private void EndConnection(Device connection, string reason)
        {
            if (connection.IsLocal && Connections(connection.Contact).Count(c => c.IsLocal) == 1)
                Signal(connection.Contact, null, "ContactLeavingScope");
            foreach (Device termConn in TermConns(connection))
                SetState(termConn, "Dropped", reason, true);
            SetState(connection, "Disconnected", reason, true);
        }

        /// <summary>Ends a whole call: the remote legs first, while a local address can still report them.</summary>
        private void Release(Device contact, string reason)
        {
            foreach (Device connection in Connections(contact).OrderBy(c => c.IsLocal ? 1 : 0))
                EndConnection(connection, reason);
            Remove(contact);
        }

        /// <summary>Moves a connection's call to another destination (park, redirect, pickup).</summary>
        private Device MoveTo(Device connection, string destination, string state, string reason, string operation)
        {
            CheckDestination(destination, connection.Address, operation);
            Device contact = connection.Contact;
            Device moved = state == "Alerting" ? Reach(contact, destination, reason)
                : NewConnection(LocalAddress(destination) ?? RemoteAddress(destination), contact, state, reason);
            contact.Props["LastRedirectedAddress"] = connection.Address.Name;
            SendContactProperty(contact, "LastRedirectedAddress", connection.Address.Name);
            EndConnection(connection, reason);
            return moved;
        }

        private Device Pickup(Device terminal, Device ringing, Device destination, string operation)
        {
            if (ringing == null)
                throw Faults.OperationFailure(operation, Faults.InvalidRequest, "No call rings there.");
            if (destination == null || terminal.Address != destination)
                throw Faults.OperationFailure(operation, Faults.InvalidParameter, "The destination is not the terminal's address.");
            Device contact = ringing.Contact;
            Device connection = NewConnection(destination, contact, "Established", "Default");
            Device termConn = NewTermConn(terminal, connection, "Active", "Default");
            EndConnection(ringing, "Default");
            foreach (Device remote in Connections(contact).Where(c => !c.IsLocal && c.State.CurrentState == "Alerting"))
                SetState(remote, "Established", "Default");
            return termConn;
        }

        private Device RingingOn(IEnumerable<Device> addresses)
        {
            return _devices.FirstOrDefault(d => d.Type == "Connection" && d.State.CurrentState == "Alerting" && addresses.Contains(d.Address));
        }

        private IEnumerable<Device> Group(string name, Device member, string operation)
        {
            List<string> names = name != null ? (_groups.ContainsKey(name) ? _groups[name] : null)
                : _groups.Values.FirstOrDefault(g => g.Contains(member.Name));
            if (names == null)
                throw Faults.OperationFailure(operation, Faults.InvalidParameter, "No such pickup group.");
            return _devices.Where(d => d.Type == "Address" && d.IsLocal && names.Contains(d.Name));
        }

        //---------------------------------------------------------------
        // Calls on addresses, terminals, connections, terminal connections and contacts
        //---------------------------------------------------------------
        private bool TryCallOnCall(Device device, string name, object[] args, out object result)
        {
            if (TryCallFeature(device, name, args, out result))
                return true;
            switch (device.Type + "/" + name)
            {
                case "Address/Originate":
                    result = Originate(device, Get((Guid)args[0]), (string)args[1], null, "Default", name).Description;
                    return true;
                case "Terminal/Originate":
                    result = Originate(Get((Guid)args[0]), device, (string)args[1], args.Length > 2 ? (string)args[2] : null, "Default", name).Description;
                    return true;
                case "Address/GetConnection":
                    Device found = _devices.FirstOrDefault(d => d.Type == "Connection" && d.Address == device && d.Contact.Name == (string)args[0]);
                    if (found == null)
                        throw Faults.OperationFailure(name, 34, "The address has no connection to contact " + args[0] + ".");
                    result = found.Description;
                    return true;
                case "Terminal/Pickup":
                    Device source = Get((Guid)args[0]);
                    Device ringing = source == null ? null : source.Type == "TermConn" ? (source.State.CurrentState == "Ringing" ? source.Connection : null) : RingingOn(new[] { source });
                    result = Pickup(device, ringing, Get((Guid)args[args.Length - 1]), name).Description;
                    return true;
                case "Terminal/PickupFromGroup":
                    Device target = Get((Guid)args[args.Length - 1]);
                    result = Pickup(device, RingingOn(Group(args.Length > 1 ? (string)args[0] : null, target, name)), target, name).Description;
                    return true;
                case "Terminal/CallSupervisor":
                    CallSupervisor(device, Get((Guid)args[0]), "CallSupervisor", name);
                    return true;
                case "TermConn/Answer":
                    Answer(device);
                    return true;
                case "TermConn/Hold":
                case "TermConn/Unhold":
                    string from = name == "Hold" ? "Active" : "Held";
                    if (device.State.CurrentState != from)
                        throw Faults.InvalidState(device, name + " needs a terminal connection that is " + from + ".");
                    SetState(device, name == "Hold" ? "Held" : "Active", "Default");
                    return true;
                case "TermConn/Mute":
                case "TermConn/Unmute":
                    device.Props["Muted"] = name == "Mute";
                    SendProperty(device, device.Terminal, "Muted", device.Props["Muted"]);
                    return true;
                case "TermConn/GenerateDTMF":
                    if (device.State.CurrentState != "Active")
                        throw Faults.InvalidState(device, "Tones need an active terminal connection.");
                    if (!Regex.IsMatch((string)args[0] ?? "", "^[0-9*#A-D]+$"))
                        throw Faults.OperationFailure(name, Faults.InvalidParameter, "Not a tone: " + args[0]);
                    return true;
                case "TermConn/Emergency":
                    CallSupervisor(device.Terminal, device.Connection.Address, "Emergency", name);
                    return true;
                case "Connection/Disconnect":
                    Disconnect(device, "Default");
                    return true;
                case "Connection/Reject":
                    if (device.State.CurrentState != "Alerting" && device.State.CurrentState != "Offered")
                        throw Faults.InvalidState(device, "Only an alerting or offered connection can be rejected.");
                    Disconnect(device, "Reject");
                    return true;
                case "Connection/Accept":
                case "Connection/Alert":
                    if (device.State.CurrentState != "Offered")
                        throw Faults.InvalidState(device, "Only an offered connection can be " + (name == "Accept" ? "accepted." : "alerted."));
                    SetState(device, "Alerting", "Default");
                    return true;
                case "Connection/Park":
                    result = MoveTo(device, (string)args[0], "Parked", "Park", name).Description;
                    return true;
                case "Connection/Redirect":
                    if (device.State.CurrentState != "Alerting" && device.State.CurrentState != "Offered")
                        throw Faults.InvalidState(device, "Only an alerting or offered connection can be redirected.");
                    result = MoveTo(device, (string)args[0], "Alerting", "Redirect", name).Description;
                    return true;
                case "Contact/Drop":
                    Release(device, "Default");
                    return true;
                case "Contact/AddParty":
                    CheckDestination((string)args[0], null, name);
                    result = Reach(device, (string)args[0], "Default").Description;
                    return true;
            }
            return false;
        }

        /// <summary>A call from an agent terminal to the agent's supervisor.</summary>
        private void CallSupervisor(Device terminal, Device address, string reason, string operation)
        {
            Device agent = terminal.Agent;
            Device supervisor = agent == null ? null : SupervisorOf(agent);
            if (supervisor == null || supervisor.Terminals.Count == 0)
                throw Faults.OperationFailure(operation, 28, "No supervised agent is logged in on " + terminal.Name + ".");
            Originate(address, terminal, supervisor.Terminals[0].Address.Name, null, reason, operation);
        }

        //---------------------------------------------------------------
        // Contact and terminal connection properties
        //---------------------------------------------------------------
        private bool TryGetCallProperty(Device device, string name, out object value)
        {
            value = null;
            if (device.Type == "Contact")
            {
                switch (name)
                {
                    case "ContactTypes":
                        value = new List<string>(device.ContactTypes);
                        return true;
                    case "Connections":
                        value = Connections(device).Select(c => c.Description).ToList();
                        return true;
                    case "Intrinsics":
                        value = new ArrayList((List<CCTIntrinsic>)device.Props["Intrinsics"]);
                        return true;
                    case "ActivityCodes":
                        value = new List<string>((List<string>)device.Props["ActivityCodes"]);
                        return true;
                    case "AllProperties":
                        List<string> all = device.Capabilities.Select(c => "Capabilities=" + c).ToList();
                        all.AddRange(device.ContactTypes.Select(t => "ContactTypes=" + t));
                        all.AddRange(ContactProperties.Select(p => p + "=" + (device.Props[p] == null ? "<NULL>" : device.Props[p].ToString())));
                        value = all;
                        return true;
                }
            }
            if (device.Type == "TermConn")
            {
                switch (name)
                {
                    case "ContactType":
                        value = device.Connection.Contact.ContactTypes.First();
                        return true;
                    case "IsMuted":
                        name = "Muted";
                        break;
                }
            }
            if (!device.Props.ContainsKey(name))
                return false;
            value = device.Props[name];
            return true;
        }

        private bool TrySetCallProperty(Device device, string name, object value)
        {
            switch (device.Type + "/" + name)
            {
                case "Contact/Data":
                    device.Props["Data"] = value;
                    SendContactProperty(device, "AttachedData", value ?? "<NULL>");
                    return true;
                case "Contact/UUI":
                    device.Props["UUI"] = value;
                    SendContactProperty(device, "UserUserInfo", value);
                    return true;
                case "Contact/Intrinsics":
                    List<CCTIntrinsic> kept = ((List<CCTIntrinsic>)device.Props["Intrinsics"]).Where(i => i.IsImmutable).ToList();
                    List<CCTIntrinsic> given = ((ArrayList)value ?? new ArrayList()).Cast<CCTIntrinsic>().ToList();
                    CCTIntrinsic readOnly = given.FirstOrDefault(i => kept.Any(k => k.Key == i.Key));
                    if (readOnly != null)
                        throw Faults.OperationFailure(name, 31, "The intrinsic " + readOnly.Key + " is read-only.");
                    kept.AddRange(given.Select(i => new CCTIntrinsic(i.Key, i.Value, false, i.IsSensitive)));
                    device.Props["Intrinsics"] = kept;
                    SendContactProperty(device, "Intrinsics", new List<CCTIntrinsic>(kept));
                    return true;
                case "TermConn/ActivityCode":
                    if (device.Specialization != "Agent")
                        return false;
                    device.Props["ActivityCode"] = value;
                    List<string> codes = (List<string>)device.Connection.Contact.Props["ActivityCodes"];
                    if (value != null && !codes.Contains((string)value))
                        codes.Add((string)value);
                    SendProperty(device, device.Terminal, "ActivityCode", value);
                    return true;
            }
            return false;
        }
    }
}
