// Part of the CCT server stand-in (see CCTServer.cs): property reads and writes and method calls
// on the switch's resources, with the events each change sends.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ServiceModel;
using Minotra.CCT.WCF;

namespace Minotra.CCT.Stubs
{
    /// <summary>The typed faults the toolkit maps to its exceptions.</summary>
    internal static class Faults
    {
        public const int AgentLoginFailed = 26, AgentAlreadyLoggedIn = 27, InvalidParameter = 14, InvalidRequest = 15;

        public static FaultException OperationFailure(string operation, int error, string message)
        {
            return new FaultException<OperationFailureFault>(new OperationFailureFault(message, operation, error), message);
        }

        public static FaultException MethodNotFound(string name)
        {
            return new FaultException<MethodNotFoundFault>(new MethodNotFoundFault("Not supported here: " + name, name), "Not supported here: " + name);
        }

        public static FaultException ResourceNotFound(Guid id)
        {
            return new FaultException<ResourceNotFoundFault>(new ResourceNotFoundFault("No such resource.", id), "No such resource.");
        }

        public static FaultException InvalidState(Device device, string message)
        {
            return new FaultException<InvalidStateFault>(new InvalidStateFault(message, device.Type, device.State.CurrentState), message);
        }
    }

    public partial class SwitchModel
    {
        //---------------------------------------------------------------
        // Property reads
        //---------------------------------------------------------------
        internal object GetProperty(Session session, Device device, string name)
        {
            switch (device.Type + "/" + name)
            {
                case "Address/StateReasonMessage":
                case "Terminal/StateReasonMessage":
                case "User/StateReasonMessage":
                    return device.State.Reason == "Default" ? "" : device.State.Reason;
                case "Address/URI":
                    return "tel:" + device.Name;
                case "Address/DoNotDisturb":
                case "Terminal/DoNotDisturb":
                    return device.DoNotDisturb;
                case "Address/ForwardingInstructions":
                case "Terminal/ForwardingInstructions":
                    return device.Forwarding;
                case "Address/IsForwarded":
                case "Terminal/IsForwarded":
                    return device.Forwarding != null && device.Forwarding.Count > 0;
                case "Address/MessageWaiting":
                    return device.MessageWaiting;
                case "Address/IsControlled":
                    return device.Controlled;
                case "Terminal/ContactTypes":
                case "User/ContactTypes":
                    return new List<string>(device.ContactTypes);
                case "Terminal/DefaultContactType":
                    return device.ContactTypes.FirstOrDefault() ?? "";
                case "Terminal/LoginID":
                    return device.Agent == null ? null : device.Agent.LoginID;
                case "User/FirstName":
                    return device.FirstName;
                case "User/LastName":
                    return device.LastName;
                case "User/FullName":
                    return device.LastName + ", " + device.FirstName;
                case "User/Supervisor":
                    Device supervisor = SupervisorOf(device);
                    return supervisor == null ? null : supervisor.Description;
                case "User/Notification":
                    return device.Notification;
                case "User/IsLoggedIn":
                    return device.LoggedIn;
                case "User/StaticVoiceTerminal":
                    return device.VoiceTerminal == null ? null : device.VoiceTerminal.Description;
                case "User/OffsiteSettings":
                    return new List<string>(device.OffsiteSettings ?? new List<string> { "Mode=Disabled" });
                case "User/OffsiteStatus":
                    return new List<string>(device.OffsiteStatus ?? new List<string> { "State=Inactive" });
                case "User/OffsiteServer":
                    return device.OffsiteServer;
            }
            object value;
            if (TryGetCallProperty(device, name, out value))
                return value;
            // An agent terminal nobody is logged in on is not ready.
            Device agent = AgentOf(device);
            if (agent != null || (device.Type == "Terminal" && device.IsAgent))
            {
                switch (name)
                {
                    case "ReadyStatus":
                        return agent == null ? new CCTReadyStatus(false, null, "NotReady") : ReadyStatus(agent);
                    case "IsReady":
                        return agent != null && agent.Ready;
                    case "NotReadyReasonCode":
                        return agent == null || agent.Ready ? null : agent.ReasonCode;
                }
            }
            throw Faults.MethodNotFound(name);
        }

        private Device SupervisorOf(Device agent)
        {
            return _devices.FirstOrDefault(d => d.Type == "User" && d.Name == agent.SupervisorName);
        }

        /// <summary>The agent user behind a user or an agent terminal (the one logged in there).</summary>
        private Device AgentOf(Device device)
        {
            if (device.Type == "User" && device.Specialization.StartsWith("Agent", StringComparison.Ordinal))
                return device;
            if (device.Type == "Terminal" && device.IsAgent)
                return device.Agent;
            return null;
        }

        //---------------------------------------------------------------
        // Property writes
        //---------------------------------------------------------------
        internal void SetProperty(Session session, Device device, string name, object value)
        {
            switch (device.Type + "/" + name)
            {
                case "Address/DoNotDisturb":
                case "Terminal/DoNotDisturb":
                    device.DoNotDisturb = (bool)value;
                    SendProperty(device, device, "DoNotDisturb", device.DoNotDisturb);
                    return;
                case "Address/ForwardingInstructions":
                case "Terminal/ForwardingInstructions":
                    device.Forwarding = value as ArrayList;
                    SendProperty(device, device, "Forwarding", device.Forwarding != null && device.Forwarding.Count > 0);
                    return;
                case "Address/MessageWaiting":
                    device.MessageWaiting = value as CCTMessageWaiting;
                    SendProperty(device, device, "MessageWaiting", device.MessageWaiting);
                    return;
                case "User/StaticVoiceTerminal":
                    device.VoiceTerminal = value == null ? null : Get((Guid)value);
                    SendProperty(device, device, "VoiceTerminal", value);
                    return;
                case "User/OffsiteServer":
                    device.OffsiteServer = value as CCTServerEndpoint;
                    return;
            }
            if (TrySetCallProperty(device, name, value))
                return;
            Device agent = AgentOf(device);
            if (agent != null && (name == "IsReady" || name == "NotReadyReasonCode"))
            {
                if (!agent.LoggedIn)
                    throw Faults.InvalidState(agent, "The agent is not logged in.");
                if (name == "IsReady")
                    SetReady(agent, (bool)value, null);
                else
                    SetReady(agent, value == null, value as string);
                return;
            }
            throw Faults.MethodNotFound(name);
        }

        //---------------------------------------------------------------
        // Methods
        //---------------------------------------------------------------
        internal object Call(Session session, Device device, string name, object[] args)
        {
            args = args ?? new object[0];
            object result;
            if (TryCallOnCall(device, name, args, out result))
                return result;
            switch (device.Type + "/" + name)
            {
                case "User/Login":
                    // Login(), Login(password), Login(state), Login(password, state)
                    LoginAgent(device, device.Terminals.FirstOrDefault(t => t.IsAgent), args.OfType<string>().FirstOrDefault(), args.OfType<int>().DefaultIfEmpty(0).First(), name);
                    return null;
                case "Terminal/Login":
                    // Login(id), Login(id, state), Login(id, password), Login(id, password, state)
                    string loginId = (string)args[0];
                    Device agent = _devices.FirstOrDefault(d => d.Type == "User" && d.LoginID == loginId);
                    if (agent == null || !device.IsAgent)
                        throw Faults.OperationFailure(name, Faults.AgentLoginFailed, "No agent has the login ID " + loginId + ".");
                    LoginAgent(agent, device, args.Skip(1).OfType<string>().FirstOrDefault(), args.OfType<int>().DefaultIfEmpty(0).First(), name);
                    return null;
                case "User/Logout":
                    LogoutAgent(device, name);
                    return null;
                case "Terminal/Logout":
                    if (device.Agent == null)
                        throw Faults.InvalidState(device, "No agent is logged in on this terminal.");
                    LogoutAgent(device.Agent, name);
                    return null;
                case "User/LoginOffsite":
                    List<string> settings = device.OffsiteSettings ?? new List<string>();
                    if (settings.Count == 0)
                        throw Faults.OperationFailure(name, Faults.InvalidRequest, "The agent " + device.Name + " may not log in offsite.");
                    if (!settings.Contains("AlternatePhoneAllowed=True") && !settings.Contains("Phone=" + args[0]))
                        throw Faults.OperationFailure(name, Faults.InvalidParameter, "The phone " + args[0] + " is not one of the agent's offsite phones.");
                    LoginAgent(device, device.Terminals.FirstOrDefault(t => t.IsAgent), (string)args[1], 0, name);
                    device.OffsiteStatus = new List<string> { "Phone=" + args[0], "Permanent=" + (device.OffsiteSettings != null && device.OffsiteSettings.Contains("Mode=Permanent")), "State=Idle" };
                    SendProperty(device, device, "OffsiteStatus", device.OffsiteStatus);
                    return null;
                case "User/RecoverOffsite":
                    if (device.OffsiteStatus == null)
                        throw Faults.InvalidState(device, "The agent has no offsite login to recover.");
                    device.OffsiteStatus = device.OffsiteStatus.Where(s => !s.StartsWith("State=", StringComparison.Ordinal)).Concat(new[] { "State=Idle" }).ToList();
                    SendProperty(device, device, "OffsiteStatus", device.OffsiteStatus);
                    return null;
                case "User/ClearNotification":
                    device.Notification = null;
                    SendProperty(device, device, "Notification", null);
                    return null;
                case "User/ForceLogout":
                case "User/ForceReady":
                case "User/ForceNotReady":
                    Supervise(device, Get((Guid)args[0]), name, args.Length > 1 ? args[1] as string : null);
                    return null;
                case "Address/Control":
                case "Address/ReleaseControl":
                    if (device.Specialization != "RoutePoint")
                        break;
                    device.Controlled = name == "Control";
                    SendProperty(device, device, "Controlled", device.Controlled);
                    return null;
            }
            throw Faults.MethodNotFound(name);
        }

        //---------------------------------------------------------------
        // Agents
        //---------------------------------------------------------------
        private void LoginAgent(Device agent, Device terminal, string password, int state, string operation)
        {
            if (agent.LoggedIn)
                throw Faults.OperationFailure(operation, Faults.AgentAlreadyLoggedIn, "The agent " + agent.Name + " is logged in already.");
            if (terminal == null)
                throw Faults.OperationFailure(operation, 49, "The agent " + agent.Name + " has no agent terminal.");
            if (terminal.Agent != null)
                throw Faults.OperationFailure(operation, Faults.AgentLoginFailed, "Another agent is logged in on " + terminal.Name + ".");
            if (agent.Password != null && agent.Password != password)
                throw Faults.OperationFailure(operation, Faults.AgentLoginFailed, "The password is wrong.");
            agent.LoggedIn = true;
            agent.LoginTerminal = terminal;
            terminal.Agent = agent;
            SendProperty(agent, agent, "LoggedIn", true);
            SendProperty(terminal, terminal, "AgentLoggedIn", agent.LoginID);
            SetReady(agent, state == 1, null);
        }

        private void LogoutAgent(Device agent, string operation)
        {
            if (!agent.LoggedIn)
                throw Faults.InvalidState(agent, "The agent " + agent.Name + " is not logged in.");
            Device terminal = agent.LoginTerminal;
            bool offsite = agent.OffsiteStatus != null;
            agent.LoggedIn = false;
            agent.Ready = false;
            agent.ReasonCode = null;
            agent.OffsiteStatus = null;
            SendProperty(agent, agent, "LoggedIn", false);
            SendReadyStatus(agent);
            if (offsite)
                SendProperty(agent, agent, "OffsiteStatus", GetProperty(null, agent, "OffsiteStatus"));
            agent.LoginTerminal = null;
            terminal.Agent = null;
            SendProperty(terminal, terminal, "AgentLoggedOut", agent.LoginID);
        }

        private void SetReady(Device agent, bool ready, string reasonCode)
        {
            agent.Ready = ready;
            agent.ReasonCode = ready ? null : reasonCode;
            SendReadyStatus(agent);
        }

        private void SendReadyStatus(Device agent)
        {
            CCTReadyStatus status = ReadyStatus(agent);
            agent.Props["DetailedState"] = status.DetailedState;
            SendProperty(agent, agent, "ReadyStatus", status);
            if (agent.LoginTerminal != null)
                SendProperty(agent.LoginTerminal, agent.LoginTerminal, "ReadyStatus", status);
        }

        /// <summary>Ready, or not ready (pending while on a call), or after call work for an after-call-work code.</summary>
        private CCTReadyStatus ReadyStatus(Device agent)
        {
            string state = "NotReady";
            if (agent.LoggedIn && agent.Ready)
            {
                state = "Ready";
            }
            else if (agent.LoggedIn)
            {
                CCTCode code = agent.ReasonCode == null ? null : _codes.FirstOrDefault(c => c.Number == agent.ReasonCode);
                bool afterCallWork = code != null && CCTCodeType.IsAfterCallWorkCode(code.Type);
                bool onCall = IsOnCall(agent);
                state = afterCallWork ? (onCall ? "ACWPending" : "ACW") : (onCall ? "NotReadyPending" : "NotReady");
            }
            return new CCTReadyStatus(agent.Ready, agent.ReasonCode, state);
        }

        /// <summary>A supervisor forces one of its agents and leaves the agent a notification.</summary>
        private void Supervise(Device supervisor, Device agent, string operation, string reasonCode)
        {
            if (agent == null || agent.SupervisorName != supervisor.Name)
                throw Faults.OperationFailure(operation, Faults.InvalidParameter, "The agent is not supervised by " + supervisor.Name + ".");
            int code;
            switch (operation)
            {
                case "ForceLogout":
                    LogoutAgent(agent, operation);
                    code = 1;
                    break;
                case "ForceReady":
                    if (!agent.LoggedIn)
                        throw Faults.InvalidState(agent, "The agent is not logged in.");
                    SetReady(agent, true, null);
                    code = 2;
                    break;
                default:
                    if (!agent.LoggedIn)
                        throw Faults.InvalidState(agent, "The agent is not logged in.");
                    SetReady(agent, false, reasonCode);
                    code = 3;
                    break;
            }
            agent.Notification = new CCTUserNotification(code, operation, new ReadOnlyCollection<string>(new List<string> { supervisor.Name }));
            SendProperty(agent, agent, "Notification", agent.Notification);
        }
    }
}
