using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;

namespace MWP_API
{
    /// <summary>
    /// Sends one text command per call to the running program and returns its reply as a string.
    /// Replies come from the bridge component when one was given, otherwise from a TCP connection
    /// to m_IP. SendCmnd uses m_Port and SendCmnd2 uses m_Port2, and each keeps its own mutex and
    /// socket.
    /// </summary>
    public class MWPcmndSock
    {
        #region Class Data
        /// <summary>
        /// Static, so every instance shares it. All SendCmnd calls in the process are serialized,
        /// not just calls on one object. SendCmnd2 has its own mutex and can run at the same time
        /// as SendCmnd.
        /// </summary>
        private static Mutex m_CmndMutex = new Mutex();
        private static Mutex m_CmndMutex2 = new Mutex();

		private MWPapi m_MWPapi = null;
		private string m_IP = String.Empty;
		private int    m_Port = 7007;
        private int m_Port2 = 7010;
        private Socket m_Sock = null;
        private Socket m_Sock2 = null;

        //DLL instance use only!
        private static MWPBridgeDLL.MWPBridgeDLL m_bridgeDll = null;
        #endregion
        /// <summary>
        /// This constructor leaves m_IP empty, so a socket call would fail in IPAddress.Parse. That
        /// only matters if a bridge instance was set earlier, because m_bridgeDll is static.
        /// </summary>
        public MWPcmndSock() { }

        /// <summary>
        /// m_bridgeDll is static. Once one instance is built this way, every instance in the
        /// process, including ones built with an IP and ports, sends through the bridge.
        /// </summary>
        public MWPcmndSock(MWPapi mwpapi,MWPBridgeDLL.MWPBridgeDLL bridgeDll)
        {
            m_MWPapi = mwpapi;
            m_bridgeDll = bridgeDll;
        }

		public MWPcmndSock(MWPapi mwpapi,string IP, int Port, int Port2)
        {
            m_MWPapi = mwpapi;
            m_IP = IP;
            m_Port = Port;
            m_Port2 = Port2;
        }

		public string SendCmnd(string Cmnd)
		{
			// 10000 mS is the base timeout. It is scaled later for CPU count and load.
			return SendCmnd(Cmnd, Settings.DefaultCommandSendTout_mS);
		}

        public string SendCmnd(string Cmnd, int Tout_mS)
        {
            if (m_bridgeDll != null)
            {
                string bridgeResult = m_bridgeDll.SendCommand(Cmnd);
                // An empty or null bridge reply is reported as an ACK, so callers cannot tell it
                // apart from a real acknowledgement. SendCmnd2 does not do this mapping.
                if (string.IsNullOrEmpty(bridgeResult))
                    return "<RESPONSE>ACK</RESPONSE>";
                else
                    return bridgeResult;
            }
			// make sure the mwp process is running
			int waitRetry = 100;	// in case the application will be starting when an SendCmnd call occures

			//byte[] out_msg and byte[] rcvmsg can cause memory access violations if multi-threaded, so lock with mutex
			m_CmndMutex.WaitOne();

			// The wait only runs if the executable is running. If it is not, waitRetry stays at
			// 100 and the connect attempt below fails into the catch block instead.
			if(MWPapp.ProcessRunning(ApiBase.m_EXEname))
			{
				// POLLREADY and QUIT must skip this wait. POLLREADY is what makes
				// IntenalServerReady true, so waiting on it would deadlock until the timeout. The
				// limit is 100 x 100 mS, about 10 s.
				while(MWPapi.IntenalServerReady == false && !Cmnd.StartsWith("MWPCMND POLLREADY") && Cmnd.Trim() != "MWPCMND QUIT" && waitRetry-- != 0)
					System.Threading.Thread.Sleep(100);
			}

			// when Mailwasher starts it takes an unknown amount of time to start, so wait up for for 10 seconds
			if(waitRetry <= 0)
			{
                // The mutex must be released here because this early return is outside the
                // try/finally.
                m_CmndMutex.ReleaseMutex();
                ApiBase.API_Logger("SendCmnd", eLogLevel.error, "TIMEOUT GETTING POLLREADY in SendCmnd()\tCmnd = " + Cmnd);
				return("<RESPONSE>TIMEOUT GETTING POLLREADY</RESPONSE>");//believe the caller
			}

            // RamSize is read but not used in what follows.
            float RamSize = ApiBase.AvailableRAM();
			float CPU = ApiBase.CurrentCpuUsage();

            // Compensate for single CPU and dual CPU systems or
			// heavy system usage
			int CPUcount = Environment.ProcessorCount;

			// Example: a base of 10000 mS becomes 40000 mS on one CPU and 20000 mS on two. CPU use
			// above 90% doubles it again, so the worst case is 80000 mS.
			if(CPUcount == 1)
				Tout_mS *= 4;
			else if(CPUcount == 2)
				Tout_mS *= 2;

			if(CPU > 90)
				Tout_mS *= 2;

            byte[] out_msg = new byte[4096];
			byte[] rcvmsg = new byte[64*1024];
            string RetValStr = "";

			try
            {
                IPAddress addrHost;
                addrHost = IPAddress.Parse(m_IP);
              
                // open the stream socket
                m_Sock = new Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);

                // setup the output socket buffer
                m_Sock.SendBufferSize = 4*1024;
                m_Sock.SendTimeout = Tout_mS;
                
                // setup the input socket buffer
                m_Sock.ReceiveBufferSize = 64*1024;
				m_Sock.ReceiveTimeout = Tout_mS;
                
                // connect to remote loopback (mwp)
                m_Sock.Connect(addrHost,m_Port);

                // send the command message
                out_msg = System.Text.Encoding.ASCII.GetBytes(Cmnd + "\r\n");
                // Any short send throws, and the catch block returns an EXCEPTION reply.
                if(m_Sock.Send(out_msg, out_msg.Length, 0) != out_msg.Length)
                    throw(new Exception("m_Sock.Send Failed"));

                RetValStr = "";
                // The deadline is taken after the send, so connect and send time are not counted
                // in it.
                DateTime ResponseTimeout = System.DateTime.Now.AddMilliseconds(Tout_mS);

                // wait for the response data to become available

                int retry=1000;
                // Polls up to about 1000 x 1 mS for the 6-byte header. If it is still missing, the
                // blocking Receive below waits up to ReceiveTimeout.
                while(m_Sock.Available < 6 && retry-- != 0)
                    System.Threading.Thread.Sleep(1);

                RetValStr = "";
                // The header may come in more than one read: gather all six bytes.
                int DataCount = 0, got = 1;
                while (DataCount < 6 && got > 0)
                    DataCount += (got = m_Sock.Receive(rcvmsg, DataCount, 6 - DataCount, System.Net.Sockets.SocketFlags.None));
				RetValStr = Encoding.ASCII.GetString(rcvmsg, 0, 6);

                // The header is 6 ASCII hex digits giving the body length. For example "000400"
                // means 1024 bytes. Non-hex text throws FormatException, which the catch turns
                // into an EXCEPTION reply.
                int MsgSize = Convert.ToInt32(RetValStr, 16);

                // the remote is supposed to tell us the response size in the first 6 bytes
                if(MsgSize == 0)
                    return("");

                // wait for the response data to become available

                retry=1000;
                // A short grace wait for the first body bytes. The loop below then polls Available
                // and does not block while it stays at zero.
                while(m_Sock.Available < 1 && retry-- != 0)
                    System.Threading.Thread.Sleep(1);

                // while there still exists data in the response buffer get it and append it to our string
                // and for now max response size is 64K blocks use append form
                RetValStr = "";

                int MsgCount = 0;
                int TotalDataCount = 0;
                int i;
                do
                {
                    i = m_Sock.Available;

                    // Caps each read at the 64K buffer size.
                    if(i > 64*1024)
						i = 64*1024;

                    if(i > 0)
                    {
						DataCount = m_Sock.Receive(rcvmsg, 0, i, System.Net.Sockets.SocketFlags.None);
                        if(DataCount > 0)
                        {
                            TotalDataCount += DataCount;
                            // take the const byte array and make it a C# string
                            // we have to append to a string class here, cause
                            // we might have to read more than one "packet" to get our full response data set
                            RetValStr += System.Text.Encoding.GetEncoding(1252).GetString(rcvmsg, 0, DataCount);

                            // Progress events and the 10 mS pause happen only from the second
                            // chunk on. A reply that arrives in one read raises no progress event.
                            if(MsgCount++ > 0)
                            {
                                MWPevents.SendMWPnotfication( eNotifyEventId.eCmdResponseProgress, "MWPcmndSock.SendCmnd" + Cmnd + "SendCmnd",
                                        "MsgChunk " + MsgCount.ToString() + "   size=" + DataCount.ToString());
                                System.Threading.Thread.Sleep(10);
                            }
                        }
                    }

                    // when getting long responses ie combined lists of friends blacklist
                    // we twiddle our thumbs until we get all our responses, and then drop into the next processing
                    // if we get into a case where we sell short on the size, we will timeout, but still pass back what we got

                    // This also means sometimes we will get corupt XML in the responses, and we still just pass it on along
                    // and let another layer handle the mess

                    if(DateTime.Now.Ticks >= ResponseTimeout.Ticks)
                    {
                        // When the deadline passes, any partial data is thrown away and replaced
                        // by this timeout text. An exception event is also raised.
                        RetValStr = "<XML>Response timeout sending " + Cmnd + " " +  Tout_mS.ToString() + " mS Response timeout sending " + Cmnd + "</XML>";
                        MWPevents.SendMWPexception("MWPcmndSock", "SendCmnd " + Cmnd, RetValStr,"");
                        break;
                    }

                } while(TotalDataCount < MsgSize);

                return RetValStr;
            }
			catch(Exception Ex)
			{
				// we generate an exception well we did on a timeout when the app startup applet was removed

				string cmnd = Cmnd;

				// Only the first 40 characters of the command are logged.
				if(Cmnd.Length >40)cmnd = Cmnd.Substring(0,40);

				ApiBase.API_Logger(Ex.Source, eLogLevel.info, cmnd + "\t" + RetValStr);
				return("<EXCEPTION>" + Ex.Message + "</EXCEPTION>");
			}
            finally
			{
				// clinup the mess: shut down and close this call's socket, then release the mutex
				try
				{
					m_Sock.Shutdown(SocketShutdown.Both);
				}
				catch{}
				if (m_Sock != null) m_Sock.Close();
				m_CmndMutex.ReleaseMutex();
			}
        }

		/// <summary>
		/// The same protocol as SendCmnd, but it uses m_Port2 and its own mutex and socket. A null
		/// or empty bridge reply is passed straight back without being turned into an ACK.
		/// </summary>
		public string SendCmnd2(string Cmnd, int Tout_mS)
        {
            if (m_bridgeDll != null)
            {
                return m_bridgeDll.SendCommand(Cmnd);
            }

			// make sure the mwp process is running
			int waitRetry = 100;	// in case the application will be starting when an SendCmnd call occures

			//byte[] out_msg and byte[] rcvmsg can cause memory access violations if multi-threaded, so lock with mutex
			m_CmndMutex2.WaitOne();

			if(MWPapp.ProcessRunning(ApiBase.m_EXEname))
			{
				// POLLREADY and QUIT skip the ready wait, for the same reason as in SendCmnd. The
				// limit is about 10 s.
				while(MWPapi.IntenalServerReady == false && !Cmnd.StartsWith("MWPCMND POLLREADY") && Cmnd.Trim() != "MWPCMND QUIT" && waitRetry-- != 0)
					System.Threading.Thread.Sleep(100);
			}

			// when Mailwasher starts it takes an unknown amount of time to start, so wait up for for 10 seconds
			if(waitRetry <= 0)
			{
                // Released by hand because this return is outside the try/finally.
                m_CmndMutex2.ReleaseMutex();
                ApiBase.API_Logger("SendCmnd", eLogLevel.error, "TIMEOUT GETTING POLLREADY in SendCmnd()\tCmnd = " + Cmnd);
				return("<RESPONSE>TIMEOUT GETTING POLLREADY</RESPONSE>");//belive the caller
			}

            float RamSize = ApiBase.AvailableRAM();
			float CPU = ApiBase.CurrentCpuUsage();

			// Compensate for single CPU and dual CPU systems or
			// heavy system usage
			int CPUcount = Environment.ProcessorCount;

			// The same scaling as SendCmnd: 4x on one CPU, 2x on two, and another 2x when CPU use
			// is above 90%.
			if(CPUcount == 1)
				Tout_mS *= 4;
			else if(CPUcount == 2)
				Tout_mS *= 2;

			if(CPU > 90)
				Tout_mS *= 2;
	      
            byte[] out_msg = new byte[4096];
			byte[] rcvmsg = new byte[64*1024];
            string RetValStr = "";

			try
            {
                IPAddress addrHost;
                addrHost = IPAddress.Parse(m_IP);
              
                // open the stream socket
                m_Sock2 = new Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);

                // setup the output socket buffer
                m_Sock2.SendBufferSize = 4*1024;
                m_Sock2.SendTimeout = Tout_mS;
                
                // setup the input socket buffer
                m_Sock2.ReceiveBufferSize = 64*1024;
				m_Sock2.ReceiveTimeout = Tout_mS;
                
                // connect to remote loopback (mwp)
                m_Sock2.Connect(addrHost,m_Port2);

                // send the command message
                out_msg = System.Text.Encoding.ASCII.GetBytes(Cmnd + "\r\n");
                if(m_Sock2.Send(out_msg, out_msg.Length, 0) != out_msg.Length)
                    throw(new Exception("m_Sock.Send Failed"));

                RetValStr = "";
                DateTime ResponseTimeout = System.DateTime.Now.AddMilliseconds(Tout_mS);

                // wait for the response data to become available

                int retry=1000;
                while(m_Sock2.Available < 6 && retry-- != 0)
                    System.Threading.Thread.Sleep(1);

                RetValStr = "";
                // The header may come in more than one read: gather all six bytes.
                int DataCount = 0, got = 1;
                while (DataCount < 6 && got > 0)
                    DataCount += (got = m_Sock2.Receive(rcvmsg, DataCount, 6 - DataCount, System.Net.Sockets.SocketFlags.None));
				RetValStr = Encoding.ASCII.GetString(rcvmsg, 0, 6);

                // A 6-digit hex length header. Invalid text throws and ends up in the catch block.
                int MsgSize = Convert.ToInt32(RetValStr, 16);

                // the remote is supposed to tell us the response size in the first 6 bytes
                if(MsgSize == 0)
                    return("");

                // wait for the response data to become available

                retry=1000;
                while(m_Sock2.Available < 1 && retry-- != 0)
                    System.Threading.Thread.Sleep(1);

                // while there still exists data in the response buffer get it and append it to our string

                RetValStr = "";

                int MsgCount = 0;
                int TotalDataCount = 0;
                int i;
                do
                {
                    i = m_Sock2.Available;

                    if(i > 64*1024)
						i = 64*1024;

                    if(i > 0)
                    {
						// Each read is capped at 64K, the size of rcvmsg.
						DataCount = m_Sock2.Receive(rcvmsg, 0, i, System.Net.Sockets.SocketFlags.None);
                        if(DataCount > 0)
                        {
                            TotalDataCount += DataCount;
                            // take the const byte array and make it a C# string
                            // we have to append to a string class here, cause
                            // we might have to read more than one "packet" to get our full response data set
                            RetValStr += System.Text.Encoding.GetEncoding(1252).GetString(rcvmsg, 0, DataCount);

                            if(MsgCount++ > 0)
                            {
							    MWPevents.SendMWPnotfication( eNotifyEventId.eCmdResponseProgress, "MWPcmndSock.SendCmnd" + Cmnd + "SendCmnd",
									    "MsgChunk " + MsgCount.ToString() + "   size=" + DataCount.ToString());
                                System.Threading.Thread.Sleep(10);
                            }
                        }
                    }

                    // when getting long responses ie combined lists of friends blacklist
                    // we twiddle our thumbs until we get all our responses, and then drop into the next processing
                    // if we get into a case where we sell short on the size, we will timeout, but still pass back what we got

                    // This also means sometimes we will get corupt XML in the responses, and we still just pass it on along
                    // and let another layer handle the mess

                    if(DateTime.Now.Ticks >= ResponseTimeout.Ticks)
                    {
                        // A timeout replaces any partial body with this text.
                        RetValStr = "<XML>Response timeout sending " + Cmnd + " " +  Tout_mS.ToString() + " mS Response timeout sending " + Cmnd + "</XML>";
                        MWPevents.SendMWPexception("MWPcmndSock", "SendCmnd " + Cmnd, RetValStr,"");
                        break;
                    }

                } while(TotalDataCount < MsgSize);

                return RetValStr;
            }
			catch(Exception Ex)
			{
				// we generate an exception well we did on a timeout when the app startup applet was removed

				string cmnd = Cmnd;

				if(Cmnd.Length >40)cmnd = Cmnd.Substring(0,40);

				ApiBase.API_Logger(Ex.Source, eLogLevel.info, cmnd + "\t" + RetValStr);
				return("<EXCEPTION>" + Ex.Message + "</EXCEPTION>");
			}
            finally
			{
				// clinup the mess: shut down and close this call's socket, then release the mutex
				try
				{
					// Any failure to shut down is ignored.
					m_Sock2.Shutdown(SocketShutdown.Both);
				}
				catch{}
				if (m_Sock2 != null) m_Sock2.Close();
				m_CmndMutex2.ReleaseMutex();
			}
        }   
    }
}
