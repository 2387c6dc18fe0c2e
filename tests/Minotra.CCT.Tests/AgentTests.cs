using System;
using System.Linq;
using Xunit;

namespace Minotra.CCT.Tests
{
    /// <summary>Agent login and ready states, offsite agents, supervisors, forwarding and do not disturb, route point control.</summary>
    public class AgentTests
    {
        /// <summary>
        /// Single fails the test at once when no agent, or more than one, carries the given user
        /// ID.
        /// </summary>
        private static IAgent Agent(ISession session, string name)
        {
            return session.Agents.Single(a => a.UserID == name);
        }

        [Fact]
        public void AgentLogsInGoesReadyNotReadyAndLogsOut()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                Received<UserPropertyEventArgs> changes = new Received<UserPropertyEventArgs>();
                // The handler is attached before Login, so the login-status event that Login
                // raises is recorded.
                session.UserPropertyChanged += toolkit.CreateEventHandler(new UserPropertyEventHandler(changes.Add));
                IAgent agent = Agent(session, "agent1");
                IAgentTerminal terminal = (IAgentTerminal)session.GetTerminal("Line5001");

                agent.Login(AgentState.NotReady);

                // The event matching the predicate is taken from the recorded ones, and only then
                // is the agent's state read.
                Assert.True(((LoginStatusAgentProperty)changes.Next(e => e.ChangedProperty is LoginStatusAgentProperty).ChangedProperty).IsLoggedIn);
                Assert.True(agent.IsLoggedIn);
                Assert.Equal(AgentReadyState.NotReady, agent.ReadyState);
                Assert.Equal(new[] { "Line5001" }, agent.Terminals.Select(t => t.Name));
                Assert.Same(terminal, agent.StaticVoiceTerminal);
                // The supervisor comes from the supervisor attribute of the user's entry in the
                // switch data.
                Assert.Equal("super1", agent.Supervisor.UserID);
                // The agent terminal reports the login ID of the agent logged in on it, 1001 for
                // agent1.
                Assert.Equal("1001", terminal.LoginID);

                agent.IsReady = true;
                changes.Next(e => e.ChangedProperty is ReadyStatusAgentProperty && ((ReadyStatusAgentProperty)e.ChangedProperty).IsReady);
                Assert.True(agent.IsReady);
                Assert.Equal(AgentReadyState.Ready, agent.ReadyState);
                Assert.True(terminal.IsReady);

                // Setting a reason code is expected to make the agent not ready. The ready event
                // with IsReady false is taken before the code is read back from both the agent and
                // its terminal.
                agent.NotReadyReasonCode = "100";
                changes.Next(e => e.ChangedProperty is ReadyStatusAgentProperty && !((ReadyStatusAgentProperty)e.ChangedProperty).IsReady);
                Assert.Equal("100", agent.NotReadyReasonCode);
                Assert.Equal("100", terminal.NotReadyReasonCode);
                Assert.Equal(AgentReadyState.NotReady, agent.ReadyState);

                // Unlike 100, reason 200 is expected to move the agent into the ACW state rather
                // than plain NotReady.
                agent.NotReadyReasonCode = "200";
                changes.Next(e => e.ChangedProperty is ReadyStatusAgentProperty && ((ReadyStatusAgentProperty)e.ChangedProperty).ReadyState == AgentReadyState.ACW);
                Assert.Equal(AgentReadyState.ACW, agent.ReadyState);

                agent.Logout();
                changes.Next(e => e.ChangedProperty is LoginStatusAgentProperty && !((LoginStatusAgentProperty)e.ChangedProperty).IsLoggedIn);
                Assert.False(agent.IsLoggedIn);
                toolkit.Disconnect();
            }
        }

        [Fact]
        public void AgentTerminalLogsAgentInAndOut()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                Received<TerminalPropertyEventArgs> changes = new Received<TerminalPropertyEventArgs>();
                session.TerminalPropertyChanged += toolkit.CreateEventHandler(new TerminalPropertyEventHandler(changes.Add));
                IAgentTerminal terminal = (IAgentTerminal)session.GetTerminal("Line5002");

                // Logging in through the terminal with login ID 1002 is expected to log agent2 in.
                // It should also raise the terminal's AgentLoggedIn event.
                terminal.Login("1002", AgentState.Ready);

                changes.Next(e => e.ChangedProperty == AgentTerminalProperty.AgentLoggedIn);
                Assert.True(terminal.IsReady);
                Assert.True(Agent(session, "agent2").IsLoggedIn);
                terminal.NotReadyReasonCode = "101";
                // The reason set on the terminal is checked on the agent object, and the test
                // waits for it there before reading the terminal's ready flag.
                StandIn.WaitUntil(() => Agent(session, "agent2").NotReadyReasonCode == "101");
                Assert.False(terminal.IsReady);
                terminal.Logout();
                changes.Next(e => e.ChangedProperty == AgentTerminalProperty.AgentLoggedOut);
                Assert.False(terminal.IsReady);
                // After logout, a login with ID 4242 is expected to be refused with
                // AgentLoginException.
                Assert.Throws<AgentLoginException>(() => terminal.Login("4242"));
                toolkit.Disconnect();
            }
        }

        [Fact]
        public void LoginOfLoggedInAgentIsRefused()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                IAgent agent = Agent(session, "agent1");
                agent.Login();

                // A second login of a logged-in agent is refused with
                // AgentAlreadyLoggedInException carrying Error.AgentAlreadyLoggedIn. This holds
                // whether it comes through the agent or through its terminal with the same login
                // ID.
                AgentAlreadyLoggedInException error = Assert.Throws<AgentAlreadyLoggedInException>(() => agent.Login(AgentState.Ready));
                Assert.Equal(Error.AgentAlreadyLoggedIn, error.Error);
                Assert.Throws<AgentAlreadyLoggedInException>(() => ((IAgentTerminal)session.GetTerminal("Line5001")).Login("1001"));
                toolkit.Disconnect();
            }
        }

        [Fact]
        public void OffsiteAgentLogsInAndRecovers()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                Received<UserPropertyEventArgs> changes = new Received<UserPropertyEventArgs>();
                session.UserPropertyChanged += toolkit.CreateEventHandler(new UserPropertyEventHandler(changes.Add));
                IAgent agent = Agent(session, "agent1");

                OffsiteAgentSettings settings = agent.OffsiteSettings;
                Assert.Equal(OffsiteAgentMode.Permanent, settings.Mode);
                Assert.True(settings.Mandatory);
                Assert.Equal(new[] { "6135550101", "6135550102" }, settings.Phones);
                Assert.Equal(OffsiteCallState.Inactive, agent.OffsiteStatus.CallState);
#pragma warning disable 618
                agent.OffsiteServer = new ServerEndpoint(TransportType.TCP, "im.example", 5060);
                Assert.Equal("im.example", agent.OffsiteServer.Address);
#pragma warning restore 618

                // An offsite login to a configured phone is expected to raise an offsite-status
                // event naming that phone. It should also leave the call state Idle and log the
                // agent in.
                agent.LoginOffsite("6135550102", "");

                OffsiteStatusAgentProperty status = (OffsiteStatusAgentProperty)changes.Next(e => e.ChangedProperty is OffsiteStatusAgentProperty).ChangedProperty;
                Assert.Equal("6135550102", status.NewOffsiteStatus.Phone);
                Assert.Equal(OffsiteCallState.Idle, agent.OffsiteStatus.CallState);
                Assert.True(agent.IsLoggedIn);
                // Recovery raises another offsite-status event and leaves the call state Idle.
                agent.RecoverOffsite();
                changes.Next(e => e.ChangedProperty is OffsiteStatusAgentProperty);
                Assert.Equal(OffsiteCallState.Idle, agent.OffsiteStatus.CallState);
                // An offsite login by agent2 is expected to be refused with
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => Agent(session, "agent2").LoginOffsite("6135550101", ""));
                toolkit.Disconnect();
            }
        }

        [Fact]
        public void SupervisorForcesAgentsAndTheAgentIsNotified()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                session.ContactCenterCodesEnabled = ContactCenterCodesEnabledLevel.All;
                // Single requires that exactly one supervisor is visible to the session.
                ISupervisor supervisor = session.Supervisors.Single();
                IAgent agent = Agent(session, "agent1");
                Assert.Equal(new[] { "agent1", "agent2" }, supervisor.Agents.Select(a => a.UserID).OrderBy(n => n));
                agent.Login(AgentState.NotReady);

                // Each force action is checked through the agent's notification code, and the test
                // waits for that code before reading the agent's state.
                supervisor.ForceReady(agent);
                StandIn.WaitUntil(() => agent.Notification != null && agent.Notification.Code == NotificationCode.ForceReady);
                Assert.True(agent.IsReady);
                supervisor.ForceNotReady(agent, "900");
                StandIn.WaitUntil(() => agent.Notification.Code == NotificationCode.ForceNotReady);
                Assert.Equal("900", agent.NotReadyReasonCode);
                // The notification's single token is expected to be the user ID of the supervisor
                // who forced the change.
                Assert.Equal("super1", agent.Notification.Tokens.Single());
                supervisor.ForceLogout(agent);
                StandIn.WaitUntil(() => agent.Notification.Code == NotificationCode.ForceLogOff);
                Assert.False(agent.IsLoggedIn);

                // Clearing the notification is expected to bring it back to null.
                agent.ClearNotification();
                StandIn.WaitUntil(() => agent.Notification == null);
                // Forcing the supervisor's own user is expected to be rejected with
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => supervisor.ForceReady(Agent(session, "super1")));
                toolkit.Disconnect();
            }
        }

        [Fact]
        public void DoNotDisturbForwardingAndMessageWaiting()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                Received<AddressPropertyEventArgs> changes = new Received<AddressPropertyEventArgs>();
                session.AddressPropertyChanged += toolkit.CreateEventHandler(new AddressPropertyEventHandler(changes.Add));
                IAddress address = session.GetAddress("2000");
                ITerminal terminal = session.GetTerminal("Phone2000");

                address.DoNotDisturb = true;
                Assert.True(((DoNotDisturbAddressProperty)changes.Next(e => e.ChangedProperty is DoNotDisturbAddressProperty).ChangedProperty).NewDoNotDisturb);
                Assert.True(address.DoNotDisturb);

                // Only the second instruction carries an originator address, so only its filter is
                // expected to be SpecificAddress.
                address.ForwardingInstructions = new[] { new Forwarding("5001", ForwardCondition.OnBusy), new Forwarding("5002", ForwardCondition.Always, "6135550100") };
                changes.Next(e => e.ChangedProperty == AddressProperty.Forwarding);
                Assert.True(address.IsForwarded);
                Forwarding[] forwarding = address.ForwardingInstructions;
                Assert.Equal(new[] { "5001", "5002" }, forwarding.Select(f => f.DestinationAddress));
                Assert.Equal(ForwardFilter.SpecificAddress, forwarding[1].Filter);
                Assert.Equal("6135550100", forwarding[1].OriginatorAddress);

                // Message waiting with 3 messages is expected to raise an event carrying that
                // count and to set IsMessageWaiting.
                address.MessageWaitingDetails = new MessageWaiting(3);
                MessageWaitingAddressProperty waiting = (MessageWaitingAddressProperty)changes.Next(e => e.ChangedProperty is MessageWaitingAddressProperty).ChangedProperty;
                Assert.Equal(3, waiting.NewMessageWaiting.NumberOfMessages);
                Assert.True(address.IsMessageWaiting);

                // Only address events are recorded in this test, so for terminal features it waits
                // on the terminal's own properties instead.
                terminal.DoNotDisturb = true;
                StandIn.WaitUntil(() => terminal.DoNotDisturb);
                terminal.ForwardingInstructions = new[] { new Forwarding("2000") };
                StandIn.WaitUntil(() => terminal.IsForwarded);
                // An empty instruction array is expected to clear the terminal's forwarding.
                terminal.ForwardingInstructions = new Forwarding[0];
                StandIn.WaitUntil(() => !terminal.IsForwarded);
                toolkit.Disconnect();
            }
        }

        [Fact]
        public void RoutePointIsControlledAndReleased()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                Received<AddressPropertyEventArgs> changes = new Received<AddressPropertyEventArgs>();
                session.AddressPropertyChanged += toolkit.CreateEventHandler(new AddressPropertyEventHandler(changes.Add));
                IRoutePointAddress routePoint = (IRoutePointAddress)session.GetAddress("7000");
                Assert.False(routePoint.IsControlled);

                routePoint.Control();
                changes.Next(e => e.ChangedProperty == RoutePointAddressProperty.Controlled);
                Assert.True(routePoint.IsControlled);
                routePoint.ReleaseControl();
                StandIn.WaitUntil(() => !routePoint.IsControlled);
                toolkit.Disconnect();
            }
        }

        [Fact]
        public void ControlCallsWaitForAcquisition()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                // With manual acquisition the test expects control calls to throw
                // NotSupportedException. They should work only after the agent is marked for
                // acquisition and AcquireResources has run.
                toolkit.ManualAcquisition = true;
                ISession session = toolkit.Connect();
                IAgent agent = Agent(session, "agent1");

                Assert.Throws<NotSupportedException>(() => agent.Login());
                Assert.Throws<NotSupportedException>(() => session.GetAddress("2000").DoNotDisturb = true);
                session.MarkForAcquisition(agent);
                session.AcquireResources();
                agent.Login();
                Assert.True(agent.IsLoggedIn);
                toolkit.Disconnect();
            }
        }
    }
}
