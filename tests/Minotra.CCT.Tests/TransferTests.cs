/*
 * Drives call control on a StandIn server: blind, supervised and consult transfers, conferences,
 * supervisor observe and barge-in, and route-point treatments, routing and retrieval. Tests
 * connect with StandIn.ConnectAndAcquire so resources are acquired before use. Most then use
 * CallEvents to obtain the event for a named terminal or address reaching a given state. Values
 * the server updates asynchronously, such as consult contacts and connection states, are checked
 * through StandIn.WaitUntil rather than read at once.
 */
using System;
using System.Linq;
using Xunit;

namespace Minotra.CCT.Tests
{
    /// <summary>Transfer and conference, supervisor monitoring, route points.</summary>
    public class TransferTests
    {
        /// <summary>
        /// Originates from address 5001 on terminal Line5001 and returns the local terminal
        /// connection once it is reported Active, so each scenario starts from an Active outgoing
        /// call.
        /// </summary>
        private static ITerminalConnection Call(ISession session, CallEvents events, string destination)
        {
            session.GetAddress("5001").Originate(session.GetTerminal("Line5001"), destination);
            return events.TermConn("Line5001", TerminalConnectionState.Active).TerminalConnection;
        }

        [Fact]
        public void CallsAreTransferredAndConferenced()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                CallEvents events = new CallEvents(toolkit, session);

                // The blind transfer to 2000 rings Phone2000 and drops Line5001, both with reason
                // TransferComplete. The contact stays in CurrentContacts because 2000 is one of
                // this session's addresses.
                ITerminalConnection blind = Call(session, events, "6135550100");
                IContact blindContact = blind.Contact;
                blind.BlindTransfer("2000");
                Assert.Equal(Reason.TransferComplete, events.TermConn("Phone2000", TerminalConnectionState.Ringing).Reason);
                Assert.Equal(Reason.TransferComplete, events.TermConn("Line5001", TerminalConnectionState.Dropped).Reason);
                Assert.Contains(blindContact, session.CurrentContacts);
                blindContact.Drop();

                ITerminalConnection held = Call(session, events, "6135550101");
                // The supervised transfer holds the original leg and returns the consult contact.
                // The held connection records it as TransferConsultContact, not
                // ConferenceConsultContact. Completing the transfer drops the held leg and leaves
                // the consult call joining 2000 and the outside number.
                IContact consult = held.InitiateSupervisedTransfer("2000");
                Assert.Equal(Reason.TransferInitiated, events.TermConn("Line5001", TerminalConnectionState.Held).Reason);
                StandIn.WaitUntil(() => held.TransferConsultContact == consult);
                Assert.Null(held.ConferenceConsultContact);
                Assert.True(held.GetCapabilities().CanCompleteTransfer);
                held.CompleteSupervisedTransfer();
                events.TermConns.Next(e => e.TerminalConnection == held && e.NewState == TerminalConnectionState.Dropped);
                StandIn.WaitUntil(() => consult.Connections.Select(c => c.Address.Name).OrderBy(n => n).SequenceEqual(new[] { "2000", "6135550101" }));
                consult.Drop();

                ITerminalConnection conference = Call(session, events, "6135550102");
                // The conference consult is tracked in ConferenceConsultContact until
                // CompleteConference. After that the original contact holds 5001, 5002 and the
                // outside party, and the consult reference is polled until it clears.
                IContact added = conference.InitiateConference("5002");
                StandIn.WaitUntil(() => conference.ConferenceConsultContact == added);
                conference.CompleteConference(added);
                Assert.Equal(Reason.ConferenceComplete, events.TermConns.Next(e => e.TerminalConnection == conference && e.NewState == TerminalConnectionState.Active).Reason);
                Assert.Equal(new[] { "5001", "5002", "6135550102" }, conference.Contact.Connections.Select(c => c.Address.Name).OrderBy(n => n));
                StandIn.WaitUntil(() => conference.ConferenceConsultContact == null);
                conference.Contact.Drop();

                ITerminalConnection first = Call(session, events, "6135550103");
                // Consult places a second call. Its 5001 leg is joined into the first call, and
                // JoinConference returns the consulted contact with all three parties. Joining a
                // connection to itself throws InvalidPartyException.
                IContact consulted = first.Consult("6135550104");
                StandIn.WaitUntil(() => first.ConsultContact == consulted);
                ITerminalConnection second = consulted.Connections.Single(c => c.Address.Name == "5001").TerminalConnections.Single();
                IContact joined = second.JoinConference(first);
                Assert.Same(consulted, joined);
                Assert.Equal(new[] { "5001", "6135550103", "6135550104" }, joined.Connections.Select(c => c.Address.Name).OrderBy(n => n));
                Assert.Throws<InvalidPartyException>(() => second.JoinConference(second));
                toolkit.Disconnect();
            }
        }

        [Fact]
        public void SupervisorMonitorsAgentCalls()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit agentToolkit = standIn.NewToolkit();
                ISession agentSession = StandIn.ConnectAndAcquire(agentToolkit);
                Toolkit toolkit = standIn.NewToolkit();
                // Setting Workstation to Line5100 leaves this session with only address 5100, as
                // the Addresses assertion checks. The agent's call is placed from a separate
                // session.
                toolkit.Workstation = "Line5100";
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                CallEvents events = new CallEvents(toolkit, session);
                ITerminal terminal = session.GetTerminal("Line5100");
                IAddress address = session.GetAddress("5100");
                Assert.Equal(new[] { "5100" }, session.Addresses.Select(a => a.Name));

                // The agent's address is reached through the supervisor's agent list and grants
                // this session only Monitor permission.
                IAgent agent = session.Supervisors.Single().Agents.Single(a => a.UserID == "agent1");
                IAddress agentAddress = agent.Terminals.Single().RelatedAddresses.Single();
                Assert.Equal(AccessPermissions.Monitor, agentAddress.Permissions);

                agentSession.GetAddress("5001").Originate(agentSession.GetTerminal("Line5001"), "6135550100");
                // The agent's call enters this session's scope. Monitoring waits until the agent's
                // leg is Established.
                IContact contact = events.Scope.Next(e => e.EnteringScope).Contact;
                IConnection agentLeg = contact.Connections.Single(c => c.Address == agentAddress);
                StandIn.WaitUntil(() => agentLeg.CurrentState == ConnectionState.Established);
                Assert.Equal(AccessPermissions.Monitor, contact.Permissions);

                // From Line5100 on 5100 the capabilities allow barge-in and observe, but not
                // whisper.
                Assert.True(contact.GetCapabilities().CanBargeInFrom(terminal, address));
                Assert.True(contact.GetCapabilities().CanObserveFrom(terminal, address));
                Assert.False(contact.GetCapabilities().CanWhisperFrom(terminal, address));
                // Observe adds a connection on 5100 with reason Observe, after which the contact
                // reports IsMonitored. A later BargeIn from the same terminal gives reason
                // BargeIn.
                IConnection observer = contact.Observe(terminal, address, agentLeg);
                Assert.Equal(Reason.Observe, observer.StateReason);
                Assert.Equal("5100", observer.Address.Name);
                StandIn.WaitUntil(() => contact.IsMonitored);
                Assert.Equal(Reason.BargeIn, contact.BargeIn(terminal, address).StateReason);

                // The second call, from Phone2000, also enters scope, but BargeIn on it throws
                // PermissionException.
                agentSession.GetAddress("2000").Originate(agentSession.GetTerminal("Phone2000"), "6135550101");
                IContact unsupervised = events.Scope.Next(e => e.EnteringScope).Contact;
                Assert.Throws<PermissionException>(() => unsupervised.BargeIn(terminal, address));
                toolkit.Disconnect();
                agentToolkit.Disconnect();
            }
        }

        [Fact]
        public void MonitoringNeedsCapabilitiesAndContactTypes()
        {
            using (StandIn standIn = new StandIn())
            {
                // Whether monitoring is possible depends on the monitoring terminal and the
                // contact type. From Line5002 the voice call can be barged into but the email
                // contact cannot, and Phone2000 cannot barge into the voice call.
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                IContact voice = session.GetAddress("5001").Originate(session.GetTerminal("Line5001"), "6135550100");
                // This overload originates from the terminal with an explicit contact type, Email,
                // which is one of the types Line5001 lists.
                IContact email = session.GetTerminal("Line5001").Originate(session.GetAddress("5001"), "6135550101", "Email");

                Assert.False(voice.GetCapabilities().CanBargeInFrom(session.GetTerminal("Phone2000"), session.GetAddress("2000")));
                Assert.True(voice.GetCapabilities().CanBargeInFrom(session.GetTerminal("Line5002"), session.GetAddress("5002")));
                Assert.False(email.GetCapabilities().CanBargeInFrom(session.GetTerminal("Line5002"), session.GetAddress("5002")));
                Assert.False(email.GetCapabilities().CanObserveFrom(session.GetTerminal("Line5002"), session.GetAddress("5002")));
                toolkit.Disconnect();
            }
        }

        [Fact]
        public void RoutePointGivesTreatmentsRoutesAndRetrieves()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                CallEvents events = new CallEvents(toolkit, session);
                Received<ConnectionPropertyEventArgs> treatments = new Received<ConnectionPropertyEventArgs>();
                // The treatment handler is wrapped with CreateEventHandler before subscribing, and
                // each treatment given then reports ChangedProperty Treatment.
                session.ConnectionPropertyChanged += toolkit.CreateEventHandler(new ConnectionPropertyEventHandler(treatments.Add));
                ((IRoutePointAddress)session.GetAddress("7000")).Control();

                IContact contact = session.GetAddress("2000").Originate(session.GetTerminal("Phone2000"), "7000");
                IRoutePointConnection queued = (IRoutePointConnection)events.Connection("7000", ConnectionState.Offered).Connection;
                // Accept moves the offered connection to Alerting. The contact then reports
                // HasRoutePointConnection with no treatment yet.
                queued.Accept();
                events.Connection("7000", ConnectionState.Alerting);
                StandIn.WaitUntil(() => contact.HasRoutePointConnection);
                Assert.Equal(Treatment.None, queued.CurrentTreatment);

                // Music and a recorded announcement are both given through treatment address 7500,
                // and each updates CurrentTreatment. The interruptible announcement starts with an
                // empty ReturnValue.
                ITreatmentConnection music = queued.GiveMusic("7500", "jazz");
                Assert.Equal(Treatment.Music, music.TreatmentType);
                Assert.Equal("jazz", music.TreatmentParameter);
                Assert.Equal("7500", music.Address.Name);
                Assert.Equal(RoutePointConnectionProperty.Treatment, treatments.Next().ChangedProperty);
                Assert.Equal(Treatment.Music, queued.CurrentTreatment);
                ITreatmentConnection announcement = queued.GiveRAN("7500", "welcome.wav", true);
                Assert.True(announcement.IsInterruptible);
                Assert.Equal("", announcement.ReturnValue);
                Assert.Equal(Treatment.RAN, queued.CurrentTreatment);

                // Route sends the call to 5001 and disconnects the route-point connection with
                // reason Route, yet HasRoutePointConnection stays true afterwards.
                IConnection routed = queued.Route("5001");
                Assert.Equal("5001", routed.Address.Name);
                Assert.Equal(Reason.Route, events.Connection("7000", ConnectionState.Disconnected).Reason);
                Assert.True(contact.HasRoutePointConnection);

                session.GetAddress("2000").Originate(session.GetTerminal("Phone2000"), "7000");
                IRoutePointConnection second = (IRoutePointConnection)events.Connection("7000", ConnectionState.Offered).Connection;
                // Alert instead of Accept also reaches Alerting. Retrieve then pulls the call to
                // agent address 5002, which starts alerting, and Route with a null destination
                // throws ArgumentNullException.
                second.Alert();
                events.Connection("7000", ConnectionState.Alerting);
                second.Retrieve((IAgentAddress)session.GetAddress("5002"));
                events.Connection("5002", ConnectionState.Alerting);
                Assert.Throws<ArgumentNullException>(() => second.Route(null));
                toolkit.Disconnect();
            }
        }
    }
}
