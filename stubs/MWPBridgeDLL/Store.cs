// STAND-IN, NOT THE ENGINE: the small in-memory store that the bridge stand-in answers from, in
// place of the engine's cache database (see README.md and shared/ENGINE.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MWPBridgeDLL
{
    public partial class MWPBridgeDLL
    {
        /// <summary>One stored message, with the headers the events and lists show.</summary>
        internal class Message
        {
            public string Account = "";
            public string Uid = "";
            public readonly string Raw;
            /// <summary>The header block: the lines before the first empty one.</summary>
            public readonly string HeaderBlock;
            public string From = "";
            public string To = "";
            public string Subject = "";
            public DateTime Date = DateTime.Now;
            public int Size = 0;
            public bool Deleted = false;
            public bool Fetched = false;
            public int Corpus = -1;
            public string Xtra = null;

            public Message(string account, string uid, string raw)
            {
                Account = account;
                Uid = uid;
                Raw = raw;
                int end = raw.IndexOf("\n\n");
                int crlf = raw.IndexOf("\r\n\r\n");
                if (crlf >= 0 && (end < 0 || crlf < end)) end = crlf;
                HeaderBlock = end < 0 ? raw : raw.Substring(0, end);
                Size = System.Text.Encoding.UTF8.GetByteCount(raw);
                From = Header("From");
                To = Header("To");
                Subject = Header("Subject");
                DateTime d;
                if (DateTime.TryParse(Header("Date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) Date = d;
            }

            public string Body
            {
                get { return Raw.Length > HeaderBlock.Length ? Raw.Substring(HeaderBlock.Length).Trim('\r', '\n') : ""; }
            }

            public string Header(string name)
            {
                Match m = Regex.Match(HeaderBlock, "^" + name + ":[ \\t]*(.*?)\\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                return m.Success ? m.Groups[1].Value.Trim() : "";
            }

            /// <summary>The bare address of the From header.</summary>
            public string Sender
            {
                get
                {
                    Match m = Regex.Match(From, "<([^>]*)>");
                    return m.Success ? m.Groups[1].Value.Trim() : From;
                }
            }

            /// <summary>The message's distinct lower-case words.</summary>
            public List<string> Words()
            {
                List<string> words = new List<string>();
                foreach (Match m in Regex.Matches(Raw.ToLowerInvariant(), "\\w+"))
                    if (!words.Contains(m.Value)) words.Add(m.Value);
                return words;
            }
        }

        private readonly List<Message> m_Messages = new List<Message>();
        private int m_NextUid = 1;

        private static bool SameAccount(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private Message FindMessage(string account, string uid)
        {
            foreach (Message m in m_Messages)
                if (m.Uid == uid && (account == null || SameAccount(m.Account, account))) return m;
            return null;
        }

        /// <summary>For each corpus word, how many messages of that corpus hold it.</summary>
        private Dictionary<string, int> CorpusWords(int corpus)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (Message m in m_Messages)
                if (m.Corpus == corpus)
                    foreach (string word in m.Words())
                        counts[word] = (counts.ContainsKey(word) ? counts[word] : 0) + 1;
            return counts;
        }
    }
}
