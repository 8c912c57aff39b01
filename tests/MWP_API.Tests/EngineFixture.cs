using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using MWP_API;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

// The API's state is static: the collections run one after the other, in name order, so that the
// ones that shut the API down and start it again ("restart") come last.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("MWP_API.Tests.ByName", "MWP_API.Tests")]

namespace MWP_API.Tests
{
    public class ByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        {
            return collections.OrderBy(c => c.DisplayName);
        }
    }

    /// <summary>Keeps every callback it gets, so a test can wait for the one it expects.</summary>
    public class RecordingEvents : MWPevents
    {
        public readonly List<object> Got = new List<object>();

        void Keep(object e) { lock (Got) Got.Add(e); }

        public override void OnWatchDogTick(object sender, bool State) { Keep(State); }
        public override void OnServerReady(object sender, TimeSpan ReadyTimeSpan) { Keep(ReadyTimeSpan); }
        public override void OnFetchEmail(object sender, FetchMailEventArgs e) { Keep(e); }
        public override void OnDeleteEmail(object sender, DeleteMailEventArgs e) { Keep(e); }
        public override void OnWashedEmail(object sender, WashedMailEventArgs e) { Keep(e); }
        public override void OnRBL_Email(object sender, RBL_EventArgs e) { Keep(e); }
        public override void OnFirstAlertEmail(object sender, FirstAlertEventArgs e) { Keep(e); }
        public override void OnException(object sender, MWPexceptionEventArgs e) { Keep(e); }
        public override void OnMessage(object sender, MWPmessageEventArgs e) { Keep(e); }
        public override void OnFetchDone(object sender, MWPfetchDoneEventArgs e) { Keep(e); }
        public override void OnDeleteDone(object sender, MWPdeleteDoneEventArgs e) { Keep(e); }
        public override void OnNotify(object sender, MWPnotifyEventArgs e) { Keep(e); }
        public override void OnSentEmail(object sender, MWPsentMailEventArgs e) { Keep(e); }
        public override void OnSendDone(object sender, MWPsendDoneEventArgs e) { Keep(e); }
        public override void OnWashDone(object sender, MWPwashDoneEventArgs e) { Keep(e); }
        public override void OnRegExEmail(object sender, RegExEventArgs e) { Keep(e); }
        public override void OnEvent(object sender, XmlDocument doc)
        {
            // The worker loads every event into the same document, so keep a copy.
            Keep(doc.Clone());
            if (doc.SelectSingleNode("EVENT/NAME").InnerText == "HOLD") m_Gate.WaitOne(5000);
        }
        public override void OnDatabaseUpgradeEvent(object sender, XmlDocument doc, string ActionID, string Message) { Keep(Message); }

        readonly ManualResetEvent m_Gate = new ManualResetEvent(false);

        /// <summary>Lets the events already queued come, then forgets every callback so far.</summary>
        public void Clear()
        {
            Drain();
            lock (Got) Got.Clear();
        }

        /// <summary>All callbacks of type T that match, once count of them have come (or 5 s passed).</summary>
        public List<T> WaitFor<T>(Func<T, bool> match, int count = 1)
        {
            DateTime end = DateTime.Now.AddSeconds(5);
            while (true)
            {
                List<T> found = Now(match);
                if (found.Count >= count || DateTime.Now > end) return found;
                Thread.Sleep(20);
            }
        }

        public List<T> Now<T>(Func<T, bool> match)
        {
            List<T> found = new List<T>();
            lock (Got)
                foreach (object o in Got)
                    if (o is T && match((T)o)) found.Add((T)o);
            return found;
        }

        /// <summary>Queues a marker and waits until the worker reaches it, so every event queued before has been dispatched.</summary>
        public void Drain() { Mark("MARK"); }

        /// <summary>Stops the worker at a HOLD event until Release, so that events queue up behind it.</summary>
        public void Hold()
        {
            m_Gate.Reset();
            Mark("HOLD");
        }

        void Mark(string name)
        {
            string id = Guid.NewGuid().ToString("N");
            PushEventStack("<EVENT><NAME>" + name + "</NAME><ID>" + id + "</ID></EVENT>");
            WaitFor<XmlDocument>(d => d.SelectSingleNode("EVENT/ID") != null && d.SelectSingleNode("EVENT/ID").InnerText == id);
        }

        public void Release() { m_Gate.Set(); }
    }

    public static class Nodes
    {
        /// <summary>The inner texts of the nodes that path selects.</summary>
        public static string[] Texts(XmlNode doc, string path)
        {
            return doc.SelectNodes(path).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }
    }

    /// <summary>
    /// One started API for the whole test project: the API keeps much of its state in static
    /// fields, so it is started once, through StartApi and the bridge, as a client does.
    /// </summary>
    public class EngineFixture : IDisposable
    {
        public readonly string DataPath;
        public readonly MWPapi Api;
        public readonly RecordingEvents Events;
        public readonly int StartResult;

        public EngineFixture()
        {
            DataPath = Path.Combine(Path.GetTempPath(), "mwp_tests_" + Guid.NewGuid().ToString("N")) + "/";
            Api = new MWPapi("127.0.0.1", 7007, 7010, 7008, 7009, DataPath, true, true);
            Events = new RecordingEvents();
            StartResult = Api.StartApi(30);
        }

        public void Dispose()
        {
            Api.Shutdown(5);
            Events.Shutdown();
        }
    }

    [CollectionDefinition("engine")]
    public class EngineCollection : ICollectionFixture<EngineFixture> { }

    /// <summary>Tests that shut the API down and start it again: they run after all the others.</summary>
    [CollectionDefinition("restart")]
    public class RestartCollection : ICollectionFixture<EngineFixture> { }
}
