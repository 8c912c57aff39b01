using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using MWP_API;
using Xunit;

namespace MWP_API.SocketTests
{
    [Collection("server")]
    public class SocketTests
    {
        const string Ack = "<RESPONSE>ACK</RESPONSE>";
        readonly ServerFixture f;
        public SocketTests(ServerFixture fixture) { f = fixture; }

        [Fact]
        public void LaunchHandshakeCommandsOnBothChannelsEventsAndQuit()
        {
            Assert.Equal(1, f.Launch);
            Assert.True(MWPapi.ServerReady);
            Assert.NotEmpty(f.Events.WaitFor<TimeSpan>(t => true));
            Assert.NotEmpty(f.Events.WaitFor<MWPnotifyEventArgs>(n => n.NotifyID == eNotifyEventId.eServerReady));

            Assert.Contains("<APPVER>1.0.0-standin</APPVER>", f.CmndSock.SendCmnd("MWPCMND VERSION "));
            Assert.Equal(Ack, f.CmndSock.SendCmnd("FRIENDSLIST 1 first@socket.com"));
            // Asks through the second port about the address just added through the first, and
            // expects TRUE.
            Assert.Equal("<RESPONSE>TRUE</RESPONSE>", f.CmndSock.SendCmnd2("FRIENDSLIST 3 first@socket.com", 5000));

            string file = Path.Combine(f.DataPath, "many.txt");
            File.WriteAllLines(file, Enumerable.Range(0, 4000).Select(i => "friend" + i.ToString("0000") + "@a-long-socket-domain.com").ToArray());
            Assert.Contains("<COUNT>4000</COUNT>", f.CmndSock.SendCmnd("FRIENDSLIST 6 " + file + " 1"));
            foreach (string list in new[] { f.CmndSock.SendCmnd("FRIENDSLIST 2 0 0 ", 20000), f.CmndSock.SendCmnd2("FRIENDSLIST 2 0 0 ", 20000) })
            {
                // Each address alone is 35 characters, so 4000 of them pass 140000, beyond 2 ×
                // 65536 = 131072, and the reply has to be gathered from many reads.
                Assert.True(list.Length > 2 * 65536);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(list);
                Assert.Equal(4001, doc.SelectNodes("FRIENDSLIST/EMAIL").Count);
                Assert.Equal("friend3999@a-long-socket-domain.com", doc.SelectSingleNode("FRIENDSLIST/EMAIL[last()]").InnerText);
            }

            Assert.Equal(Ack, f.CmndSock.SendCmnd("TESTACCOUNT TEST Text udpacct 0 pop.x.com 110 joe cHc= 0 0 INBOX "));
            Assert.Equal("pop.x.com:110", f.Events.WaitFor<MWPnotifyEventArgs>(n => n.AccountID == "udpacct").First().Message);
            Assert.NotEmpty(f.Events.WaitFor<bool>(b => true));

            // Each call closes its own socket, also when two threads share one MWPcmndSock.
            int open = Directory.GetFiles("/proc/self/fd").Length;
            // Forty slots: this thread fills 0 to 19 and the other thread 20 to 39, even ones
            // through the first port and odd ones through the second.
            string[] got = new string[40];
            Action<int> calls = from =>
            {
                for (int i = from; i < from + 20; i++)
                    got[i] = i % 2 == 0 ? f.CmndSock.SendCmnd("MWPCMND VERSION ") : f.CmndSock.SendCmnd2("MWPCMND VERSION ", 5000);
            };
            Thread other = new Thread(() => calls(20));
            other.Start();
            // Processes that end while the calls look for the server's process cost no call.
            bool done = false;
            // Starting the Unix true command, like reading /proc/self/fd above, ties this test to
            // Linux; as a background thread it cannot keep the test host alive.
            Thread brief = new Thread(() => { while (!done) using (Process p = Process.Start("true")) p.WaitForExit(); }) { IsBackground = true };
            brief.Start();
            calls(0);
            other.Join();
            done = true;
            brief.Join();
            Assert.All(got, r => Assert.Contains("<APPVER>", r));
            // Leaked sockets would add up to 40 descriptors; a slack of two is allowed.
            Assert.InRange(Directory.GetFiles("/proc/self/fd").Length, 0, open + 2);

            Assert.Equal(Ack, f.CmndSock.SendCmnd("MWPCMND QUIT "));
            string after = "";
            // Up to 100 tries, 100 ms apart with a 500 ms timeout each, until an <EXCEPTION> reply
            // shows the server has gone; the shared server stays stopped after this.
            for (int i = 0; i < 100 && !after.StartsWith("<EXCEPTION>"); i++, Thread.Sleep(100))
                after = f.CmndSock.SendCmnd("MWPCMND VERSION ", 500);
            Assert.StartsWith("<EXCEPTION>", after);
        }

        /// <summary>A one-connection TCP server that answers a command with the given pieces, a pause between them.</summary>
        static int FakeServer(params string[] pieces)
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            new Thread(() =>
            {
                // Takes one connection, reads up to the newline that ends the command, then writes
                // each piece 150 ms apart so that the client gets them in separate reads.
                using (TcpClient c = l.AcceptTcpClient())
                {
                    NetworkStream s = c.GetStream();
                    while (s.ReadByte() != '\n') { }
                    foreach (string p in pieces)
                    {
                        byte[] b = Encoding.GetEncoding(1252).GetBytes(p);
                        s.Write(b, 0, b.Length);
                        Thread.Sleep(150);
                    }
                }
                l.Stop();
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)l.LocalEndpoint).Port;
        }

        [Fact]
        public void LengthHeaderGathersAReplyInSeveralReads()
        {
            // The headers are hex lengths: 00000C is 12 = "first " + "second", and 000007 is 7 =
            // "café " + "ok", where é is one byte in code page 1252.
            int port = FakeServer("00000C", "first ", "second"), port2 = FakeServer("000007", "caf\u00e9 ", "ok");
            MWPcmndSock sock = new MWPcmndSock(f.Api, "127.0.0.1", port, port2);
            Assert.Equal("first second", sock.SendCmnd("ANY THING"));
            Assert.Equal("caf\u00e9 ok", sock.SendCmnd2("ANY THING", 2000));
            Assert.NotEmpty(f.Events.WaitFor<MWPnotifyEventArgs>(n => n.NotifyID == eNotifyEventId.eCmdResponseProgress));

            // A zero length gives an empty reply, and a header that is not hex gives an
            // <EXCEPTION> reply.
            Assert.Equal("", new MWPcmndSock(f.Api, "127.0.0.1", FakeServer("000000"), 0).SendCmnd("ANY"));
            Assert.StartsWith("<EXCEPTION>", new MWPcmndSock(f.Api, "127.0.0.1", FakeServer("zz00zz"), 0).SendCmnd("ANY"));
            // 000010 asks for 16 characters but only 3 arrive, so with a 300 ms timeout the reply
            // is a timeout text that names the command.
            Assert.StartsWith("<XML>Response timeout sending SHORT", new MWPcmndSock(f.Api, "127.0.0.1", FakeServer("000010", "abc"), 0).SendCmnd("SHORT", 300));
        }

        /// <summary>
        /// Wraps a body as byte 2, then its byte length in six upper-case hex digits, then the body
        /// in code page 1252, then byte 3; a 40-byte body gets 000028.
        /// </summary>
        static byte[] Framed(string xml)
        {
            byte[] body = Encoding.GetEncoding(1252).GetBytes(xml);
            return new byte[] { 2 }.Concat(Encoding.ASCII.GetBytes(body.Length.ToString("X6"))).Concat(body).Concat(new byte[] { 3 }).ToArray();
        }

        void Send(byte[] packet)
        {
            using (UdpClient u = new UdpClient())
                u.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, f.EventPort));
        }

        /// <summary>Sends an event again and again until it is handed on: the event thread may be setting up its sockets anew.</summary>
        bool HandedOn(string name)
        {
            // At most 50 sends with a 200 ms wait each, about ten seconds in all.
            for (int i = 0; i < 50; i++)
            {
                Send(Framed("<EVENT><NAME>" + name + "</NAME></EVENT>"));
                if (f.Events.WaitFor<XmlDocument>(d => d.SelectSingleNode("EVENT/NAME").InnerText == name, 200).Count > 0) return true;
            }
            return false;
        }

        [Fact]
        public void EventDatagramsAreFramedBySTXAndETX()
        {
            Send(Encoding.ASCII.GetBytes("noise").Concat(Framed("<EVENT><NAME>FRAMED</NAME><TEXT>inside</TEXT></EVENT>")).ToArray());
            XmlDocument got = f.Events.WaitFor<XmlDocument>(d => d.SelectSingleNode("EVENT/NAME").InnerText == "FRAMED").Single();
            Assert.Equal("inside", got.SelectSingleNode("EVENT/TEXT").InnerText);
            // The datagram carried no ORDINAL element, yet the recorded document must have one.
            Assert.NotNull(got.SelectSingleNode("EVENT/ORDINAL"));

            // A datagram that fails to parse leaves no stale frame behind for the next ones.
            Send(Framed("<EVENT><NAME>BROKEN</EVENT>"));
            Assert.True(HandedOn("AFTER_BROKEN"));

            // Shutdown alone closes the event port: no datagram is needed to end the wait, and none
            // is taken after it. The stopped thread ends after its one-second pause, and a new
            // MWPeventSock listens again.
            f.EventSock.Shutdown();
            Send(Framed("<EVENT><NAME>AFTER_SHUTDOWN</NAME></EVENT>"));
            Assert.Empty(f.Events.WaitFor<XmlDocument>(d => d.SelectSingleNode("EVENT/NAME").InnerText == "AFTER_SHUTDOWN", 500));
            Thread.Sleep(1000);
            // Stored in the fixture so that Dispose shuts down this new socket.
            f.EventSock = new MWPeventSock(f.Api, "127.0.0.1", f.EventPort, f.ShellPort, f.CmndSock);
            Assert.True(HandedOn("AFTER_RESTART"));
        }

        [Fact]
        public void NothingListeningGivesAnEmptyPollAndAFailedHandshake()
        {
            MWPcmndSock dead = new MWPcmndSock(f.Api, "127.0.0.1", ServerFixture.FreePort(), ServerFixture.FreePort());
            MWPapp app = new MWPapp(f.Api, dead, null);
            Assert.Equal("", app.PollReady(ServerFixture.Token));
            Assert.Equal(-1, app.DoHandshake(1, ServerFixture.Token));
            Assert.NotEmpty(f.Events.WaitFor<MWPexceptionEventArgs>(e => e.Message.StartsWith("MWPapp failed to respond to POLLREADY")));
        }
    }
}
