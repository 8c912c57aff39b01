/*
 * Feeds hand-built event XML into MWPevents.PushEventStack, which a worker drains and dispatches,
 * and records what the RecordingEvents fixture receives. The tests cover the per-kind enable
 * switches, the per-kind purges of queued events, watchdog ticks and malformed events. Kinds holds
 * one event of each of fourteen kinds. Dispatch and PurgeQueued bound what is counted with Clear,
 * Hold, Release and Drain, which all depend on the worker reaching marker events in queue order.
 */
using System;
using System.Linq;
using System.Xml;
using MWP_API;
using Xunit;

namespace MWP_API.Tests
{
    /// <summary>The event queue and dispatch, fed the way the bridge feeds it: MWPevents.PushEventStack.</summary>
    [Collection("engine")]
    public class EventTests
    {
        readonly EngineFixture f;
        public EventTests(EngineFixture fixture) { f = fixture; }

        /// <summary>
        /// Fields are name/value pairs; a trailing name with no value is skipped by the loop bound.
        /// For example, Ev("X","A","1") gives
        /// &lt;EVENT&gt;&lt;NAME&gt;X&lt;/NAME&gt;&lt;X&gt;&lt;A&gt;1&lt;/A&gt;&lt;/X&gt;&lt;/EVENT&gt;.
        /// Values are inserted without escaping.
        /// </summary>
        public static string Ev(string kind, params string[] fields)
        {
            string x = "<EVENT><NAME>" + kind + "</NAME><" + kind + ">";
            for (int i = 0; i + 1 < fields.Length; i += 2) x += "<" + fields[i] + ">" + fields[i + 1] + "</" + fields[i] + ">";
            return x + "</" + kind + "></EVENT>";
        }

        static string MailEv(string kind, string uid)
        {
            // Supplies the full field set of a mail event, so that only the UID varies between
            // callers.
            return Ev(kind, "UID", uid, "ACCOUNT_TEXT", "t", "ACCOUNT", "a", "DATE", "d", "FROM", "f", "TO", "t", "SUBJECT", "s", "SIZE", "1", "USER", "u");
        }

        /// <summary>
        /// Seven mail events, three done events with a drop count, then send-done, notify,
        /// exception and message events.
        /// </summary>
        static readonly string[] Kinds =
        {
            MailEv("MWPFETCHMAIL", "1"), MailEv("MWPWASHEDMAIL", "2"), MailEv("MWP_RBL_MAIL", "3"), MailEv("MWPFIRSTALERTMAIL", "4"),
            MailEv("MWPDELETEMAIL", "5"), MailEv("MWPSENTMAIL", "6"), MailEv("MWP_REGEX_MAIL", "7"),
            Ev("MWPFETCHDONE", "ACCOUNT", "a", "EMAILSINDROP", "1", "MAXTOFETCH", "0", "EMAILSFETCHED", "1"),
            Ev("MWPWASHDONE", "ACCOUNT", "a", "EMAILSINDROP", "1", "MAXTOWASH", "1", "EMAILSWASHED", "1"),
            Ev("MWPDELETEDONE", "ACCOUNT", "a", "EMAILSINDROP", "1", "MAXTODELETE", "1", "EMAILSDELETED", "1"),
            Ev("MWPSENDDONE", "ACCOUNT", "a", "MAXTOSEND", "1", "EMAILSSENT", "1"),
            Ev("MWPNOTIFY", "UID", "n", "AID", "a", "NOTIFYID", "32", "ADDMSG", "m"),
            Ev("MWPEXCEPTION", "SOURCE", "s", "AID", "a", "MESSAGE", "m"),
            Ev("MWPMESSAGE", "SOURCE", "s", "AID", "a", "MESSAGE", "m"),
        };

        /// <summary>Pushes one event of each kind and counts the typed callbacks and OnEvent calls that come.</summary>
        int[] Dispatch()
        {
            // Clear lets earlier events finish first, and Drain after the pushes waits until all
            // fourteen events are dispatched.
            f.Events.Clear();
            foreach (string k in Kinds) MWPevents.PushEventStack(k);
            f.Events.Drain();
            // Counts callbacks whose exact runtime type is t; subclasses are not counted.
            Func<Type, int> n = t => f.Events.Now<object>(o => o.GetType() == t).Count;
            return new[]
            {
                n(typeof(FetchMailEventArgs)), n(typeof(WashedMailEventArgs)), n(typeof(DeleteMailEventArgs)), n(typeof(MWPsentMailEventArgs)),
                n(typeof(RBL_EventArgs)), n(typeof(FirstAlertEventArgs)),
                n(typeof(RegExEventArgs)), n(typeof(MWPfetchDoneEventArgs)), n(typeof(MWPwashDoneEventArgs)), n(typeof(MWPdeleteDoneEventArgs)),
                n(typeof(MWPsendDoneEventArgs)), n(typeof(MWPnotifyEventArgs)), n(typeof(MWPexceptionEventArgs)), n(typeof(MWPmessageEventArgs)),
                Names().Length
            };
        }

        /// <summary>The names of the events OnEvent got, less the watchdog's ticks.</summary>
        string[] Names()
        {
            // Keeping only names that start with MWP drops the MARK and HOLD markers, and the
            // NOTIFYID -1 check drops the watchdog's notify events.
            return f.Events.Now<XmlDocument>(d => d.SelectSingleNode("EVENT/NAME").InnerText.StartsWith("MWP") &&
                    d.SelectSingleNode("EVENT/MWPNOTIFY/NOTIFYID[.='-1']") == null)
                .Select(d => d.SelectSingleNode("EVENT/NAME").InnerText).ToArray();
        }

        [Fact]
        public void EachEnableSwitchSilencesItsCallbacks()
        {
            MWPevents e = f.Events;
            // With every switch on, each typed callback fires once, and OnEvent receives all
            // fourteen events.
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, Kinds.Length }, Dispatch());

            // The switch is restored in finally, so a failed assertion does not leave it off for
            // the tests that follow.
            Action<Action<bool>, int[]> off = (set, expected) =>
            {
                set(false);
                try { Assert.Equal(expected, Dispatch()); }
                finally { set(true); }
            };
            int all = Kinds.Length;
            // The last column stays at all fourteen in every row, so the switches silence only the
            // typed callbacks, never OnEvent.
            off(b => e.FetchEventEnable = b, new[] { 0, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, all });
            off(b => e.WashEventEnable = b, new[] { 1, 0, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, all });
            off(b => e.DeleteEventEnable = b, new[] { 1, 1, 0, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, all });
            off(b => e.SentMailEventEnable = b, new[] { 1, 1, 1, 0, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, all });
            // The RBL switch also silences the regex callback; below, the fetch-done switch also
            // silences wash-done, and the exception switch also silences messages.
            off(b => e.RBLeventEnable = b, new[] { 1, 1, 1, 1, 0, 1, 0, 1, 1, 1, 1, 1, 1, 1, all });
            off(b => e.RFirstAlertEventEnable = b, new[] { 1, 1, 1, 1, 1, 0, 1, 1, 1, 1, 1, 1, 1, 1, all });
            off(b => e.FetchDoneEventEnable = b, new[] { 1, 1, 1, 1, 1, 1, 1, 0, 0, 1, 1, 1, 1, 1, all });
            off(b => e.DeleteDoneEventEnable = b, new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 1, 1, 1, 1, all });
            off(b => e.SendDoneEventEnable = b, new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 1, 1, 1, all });
            off(b => e.NotifyEventEnable = b, new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 1, 1, all });
            off(b => e.ExceptionEventEnable = b, new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, all });
        }

        /// <summary>Queues one event of each kind behind a hold, runs the purges, then lets the rest through.</summary>
        void PurgeQueued(params Action[] purges)
        {
            // Hold parks the worker on a HOLD event, so the pushed events wait in the queue while
            // the purges run; Release lets the worker go on, and Drain waits for the rest.
            f.Events.Clear();
            f.Events.Hold();
            foreach (string k in Kinds) MWPevents.PushEventStack(k);
            foreach (Action purge in purges) purge();
            f.Events.Release();
            f.Events.Drain();
        }

        [Fact]
        public void PurgeDropsOnlyTheQueuedEventsOfItsKind()
        {
            RecordingEvents events = f.Events;
            // The survivors arrive in their queue order. Unlike its enable switch,
            // PurgeFetchDoneEvents leaves MWPWASHDONE in place.
            PurgeQueued(events.PurgeFetchEvents, events.PurgeWashEvents, events.PurgeDeleteEvents, events.PurgeSentMailEvents, events.PurgeFetchDoneEvents, events.PurgeNotifyEvents);
            Assert.Equal(new[] { "MWP_RBL_MAIL", "MWPFIRSTALERTMAIL", "MWP_REGEX_MAIL", "MWPWASHDONE", "MWPDELETEDONE", "MWPSENDDONE", "MWPEXCEPTION", "MWPMESSAGE" }, Names());

            PurgeQueued(events.PurgeRBLevents, events.PurgeFirstAlertEvents, events.PurgeDeleteDoneEvents, events.PurgeSendDoneEvents, events.PurgeExceptionEvents);
            Assert.Empty(f.Events.Now<MWPexceptionEventArgs>(e => true));
            Assert.Empty(f.Events.Now<MWPsendDoneEventArgs>(e => true));
            // Unlike the exception switch, the exception purge keeps the MWPMESSAGE event.
            Assert.Single(f.Events.Now<MWPmessageEventArgs>(e => true));

            PurgeQueued(events.PurgeAllEvents);
            // After the purge of all events, nothing with an MWP name reaches OnEvent.
            Assert.Empty(Names());
        }

        [Fact]
        public void WatchdogTicksAlternateAndReachOnlyOnWatchDogTick()
        {
            f.Events.Clear();
            // Waits up to five seconds for three ticks, which come as bool values through
            // OnWatchDogTick.
            f.Events.WaitFor<bool>(b => true, 3);
            bool[] ticks = f.Events.Now<bool>(b => true).ToArray();
            for (int i = 1; i < ticks.Length; i++) Assert.NotEqual(ticks[i - 1], ticks[i]);
            // Ticks never arrive as a notify callback, yet OnEvent still sees them as MWPNOTIFY
            // events with NOTIFYID -1.
            Assert.Empty(f.Events.Now<MWPnotifyEventArgs>(n => n.NotifyID == eNotifyEventId.eAPPwatchDog));
            Assert.True(f.Events.Now<XmlDocument>(d => d.SelectSingleNode("EVENT/MWPNOTIFY/NOTIFYID[.='-1']") != null).Count >= 3);
        }

        [Fact]
        public void AnEventWithoutAFieldItNeedsReachesOnException()
        {
            f.Events.Clear();
            // The first event has no UID element and the second has an empty one; each produces an
            // exception instead of a fetch callback.
            MWPevents.PushEventStack(Ev("MWPFETCHMAIL", "ACCOUNT_TEXT", "t", "ACCOUNT", "a", "DATE", "d", "FROM", "f", "TO", "t", "SUBJECT", "s", "SIZE", "1", "USER", "u"));
            MWPevents.PushEventStack(MailEv("MWPFETCHMAIL", ""));
            f.Events.Drain();
            Assert.Empty(f.Events.Now<FetchMailEventArgs>(e => true));
            Assert.Equal(2, f.Events.Now<MWPexceptionEventArgs>(e => true).Count);
            Assert.Contains(f.Events.Now<MWPexceptionEventArgs>(e => true), e => e.Message == "Empty UID in TriggerOnFetchEmail");

            // An event that fails to parse is reported and dropped; the worker goes on.
            f.Events.Clear();
            // The closing tag does not match, so the XML cannot be parsed. WaitFor is used because
            // the following event should still be delivered.
            MWPevents.PushEventStack("<EVENT><NAME>BROKEN</EVENT>");
            MWPevents.PushEventStack(MailEv("MWPFETCHMAIL", "8"));
            Assert.Equal("8", f.Events.WaitFor<FetchMailEventArgs>(e => true).Single().UID);
            // The exception carries the raw, unparsed text in ADDTXT.
            Assert.Contains(f.Events.Now<MWPexceptionEventArgs>(e => true), e => e.Xml.SelectSingleNode("EVENT/MWPEXCEPTION/ADDTXT").InnerText == "<EVENT><NAME>BROKEN</EVENT>");

            // Markup and ampersands in an exception's text reach OnException as that text.
            MWPevents.SendMWPexception("Markup", "aid", "a < b & c", "");
            // Although the text is put into XML, reading MESSAGE back gives the original
            // characters.
            Assert.Equal("a < b & c", f.Events.Now<MWPexceptionEventArgs>(e => e.Source == "Markup").Single().Xml.SelectSingleNode("EVENT/MWPEXCEPTION/MESSAGE").InnerText);
        }
    }
}
