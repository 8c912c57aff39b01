// STAND-IN, NOT THE ENGINE. This is the plain stand-in for the mail engine's in-process bridge
// (see README.md and shared/ENGINE.md). The engine itself (POP3, IMAP and SMTP clients, the
// filters, the cache database) is a whole host program and is not rebuilt here: this class answers
// each command from the command's own words and a small in-memory store, and raises the events
// that the API dispatches.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace MWPBridgeDLL
{
    public delegate void CallbackDelegateExternal(String pchString);

    public partial class MWPBridgeDLL : IDisposable
    {
        private const string AppVersion = "1.0.0-standin";
        private const string DbVersion = "1";
        private const string Ack = "<RESPONSE>ACK</RESPONSE>";

        private readonly object m_Lock = new object();
        private CallbackDelegateExternal m_Callback = null;
        private Timer m_WatchDog = null;
        private bool m_Stopped = false;
        private string m_DataPath = "";

        public void SetCallbackDelegate(CallbackDelegateExternal callback)
        {
            m_Callback = callback;
        }

        public void Initialise(string ExePath, string DataPath)
        {
            m_DataPath = DataPath.Replace('#', ' ');
            m_Stopped = false;
            Notify(9, "", "Server ready");
            m_WatchDog = new Timer(delegate { Notify(-1, "", "WatchDog"); }, null, 1000, 1000);
        }

        /// <summary>
        /// Answers one command line: its words are split at each space, so that every field keeps
        /// the place that the API's method gave it; '#' in a field stands for a space.
        /// </summary>
        public string SendCommand(string Cmnd)
        {
            Words w = new Words(Cmnd.Trim('\r', '\n').Split(' '));
            lock (m_Lock)
            {
                switch (w[0])
                {
                    case "MWPCMND": return MwpCmnd(w);
                    case "LOGS": return Logs(w);
                    case "FRIENDSLIST": return AddressList(m_Friends, "FRIENDSLIST", "FriendsList.txt", w);
                    case "BLACKLIST": return AddressList(m_Black, "BLACKLIST", "BlackList.txt", w);
                    case "EXCLUTIONS": return Exclutions(w);
                    case "SETTINGS": return Settings(w);
                    case "FILTER": return Filter(w);
                    case "CACHEMSG": return CacheMsg(w);
                    case "GETCACHEDEMAIL": return GetCachedEmail(w);
                    case "FETCHMAIL": return FetchMail(w);
                    case "TESTACCOUNT": return TestAccount(w);
                    case "DELETEMAIL": return DeleteMail(w);
                    case "ABORTMAILACTIONS": return Ack; // nothing runs in the background here
                    case "RECYCLEBIN": return RecycleBin(w);
                    case "SENDMAIL":
                    case "REPORTING": return SendMail(w);
                }
                return Unknown(w);
            }
        }

        private static string Unknown(Words w)
        {
            return "<EXCEPTION>Unknown command " + Esc(w[0] + " " + w[1]) + "</EXCEPTION>";
        }

        /// <summary>The words of a command; a place past the end reads as "".</summary>
        internal class Words
        {
            private readonly string[] m_Words;
            public Words(string[] words) { m_Words = words; }
            public string this[int i] { get { return i < m_Words.Length ? m_Words[i].Trim('\r', '\n') : ""; } }
            public int Int(int i) { int n; return int.TryParse(this[i], out n) ? n : 0; }
            public string Text(int i) { return this[i].Replace('#', ' '); }
            /// <summary>The non-empty words from place i on.</summary>
            public List<string> From(int i)
            {
                List<string> l = new List<string>();
                for (; i < m_Words.Length; i++) if (this[i] != "") l.Add(this[i]);
                return l;
            }
        }

        public void Destroy()
        {
            lock (m_Lock)
            {
                m_Stopped = true;
                if (m_WatchDog != null) m_WatchDog.Dispose();
                m_WatchDog = null;
            }
        }

        public void Dispose()
        {
            Destroy();
        }

        private static string Versions(string extra)
        {
            return "<RESPONSE><APPVER>" + AppVersion + "</APPVER><DBVER>" + DbVersion + "</DBVER>" + extra + "</RESPONSE>";
        }

        internal static string Esc(string s)
        {
            return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>Raises one event: field names and values in pairs.</summary>
        private void Raise(string kind, params string[] fields)
        {
            StringBuilder sb = new StringBuilder("<EVENT><NAME>" + kind + "</NAME><" + kind + ">");
            for (int i = 0; i + 1 < fields.Length; i += 2)
                sb.Append("<" + fields[i] + ">" + Esc(fields[i + 1]) + "</" + fields[i] + ">");
            sb.Append("</" + kind + "></EVENT>");
            CallbackDelegateExternal cb = m_Callback;
            lock (m_Lock)
            {
                if (m_Stopped || cb == null) return;
                cb(sb.ToString());
            }
        }

        private void Notify(int id, string aid, string msg)
        {
            Raise("MWPNOTIFY", "UID", "Notify " + id, "AID", aid, "NOTIFYID", id.ToString(), "ADDMSG", msg);
        }
    }
}
