// Part of the CCT server stand-in (see CCTServer.cs): transfer, conference and consult, supervisor
// monitoring, and route points with their treatments, on the call model of Calls.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using Minotra.CCT.WCF;

namespace Minotra.CCT.Stubs
{
    public partial class SwitchModel
    {
        private static readonly string[] Treatments = { "None", "Music", "Ringback", "Silence", "Busy", "RAN", "IVR", "Overflow" };

        private bool TryCallFeature(Device device, string name, object[] args, out object result)
        {
            result = null;
            switch (device.Type + "/" + name)
            {
                case "TermConn/BlindTransfer":
                    BlindTransfer(device, (string)args[0], name);
                    return true;
                case "TermConn/InitiateSupervisedTransfer":
                    result = StartConsultation(device, (string)args[0], "TransferConsultContact", "TransferInitiated", name).Description;
                    return true;
                case "TermConn/InitiateConference":
                    result = StartConsultation(device, (string)args[0], "ConferenceConsultContact", "ConferenceInitiated", name).Description;
                    return true;
                case "TermConn/Consult":
                    result = StartConsultation(device, (string)args[0], "ConsultContact", "ConsultInitiated", name).Description;
                    return true;
                case "TermConn/CompleteSupervisedTransfer":
                    CompleteTransfer(device, Consultation(device, args, "TransferConsultContact", name), name);
                    return true;
                case "TermConn/CompleteConference":
                    Join(device, Consultation(device, args, "ConferenceConsultContact", name), "ConferenceComplete", name);
                    return true;
                case "TermConn/JoinConference":
                    Device other = Get((Guid)args[0]);
                    if (other == null || other.Type != "TermConn" || other.Terminal != device.Terminal || other.Connection.Contact == device.Connection.Contact)
                        throw Faults.OperationFailure(name, 30, "The other terminal connection is not another call on this terminal.");
                    result = Join(device, other.Connection.Contact, "ConferenceComplete", name).Description;
                    return true;
                case "Contact/BargeIn":
                case "Contact/Observe":
                case "Contact/Whisper":
                    Device agentLeg = args.Length == 3 ? Get((Guid)args[2])
                        : args.Length == 4 ? Connections(device).FirstOrDefault(c => c.Address == Get((Guid)args[3])) : null;
                    if (args.Length == 4 && agentLeg == null)
                        throw Faults.OperationFailure(name, Faults.InvalidParameter, "The agent's address has no connection to the contact.");
                    result = Monitor(device, Get((Guid)args[0]), Get((Guid)args[1]), agentLeg, name).Description;
                    return true;
                case "Connection/Route":
                    Device routePoint = ControlledRoutePoint(device, name);
                    CheckDestination((string)args[0], routePoint.Address, name);
                    Device routed = Reach(routePoint.Contact, (string)args[0], "Route");
                    EndRoutePoint(routePoint, "Route");
                    result = routed.Description;
                    return true;
                case "Connection/Retrieve":
                    Retrieve(RoutePointConnection(device, name), Get((Guid)args[0]), name);
                    return true;
                case "User/Retrieve":
                    Device queued = _devices.FirstOrDefault(d => d.Type == "Connection" && d.Specialization == "RoutePoint" && d.Contact.Name == (string)args[0]);
                    if (queued == null || device.LoginTerminal == null)
                        throw Faults.OperationFailure(name, Faults.InvalidRequest, "No queued contact " + args[0] + " or the agent is not logged in.");
                    Retrieve(queued, device.LoginTerminal.Address, name);
                    return true;
            }
            if (device.Type == "Connection" && name.StartsWith("Give", StringComparison.Ordinal))
            {
                result = GiveTreatment(ControlledRoutePoint(device, name), name.Substring(4), args).Description;
                return true;
            }
            return false;
        }

        //---------------------------------------------------------------
        // Transfer, conference, consult
        //---------------------------------------------------------------
        private static void CheckActive(Device termConn)
        {
            if (termConn.State.CurrentState != "Active")
                throw Faults.InvalidState(termConn, "The terminal connection is not active.");
        }

        private void BlindTransfer(Device termConn, string destination, string operation)
        {
            CheckActive(termConn);
            Device contact = termConn.Connection.Contact;
            CheckDestination(destination, termConn.Connection.Address, operation);
            if (Connections(contact).Count() < 2)
                throw Faults.InvalidState(termConn, "There is no other party to transfer.");
            Reach(contact, destination, "TransferComplete");
            EndConnection(termConn.Connection, "TransferComplete");
        }

        /// <summary>Holds the call and places a second one from the same terminal; the held leg names it.</summary>
        private Device StartConsultation(Device termConn, string destination, string property, string reason, string operation)
        {
            CheckActive(termConn);
            Device address = termConn.Connection.Address;
            CheckDestination(destination, address, operation);
            SetState(termConn, "Held", reason);
            Device consult = Originate(address, termConn.Terminal, destination, termConn.Connection.Contact.ContactTypes.First(), reason, operation);
            consult.Props["MainContactID"] = termConn.Connection.Contact.Name;
            SetConsult(termConn, property, consult);
            return consult;
        }

        private void SetConsult(Device termConn, string property, Device consult)
        {
            termConn.Props[property] = consult == null ? null : consult.Description;
            RefreshCapabilities(termConn);
            SendProperty(termConn, termConn.Terminal, property, termConn.Props[property]);
        }

        private Device Consultation(Device termConn, object[] args, string property, string operation)
        {
            CCTResourceDescription named = termConn.Props[property] as CCTResourceDescription;
            Device consult = named == null ? null : Get(named.ID);
            if (consult == null || (args.Length > 0 && (Guid)args[0] != consult.ID))
                throw Faults.InvalidState(termConn, "There is no consultation to complete.");
            return consult;
        }

        /// <summary>The far parties of the held call now talk to the consulted party; this terminal's legs end.</summary>
        private void CompleteTransfer(Device termConn, Device consult, string operation)
        {
            Device contact = termConn.Connection.Contact;
            Device consultLeg = Connections(consult).FirstOrDefault(c => c.Address == termConn.Connection.Address);
            SetConsult(termConn, "TransferConsultContact", null);
            foreach (Device far in Connections(contact).Where(c => c != termConn.Connection))
                MoveParty(far, consult, "TransferComplete");
            Release(contact, "TransferComplete");
            if (consultLeg != null)
                Disconnect(consultLeg, "TransferComplete");
        }

        /// <summary>Brings the other call's parties into this call, which becomes active again.</summary>
        private Device Join(Device termConn, Device other, string reason, string operation)
        {
            Device contact = termConn.Connection.Contact;
            foreach (Device far in Connections(other).Where(c => c.Address != termConn.Connection.Address))
                MoveParty(far, contact, reason);
            Release(other, reason);
            foreach (string property in ConsultProperties)
            {
                CCTResourceDescription named = termConn.Props[property] as CCTResourceDescription;
                if (named != null && named.ID == other.ID)
                    SetConsult(termConn, property, null);
            }
            if (termConn.State.CurrentState == "Held")
                SetState(termConn, "Active", reason);
            return contact;
        }

        /// <summary>A party's leg moves to another call: a new connection there, the old one ends.</summary>
        private void MoveParty(Device connection, Device contact, string reason)
        {
            Device moved = NewConnection(connection.Address, contact, "Established", reason);
            foreach (Device termConn in TermConns(connection).Where(t => t.State.CurrentState != "Ringing"))
                NewTermConn(termConn.Terminal, moved, termConn.State.CurrentState, reason);
            EndConnection(connection, reason);
        }

        //---------------------------------------------------------------
        // Supervisor monitoring
        //---------------------------------------------------------------
        private Device Monitor(Device contact, Device terminal, Device address, Device agentConnection, string operation)
        {
            if (terminal == null || address == null || terminal.Address != address)
                throw Faults.OperationFailure(operation, Faults.InvalidParameter, "The terminal is not on the address.");
            if (agentConnection != null && agentConnection.Contact != contact)
                throw Faults.OperationFailure(operation, Faults.InvalidParameter, "The connection is not one of the contact's.");
            if (!Connections(contact).Any(c => c.State.CurrentState == "Established"))
                throw Faults.InvalidState(contact, "The contact has no established party to monitor.");
            Device connection = NewConnection(address, contact, "Established", operation);
            NewTermConn(terminal, connection, "Active", operation);
            if (operation != "BargeIn" && !(bool)contact.Props["IsMonitored"])
            {
                contact.Props["IsMonitored"] = true;
                SendContactProperty(contact, "IsMonitored", true);
            }
            return connection;
        }

        //---------------------------------------------------------------
        // Route points and treatments
        //---------------------------------------------------------------
        private Device RoutePointConnection(Device connection, string operation)
        {
            if (connection.Specialization != "RoutePoint")
                throw Faults.OperationFailure(operation, Faults.InvalidRequest, "Only a route point connection can do that.");
            return connection;
        }

        /// <summary>A route point connection may be routed or given treatments only while its route point is controlled.</summary>
        private Device ControlledRoutePoint(Device connection, string operation)
        {
            if (!RoutePointConnection(connection, operation).Address.Controlled)
                throw Faults.OperationFailure(operation, Faults.InvalidRequest, "The route point " + connection.Address.Name + " is not under control.");
            return connection;
        }

        /// <summary>A call reaching a route point is offered to its controller, or else queues there.</summary>
        private Device Queue(Device routePoint, Device contact, string reason)
        {
            Device connection = NewConnection(routePoint, contact, routePoint.Controlled ? "Offered" : "Queued", reason);
            connection.Props["CurrentTreatment"] = 0;
            if (!(bool)contact.Props["HasRoutePointConnection"])
            {
                contact.Props["HasRoutePointConnection"] = true;
                SendContactProperty(contact, "HasRoutePointConnection", true);
            }
            return connection;
        }

        private Device GiveTreatment(Device routePoint, string treatment, object[] args)
        {
            int type = Array.IndexOf(Treatments, treatment);
            if (type <= 0)
                throw Faults.MethodNotFound("Give" + treatment);
            string addressName = args.Length > 0 ? (string)args[0] : null;
            Device address = _devices.FirstOrDefault(d => d.Type == "Address" && d.Specialization == "Treatment" && (addressName == null || d.Name == addressName));
            if (address == null)
                throw Faults.OperationFailure("Give" + treatment, 9, "No treatment address " + addressName + ".");
            foreach (Device old in Connections(routePoint.Contact).Where(c => c.Specialization == "Treatment"))
                EndConnection(old, "DefaultTreatment");
            Device connection = NewConnection(address, routePoint.Contact, "Established", "DefaultTreatment");
            connection.Props["TreatmentType"] = type;
            connection.Props["TreatmentParameter"] = args.Length > 1 ? (string)args[1] ?? "" : "";
            connection.Props["ReturnValue"] = "";
            connection.Props["IsInterruptible"] = args.Length > 2 && (bool)args[2];
            routePoint.Props["CurrentTreatment"] = type;
            SendProperty(routePoint, routePoint.Address, "Treatment", type);
            return connection;
        }

        private void EndRoutePoint(Device routePoint, string reason)
        {
            foreach (Device treatment in Connections(routePoint.Contact).Where(c => c.Specialization == "Treatment"))
                EndConnection(treatment, reason);
            EndConnection(routePoint, reason);
        }

        private void Retrieve(Device routePoint, Device agentAddress, string operation)
        {
            if (agentAddress == null || agentAddress.Specialization != "Agent")
                throw Faults.OperationFailure(operation, Faults.InvalidParameter, "Calls are retrieved to an agent address.");
            Reach(routePoint.Contact, agentAddress.Name, "Default");
            EndRoutePoint(routePoint, "Default");
        }
    }
}
