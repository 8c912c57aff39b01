/*
 * Client-side plumbing for a local server application. It starts or detects the server process and
 * polls it over the command socket until it reports ready. It receives framed XML events over
 * loopback UDP or through a bridge callback, and it manages regular-expression filters. Events
 * from either source get an ORDINAL element holding the current event stack count and are pushed
 * onto MWPevents; each framed UDP event is answered with an ACK carrying CPU usage.
 * MWPapp.LaunchServer runs first (start, then DoHandshake, then SetServerReady), and MWPquit stops
 * the event socket before asking the server to quit and finally killing it. RegExFilters keeps a
 * local list guarded by one static mutex and mirrors changes to the server through MWPapi.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Linq;
using System.Security.Cryptography;
using MWPBridgeDLL;
using System.Collections.Generic;

namespace MWP_API
{
    /// <summary>
    /// Receives server events in one of two ways: on a background UDP thread when built with the
    /// IP/port constructor, or through a bridge callback when built with the bridge constructor.
    /// The thread, socket and collaborator fields are static, so every instance shares them.
    /// </summary>
    public class MWPeventSock
    {
        private const int TXbuf = 4096;
        private const int RXbuf = 65536;
        private const int cTout = 10000;


        /// <summary>
        /// Written by Shutdown on the caller's thread and read by the event loop; volatile makes
        /// the loop see the change without a lock.
        /// </summary>
        private volatile bool m_EventsStop = false;
        private static Thread m_EventThread = null;

        private static MWPcmndSock m_CmndSock = null;
        private static MWPBridgeDLL.MWPBridgeDLL m_bridgeDll = null;
        MWPapi m_MWPapi = null;
        string m_IP = string.Empty;

        /// <summary>
        /// The event port is listened on for incoming events and the handshake port receives the
        /// ACK replies, both on loopback; the UDP constructor overwrites these defaults.
        /// </summary>
        int m_EventPort = 7008;
        int m_HandShakePort = 7009;

        public MWPeventSock()
        {}

        /// <summary>
        /// Bridge mode creates no thread or socket; events arrive when the bridge calls DoCallback,
        /// which is registered here. An exception during registration is logged rather than thrown,
        /// so the object is still returned.
        /// </summary>
        public MWPeventSock(MWPapi mwpapi, MWPBridgeDLL.MWPBridgeDLL bridgeDll, MWPcmndSock CmndSock)
        {//client constructor  
            try
            {
                m_MWPapi = mwpapi;
                m_bridgeDll = bridgeDll;
                m_CmndSock = CmndSock;

                //Set this callback delegate
                m_bridgeDll.SetCallbackDelegate(new CallbackDelegateExternal(DoCallback));

                ApiBase.API_Logger("EventThreadProc", eLogLevel.info, "EVENT THREAD STARTED OK");
            }
            catch (Exception ex)
            {
                ApiBase.API_Logger("EventThreadProc", eLogLevel.error, "EVENT THREAD INIT ERROR " + ex.Message);
            }
        }

        /// <summary>
        /// Called by the bridge with one XML event document. The ORDINAL value is the stack count
        /// before the push, so with 3 events already stacked the new one carries 3. Malformed XML
        /// makes LoadXml throw back into the bridge caller, since nothing here catches it.
        /// </summary>
        private static void DoCallback(String pchString)
        {
            Console.WriteLine("External [managed] callback! :: " + pchString);

            XmlDocument xmlIn = new XmlDocument();

            xmlIn.LoadXml(pchString);

            XmlElement elemOrdinal = xmlIn.CreateElement("ORDINAL");
            xmlIn.DocumentElement.AppendChild(elemOrdinal);
            elemOrdinal.InnerXml = MWPevents.EventStackCount.ToString();

            MWPevents.PushEventStack(xmlIn.OuterXml);
        }

        /// <summary>
        /// UDP mode stores the endpoints and starts EventThreadProc at highest priority. The
        /// constructor returns at once while socket setup runs on that thread, so setup failures
        /// appear only in the log.
        /// </summary>
        public MWPeventSock(MWPapi mwpapi, string IP, int EventPort, int HandShakePort, MWPcmndSock CmndSock)
        {//client constructor  
            try
            {
                m_MWPapi = mwpapi;
                m_IP = IP;
                m_EventPort = EventPort;
                m_HandShakePort = HandShakePort;
                m_CmndSock = CmndSock;

                m_EventsStop = false;

                m_EventThread = new Thread(EventThreadProc);
                m_EventThread.Priority = ThreadPriority.Highest;
                m_EventThread.Start();

                ApiBase.API_Logger("EventThreadProc", eLogLevel.info, "EVENT THREAD STARTED OK");
            }
            catch (Exception ex)
            {
                ApiBase.API_Logger("EventThreadProc", eLogLevel.error, "EVENT THREAD INIT ERROR " + ex.Message);
            }
        }

        internal class UdpState
        {
            public UdpClient u;
            public IPEndPoint e;
        }

        /// <summary>
        /// Shared by every instance: EventThreadProc creates these sockets, and Shutdown closes
        /// Listener from another thread.
        /// </summary>
        private static UdpClient Listener = null;
        private static IPEndPoint ListenEP = null;

        private static UdpClient Sender = null;
        private static IPEndPoint SenderEP = null;
 
        /// <summary>
        /// Runs a two-phase loop. Phase 10 builds the listener and the handshake sender; phase 20
        /// blocks on one datagram, extracts the XML between STX (byte 2) and ETX (byte 3), pushes
        /// it as an event and answers with an ACK. Any exception closes both sockets, waits a
        /// second and returns to phase 10, so the transport is rebuilt until Shutdown sets the stop
        /// flag.
        /// </summary>
        private void EventThreadProc()
        {
            byte[] RxBytes = new byte[RXbuf];
            byte[] TxBytes = new byte[TXbuf];

            string strRx = "";

            int RxSize = 0;

            XmlDocument xmlIn = new XmlDocument();

            int idxStart = -1;
            int idxEnd = -1;

            int Phase = 10;

            ApiBase.API_Logger("EventThreadProc", eLogLevel.info, "EVENT THREAD BEGIN");

            while (!m_EventsStop)
            {
                try
                {
                    //--------------------------------------------------------------------------------------------
                    // one-off setup and listen for 'ready' handshake with server
                    //--------------------------------------------------------------------------------------------
                    if (Phase == 10)
                    {
                        ApiBase.API_Logger("EventThreadProc", eLogLevel.info, "SETUP EVENT TRANSPORT");

                        // Listens on loopback only, so events can come only from processes on this
                        // machine.
                        ListenEP = new IPEndPoint(IPAddress.Loopback, m_EventPort);

                        ApiBase.API_Logger("EventThreadProc", eLogLevel.info, "EVENT PORT Listen(" + ListenEP.Address.ToString() + ", " + ListenEP.Port.ToString() + ") OK");

                        Listener = new UdpClient(ListenEP);

                        // Connecting the sender to the handshake port lets Send be called later
                        // without an endpoint.
                        Sender = new UdpClient("127.0.0.1", m_HandShakePort);
                        SenderEP = new IPEndPoint(IPAddress.Loopback, m_HandShakePort);

                        ApiBase.API_Logger("EventThreadProc", eLogLevel.info, "EVENT PORT handshake(" + SenderEP.Address.ToString() + ", " + SenderEP.Port.ToString() + ") OK");

                        Sender.Connect(SenderEP);
                        // If stop was requested during setup, the phase stays at 10 and the loop
                        // condition ends the thread.
                        if (!m_EventsStop) Phase = 20;

                        ApiBase.API_Logger("EventThreadProc", eLogLevel.info, "EVENT TRANSPORT ACTIVE");
                    }


                    if (Phase == 20)
                    {
                        //------------------------------------------------------------------
                        // wait for UDP packet or wait-timeout handling
                        //------------------------------------------------------------------
                        RxBytes = Listener.Receive(ref ListenEP); 

                        RxSize = RxBytes.Length; 
                        strRx = new ASCIIEncoding().GetString(RxBytes, 0, RxSize); 

                        // Records the first STX and the first ETX in the packet; later occurrences
                        // are ignored.
                        for (int i = 0; i < RxSize; i++)
                        {
                            if (RxBytes[i] == 2 && (idxStart == -1)) idxStart = i;
                            if (RxBytes[i] == 3 && (idxEnd == -1)) idxEnd = i;
                        }

                        //--------------------------------------------------------------------------------------
                        //get STX .. ETX string (RUDP) or [STX .. ETX] (MWP utf8 escape encoded xml stream)
                        //--------------------------------------------------------------------------------------
                        if (idxStart > -1 && idxEnd > 1)
                        {
                            // The payload starts 7 bytes after STX and ends just before ETX,
                            // decoded as code page 1252. Example: STX at 0 and ETX at 20 give
                            // start 7 and length (20-1)-(0+6)=13, which covers bytes 7 through 19.
                            string s2 = Encoding.GetEncoding(1252).GetString(RxBytes, idxStart + 7, (idxEnd - 1) - (idxStart + 6));

                            xmlIn.LoadXml(s2);

                            // Uses the same ORDINAL stamping as DoCallback, so events from both
                            // paths carry their stack position.
                            XmlElement elemOrdinal = xmlIn.CreateElement("ORDINAL");
                            xmlIn.DocumentElement.AppendChild(elemOrdinal);
                            elemOrdinal.InnerXml = MWPevents.EventStackCount.ToString();

                            MWPevents.PushEventStack(xmlIn.OuterXml);

                            //--------------------------------------------------------------------------------------------
                            // TEST HANDSHAKE return AVERAGE CPU USAGE to server
                            //
                            float tgtCpu = ApiBase.TargetCpuUsage();
                            float curCpu = ApiBase.CurrentCpuUsage();

                            // Casting truncates, so 12.9 percent current usage and a 50 target
                            // send "ACK 12 50 \r\n".
                            string s = String.Format("ACK {0} {1} \r\n", (int)curCpu, (int)tgtCpu);

                            TxBytes = Encoding.ASCII.GetBytes(s);
                            Sender.Send(TxBytes, TxBytes.Length);



                            // Clearing the indexes lets the next packet be scanned from scratch.
                            idxStart = -1;
                            idxEnd = -1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Returning to phase 10 recreates both sockets on the next pass; they are
                    // closed first so the event port can be bound again.
                    Phase = 10;
                    idxStart = -1;
                    idxEnd = -1;

                    if (Sender != null) Sender.Close();
                    if (Listener != null) Listener.Close();

                    //Give the cpu time to settle... else watch cpu usage peg 100% ... Only happens under embedded debugging
                    Thread.Sleep(1000);

                    ApiBase.API_Logger("EventThreadProc", eLogLevel.error, ex.Message);
                }
            }

            // Reached only after the stop flag is set. Errors here, such as a null socket when
            // setup never ran, are logged at info level, not thrown.
            try
            {
                ApiBase.API_Logger("MWPeventSock.Shutdown", eLogLevel.info, "CLOSE EVENT SOCKET " + m_EventPort.ToString());
                Listener.Close();

                ApiBase.API_Logger("MWPeventSock.Shutdown", eLogLevel.info, "CLOSE HANDSHAKE SOCKET " + m_HandShakePort.ToString());
                Sender.Close();

                Thread.Sleep(100);

            }
            catch (Exception ex)
            {
                ApiBase.API_Logger("MWPeventSock", eLogLevel.info, "Shutdown close sockets error " + ex.Message);
            }

            ApiBase.API_Logger("EventThreadProc", eLogLevel.info, "EVENT THREAD EXIT");
        }

        /// <summary>
        /// Sets the stop flag and closes the listener to unblock Receive. The thread finishes its
        /// own cleanup afterwards, and this call does not wait for it. In bridge mode this instance
        /// created no listener, so only the flag changes.
        /// </summary>
        public void Shutdown()
        {
            m_EventsStop = true;
            // Closing the listener ends a Receive that waits for a datagram, so the thread sees
            // the stop.
            if (Listener != null) Listener.Close();
        }
    }

    /// <summary>
    /// MWPemails
    /// 
    /// Message templates for the tell-a-friend function.
    /// </summary>
    public class MWPemails : ApiBase
    {
        public MWPemails()
        { }

        /// <summary>
        /// Reads the template from an XML file on disk. Subject and Message receive base64-decoded
        /// text from Subject/Template and Body/Template under Language/TellAFriend/Message. A
        /// missing file or node throws to the caller.
        /// </summary>
        public void GetTellFriend(string FileName, ref string Subject, ref string Message)
        {
            //we have to use this because fetching the MimeMessageTellFriend() contents
            //from the MWP executable does not work.
            XmlDocument doc = new XmlDocument();

            doc.Load(FileName);

            string LangPath = "Language/TellAFriend/Message";
            GetMessageParts(doc, LangPath, ref Subject, ref Message);
        }

        /// <summary>
        /// Returns the matched node so callers can read its other children. If XmlPath matches
        /// nothing, node is null and the next line throws NullReferenceException.
        /// </summary>
        public XmlNode GetMessageParts(XmlDocument doc, string XmlPath, ref string Subject, ref string Message)
        {
            XmlNode node = doc.SelectSingleNode(XmlPath);

            Subject = FromBase64String(node.SelectSingleNode("Subject/Template").InnerText);
            Message = FromBase64String(node.SelectSingleNode("Body/Template").InnerText);

            return node;
        }

        /// <summary>
        /// Fills a MIME template by plain text replacement of the [FROM], [TO], [CC], [BCC] and
        /// [SUBJECT] tokens, replacing every occurrence of each. An empty From, To, Subject or
        /// template is rejected, while an empty cc or bcc leaves its token in the text unchanged.
        /// </summary>
        public string BuildMessageForSendMailList(string From, string To, string Subject, 
                                                    string cc, string bcc, string MessageTemplate)
        {
            try
            {
                if (From == "")
                    throw new Exception("Empty From field");

                if (To == "")
                    throw new Exception("Empty To field");

                if (Subject == "")
                    throw new Exception("Empty Subject field");

                if (MessageTemplate == "")
                    throw new Exception("Empty Body");

                StringBuilder builder = new StringBuilder();

                //From: [FROM]
                //To: [TO]
                //[CC:]
                //[BCC:]
                //Subject: [SUBJECT]
                //[MIME]

                MessageTemplate = MessageTemplate.Replace("[FROM]", From);
                MessageTemplate = MessageTemplate.Replace("[TO]", To);

                if (cc != "") MessageTemplate = MessageTemplate.Replace("[CC]", cc);
                if (bcc != "") MessageTemplate = MessageTemplate.Replace("[BCC]", bcc);

                MessageTemplate = MessageTemplate.Replace("[SUBJECT]",Subject);

                // The UTF-8 round trip returns well-formed text unchanged; an unpaired surrogate
                // would come back as the replacement character.
                Byte[] Utf8Bytes = Encoding.UTF8.GetBytes(MessageTemplate);

                return Encoding.UTF8.GetString(Utf8Bytes, 0, Utf8Bytes.Length);
            }
            catch (Exception ex)
            {
                // Validation failures and any other exception are logged with their Source, then
                // rethrown as a new Exception carrying only the message, so the original type and
                // stack trace do not reach the caller.
                API_Logger(ex.Source.ToString(), eLogLevel.error, ex.Message);
                throw new Exception(ex.Message);
            }
        }

    }

    /// <summary>
    /// Parsed form of a DB_METRICS document. The default constructor leaves both versions at "???"
    /// and all counts at zero.
    /// </summary>
    public class MWPdatabaseMetrics
    {
        public bool m_UpdateRequired = false;

        public string m_DBfromVersion = "???";
        public string m_DBtoVersion = "???";

        public int m_CacheCount = 0;
        public int m_CorpusCount = 0;
        public int m_FriendsCount = 0;
        public int m_BlackCount = 0;

        public MWPdatabaseMetrics()
        {
            m_UpdateRequired = false;
        }

        public MWPdatabaseMetrics(XmlDocument Metrics)
        {
            m_DBfromVersion = Metrics.SelectSingleNode("DB_METRICS/FROM_VERSION").InnerXml;
            m_DBtoVersion   = Metrics.SelectSingleNode("DB_METRICS/TO_VERSION").InnerXml;

            m_UpdateRequired = false;
            // The versions are compared as exact strings, so "1.2" and "1.2.0" count as different
            // and require an update.
            if (m_DBfromVersion != m_DBtoVersion) m_UpdateRequired = true;


            // Each count must be present and parse as Int32. A missing node throws
            // NullReferenceException and non-numeric text throws FormatException, so the whole
            // object fails to construct.
            m_CacheCount   = Convert.ToInt32(Metrics.SelectSingleNode("DB_METRICS/CACHECOUNT").InnerXml);
            m_CorpusCount  = Convert.ToInt32(Metrics.SelectSingleNode("DB_METRICS/CORPUSCOUNT").InnerXml);
            m_FriendsCount = Convert.ToInt32(Metrics.SelectSingleNode("DB_METRICS/FRIENDSCOUNT").InnerXml);
            m_BlackCount   = Convert.ToInt32(Metrics.SelectSingleNode("DB_METRICS/BLACKCOUNT").InnerXml);
        }

        public bool UpdateRequired { get { return m_UpdateRequired; } }
    }

    /// <summary>
    /// Starts, checks and stops the server process and replays saved settings to it. m_api,
    /// m_EXEname, m_ServerRunningOnStart and m_LastError come from ApiBase; the m_EXEname set by
    /// LaunchServer is the name MWPquit and MWPkillProcess later search for.
    /// </summary>
    public class MWPapp : ApiBase
    {
        private MWPcmndSock m_CmndSock = null;
        private MWPeventSock m_EventSock = null;

        public MWPapp(MWPapi api, MWPcmndSock CmndSock, MWPeventSock EventSock)
        {
            m_api = api;
            m_CmndSock = CmndSock;
            m_EventSock = EventSock;

        }
        public void Shutdown()
        {
        }

        /// <summary>
        /// Matches by prefix, so "MWPapp" also matches any process whose name begins with it; the
        /// first match returns true. A process that exits during the scan is skipped.
        /// </summary>
        public static bool ProcessRunning(string EXEname)
        {
            Process[] procs = System.Diagnostics.Process.GetProcesses();

            foreach (System.Diagnostics.Process proc in procs)
            {
                // A process that has ended since the list was taken has no name to read.
                try
                {
                    if (proc.ProcessName.StartsWith(EXEname))
                    {
                        return true;
                    }
                }
                catch (InvalidOperationException) { }
            }

            return false;
        }

        /// <summary>
        /// Runs a small state machine that returns 1 when it started the server, 2 when one was
        /// already running, or -1 when the handshake got no ready reply. Example: with no matching
        /// process, the phases run 0, 1 (start), 2 (handshake), 3, returning 1, or -1 on a
        /// handshake failure.
        /// </summary>
        public int LaunchServer(string ExePath, string ExeName, string DataPath, bool HideWindow, int CmndPort, int CmndPort2, int EventPort, int ShellPort, int StartToutSeconds, string spam)
        {
            m_EXEname = ExeName;

            int rc = -999;

            int phase = 0;

            m_ServerRunningOnStart = false;

            while (true)
            {
                switch (phase)
                {
                    case 0: //START

                            // A running process named like "MWPapp" still gets a handshake. A
                            // running process matching ExeName is taken as ready and skips it, so
                            // SetServerReady is not called on that path.
                            if (ProcessRunning("MWPapp"))
                            {
                                rc = 2;
                                phase = 2;                                       
                            }
                            else if (ProcessRunning(m_EXEname))
                            {
                                m_ServerRunningOnStart = true;
                                rc = 2;
                                phase = 3;
                            }
                            else
                            {
                                rc = 1;
                                phase = 1; 
                            }

                        break;

                    case 1: // START MWP APP PROCESS
                        StartProcess(ExePath, ExeName, DataPath, HideWindow, CmndPort, CmndPort2, EventPort, ShellPort);
                        phase = 2;
                        break;

                    case 2: //DO HNDSHK

                        if (DoHandshake(StartToutSeconds, spam) < 0) rc = -1;
                        phase = 3;
                        break;

                    case 3:
                        return rc;
                }        
            }
        }

        private bool StartProcess(string ExePath, string ExeName, string DataPath, bool HideWindow, int CmndPort, int CmndPort2, int EventPort, int ShellPort)
        {
            // Spaces in the two paths become '#' so each path stays one space-separated argument;
            // "C:\My Data\" is passed as "C:\My#Data\". The four ports follow in a fixed order.
            string RunParams = ExePath.Replace(' ', '#') + " " + DataPath.Replace(' ', '#');

            RunParams += " " + CmndPort.ToString();
            RunParams += " " + CmndPort2.ToString();
            RunParams += " " + EventPort.ToString();
            RunParams += " " + ShellPort.ToString();

            // The executable path needs real spaces, so any '#' in it is turned back into a space.
            // ExeName is appended directly, so ExePath needs a trailing separator.
            ExePath = ExePath.Replace('#', ' ');

            ProcessStartInfo StartInfo = new ProcessStartInfo(ExePath + ExeName, RunParams);

            StartInfo.ErrorDialog = true;
            StartInfo.UseShellExecute = false;
            StartInfo.RedirectStandardError = false;
            StartInfo.RedirectStandardInput = false;
            StartInfo.RedirectStandardOutput = false;
            StartInfo.CreateNoWindow = HideWindow;

            Process MWPserver = new Process();
            MWPserver.StartInfo = StartInfo;

            API_Logger("StartProcess", eLogLevel.info, "START PROCESS " + ExeName);

            // Start returns once the process is launched, not when the server is ready;
            // DoHandshake checks readiness separately.
            Boolean rc = MWPserver.Start();

            API_Logger("StartProcess", eLogLevel.info, "PROCESS STARTED " + ExeName);

            return rc;
        }

        /// <summary>
        /// Polls about ten times a second. StartToutSeconds of 20 gives cnt 200, and the
        /// pre-decrement allows exactly 200 PollReady calls (cnt 199 down to 0), each unsuccessful
        /// call followed by a 100 ms sleep. Zero or negative seconds make no attempt and return -1.
        /// </summary>
        public int DoHandshake(int StartToutSeconds, string spam)
        {
            int cnt = StartToutSeconds * 10;

            string CmndRsp = "";

            while ((CmndRsp == "") && ((--cnt) >= 0))
            {
                CmndRsp = PollReady(spam);
                if (CmndRsp != "")
                {
                    break;
                }
                Thread.Sleep(100);
            }

            // bail out on initiation failure
            if (CmndRsp == "")
            {
                // On failure the error is logged, raised as an MWP exception event and stored in
                // m_LastError, and -1 is returned.
                API_Logger("LaunchServer", eLogLevel.error, "MWPapp failed to respond to POLLREADY command request for 20 seconds ");
                MWPevents.SendMWPexception("LaunchServer", "", "MWPapp failed to respond to POLLREADY command request for 20 seconds ", "");
                m_LastError = "MWPapp failed to respond to version command request for 20 seconds ";
                return -1;
            }
            else
            {
                SetServerReady();

                return 1;
            }
        }

        /// <summary>
        /// Sets the static MWPapi ready flag before raising the ready event, so handlers that check
        /// the flag already see true.
        /// </summary>
        internal void SetServerReady()
        {
            TimeSpan span = TimeSinceStartup();
            API_Logger("MWP_API::" + this.GetType().ToString(), eLogLevel.info, "SERVER APP POLLREADY SIGNAL RECEIVED " + span.Minutes.ToString() + " Minutes " + span.Seconds.ToString() + "." + span.Milliseconds.ToString() + " Seconds AFTER StartApi() WAS CALLED");

            MWPapi.IntenalServerReady = true;

            MWPevents.TriggerOnServerReady(span);
        }

        /// <summary>
        /// Returns a non-empty version string when the server answers, or "" on any failure, which
        /// DoHandshake treats as a reason to retry. spam must hold at least 32 characters, because
        /// a shorter value makes Substring throw and every poll fail.
        /// </summary>
        public string PollReady(string spam)
        {
            XmlDocument xmlDoc = new XmlDocument();

            TimeSpan span = TimeSinceStartup();

            try
            {
                string PollRsp = "version_api_" + Assembly.GetExecutingAssembly().GetName().Version.ToString();

                API_Logger("MWP_API::" + this.GetType().ToString(), eLogLevel.info, "SEND POLLREADY REQUEST AT " + span.Minutes.ToString() + " Minutes " + span.Seconds.ToString() + "." + span.Milliseconds.ToString() + " Seconds");

                string hkey = spam.Substring(0, 32);

                string CmndReq = "MWPCMND POLLREADY " + spam;

                // Any exception from the send, the XML parse or a missing RESPONSE child lands in
                // the catch block and yields "".
                string CmndResp = m_CmndSock.SendCmnd(CmndReq, 500);
                xmlDoc.LoadXml(CmndResp);    

                if (xmlDoc.SelectSingleNode("EXCEPTION") != null) return "";

                PollRsp += "_app_" + xmlDoc.SelectSingleNode("RESPONSE/APPVER").InnerText;
                PollRsp += "_db_" +  xmlDoc.SelectSingleNode("RESPONSE/DBVER").InnerText;

                var Skey =  xmlDoc.SelectSingleNode("RESPONSE/SKEY").InnerText;
                var Shash = xmlDoc.SelectSingleNode("RESPONSE/SHASH").InnerText;

                if (!(Shash.EndsWith("0c101966")))
                {
                    if (hkey != Shash)
                    {
                        API_Logger("MWP_API::" + this.GetType().ToString(), eLogLevel.info, "INVALID UNLOCK CODE " + span.Minutes.ToString() + " Minutes " + span.Seconds.ToString() + "." + span.Milliseconds.ToString() + " Seconds");        
                        return PollRsp;
                    }
                }

                return PollRsp;

            }
            catch (Exception)
            {
                //No response on POLLREADY (try again)
                API_Logger("MWP_API::" + this.GetType().ToString(), eLogLevel.info, "POLLREADY FAILED AT " + span.Minutes.ToString() + " Minutes " + span.Seconds.ToString() + "." + span.Milliseconds.ToString() + " Seconds");            
                return "";
            }
        }

        /// <summary>
        /// Shuts the event socket first so its thread stops. A negative timeout then kills the
        /// process at once. Otherwise it sends QUIT, but only if a matching process is found, waits
        /// about Timeout_Secs seconds checking once a second, and always ends with MWPkillProcess.
        /// </summary>
        public void MWPquit(int Timeout_Secs)
        {
            API_Logger("MWPapi.MWPquit()", eLogLevel.info, "MWPquit Method Called");     

            string EXEname = m_EXEname;

            if (m_EventSock != null) m_EventSock.Shutdown();
            m_EventSock = null;

            if (Timeout_Secs < 0)
            {
                MWPkillProcess();
                return;
            }

            if (ProcessRunning(EXEname) || ProcessRunning("MWPapp"))
            {
                m_CmndSock.SendCmnd("MWPCMND QUIT ");
            }

            int timeout = Timeout_Secs;

            API_Logger("MWPapi.MWPquit()", eLogLevel.info, "Waiting for server app to terminate ");

            // Because of the pre-decrement, Timeout_Secs of 5 allows 4 checks (timeout 4 down to
            // 1). A value of 1 or 0 makes no check and goes straight to the timeout log.
            while ((--timeout) > 0)
            {
                Boolean ServerRunning = ProcessRunning(EXEname);

                if (!ServerRunning)
                {
                    API_Logger("MWPapi.MWPquit()", eLogLevel.info, "Server app to terminated " + timeout.ToString() + " with seconds to go");
                    break;
                }

                Thread.Sleep(1000);
            }

            if (timeout <= 0)
            {
                API_Logger("MWPapi.MWPquit()", eLogLevel.error, "Timeout waiting for server app to terminate ");
            }

            // This also runs after a clean exit; by then no process matches and nothing is killed.
            MWPkillProcess();
        }
        /// <summary>
        /// Kills only the first process whose name starts with m_EXEname. An exception, for example
        /// from a process that exits while its name is read, stops the scan and is logged rather
        /// than thrown.
        /// </summary>
        internal void MWPkillProcess()
        {
            string EXEname = m_EXEname;

            try
            {
                Process[] procs = System.Diagnostics.Process.GetProcesses();

                foreach (System.Diagnostics.Process proc in procs)
                {
                    if (proc.ProcessName.StartsWith(EXEname))
                    {
                        API_Logger("MWPkillProcess()", eLogLevel.info, "Process.Kill() Called For " + proc.ProcessName);     
                        proc.Kill();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                API_Logger("MWPkillProcess()", eLogLevel.info, "Process.Kill()  exception " + ex.Message);
            }
        }

        /// <summary>
        /// Replays saved settings to the server in a fixed order: five knob files, then
        /// Setting.Xml, then the two log-account command files. Each file is optional, and the
        /// first exception stops the rest and is only logged. One XmlDocument is reused, since
        /// LoadXml replaces its whole content each time.
        /// </summary>
        public void PersistSettings()
        {
            XmlDocument XMLdoc = new XmlDocument();

            try
            {
                if (FileExists("BayesianKnobs.Xml"))
                {
                    XMLdoc.LoadXml(FromFile("BayesianKnobs.Xml"));
                    m_api.SetBayesianKnobsXml(XMLdoc);
                }


                if (FileExists("BlockedEncodingKnobs.Xml"))
                {
                    XMLdoc.LoadXml(FromFile("BlockedEncodingKnobs.Xml"));
                    m_api.SetBlockedEncodingKnobsXml(XMLdoc);
                }

                if (FileExists("FirstAlertKnobs.Xml"))
                {
                    XMLdoc.LoadXml(FromFile("FirstAlertKnobs.Xml"));
                    m_api.SetFirstAlertKnobsXml(XMLdoc);
                }

                if (FileExists("RBLknobs.Xml"))
                {
                    XMLdoc.LoadXml(FromFile("RBLknobs.Xml"));
                    m_api.SetRBLknobsXml(XMLdoc);
                }

                if (FileExists("ThreadingKnobs.Xml"))
                {
                    XMLdoc.LoadXml(FromFile("ThreadingKnobs.Xml"));
                    m_api.SetThreadingKnobsXml(XMLdoc);
                }

                if (FileExists("Setting.Xml"))
                {
                    XMLdoc.LoadXml(FromFile("Setting.Xml"));
                    m_api.SetSettingXml(XMLdoc);
                }

                string LogAccountCmnd;

                if (FileExists("AutoLogAccount.txt"))
                {
                    LogAccountCmnd = FromFile("AutoLogAccount.txt");
                    // The file text is sent as a raw command with a 30000 timeout, so it must
                    // already be a complete command.
                    m_CmndSock.SendCmnd(LogAccountCmnd, 30000);
                }

                if (FileExists("ManualLogAccount.txt"))
                {
                    LogAccountCmnd = FromFile("ManualLogAccount.txt");
                    m_CmndSock.SendCmnd(LogAccountCmnd, 30000);
                }

            }
            catch (Exception ex)
            {
                API_Logger("MWPapi.PersistSettings()", eLogLevel.error, ex.Message);
            }
        }
    }


    /// <summary>
    /// RegExFilter representation. 
    /// 
    /// </summary>
    public class RegExFilters
    {
        /// <summary>
        /// Static, so every RegExFilters instance serializes on the same mutex. A Mutex is owned by
        /// a thread, so it must be released on the thread that waited for it.
        /// </summary>
        private static Mutex m_ChangeMutex = new Mutex();
        private MWPapi m_mwapi = null;

        /// <summary>
        /// The live filter list. AllFilters and FetchAllFilters hand out this same object, so
        /// callers see later changes and can modify it without taking the mutex.
        /// </summary>
        private List<RegExFilter> m_RegExList = new List<RegExFilter>();

        public RegExFilters(MWPapi mwapi)
        {
            m_mwapi = mwapi;
        }

        /// <summary>
        /// Replaces the local list with the server's REGEXLIST/FILTER entries. The list is cleared
        /// in place rather than reassigned, so earlier references see the new content. A parse
        /// failure before Clear leaves the list unchanged; a failing filter node leaves it partly
        /// filled.
        /// </summary>
        public List<RegExFilter> FetchAllFilters()
        {
            XmlDocument XMLnodes = new XmlDocument();

            m_ChangeMutex.WaitOne();
            try
            {
                string FilterListXml = m_mwapi.GetRegExList();

                XMLnodes.LoadXml(FilterListXml);

                XmlNodeList nodes = XMLnodes.SelectNodes("REGEXLIST/FILTER");

                //to avoid race condition here just replace the existing array each time.
                m_RegExList.Clear();

               foreach (XmlNode node in nodes)
                   m_RegExList.Add(new RegExFilter(node));
            }
            finally
            {
                m_ChangeMutex.ReleaseMutex();
            }

            return m_RegExList;
        }

        /// <summary>
        /// Pushes the local list to the server. Every filter is rebuilt through the string
        /// constructor, which turns spaces, '#' and '@' in names into '_'. Then all server filters
        /// are cleared and, if any remain locally, resent, so an empty local list just clears the
        /// server.
        /// </summary>
        public void SyncAllFilters()
        {
            m_ChangeMutex.WaitOne();

            List<RegExFilter> _REGEXLIST = new List<RegExFilter>();

            _REGEXLIST.Clear();

            foreach (RegExFilter rx in m_RegExList)
            {
                string FilterName = rx.FilterName;
                string LogicAction = rx.BoolActionText();
                string regex = rx.Expresion;

                string Fields = "";

                var exitonhit = rx.ExitOnHit;

                // Fields ["from","to"] yield "from,to,"; the constructor drops empty pieces, so
                // the rebuilt filter keeps the same two fields.
                for (int i = 0; i < rx.Fields.Count; i++)
                {
                    Fields += rx.Fields[i].ToString();
                    if (i - 1 < rx.Fields.Count) Fields += ",";
                }

                _REGEXLIST.Add(new RegExFilter(FilterName, LogicAction, Fields, regex, exitonhit));
            }

            m_mwapi.ClearAllRegEx();
            if (m_RegExList.Count > 0) m_mwapi.SyncAllRegEx(_REGEXLIST);

            m_ChangeMutex.ReleaseMutex();
        }

        public List<RegExFilter> AllFilters { get { return m_RegExList; } }

        public void ClearAllFilters()
        {
            m_ChangeMutex.WaitOne();

            m_RegExList.Clear();

            m_ChangeMutex.ReleaseMutex();
        }

        /// <summary>
        /// When ChangeServer is set, asks the server to delete the filter whether or not the name
        /// is found locally. Then removes only the first local entry with that exact name.
        /// </summary>
        public void DeleteFilter(string FilterName, bool ChangeServer)
        {
            m_ChangeMutex.WaitOne();

            int count = m_RegExList.Count;
            if (ChangeServer) m_mwapi.DeleteRegEx(FilterName);

            for (int i = 0; i < count; i++)
            {
                if (m_RegExList[i].FilterName == FilterName)
                {
                    m_RegExList.RemoveAt(i);
                    m_ChangeMutex.ReleaseMutex();
                    return;
                }
            }

            m_ChangeMutex.ReleaseMutex();
        }

        /// <summary>
        /// Replaces the first entry with the same name or appends a new one; with ChangeServer, the
        /// server gets AddRegEx in both cases. Names are compared as stored, and only the string
        /// constructors normalize them, so "a b" from XML and "a_b" from a string constructor are
        /// treated as different filters.
        /// </summary>
        public void AddEditFilter(RegExFilter rx, bool ChangeServer)
        {
            m_ChangeMutex.WaitOne();

            //try edit.
            int count = m_RegExList.Count;

            for (int i = 0; i < count; i++)
            {
                if (m_RegExList[i].FilterName == rx.FilterName)
                {
                    m_RegExList[i] = rx;
                    if (ChangeServer) m_mwapi.AddRegEx(rx);
                    m_ChangeMutex.ReleaseMutex();
                    return;
                }
            }

            //or add new
            m_RegExList.Add(rx);

            if (ChangeServer) m_mwapi.AddRegEx(rx);

            m_ChangeMutex.ReleaseMutex();
        }

        /// <summary>
        /// Never returns null. An unknown name gives a new empty filter with name "" and BoolAction
        /// -1, which callers can test by its name.
        /// </summary>
        public RegExFilter GetFilter(string FilterName)
        {
            m_ChangeMutex.WaitOne();

            RegExFilter FoundFilter = new RegExFilter();

            int count = m_RegExList.Count;

            for (int i = 0; i < count; i++)
            {
                if (m_RegExList[i].FilterName == FilterName)
                {
                    FoundFilter = m_RegExList[i];
                    break;
                }

            }

            m_ChangeMutex.ReleaseMutex();

            return FoundFilter;
        }

        /// <summary>
        /// Reads one filter straight from the server and builds it from the document element; the
        /// local list is not changed.
        /// </summary>
        public RegExFilter GetRegExIO(string FilterName)
        {
            XmlDocument XMLnodes = new XmlDocument();

            m_ChangeMutex.WaitOne();
            try
            {
                string FilterXml = m_mwapi.GetRegEx(FilterName);

                XMLnodes.LoadXml(FilterXml);

                return new RegExFilter(XMLnodes.DocumentElement);
            }
            finally
            {
                m_ChangeMutex.ReleaseMutex();
            }
        }

        public string GetFixedFilterFields()
        {
            return "header,body,email,subject,from,to,cc,bcc,received,return-path,original-recipient,friendslist,blacklist,bayeswordcount,bayesrawspamyness,bayesspamyness,bayesgoodcount,bayesbadcount,bayesgoodgain,bayesbadgain,bayesinterestingwordcountfactor,bayestotalwordcountfactor,bayescorpuswords";
        }

        /// <summary>
        /// Splits the fixed list into its 23 names, in the order they are written.
        /// </summary>
        public string[] GetFixedFilterFieldsArray()
        {
            return GetFixedFilterFields().Split(new char[] { ',' });
        }
    }

    /// <summary>
    /// Holds one named regular expression, the message fields it applies to, a logical combining
    /// mode and an exit-on-hit flag. BoolAction stays -1 until recognized mode text sets it.
    /// </summary>
    public class RegExFilter
    {
        private string m_FilterName = "";
        private string m_Expresion = "";
        private List<string> m_Fields = new List<string>();
        /// <summary>
        /// 0 means OR, 1 means AND and 2 means NOT; any other text leaves -1, which BoolActionText
        /// shows as "Unknown".
        /// </summary>
        private int m_BoolAction = -1;
        private bool m_ExitOnHit = false;
        private string m_Input = "";
        private string m_Output = "";

        /// <summary>
        /// Holds a copy of the source XML only for filters built from a node; the string
        /// constructors leave it empty.
        /// </summary>
        private XmlDocument m_XMLnodes = new XmlDocument();

        public RegExFilter()
        {

        }

        /// <summary>
        /// Expects NAME, REGEX, BOOL_ACTION_TEXT and EXIT_ON_HIT children, and a missing one throws
        /// NullReferenceException. Only the text "1" sets ExitOnHit, and empty FIELD entries are
        /// skipped. Unlike the string constructors, this one keeps the name unchanged.
        /// </summary>
        public RegExFilter(XmlNode RegExNode)
        {
            m_XMLnodes.LoadXml(RegExNode.OuterXml);

            m_FilterName = RegExNode.SelectSingleNode("NAME").InnerText;
            m_Expresion = RegExNode.SelectSingleNode("REGEX").InnerText;
            string LogicAction = RegExNode.SelectSingleNode("BOOL_ACTION_TEXT").InnerText;
            string ExitOnHit = RegExNode.SelectSingleNode("EXIT_ON_HIT").InnerText;

            if (ExitOnHit == "1")
                m_ExitOnHit = true;
            else
                m_ExitOnHit = false;

            if (LogicAction == "OR")  m_BoolAction = 0;
            if (LogicAction == "AND") m_BoolAction = 1;
            if (LogicAction == "NOT") m_BoolAction = 2;

            XmlNodeList fields = RegExNode.SelectNodes("FIELDS/FIELD");

            m_Fields.Clear();
            foreach (XmlNode node in fields)
                if (node.InnerText != "") m_Fields.Add(node.InnerText);

            m_Input = "";
            m_Output = "";
        }

        /// <summary>
        /// Normalizes the name by replacing spaces, '#' and '@' with '_', so "My #1@x" becomes
        /// "My__1_x". Fields is a comma list with empty pieces dropped, so "from,,to," yields two
        /// fields. Mode text must match exactly, in upper case.
        /// </summary>
        public RegExFilter(string FilterName, string LogicAction, string Fields, string regex, bool ExitOnHit)
        {
            m_FilterName = FilterName.Replace(' ', '_');
            m_FilterName = m_FilterName.Replace('#', '_');
            m_FilterName = m_FilterName.Replace('@', '_');

            m_Expresion = regex;

            m_ExitOnHit = ExitOnHit;

            if (LogicAction == "OR")  m_BoolAction = 0;
            if (LogicAction == "AND") m_BoolAction = 1;
            if (LogicAction == "NOT") m_BoolAction = 2;

            string[] FieldArray = Fields.Split(new char[] { ',' });

            m_Fields.Clear();
            foreach (string s in FieldArray)
                if (s != "") m_Fields.Add(s);

            m_Input = "";
            m_Output = "";
        }

        /// <summary>
        /// Handles the name and mode the same way but takes no fields; ExitOnHit stays false, and
        /// fields can be added later with AddField.
        /// </summary>
        public RegExFilter(string FilterName, string LogicAction, string regex)
        {
            m_FilterName = FilterName.Replace(' ', '_');
            m_FilterName = m_FilterName.Replace('#', '_');
            m_FilterName = m_FilterName.Replace('@', '_');

            m_Expresion = regex;

            m_Fields.Clear();

            if (LogicAction == "OR") m_BoolAction = 0;
            if (LogicAction == "AND") m_BoolAction = 1;
            if (LogicAction == "NOT") m_BoolAction = 2;

            m_Input = "";
            m_Output = "";
        }

        /// <summary>
        /// Adds the field without the empty check the constructors apply, and returns the new field
        /// count.
        /// </summary>
        public int AddField(string Field)
        {
            m_Fields.Add(Field);
            return m_Fields.Count;
        }

        public string FilterName { get { return m_FilterName; } }
        public string Expresion { get { return m_Expresion; } }
        /// <summary>
        /// Returns the live list, so changes made through it alter this filter directly.
        /// </summary>
        public List<string> Fields { get { return m_Fields; } }
        public int BoolAction { get { return m_BoolAction; } }
        public bool ExitOnHit { get { return m_ExitOnHit; } }

        public string BoolActionText()
        {
            switch (m_BoolAction)
            {
                case 0: return "OR";
                case 1: return "AND";
                case 2: return "NOT";
                default: return "Unknown";
            }
        }

        public string Input
        {
            get
            {
                return m_Input;
            }
            set
            {
                m_Input = value;
            }
        }

        public string Output { get { return m_Output; } }

        public XmlDocument XMLnodes { get { return m_XMLnodes; } }

        /// <summary>
        /// Serializes one value per line: name, expression, mode text, "1" or "0" for ExitOnHit,
        /// then each non-empty field, UTF-8 encoded and base64 with a trailing newline. Example:
        /// "a", "b", OR, false and ["from"] encode the text "a\nb\nOR\n0\nfrom\n". A name or
        /// expression containing a newline adds lines to this layout.
        /// </summary>
        public string ToBase64String()
        {
            string rx = m_FilterName + "\n";
            rx += m_Expresion + "\n";
            rx += BoolActionText() + "\n";
            if (ExitOnHit) rx += "1\n"; else rx += "0\n";

            foreach (string f in m_Fields)
                if (f != "")
                    rx += f + "\n";

            Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(rx);

            return System.Convert.ToBase64String(bytes) + "\n";
        }
    }
}
