/*
 * Checks how the toolkit delivers events and handles contact-center codes. Agent property changes
 * must arrive in the order the requests were made, and handlers from CreateGUIEventHandler must
 * run on the thread that owns the given form. The code lists must follow the session's enabled
 * level and later changes made through the StandIn's Model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Minotra.CCT.WCF;
using Xunit;

namespace Minotra.CCT.Tests
{
    /// <summary>Event delivery and contact-center codes.</summary>
    public class EventAndCodeTests
    {
        /// <summary>
        /// Four agent requests are made back to back, and all resulting property changes must come
        /// out in the same order.
        /// </summary>
        [Fact]
        public void EventHandlersReceiveEventsInSequenceOrder()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                Received<UserPropertyEventArgs> changes = new Received<UserPropertyEventArgs>();
                IAgent agent = session.Agents.Single(a => a.UserID == "agent2");
                agent.UserPropertyChanged += toolkit.CreateEventHandler(new UserPropertyEventHandler(changes.Add));

                agent.Login(AgentState.NotReady);
                agent.IsReady = true;
                agent.NotReadyReasonCode = "101";
                agent.Logout();

                // The four requests yield six changes: login to NotReady also reports ReadyStatus
                // False, setting a reason code reports ReadyStatus False, and logout is followed
                // by another ReadyStatus False.
                string[] expected = { "LoggedIn (LoggedIn=True)", "ReadyStatus False", "ReadyStatus True", "ReadyStatus False", "LoggedIn (LoggedIn=False)", "ReadyStatus False" };
                // One Next call is made per expected entry, so a missing or reordered change
                // breaks the comparison.
                string[] received = expected.Select(e => Describe(changes.Next().ChangedProperty)).ToArray();
                Assert.Equal(expected, received);
                toolkit.Disconnect();
            }
        }

        /// <summary>
        /// Reduces ready-status changes to their flag, for example "ReadyStatus True"; any other
        /// property is described by ToString.
        /// </summary>
        private static string Describe(UserProperty property)
        {
            ReadyStatusAgentProperty ready = property as ReadyStatusAgentProperty;
            return ready != null ? "ReadyStatus " + ready.IsReady : property.ToString();
        }

        [Fact]
        public void GuiEventHandlersRunOnTheFormsThread()
        {
            using (StandIn standIn = new StandIn())
            {
                Form form = null;
                ManualResetEvent shown = new ManualResetEvent(false);
                // The form runs its own message loop on an STA thread, and the Load handler
                // signals once that loop is up.
                Thread gui = new Thread(() =>
                {
                    form = new Form();
                    form.Load += delegate { shown.Set(); };
                    Application.Run(form);
                });
                gui.SetApartmentState(ApartmentState.STA);
                gui.Start();
                Assert.True(shown.WaitOne(20000));
                try
                {
                    Toolkit toolkit = standIn.NewToolkit();
                    ISession session = StandIn.ConnectAndAcquire(toolkit);
                    Received<int> threads = new Received<int>();
                    // The handler records only the thread it runs on, which must be the form's GUI
                    // thread.
                    session.UserPropertyChanged += toolkit.CreateGUIEventHandler(
                        new UserPropertyEventHandler(e => threads.Add(Thread.CurrentThread.ManagedThreadId)), form);

                    session.Agents.Single(a => a.UserID == "agent1").Login();

                    Assert.Equal(gui.ManagedThreadId, threads.Next());
                    toolkit.Disconnect();
                }
                finally
                {
                    // Close is posted through BeginInvoke because the form belongs to the GUI
                    // thread, and the Join is bounded so a hung loop cannot stall the test.
                    form.BeginInvoke(new MethodInvoker(form.Close));
                    gui.Join(10000);
                }
            }
        }

        [Fact]
        public void CodesFollowTheEnabledLevelAndServerChanges()
        {
            using (StandIn standIn = new StandIn())
            {
                Toolkit toolkit = standIn.NewToolkit();
                ISession session = StandIn.ConnectAndAcquire(toolkit);
                // With codes Disabled, which is the initial level, reading NotReadyReasonCodes
                // throws InvalidOperationException.
                Assert.Equal(ContactCenterCodesEnabledLevel.Disabled, session.ContactCenterCodesEnabled);
                Assert.Throws<InvalidOperationException>(() => session.NotReadyReasonCodes);

                session.ContactCenterCodesEnabled = ContactCenterCodesEnabledLevel.CustomerDefined;
                // CustomerDefined lists not-ready codes 100, 101 and 300 and after-call-work code
                // 200; All adds 900 and 950.
                Assert.Equal(new[] { "100", "101", "300" }, session.NotReadyReasonCodes.Select(c => c.Number).OrderBy(n => n));
                Assert.Equal(new[] { "200" }, session.AfterCallWorkCodes.Select(c => c.Number));
                Assert.Equal("Lunch", session.GetContactCenterCodeName("100"));
                Assert.Throws<ArgumentNullException>(() => session.GetContactCenterCodeName(null));

                session.ContactCenterCodesEnabled = ContactCenterCodesEnabledLevel.All;
                Assert.Equal(new[] { "100", "101", "300", "900" }, session.NotReadyReasonCodes.Select(c => c.Number).OrderBy(n => n));
                Assert.Equal(new[] { "200", "950" }, session.AfterCallWorkCodes.Select(c => c.Number).OrderBy(n => n));

                Thread.Sleep(1500);
                // Changes made through the Model reach the session asynchronously, so each one is
                // polled with WaitUntil.
                standIn.Model.AddCodes(new List<CCTCode> { new CCTCode(CCTCodeType.NotReadyReasonCustom, "102", "Break") });
                StandIn.WaitUntil(() => session.NotReadyReasonCodes.Any(c => c.Number == "102"));
                Assert.Equal("Break", session.GetContactCenterCodeName("102"));
                standIn.Model.RemoveCodes(new List<string> { "100" });
                StandIn.WaitUntil(() => session.NotReadyReasonCodes.All(c => c.Number != "100"));
                toolkit.Disconnect();
            }
        }
    }
}
