// Example: connects to a CCT server with the toolkit, prints the session's resources, logs the
// first agent in (ready, then not ready with a reason code), places a call from the agent's
// address to another address, answers, holds, unholds and hangs it up there, logs the agent out
// and disconnects, printing the events it receives. Usage: mono Example.exe [server] [port]
using System;
using System.Threading;
using Minotra.CCT;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Only a failure of Connect is caught and turned into exit code 1. Every later step runs
        /// without a handler, and the method returns 0 once the whole sequence has run.
        /// </summary>
        public static int Main(string[] args)
        {
            Toolkit toolkit = new Toolkit();
            // With no arguments the server is "localhost". Port is assigned only when a second
            // argument is given, so otherwise it keeps the toolkit's own value. int.Parse throws
            // on a non-numeric port before any connection is tried.
            toolkit.Server = args.Length > 0 ? args[0] : "localhost";
            if (args.Length > 1)
                toolkit.Port = int.Parse(args[1]);
            // These handlers are attached before Connect, so any of these events raised while
            // connecting are printed too.
            toolkit.LinkStateChanged += (sender, e) => Console.WriteLine("Link state: {0}", e);
            toolkit.SessionConnected += e => Console.WriteLine("Session connected: {0}", e);
            toolkit.SessionDisconnected += e => Console.WriteLine("Session disconnected: {0}", e);

            ISession session;
            try
            {
                session = toolkit.Connect();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Connect failed: {0}", ex.Message);
                return 1;
            }
            // Each lambda is wrapped by the toolkit's CreateEventHandler before it is added to the
            // session's event.
            session.AddressStateChanged += toolkit.CreateEventHandler(new AddressStateEventHandler(e => Console.WriteLine("Event: {0}", e)));
            session.TerminalStateChanged += toolkit.CreateEventHandler(new TerminalStateEventHandler(e => Console.WriteLine("Event: {0}", e)));
            session.UserStateChanged += toolkit.CreateEventHandler(new UserStateEventHandler(e => Console.WriteLine("Event: {0}", e)));
            session.UserPropertyChanged += toolkit.CreateEventHandler(new UserPropertyEventHandler(e => Console.WriteLine("Event: {0}", e)));
            session.TerminalPropertyChanged += toolkit.CreateEventHandler(new TerminalPropertyEventHandler(e => Console.WriteLine("Event: {0}", e)));
            session.AddressPropertyChanged += toolkit.CreateEventHandler(new AddressPropertyEventHandler(e => Console.WriteLine("Event: {0}", e)));

            // The server time is printed in the universal sortable format "u".
            Console.WriteLine("Session {0}, server API {1}, server time {2:u}", session.ID, session.ServerAPIVersion, session.ServerTime);
            // Names are padded on the right to 10 characters ({0,-10}), so the second column lines
            // up.
            foreach (IAddress address in session.Addresses)
                Console.WriteLine("Address  {0,-10} {1}", address.Name, address.State);
            foreach (ITerminal terminal in session.Terminals)
                Console.WriteLine("Terminal {0,-10} {1}", terminal.Name, terminal.State);
            foreach (IUser user in session.Users)
                Console.WriteLine("User     {0,-10} {1} ({2})", user.UserID, user.FullName, user.UserType);
            foreach (IAgent agent in session.Agents)
                Console.WriteLine("Agent    {0,-10} supervisor: {1}", agent.UserID, agent.Supervisor == null ? "-" : agent.Supervisor.UserID);

            // Connection, terminal connection and contact scope events are attached after the
            // listing and before the call below, so the call's events are printed.
            session.ConnectionStateChanged += toolkit.CreateEventHandler(new ConnectionStateEventHandler(e => Console.WriteLine("Event: {0}", e)));
            session.TermConnStateChanged += toolkit.CreateEventHandler(new TermConnStateEventHandler(e => Console.WriteLine("Event: {0}", e)));
            session.ContactEnteringScope += toolkit.CreateEventHandler(new ContactScopeEventHandler(e => Console.WriteLine("Event: {0}", e)));
            session.ContactLeavingScope += toolkit.CreateEventHandler(new ContactScopeEventHandler(e => Console.WriteLine("Event: {0}", e)));

            // An agent's working session: log in, ready, not ready with a reason code, a call, log out.
            IAgent first = session.Agents[0];
            // This takes the first agent, its first terminal, and that terminal's first related
            // address. Any of these collections being empty makes the indexing throw.
            IAgentTerminal agentTerminal = first.Terminals[0];
            IAddress agentAddress = agentTerminal.RelatedAddresses[0];
            // The agent logs in not ready and is then made ready. After that, the first not-ready
            // reason code is set on the agent.
            first.Login(AgentState.NotReady);
            first.IsReady = true;
            session.ContactCenterCodesEnabled = ContactCenterCodesEnabledLevel.CustomerDefined;
            ContactCenterCode reason = session.NotReadyReasonCodes[0];
            first.NotReadyReasonCode = reason.Number;
            Console.WriteLine("Agent {0}: logged in {1}, {2} ({3})", first.UserID, first.IsLoggedIn, first.ReadyState, reason.DisplayName);

            // This picks the first address other than the agent's that has at least one terminal.
            // With none, Array.Find gives null.
            IAddress other = Array.Find(session.Addresses, a => a != agentAddress && a.RelatedTerminals.Length > 0);
            IContact contact = agentAddress.Originate(agentTerminal, other.Name);
            Console.WriteLine("Calling {0}: contact {1}", other.Name, contact.ID);
            ITerminalConnection ringing = null;
            // This polls every 100 ms, at most 50 times (about 5 seconds), for a ringing terminal
            // connection on the other address's first terminal. It stops at the first one found;
            // if none appears, ringing stays null.
            for (int i = 0; i < 50 && ringing == null; i++)
            {
                Thread.Sleep(100);
                ringing = Array.Find(other.RelatedTerminals[0].TerminalConnections, t => t.CurrentState == TerminalConnectionState.Ringing);
            }
            // The called side answers, holds and unholds. Then the whole contact is dropped
            // through the contact rather than through one leg.
            ringing.Answer();
            ringing.Hold();
            ringing.Unhold();
            contact.Drop();
            first.Logout();

            // The pauses let events from the last commands, and then from the disconnect, arrive
            // and be printed before Main returns.
            Thread.Sleep(1000);
            toolkit.Disconnect();
            Thread.Sleep(500);
            return 0;
        }
    }
}
