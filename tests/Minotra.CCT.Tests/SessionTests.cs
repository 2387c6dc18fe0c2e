/*
 * Exercises the toolkit's session life cycle against CCT servers that StandIn hosts on their own
 * ports: connecting and disconnecting, the errors Connect reports, alternate servers, automatic
 * reconnection, and what a connected ISession exposes. Most tests build a toolkit with
 * StandIn.NewToolkit and subscribe a Received<T> collector before calling Connect. They then wait
 * with Received.Next or StandIn.WaitUntil, because events arrive on the toolkit's own thread
 * rather than the test's. Tests that connect normally call Disconnect inside the using block, so
 * the toolkit leaves before Dispose stops the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Minotra.CCT.WCF;
using Xunit;

namespace Minotra.CCT.Tests
{
    /// <summary>Connecting and disconnecting, links and alternates, credentials, session resources and information.</summary>
    public class SessionTests
    {
        /// <summary>
        /// Connect returns the session, and the SessionConnected event carries that same object.
        /// Subscribing before Connect lets Next find the event whether it was raised during the
        /// call or after it.
        /// </summary>
        [Fact]
        public void ConnectGivesSessionAndSessionConnected()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                toolkit.Credentials = new CCTCredentials();
                // The workstation name is what the server reports as this session's Address in the
                // concurrent-session list, which the GetConcurrentUserSessions assertion looks
                // for.
                toolkit.Workstation = "WS-17";
                toolkit.Profile = ClientProfile.FullControl;
                Received<SessionConnectedEventArgs> connected = new Received<SessionConnectedEventArgs>();
                toolkit.SessionConnected += connected.Add;

                ISession session = toolkit.Connect();

                Assert.NotNull(session);
                Assert.Same(session, connected.Next().Session);
                Assert.Equal(ToolkitState.Connected, toolkit.State);
                // Only the primary link is configured here, so it is the one expected to be
                // ConnectedActive.
                Assert.Equal(LinkStateCode.ConnectedActive, toolkit.GetLinkState(LinkDesignator.Primary).Code);
                Assert.Contains(session.GetConcurrentUserSessions(true), info => info.Address == "WS-17");
                toolkit.Disconnect();
            }
        }

        /// <summary>
        /// No StandIn is started, so no CCT server answers at localhost:9. Connect throws with
        /// ServerCommunicationFailure, and the Unreachable reason is available both from the
        /// ConnectionFailed link event and afterwards from GetLinkConnectionFailure.
        /// </summary>
        [Fact]
        public void ConnectWithoutServerFailsAsUnreachable()
        {
            Toolkit toolkit = new Toolkit();
            toolkit.Server = "localhost";
            toolkit.Port = 9;
            Received<LinkStateEventArgs> links = new Received<LinkStateEventArgs>();
            toolkit.LinkStateChanged += (sender, e) => links.Add(e);
            Assert.Equal(Error.ServerCommunicationFailure, Assert.Throws<OperationFailureException>(() => toolkit.Connect()).Error);
            // Next discards any other link events and returns the first one whose code is
            // ConnectionFailed, waiting up to its ten-second default.
            LinkStateEventArgs failed = links.Next(e => e.State.Code == LinkStateCode.ConnectionFailed);
            Assert.Equal(LinkStateReason.Unreachable, failed.FailureInfo.Reason);
            Assert.Equal(LinkStateReason.Unreachable, toolkit.GetLinkConnectionFailure(LinkDesignator.Primary).Reason);
            Assert.Equal(ToolkitState.Disconnected, toolkit.State);
        }

        [Fact]
        public void ConnectToServerInStandbyIsRefused()
        {
            // With state Standby the server refuses the session. The message check ignores case,
            // so only the word standby has to appear.
            using (StandIn standIn = new StandIn(state: "Standby"))
            {
                Toolkit toolkit = standIn.NewToolkit();
                OperationFailureException error = Assert.Throws<OperationFailureException>(() => toolkit.Connect());
                Assert.Equal(Error.ServerCommunicationFailure, error.Error);
                Assert.Contains("standby", error.Message, StringComparison.OrdinalIgnoreCase);
                Assert.Equal(ToolkitState.Disconnected, toolkit.State);
            }
        }

        [Fact]
        public void FailedSessionSetupReportsUnauthorizedApplication()
        {
            // Writes a copy of the switch data with an application element naming
            // SomeOtherApplication inserted before the closing switch tag. Loaded with that copy,
            // Connect fails with ApplicationNotEnabled and the primary link records
            // UnauthorizedApplication.
            string data = System.IO.Path.GetTempFileName();
            // Replace inserts the element before every closing switch tag it finds and leaves the
            // text unchanged if there is none.
            System.IO.File.WriteAllText(data, System.IO.File.ReadAllText(StandIn.DataFile)
                .Replace("</switch>", "<application name=\"SomeOtherApplication\" /></switch>"));
            try
            {
                using (StandIn standIn = new StandIn(data: data))
                {
                    Toolkit toolkit = standIn.NewToolkit();
                    Assert.Equal(Error.ApplicationNotEnabled, Assert.Throws<OperationFailureException>(() => toolkit.Connect()).Error);
                    Assert.Equal(LinkStateReason.UnauthorizedApplication, toolkit.GetLinkConnectionFailure(LinkDesignator.Primary).Reason);
                }
            }
            finally
            {
                // The temporary file is removed even when an assertion throws, and only after the
                // using block has disposed the StandIn that read it.
                System.IO.File.Delete(data);
            }
        }

        [Fact]
        public void CampusAlternateTakesOverWhilePrimaryIsInStandby()
        {
            // Both servers share one port on different loopback addresses, so the toolkit reaches
            // the campus alternate with the same Port setting it uses for the primary.
            using (StandIn primary = new StandIn("127.0.0.1", "Standby"))
            using (StandIn alternate = new StandIn("127.0.0.2", "Active", primary.Port))
            {
                Toolkit toolkit = primary.NewToolkit();
                toolkit.CampusAlternateServer = "127.0.0.2";
                toolkit.AutoReconnect = true;
                Received<LinkStateEventArgs> links = new Received<LinkStateEventArgs>();
                toolkit.LinkStateChanged += (sender, e) => links.Add(e);

                // The primary is in standby, so Connect ends with ActiveServer set to the
                // alternate's address while the primary link stays open in standby.
                toolkit.Connect();

                Assert.Equal("127.0.0.2", toolkit.ActiveServer);
                // The primary's state is polled instead of asserted at once because it can settle
                // to ConnectedStandby after Connect returns.
                StandIn.WaitUntil(() => toolkit.GetLinkState(LinkDesignator.Primary).Code == LinkStateCode.ConnectedStandby);
                Assert.Equal(LinkStateCode.ConnectedActive, toolkit.GetLinkState(LinkDesignator.CampusAlternate).Code);
                // No geographic alternate is set, so that link stays Unconfigured.
                Assert.Equal(LinkStateCode.Unconfigured, toolkit.GetLinkState(LinkDesignator.GeographicAlternate).Code);
                links.Next(e => e.LinkID == LinkDesignator.CampusAlternate && e.State.Code == LinkStateCode.ConnectedActive);
                toolkit.Disconnect();
            }
        }

        [Fact]
        public void AutoReconnectAfterServerRestarts()
        {
            // The port and toolkit are declared outside the first using so they outlive the
            // server's Stop. A new StandIn on the same port then acts as the restarted server.
            int port;
            Toolkit toolkit;
            Received<SessionConnectedEventArgs> connected = new Received<SessionConnectedEventArgs>();
            using (StandIn standIn = new StandIn())
            {
                port = standIn.Port;
                toolkit = standIn.NewToolkit();
                toolkit.AutoReconnect = true;
                toolkit.SessionConnected += connected.Add;
                toolkit.Connect();
                connected.Next();
            }
            // The restart begins only once the toolkit has noticed that the primary link is no
            // longer ConnectedActive.
            StandIn.WaitUntil(() => toolkit.GetLinkState(LinkDesignator.Primary).Code != LinkStateCode.ConnectedActive);
            using (StandIn restarted = new StandIn(port: port))
            {
                // The first SessionConnected was already taken, so this one is the reconnection.
                // Its wait is raised from ten to thirty seconds to allow for several retry
                // intervals.
                connected.Next(milliseconds: 30000);
                Assert.Equal(ToolkitState.Connected, toolkit.State);
                Assert.NotEmpty(toolkit.Session.Addresses);
                toolkit.Disconnect();
            }
        }

        /// <summary>
        /// After an application Disconnect the cause is ApplicationInitiated. A second Disconnect
        /// on the disconnected toolkit throws InvalidOperationException, and the same toolkit can
        /// connect again and gets a new session ID.
        /// </summary>
        [Fact]
        public void DisconnectRaisesApplicationInitiated()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                Received<SessionDisconnectedEventArgs> disconnected = new Received<SessionDisconnectedEventArgs>();
                toolkit.SessionDisconnected += disconnected.Add;
                Guid first = toolkit.Connect().ID;

                toolkit.Disconnect();

                Assert.Equal(DisconnectCause.ApplicationInitiated, disconnected.Next().Cause);
                Assert.Equal(ToolkitState.Disconnected, toolkit.State);
                Assert.Throws<InvalidOperationException>(() => toolkit.Disconnect());
                Assert.NotEqual(first, toolkit.Connect().ID);
                Assert.Equal(ToolkitState.Connected, toolkit.State);
                toolkit.Disconnect();
            }
        }

        [Fact]
        public void SessionListsItsResources()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = toolkit.Connect();

                // The names come from the switch data file StandIn loads. Addresses, terminals and
                // supervisors are compared in the order the session returns them. Users and agents
                // are sorted first because their order is not part of the check.
                Assert.Equal(new[] { "2000", "5001", "5002", "5100", "7000", "7500" }, session.Addresses.Select(a => a.Name));
                Assert.Equal(new[] { "Line5001", "Line5002", "Line5100", "Phone2000" }, session.Terminals.Select(t => t.Name));
                Assert.Equal(new[] { "agent1", "agent2", "super1" }, session.Users.Select(u => u.UserID).OrderBy(n => n));
                Assert.Equal(new[] { "agent1", "agent2", "super1" }, session.Agents.Select(a => a.UserID).OrderBy(n => n));
                Assert.Equal(new[] { "super1" }, session.Supervisors.Select(s => s.UserID));
                Assert.IsAssignableFrom<IRoutePointAddress>(session.GetAddress("7000"));
                Assert.IsAssignableFrom<ITreatmentAddress>(session.GetAddress("7500"));
                Assert.IsAssignableFrom<IAgentTerminal>(session.GetTerminal("Line5001"));
                // An unknown address gives null rather than an exception.
                Assert.Null(session.GetAddress("9999"));
                Assert.Empty(session.CurrentContacts);
                // A description that came without a name still describes itself.
                Assert.Equal("AgentAddress", new CCTResourceDescription { Type = "Address", Specialization = "Agent" }.ToString());
                toolkit.Disconnect();
            }
        }

        [Fact]
        public void ManualAcquisitionKeepsTheMarkedResources()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                // With ManualAcquisition set, only resources marked before AcquireResources stay
                // in the session. Marking terminal Line5002 alone leaves that terminal and its
                // address 5002.
                toolkit.ManualAcquisition = true;
                ISession session = toolkit.Connect();

                session.MarkForAcquisition(session.GetTerminal("Line5002"));
                session.AcquireResources();

                Assert.Equal(new[] { "Line5002" }, session.Terminals.Select(t => t.Name));
                Assert.Equal(new[] { "5002" }, session.Addresses.Select(a => a.Name));
                toolkit.Disconnect();
            }
        }

        [Fact]
        public void SessionInformationComesFromTheServer()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit first = standIn.NewToolkit();
                // The first login is bracketed by UTC readings taken just before and just after
                // Connect. The second session's LastLoginTime must fall inside that window, so it
                // reports the earlier login rather than its own.
                DateTime beforeFirstLogin = DateTime.UtcNow;
                first.Connect();
                DateTime firstLogin = DateTime.UtcNow;
                first.Disconnect();
                // The pause puts the second login later than firstLogin, so a LastLoginTime equal
                // to the current login would fall outside the range.
                Thread.Sleep(50);

                Toolkit toolkit = standIn.NewToolkit();
                ISession session = toolkit.Connect();

                Assert.NotEqual(Guid.Empty, session.ID);
                Assert.Equal(new Version(9, 0, 0, 0), session.ServerAPIVersion);
                Assert.NotNull(session.ClientAPIVersion);
                // ServerTime only has to be within thirty seconds of the local UTC clock.
                Assert.InRange(session.ServerTime, DateTime.UtcNow.AddSeconds(-30), DateTime.UtcNow.AddSeconds(30));
                Assert.InRange(session.LastLoginTime, beforeFirstLogin, firstLogin);
                ISessionCapabilities caps = session.GetCapabilities();
                Assert.True(caps.CanGetServerTime);
                Assert.True(caps.CanForceDisconnect);
                Assert.True(caps.CanGetLastLoginTime);
                toolkit.Disconnect();
            }
        }

        [Fact]
        public void ForceDisconnectEndsTheOtherSession()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit victim = standIn.NewToolkit();
                Received<SessionDisconnectedEventArgs> disconnected = new Received<SessionDisconnectedEventArgs>();
                victim.SessionDisconnected += disconnected.Add;
                Guid victimId = victim.Connect().ID;
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = toolkit.Connect();

                // Both toolkits use the same credentials, so the list holds two entries. The code
                // picks the one whose Number is not the largest. With numbers 1 and 2 that is 1,
                // the victim's session, which connected first.
                SessionInfo[] sessions = session.GetConcurrentUserSessions(true);
                Assert.Equal(2, sessions.Length);
                SessionInfo other = sessions.Single(s => s.Number != sessions.Max(x => x.Number));
                Assert.True(session.ForceDisconnectSession(other));

                // The victim sees ForceDisconnect as its cause. This session's list is polled
                // until it shrinks to one entry.
                Assert.Equal(DisconnectCause.ForceDisconnect, disconnected.Next().Cause);
                StandIn.WaitUntil(() => session.GetConcurrentUserSessions(true).Length == 1);
                toolkit.Disconnect();
            }
        }

        [Fact]
        public void ResourcesReportStateCapabilitiesAndProperties()
        {
            using (StandIn standIn = new StandIn())
            {
                // States, permissions, capabilities, URI and related resources all come from the
                // switch data. FullName is the last name, a comma and a space, then the first
                // name.
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = toolkit.Connect();
                IAddress address = session.GetAddress("5001");
                ITerminal terminal = session.GetTerminal("Line5001");
                IAgent agent = session.Agents.Single(a => a.UserID == "agent1");

                Assert.Equal(ResourceState.InService, address.State);
                Assert.Equal(Reason.Default, address.StateReason);
                Assert.Equal("", address.StateReasonMessage);
                Assert.Equal(AccessPermissions.All, address.Permissions);
                Assert.True(address.GetCapabilities().CanOriginate);
                Assert.Equal(new[] { "Line5001" }, address.RelatedTerminals.Select(t => t.Name));
                Assert.Equal("tel:5001", address.URI);
                Assert.Equal(ResourceState.InService, terminal.State);
                Assert.Equal(new[] { "5001" }, terminal.RelatedAddresses.Select(a => a.Name));
                Assert.Equal(new[] { "Voice", "Email" }, terminal.ContactTypes);
                Assert.Equal("Voice", terminal.DefaultContactType);
                Assert.True(terminal.GetCapabilities().CanForward);
                Assert.Equal("Ann", agent.FirstName);
                Assert.Equal("Archer", agent.LastName);
                Assert.Equal("Archer, Ann", agent.FullName);
                Assert.Equal(ResourceState.InService, agent.State);
                Assert.True(agent.GetCapabilities().CanLogin);
                Assert.True(agent.GetCapabilities().CanRetrieve);
                // Capability sets that are equal in any order hash alike, an empty one included.
                Assert.Single(new HashSet<CCTResourceCapabilities> {
                    new CCTResourceCapabilities { CapList = new List<string> { "Answer", "Hold" } },
                    new CCTResourceCapabilities { CapList = new List<string> { "Hold", "Answer" } } });
                Assert.Single(new HashSet<CCTResourceCapabilities> { new CCTResourceCapabilities(), new CCTResourceCapabilities { CapList = new List<string>() } });
                toolkit.Disconnect();
            }
        }

        [Fact]
        public void WindowsUserCredentialsConnectLikeSingleSignOn()
        {
            using (StandIn standIn = new StandIn())
            {
                // A toolkit from NewToolkit starts with single-sign-on credentials. Setting a
                // Windows user, a domain and a password turns IsSingleSignOn off, and Connect
                // still succeeds with those credentials.
                Toolkit toolkit = standIn.NewToolkit();
                Assert.True(toolkit.Credentials.IsSingleSignOn);
                toolkit.Connect();
                toolkit.Disconnect();

                CCTCredentials credentials = new CCTCredentials();
                credentials.SetWindowsUser("agent1", "CONTACTCENTER");
                credentials.Password = "secret";
                toolkit.Credentials = credentials;
                Assert.False(toolkit.Credentials.IsSingleSignOn);
                Assert.NotNull(toolkit.Connect());
                toolkit.Disconnect();
            }
        }
    }
}
