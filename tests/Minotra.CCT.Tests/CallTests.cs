/*
 * Exercises call control on an acquired session: placing calls from addresses and terminals,
 * answering, holding, redirecting, parking, picking up and dropping them, and reading and writing
 * a contact's data. Each test opens a StandIn in a using block, gets a toolkit and session from
 * it, and all but the destination test wrap the session in CallEvents before making the first call
 * request. Results are then checked both from return values and from the recorded events, found
 * through the TermConn and Connection helpers by terminal or address name and new state. Every
 * test calls toolkit.Disconnect before the StandIn is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Minotra.CCT.Tests
{
    /// <summary>Collects a session's call events.</summary>
    public sealed class CallEvents
    {
        /// <summary>
        /// Holds both entering and leaving scope events, so tests tell them apart with the
        /// EnteringScope and LeavingScope flags on each argument.
        /// </summary>
        public readonly Received<ContactScopeEventArgs> Scope = new Received<ContactScopeEventArgs>();
        /// <summary>
        /// Holds both local and remote connection changes; IsRemote on each argument tells them
        /// apart.
        /// </summary>
        public readonly Received<ConnectionStateEventArgs> Connections = new Received<ConnectionStateEventArgs>();
        public readonly Received<TermConnStateEventArgs> TermConns = new Received<TermConnStateEventArgs>();
        public readonly Received<ContactPropertyEventArgs> ContactProperties = new Received<ContactPropertyEventArgs>();

        /// <summary>
        /// Each handler is wrapped by toolkit.CreateEventHandler before it is attached, and two
        /// session events share each of the Scope and Connections targets, which is why lookups
        /// filter on the argument fields.
        /// </summary>
        public CallEvents(Toolkit toolkit, ISession session)
        {
            session.ContactEnteringScope += toolkit.CreateEventHandler(new ContactScopeEventHandler(Scope.Add));
            session.ContactLeavingScope += toolkit.CreateEventHandler(new ContactScopeEventHandler(Scope.Add));
            session.ConnectionStateChanged += toolkit.CreateEventHandler(new ConnectionStateEventHandler(Connections.Add));
            session.RemoteConnectionStateChanged += toolkit.CreateEventHandler(new ConnectionStateEventHandler(Connections.Add));
            session.TermConnStateChanged += toolkit.CreateEventHandler(new TermConnStateEventHandler(TermConns.Add));
            session.ContactPropertyChanged += toolkit.CreateEventHandler(new ContactPropertyEventHandler(ContactProperties.Add));
        }

        /// <summary>
        /// Matches on terminal name and new state, for example TermConn("Phone2000", Ringing)
        /// yields the argument whose TerminalConnection is the ringing one at that phone.
        /// </summary>
        public TermConnStateEventArgs TermConn(string terminal, TerminalConnectionState state)
        {
            return TermConns.Next(e => e.Sender.Name == terminal && e.NewState == state);
        }

        /// <summary>
        /// Matches on the connection's address name, so both parties of a call can be found by
        /// their numbers, such as "5001" and "2000".
        /// </summary>
        public ConnectionStateEventArgs Connection(string address, ConnectionState state)
        {
            return Connections.Next(e => e.Connection.Address.Name == address && e.NewState == state);
        }
    }

    /// <summary>Making, controlling and picking up calls; contact data.</summary>
    public class CallTests
    {
        /// <summary>
        /// Calling 2000 from address 5001 on Line5001 is checked through each reported step: scope
        /// entry, 5001 Initiated, Line5001 Active, 5001 Established, then 2000 Alerting with
        /// Phone2000 Ringing.
        /// </summary>
        [Fact]
        public void AddressAndTerminalPlaceCalls()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                CallEvents events = new CallEvents(toolkit, session);
                IAddress address = session.GetAddress("5001");
                ITerminal terminal = session.GetTerminal("Line5001");

                IContact contact = address.Originate(terminal, "2000");

                // Assert.Same requires that the event carries the very contact instance Originate
                // returned.
                Assert.Same(contact, events.Scope.Next(e => e.EnteringScope).Contact);
                Assert.Same(contact, events.Connection("5001", ConnectionState.Initiated).Contact);
                events.TermConn("Line5001", TerminalConnectionState.Active);
                events.Connection("5001", ConnectionState.Established);
                events.Connection("2000", ConnectionState.Alerting);
                events.TermConn("Phone2000", TerminalConnectionState.Ringing);
                // Sorting the names makes the check independent of the order in which Connections
                // lists the two parties.
                Assert.Equal(new[] { "2000", "5001" }, contact.Connections.Select(c => c.Address.Name).OrderBy(n => n));
                Assert.Contains(contact, session.CurrentContacts);

                // Adding an external party yields a connection reported with IsRemote set and left
                // in Alerting.
                IConnection remote = contact.AddParty("6135550199");
                Assert.True(events.Connections.Next(e => e.Connection == remote).IsRemote);
                Assert.Equal(ConnectionState.Alerting, remote.CurrentState);

                // The terminal-based overload takes an explicit contact type, and the resulting
                // contact lists only that type.
                IContact second = session.GetTerminal("Phone2000").Originate(session.GetAddress("2000"), "6135550100", "Voice");
                Assert.Equal(new[] { "Voice" }, second.ContactTypes);
                events.Connections.Next(e => e.Contact == second && e.IsRemote);
                // Asking for "Fax" on Line5001 raises InvalidContactTypeException.
                Assert.Throws<InvalidContactTypeException>(() => terminal.Originate(address, "2000", "Fax"));
                toolkit.Disconnect();
            }
        }

        /// <summary>
        /// One terminal connection is taken from the Ringing event at Phone2000 and driven through
        /// answer, hold, unhold, DTMF, mute and release, so each step starts from the state the
        /// previous one left.
        /// </summary>
        [Fact]
        public void CallIsAnsweredHeldAndReleased()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                CallEvents events = new CallEvents(toolkit, session);
                IContact contact = session.GetAddress("5001").Originate(session.GetTerminal("Line5001"), "2000");
                ITerminalConnection ringing = events.TermConn("Phone2000", TerminalConnectionState.Ringing).TerminalConnection;

                ringing.Answer();
                events.TermConn("Phone2000", TerminalConnectionState.Active);
                // PreviousState shows that answering moved address 2000 straight from Alerting to
                // Established.
                Assert.Equal(ConnectionState.Alerting, events.Connection("2000", ConnectionState.Established).PreviousState);
                ringing.Hold();
                Assert.Equal(TerminalConnectionState.Active, events.TermConn("Phone2000", TerminalConnectionState.Held).PreviousState);
                // A second Hold on a terminal connection already Held throws instead of being
                // ignored.
                Assert.Throws<InvalidTerminalConnectionStateException>(() => ringing.Hold());
                ringing.Unhold();
                events.TermConn("Phone2000", TerminalConnectionState.Active);
                ringing.GenerateDTMF("12#");
                ringing.Mute();
                // No mute event is recorded, so the IsMuted flag is polled with WaitUntil.
                StandIn.WaitUntil(() => ringing.IsMuted);
                ringing.Unmute();
                StandIn.WaitUntil(() => !ringing.IsMuted);

                // Disconnecting the answering side ends the whole contact: it leaves scope,
                // Line5001 drops, 5001 disconnects and CurrentContacts becomes empty.
                ringing.Connection.Disconnect();
                ContactScopeEventArgs leaving = events.Scope.Next(e => e.LeavingScope);
                Assert.Same(contact, leaving.Contact);
                events.TermConn("Line5001", TerminalConnectionState.Dropped);
                events.Connection("5001", ConnectionState.Disconnected);
                Assert.Empty(session.CurrentContacts);
                toolkit.Disconnect();
            }
        }

        /// <summary>
        /// Covers redirect and reject on one call, then park and drop on a second call.
        /// </summary>
        [Fact]
        public void ConnectionsAreRejectedRedirectedParkedAndDropped()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                CallEvents events = new CallEvents(toolkit, session);
                IAddress phone = session.GetAddress("2000");
                session.GetAddress("5001").Originate(session.GetTerminal("Line5001"), "2000");
                IConnection alerting = events.Connection("2000", ConnectionState.Alerting).Connection;

                // Redirect returns the new connection at 5002, while the old one at 2000
                // disconnects with Reason.Redirect and the contact records 2000 as
                // LastRedirectedAddress.
                IConnection redirected = alerting.Redirect("5002");
                Assert.Equal("5002", redirected.Address.Name);
                Assert.Equal(Reason.Redirect, events.Connection("2000", ConnectionState.Disconnected).Reason);
                Assert.Equal("2000", redirected.Contact.LastRedirectedAddress);
                // Accept is refused in the redirected connection's state, but Reject succeeds and
                // disconnects 5002 with Reason.Reject.
                Assert.Throws<InvalidConnectionStateException>(() => redirected.Accept());
                redirected.Reject();
                Assert.Equal(Reason.Reject, events.Connection("5002", ConnectionState.Disconnected).Reason);

                IContact parked = phone.Originate(session.GetTerminal("Phone2000"), "5001");
                events.Connection("5001", ConnectionState.Alerting);
                // The caller's own connection is picked out by comparing its Address object with
                // the one fetched for 2000.
                IConnection atPhone = parked.Connections.Single(c => c.Address == phone);
                // Park returns a connection already in Parked, and the parking side at 2000
                // disconnects with Reason.Park.
                IConnection park = atPhone.Park("6135550123");
                Assert.Equal(ConnectionState.Parked, park.CurrentState);
                Assert.Equal(Reason.Park, events.Connection("2000", ConnectionState.Disconnected).Reason);
                // Dropping the contact disconnects the remaining party at 5001 and leaves no
                // current contacts.
                parked.Drop();
                events.Connection("5001", ConnectionState.Disconnected);
                Assert.Empty(session.CurrentContacts);
                toolkit.Disconnect();
            }
        }

        /// <summary>
        /// Checks three kinds of pickup: of a given ringing terminal connection, from a named
        /// group, and directed at a ringing address.
        /// </summary>
        [Fact]
        public void TerminalsPickUpRingingCalls()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                CallEvents events = new CallEvents(toolkit, session);
                ITerminal phone = session.GetTerminal("Phone2000");
                ITerminal line5002 = session.GetTerminal("Line5002");
                IAddress phoneAddress = session.GetAddress("2000");

                session.GetAddress("5001").Originate(session.GetTerminal("Line5001"), "5002");
                ITerminalConnection ringing = events.TermConn("Line5002", TerminalConnectionState.Ringing).TerminalConnection;
                // Phone2000 takes the call ringing at Line5002; the returned terminal connection
                // is Active on the phone and the 5002 connection disconnects.
                ITerminalConnection picked = phone.Pickup(ringing, phoneAddress);
                Assert.Equal(TerminalConnectionState.Active, picked.CurrentState);
                Assert.Same(phone, picked.Terminal);
                events.Connection("5002", ConnectionState.Disconnected);

                phoneAddress.Originate(phone, "5001");
                events.Connection("5001", ConnectionState.Alerting);
                ITerminal line5001 = session.GetTerminal("Line5001");
                // With 5001 alerting, Line5001 picking up from group "sales" gets a terminal
                // connection on itself.
                Assert.Equal("Line5001", line5001.PickupFromGroup("sales", session.GetAddress("5001")).Terminal.Name);

                session.GetAddress("5001").Originate(line5001, "2000");
                events.Connection("2000", ConnectionState.Alerting);
                // For line5002, PickupFromGroup with only an address throws
                // InvalidOperationException, while a directed Pickup naming ringing address 2000
                // succeeds and lands on line5002.
                Assert.Throws<InvalidOperationException>(() => line5002.PickupFromGroup(session.GetAddress("5002")));
                Assert.Same(line5002, line5002.Pickup(phoneAddress, session.GetAddress("5002")).Terminal);
                toolkit.Disconnect();
            }
        }

        /// <summary>
        /// Reads a new contact's fixed properties, then sets attached data, user-to-user
        /// information and intrinsics, checking each change by its property event and by reading it
        /// back.
        /// </summary>
        [Fact]
        public void ContactDataIsStoredAndAnnounced()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                CallEvents events = new CallEvents(toolkit, session);
                IContact contact = session.GetAddress("5001").Originate(session.GetTerminal("Line5001"), "2000");

                Assert.Equal("5001", contact.CallingAddress);
                Assert.Equal("2000", contact.CalledAddress);
                Assert.Equal("2000", contact.OriginalDestination);
                Assert.Equal("Line5001", contact.CallingTerminal);
                // For this freshly originated contact MainContactID equals its own ID, and
                // LastRedirectedAddress is still null.
                Assert.Equal(contact.ID, contact.MainContactID);
                Assert.Null(contact.LastRedirectedAddress);
                Assert.False(contact.IsMonitored);
                Assert.False(contact.HasRoutePointConnection);
                Assert.Equal(new[] { "Voice" }, contact.ContactTypes);
                Assert.True(contact.GetCapabilities().CanSetAttachedData);

                // Assigning Data raises a property event whose NewAttachedData carries the new
                // pairs, and the contact's own Data reflects them.
                contact.Data = new AttachedData(new Dictionary<string, string> { { "account", "42" }, { "tier", "gold" } });
                AttachedDataContactProperty data = (AttachedDataContactProperty)events.ContactProperties.Next(e => e.ChangedProperty is AttachedDataContactProperty).ChangedProperty;
                Assert.Equal("gold", data.NewAttachedData["tier"]);
                Assert.Equal("42", contact.Data["account"]);
                // Key-value data is equal, and hashes alike, whatever the order of its pairs; other keys make it unequal.
                Assert.Single(new HashSet<AttachedData> { contact.Data, new AttachedData(new Dictionary<string, string> { { "tier", "gold" }, { "account", "42" } }) });
                Assert.NotEqual(contact.Data, new AttachedData(new Dictionary<string, string> { { "account", "42" }, { "level", "gold" } }));
                // Data can also be a plain string, which is read back through StringData rather
                // than by key.
                contact.Data = new AttachedData("plain text");
                events.ContactProperties.Next(e => e.ChangedProperty is AttachedDataContactProperty);
                Assert.Equal("plain text", contact.Data.StringData);

                // User-to-user information follows the same pattern, and two values with the same
                // text count as equal in a HashSet.
                contact.UUI = new UserUserInfo("hello");
                events.ContactProperties.Next(e => e.ChangedProperty is UserUserInfoContactProperty);
                Assert.Equal("hello", contact.UUI.StringData);
                Assert.Single(new HashSet<UserUserInfo> { contact.UUI, new UserUserInfo("hello") });

                // Adding one intrinsic raises an event whose NewIntrinsics holds the whole set:
                // the added Language plus OriginatingAddress, which was already present.
                contact.Intrinsics.Add("Language", "fr");
                IntrinsicsContactProperty intrinsics = (IntrinsicsContactProperty)events.ContactProperties.Next(e => e.ChangedProperty is IntrinsicsContactProperty).ChangedProperty;
                Assert.Equal(new[] { "Language", "OriginatingAddress" }, intrinsics.NewIntrinsics.Keys.OrderBy(k => k));
                Assert.Equal("fr", contact.Intrinsics["Language"]);
                // OriginatingAddress is marked read-only, so adding it again throws
                // ReadonlyIntrinsicException.
                Assert.True(contact.Intrinsics.IsReadonly("OriginatingAddress"));
                Assert.Throws<ReadonlyIntrinsicException>(() => contact.Intrinsics.Add("OriginatingAddress", "x"));
                contact.Intrinsics.Remove("Language");
                // Removal is not checked through an event; the keys are polled until Language is
                // gone.
                StandIn.WaitUntil(() => !contact.Intrinsics.Keys.Contains("Language"));
                toolkit.Disconnect();
            }
        }
    
        /// <summary>
        /// An agent logged in Ready on Line5002 receives a call without calling Answer, then sets
        /// an activity code and calls for help in two ways.
        /// </summary>
        [Fact]
        public void AgentCallsForcedAnswerActivityCodesAndSupervisorCalls()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                // Codes are enabled at CustomerDefined, under which contact.ActivityCodes later
                // resolves code 400 to "Sale".
                session.ContactCenterCodesEnabled = ContactCenterCodesEnabledLevel.CustomerDefined;
                CallEvents events = new CallEvents(toolkit, session);
                // CallEvents does not subscribe to ForcedAnswer, so those events are recorded
                // separately.
                Received<ForcedAnswerEventArgs> forced = new Received<ForcedAnswerEventArgs>();
                session.ForcedAnswer += toolkit.CreateEventHandler(new ForcedAnswerEventHandler(forced.Add));
                IAgentTerminal line5002 = (IAgentTerminal)session.GetTerminal("Line5002");
                line5002.Login("1002", AgentState.Ready);

                IContact contact = session.GetAddress("2000").Originate(session.GetTerminal("Phone2000"), "5002");

                // The forced-answer event hands over a terminal connection that is already Active.
                IAgentTerminalConnection answered = forced.Next().TerminalConnection;
                Assert.Equal(TerminalConnectionState.Active, answered.CurrentState);
                Assert.Equal(AgentReadyState.Ready, session.Agents.Single(a => a.UserID == "agent2").ReadyState);
                // The activity code is applied asynchronously, so the property is polled until it
                // reads back.
                answered.ActivityCode = "400";
                StandIn.WaitUntil(() => answered.ActivityCode == "400");
                Assert.Equal("Sale", contact.ActivityCodes.Single(c => c.Number == "400").DisplayName);

                answered.Emergency();
                // Emergency and CallSupervisor both alert 5100; the second Connection lookup must
                // find a further Alerting event, and Reason tells the two apart.
                Assert.Equal(Reason.Emergency, events.Connection("5100", ConnectionState.Alerting).Reason);
                line5002.CallSupervisor(session.GetAddress("5002"));
                Assert.Equal(Reason.CallSupervisor, events.Connection("5100", ConnectionState.Alerting).Reason);
                // Line5001 has no logged-in agent here, so CallSupervisor throws
                // NoAgentPresentException.
                Assert.Throws<NoAgentPresentException>(() => ((IAgentTerminal)session.GetTerminal("Line5001")).CallSupervisor(session.GetAddress("5001")));
                toolkit.Disconnect();
            }
        }

        /// <summary>
        /// No CallEvents is created, since none of these requests may produce a call.
        /// </summary>
        [Fact]
        public void DestinationsAreCheckedBeforeAndByTheServer()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                IAddress address = session.GetAddress("5001");
                ITerminal terminal = session.GetTerminal("Line5001");

                // Null, empty and own-number destinations raise distinct exceptions, whereas
                // non-numeric text fails with OperationFailureException carrying
                // Error.DestinationInvalid.
                Assert.Throws<ArgumentNullException>(() => address.Originate(terminal, null));
                Assert.Throws<InvalidPartyException>(() => address.Originate(terminal, ""));
                Assert.Equal(Error.DestinationInvalid, Assert.Throws<OperationFailureException>(() => address.Originate(terminal, "not a number")).Error);
                Assert.Throws<InvalidPartyException>(() => address.Originate(terminal, "5001"));
                // An unknown connection ID raises ResourceNotFoundException.
                Assert.Throws<ResourceNotFoundException>(() => address.GetConnection("C0"));
                // None of the failed attempts may leave a contact behind.
                Assert.Empty(session.CurrentContacts);
                toolkit.Disconnect();
            }
        }

        /// <summary>
        /// The contact, its connection and its terminal connection are all fetched before the drop,
        /// so each can be tried afterwards.
        /// </summary>
        [Fact]
        public void ContactLeavingScopeIsDisposedWithItsConnections()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                CallEvents events = new CallEvents(toolkit, session);
                IContact contact = session.GetAddress("5001").Originate(session.GetTerminal("Line5001"), "6135550100");
                // The address finds its connection through the contact's ID.
                IConnection connection = session.GetAddress("5001").GetConnection(contact.ID);
                ITerminalConnection termConn = connection.TerminalConnections.Single();

                contact.Drop();

                events.Scope.Next(e => e.LeavingScope && e.Contact == contact);
                events.Connection("5001", ConnectionState.Disconnected);
                // Once the contact has left scope, the contact, its connection and terminal
                // connection all throw ObjectDisposedException, and the address lists no
                // connections.
                Assert.Throws<ObjectDisposedException>(() => contact.Drop());
                Assert.Throws<ObjectDisposedException>(() => connection.Disconnect());
                Assert.Throws<ObjectDisposedException>(() => termConn.Hold());
                Assert.Empty(session.GetAddress("5001").Connections);
                toolkit.Disconnect();
            }
        }
    }
}
