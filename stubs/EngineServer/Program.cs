// STAND-IN, NOT THE ENGINE: the plain stand-in for the mail engine's server program, which
// MWPapp.LaunchServer starts (see README.md and shared/ENGINE.md). It serves the bridge stand-in
// over the API's socket protocol: commands over TCP on two ports, events over UDP.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EngineServer
{
    class Program
    {
        static readonly Encoding Ansi = Encoding.GetEncoding(1252);
        static MWPBridgeDLL.MWPBridgeDLL s_Engine;
        static UdpClient s_Events;
        static int s_EventPort;

        /// <summary>Arguments: ExePath DataPath CmndPort CmndPort2 EventPort ShellPort ('#' for spaces).</summary>
        static int Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.Error.WriteLine("usage: EngineServer.exe ExePath DataPath CmndPort CmndPort2 EventPort ShellPort");
                return 1;
            }
            s_EventPort = int.Parse(args[4]);
            s_Events = new UdpClient();

            // The API answers each event with an ACK datagram on the shell port: read and drop them.
            UdpClient acks = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(args[5])));
            Background(delegate { IPEndPoint from = null; while (true) acks.Receive(ref from); });

            s_Engine = new MWPBridgeDLL.MWPBridgeDLL();
            s_Engine.SetCallbackDelegate(SendEvent);

            TcpListener[] listeners = { Listen(int.Parse(args[2])), Listen(int.Parse(args[3])) };
            foreach (TcpListener listener in listeners)
            {
                TcpListener l = listener;
                Background(delegate { while (true) Serve(l.AcceptTcpClient()); });
            }
            s_Engine.Initialise(args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static void Background(ThreadStart work)
        {
            Thread t = new Thread(delegate () { try { work(); } catch (Exception) { } });
            t.IsBackground = true;
            t.Start();
        }

        static TcpListener Listen(int port)
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            return l;
        }

        /// <summary>One command line ending in CRLF; the reply goes back as six hex digits of its length, then the reply.</summary>
        static void Serve(TcpClient client)
        {
            bool quit = false;
            using (client)
            {
                NetworkStream stream = client.GetStream();
                System.IO.BufferedStream input = new System.IO.BufferedStream(stream);
                StringBuilder line = new StringBuilder();
                int b;
                while ((b = input.ReadByte()) >= 0)
                {
                    line.Append((char)b);
                    if (b == '\n' && line.Length > 1 && line[line.Length - 2] == '\r') break;
                }
                string cmnd = line.ToString().TrimEnd('\r', '\n');
                byte[] reply = Ansi.GetBytes(s_Engine.SendCommand(cmnd));
                byte[] header = Encoding.ASCII.GetBytes(reply.Length.ToString("X6"));
                stream.Write(header, 0, header.Length);
                stream.Write(reply, 0, reply.Length);
                quit = cmnd.Trim() == "MWPCMND QUIT";
            }
            if (quit)
            {
                s_Engine.Destroy();
                Environment.Exit(0);
            }
        }

        /// <summary>One datagram an event: STX, six hex digits of the XML's length, the XML, ETX.</summary>
        static void SendEvent(string xml)
        {
            byte[] body = Ansi.GetBytes(xml);
            byte[] packet = new byte[body.Length + 8];
            packet[0] = 2;
            Encoding.ASCII.GetBytes(body.Length.ToString("X6")).CopyTo(packet, 1);
            body.CopyTo(packet, 7);
            packet[packet.Length - 1] = 3;
            s_Events.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, s_EventPort));
        }
    }
}
