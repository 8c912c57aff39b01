/*
 * Starts one server process that the socket tests share, and records what the client API reports.
 * Recorder stores every callback argument, cloning event documents, in a list under a lock.
 * WaitFor polls that list every 20 ms until something of the asked type matches or the time runs
 * out. ServerFixture picks four free loopback ports and builds the API, command socket, event
 * socket and app over them, each taking the ones before. It then launches the EngineServer
 * executable with a token. xUnit shares one instance across the "server" collection and disposes
 * it once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using MWP_API;
using Xunit;

// The API's socket state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MWP_API.SocketTests
{
    public class Recorder : MWPevents
    {
        /// <summary>
        /// Never cleared, so WaitFor can also match callbacks that an earlier test on this shared
        /// fixture recorded.
        /// </summary>
        readonly List<object> m_Got = new List<object>();
        void Keep(object o) { lock (m_Got) m_Got.Add(o); }

        public override void OnServerReady(object sender, TimeSpan ReadyTimeSpan) { Keep(ReadyTimeSpan); }
        public override void OnWatchDogTick(object sender, bool State) { Keep(State); }
        public override void OnNotify(object sender, MWPnotifyEventArgs e) { Keep(e); }
        public override void OnException(object sender, MWPexceptionEventArgs e) { Keep(e); }
        public override void OnEvent(object sender, XmlDocument doc) { Keep(doc.Clone()); }

        /// <summary>The callbacks of type T that match, once one has come (or ms passed).</summary>
        public List<T> WaitFor<T>(Func<T, bool> match, int ms = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (true)
            {
                List<T> found = new List<T>();
                lock (m_Got)
                    foreach (object o in m_Got)
                        if (o is T && match((T)o)) found.Add((T)o);
                // On timeout the list comes back empty; with the default 10000 ms and 20 ms pauses
                // that is at most about 500 scans.
                if (found.Count > 0 || DateTime.Now > end) return found;
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// The server program stand-in, launched the way a client launches it: an MWPapi, an
    /// MWPcmndSock and an MWPeventSock on four free ports, and MWPapp.LaunchServer over them.
    /// No bridge is made in this process.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string Token = "0123456789abcdef0123456789abcdef-token";
        public readonly int CmndPort = FreePort(), CmndPort2 = FreePort(), EventPort = FreePort(), ShellPort = FreePort();
        public readonly string DataPath = Path.Combine(Path.GetTempPath(), "mwp_socket_" + Guid.NewGuid().ToString("N")) + "/";
        public readonly MWPapi Api;
        public readonly Recorder Events = new Recorder();
        public readonly MWPcmndSock CmndSock;
        /// <summary>
        /// Not readonly: a test shuts this socket down and stores a new one here, and Dispose then
        /// shuts down that new one.
        /// </summary>
        public MWPeventSock EventSock;
        public readonly MWPapp App;
        public readonly int Launch;

        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port; the listener stops at once, so the
            // caller can bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public ServerFixture()
        {
            Api = new MWPapi("127.0.0.1", CmndPort, CmndPort2, EventPort, ShellPort, DataPath, true, true);
            CmndSock = new MWPcmndSock(Api, "127.0.0.1", CmndPort, CmndPort2);
            EventSock = new MWPeventSock(Api, "127.0.0.1", EventPort, ShellPort, CmndSock);
            App = new MWPapp(Api, CmndSock, EventSock);
            string here = Path.GetDirectoryName(new Uri(typeof(ServerFixture).Assembly.CodeBase).LocalPath);
            // Finds the EngineServer build by swapping the test project's folders for
            // stubs/EngineServer in this assembly's directory, so the two builds must sit side by
            // side.
            string server = here.Replace(Path.Combine("tests", "MWP_API.SocketTests"), Path.Combine("stubs", "EngineServer")) + "/";
            Launch = App.LaunchServer(server, "EngineServer.exe", DataPath, true, CmndPort, CmndPort2, EventPort, ShellPort, 30, Token);
        }

        public void Dispose()
        {
            // An <EXCEPTION> reply within 500 ms means the server no longer answers, as after a
            // test has sent QUIT, so QUIT is sent only while it still answers.
            if (!CmndSock.SendCmnd("MWPCMND VERSION ", 500).StartsWith("<EXCEPTION>"))
                CmndSock.SendCmnd("MWPCMND QUIT ");
            EventSock.Shutdown();
            Events.Shutdown();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
